// Stand-in for the test executive's framework (not the maker's code): converts int[] to and from "{e1,e2,...}".
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class IntegerArrayConverter : ElementArrayConverter<int>
    {
        protected override string ElementToString(int element)
        {
            return element.ToString(CultureInfo.InvariantCulture);
        }

        protected override int ElementFromString(string text)
        {
            return int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
