// Stand-in for the test executive's framework (not the maker's code): converts Estimate[] to and from "{e1,e2,...}".
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class EstimateArrayConverter : ElementArrayConverter<Estimate>
    {
        protected override string ElementToString(Estimate element)
        {
            return element.ToString();
        }

        protected override Estimate ElementFromString(string text)
        {
            return Estimate.Parse(text);
        }
    }
}
