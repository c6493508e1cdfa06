// Stand-in for the test executive's framework (not the maker's code): converts bool[] to and from "{e1,e2,...}".
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class BooleanArrayConverter : ElementArrayConverter<bool>
    {
        protected override string ElementToString(bool element)
        {
            return element.ToString(CultureInfo.InvariantCulture);
        }

        protected override bool ElementFromString(string text)
        {
            return bool.Parse(text);
        }
    }
}
