// Stand-in for the test executive's framework (not the maker's code): converts double[] to and from "{e1,e2,...}".
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class DoubleArrayConverter : ElementArrayConverter<double>
    {
        protected override string ElementToString(double element)
        {
            return element.ToString("R", CultureInfo.InvariantCulture);
        }

        protected override double ElementFromString(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
