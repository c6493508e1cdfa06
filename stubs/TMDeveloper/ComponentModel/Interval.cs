// Stand-in for the test executive's framework (not the maker's code): an interval of doubles with open or closed ends, written "[min,max]" / "(min,max)".
using System;
using System.ComponentModel;
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel
{
    [TypeConverter(typeof(Interval.IntervalConverter))]
    public struct Interval
    {
        /// <summary>Whether an end belongs to the interval (Closed = Inclusive, Open = Exclusive).</summary>
        public enum BoundaryType
        {
            Closed,
            Open,
            Inclusive = Closed,
            Exclusive = Open
        }

        public Interval(double minimum, double maximum, BoundaryType minimumBoundary, BoundaryType maximumBoundary)
            : this()
        {
            Minimum = minimum;
            Maximum = maximum;
            MinimumBoundary = minimumBoundary;
            MaximumBoundary = maximumBoundary;
        }

        public double Minimum { get; private set; }
        public double Maximum { get; private set; }
        public BoundaryType MinimumBoundary { get; private set; }
        public BoundaryType MaximumBoundary { get; private set; }

        public bool Contains(double value)
        {
            return (MinimumBoundary == BoundaryType.Closed ? value >= Minimum : value > Minimum)
                && (MaximumBoundary == BoundaryType.Closed ? value <= Maximum : value < Maximum);
        }

        public override string ToString()
        {
            return (MinimumBoundary == BoundaryType.Closed ? "[" : "(")
                + Minimum.ToString("R", CultureInfo.InvariantCulture) + ","
                + Maximum.ToString("R", CultureInfo.InvariantCulture)
                + (MaximumBoundary == BoundaryType.Closed ? "]" : ")");
        }

        /// <summary>Parses "[min,max]", "(min,max)" or mixed ends.</summary>
        public static Interval Parse(string text)
        {
            string s = text.Trim();
            if (s.Length < 5 || "[(".IndexOf(s[0]) < 0 || "])".IndexOf(s[s.Length - 1]) < 0)
                throw new FormatException("'" + text + "' is not an interval.");
            string[] parts = s.Substring(1, s.Length - 2).Split(',');
            if (parts.Length != 2)
                throw new FormatException("'" + text + "' is not an interval.");
            return new Interval(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture),
                s[0] == '[' ? BoundaryType.Closed : BoundaryType.Open, s[s.Length - 1] == ']' ? BoundaryType.Closed : BoundaryType.Open);
        }

        public class IntervalConverter : TextConverter<Interval>
        {
            protected override Interval Parse(string text, CultureInfo culture)
            {
                return Interval.Parse(text);
            }
        }
    }
}
