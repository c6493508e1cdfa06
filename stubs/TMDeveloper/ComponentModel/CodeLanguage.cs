// Stand-in for the test executive's framework (not the maker's code): the languages of filter expressions.
namespace Agilent.TMDeveloper.ComponentModel
{
    public enum CodeLanguage
    {
        CSharp
    }
}
