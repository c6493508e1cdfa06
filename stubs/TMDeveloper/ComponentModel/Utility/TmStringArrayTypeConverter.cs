// Stand-in for the test executive's framework (not the maker's code): converts string[] to and from {"a","b"} (quotes doubled inside an element; unquoted elements are taken as they are).
namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class TmStringArrayTypeConverter : ElementArrayConverter<string>
    {
        protected override string ElementToString(string element)
        {
            return "\"" + (element ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        protected override string ElementFromString(string text)
        {
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            return text;
        }
    }
}
