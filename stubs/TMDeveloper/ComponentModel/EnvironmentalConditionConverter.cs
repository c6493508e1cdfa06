// Stand-in for the test executive's framework (not the maker's code): string <-> EnvironmentalCondition.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>Converts an EnvironmentalCondition to and from its number; "" or "NaN" is NaN.</summary>
    public class EnvironmentalConditionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text == null)
                return base.ConvertFrom(context, culture, value);
            text = text.Trim();
            if (text.Length == 0)
                return EnvironmentalCondition.NaN;
            return new EnvironmentalCondition(double.Parse(text, NumberStyles.Float, culture ?? CultureInfo.InvariantCulture));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            EnvironmentalCondition condition = value as EnvironmentalCondition;
            if (destinationType == typeof(string) && condition != null)
                return condition.Value.ToString(culture ?? CultureInfo.InvariantCulture);
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
