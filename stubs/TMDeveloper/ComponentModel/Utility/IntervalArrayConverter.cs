// Stand-in for the test executive's framework (not the maker's code): converts Interval[] to and from "{e1,e2,...}".
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class IntervalArrayConverter : ElementArrayConverter<Interval>
    {
        protected override string ElementToString(Interval element)
        {
            return element.ToString();
        }

        protected override Interval ElementFromString(string text)
        {
            return Interval.Parse(text);
        }
    }
}
