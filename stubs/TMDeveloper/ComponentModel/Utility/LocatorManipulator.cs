// Stand-in for the test executive's framework (not the maker's code): locators are "TM:" followed by '/'-separated names.
namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public static class LocatorManipulator
    {
        public static string LocatorRoot
        {
            get { return "TM:"; }
        }

        public static string CombineLocators(string parent, string child)
        {
            return (parent ?? string.Empty).TrimEnd('/') + "/" + child;
        }

        /// <summary>The last name of a locator.</summary>
        public static string GetFinalValue(string locator)
        {
            int index = locator.LastIndexOfAny(new[] { '/', ':' });
            return locator.Substring(index + 1);
        }
    }
}
