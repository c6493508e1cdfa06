// Stand-in for the test executive's framework (not the maker's code): the shared base of the converters between a value and its text.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>Converts a T to and from a string: Parse reads the text, Format writes it.</summary>
    public abstract class TextConverter<T> : TypeConverter
    {
        protected abstract T Parse(string text, CultureInfo culture);

        protected virtual string Format(T value, CultureInfo culture)
        {
            return value.ToString();
        }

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
            return text != null ? Parse(text, culture) : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is T)
                return Format((T)value, culture);
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
