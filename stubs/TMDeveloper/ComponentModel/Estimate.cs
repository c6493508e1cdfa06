// Stand-in for the test executive's framework (not the maker's code): a measured estimate (value, standard uncertainty, degrees of freedom), written "(v,u,d)".
using System;
using System.ComponentModel;
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel
{
    [TypeConverter(typeof(Estimate.EstimateConverter))]
    public struct Estimate
    {
        public Estimate(double value, double uncertainty, double degreesOfFreedom)
            : this()
        {
            Value = value;
            Uncertainty = uncertainty;
            DegreesOfFreedom = degreesOfFreedom;
        }

        public double Value { get; private set; }
        public double Uncertainty { get; private set; }
        public double DegreesOfFreedom { get; private set; }

        public override string ToString()
        {
            return "(" + Value.ToString("R", CultureInfo.InvariantCulture) + ","
                + Uncertainty.ToString("R", CultureInfo.InvariantCulture) + ","
                + DegreesOfFreedom.ToString("R", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>Parses "(v,u,d)" or "{v,u,d}".</summary>
        public static Estimate Parse(string text)
        {
            string[] parts = text.Trim().TrimStart('(', '{').TrimEnd(')', '}').Split(',');
            if (parts.Length != 3)
                throw new FormatException("'" + text + "' is not an estimate.");
            return new Estimate(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture),
                double.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        public class EstimateConverter : TextConverter<Estimate>
        {
            protected override Estimate Parse(string text, CultureInfo culture)
            {
                return Estimate.Parse(text);
            }
        }
    }
}
