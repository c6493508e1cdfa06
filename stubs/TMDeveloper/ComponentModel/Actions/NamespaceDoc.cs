// Stand-in for the test executive's framework (not the maker's code): the framework's Actions namespace,
// imported by the project's files; nothing in it is used.
namespace Agilent.TMDeveloper.ComponentModel.Actions
{
    internal static class NamespaceDoc
    {
    }
}
