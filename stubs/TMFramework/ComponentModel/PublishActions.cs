// Stand-in for the test executive's framework (not the maker's code): what the results manager does with a field when it is published.
namespace Agilent.TMFramework.ComponentModel
{
    public enum PublishActions
    {
        None,
        Publish,
        Ignore
    }
}
