// Stand-in for the test executive's framework (not the maker's code): string <-> EnvironmentalCondition.
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>Converts an EnvironmentalCondition to and from its number; "" or "NaN" is NaN.</summary>
    public class EnvironmentalConditionConverter : TextConverter<EnvironmentalCondition>
    {
        protected override EnvironmentalCondition Parse(string text, CultureInfo culture)
        {
            text = text.Trim();
            if (text.Length == 0)
                return EnvironmentalCondition.NaN;
            return new EnvironmentalCondition(double.Parse(text, NumberStyles.Float, culture ?? CultureInfo.InvariantCulture));
        }

        protected override string Format(EnvironmentalCondition condition, CultureInfo culture)
        {
            return condition.Value.ToString(culture ?? CultureInfo.InvariantCulture);
        }
    }
}
