// Stand-in for the test executive's framework (not the maker's code): the shared work of the array converters: an array written "{e1,e2,...}" (braces optional when read).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public abstract class ElementArrayConverter<T> : TypeConverter
    {
        protected abstract string ElementToString(T element);

        protected abstract T ElementFromString(string text);

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            T[] array = value as T[];
            if (destinationType != typeof(string) || array == null)
                return base.ConvertTo(context, culture, value, destinationType);
            StringBuilder text = new StringBuilder("{");
            for (int i = 0; i < array.Length; i++)
            {
                if (i > 0) text.Append(',');
                text.Append(ElementToString(array[i]));
            }
            return text.Append('}').ToString();
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text == null)
                return base.ConvertFrom(context, culture, value);
            text = text.Trim();
            if (text.StartsWith("{") && text.EndsWith("}"))
                text = text.Substring(1, text.Length - 2);
            List<T> elements = new List<T>();
            if (text.Trim().Length == 0)
                return elements.ToArray();
            foreach (string element in SplitTopLevel(text))
                elements.Add(ElementFromString(element.Trim()));
            return elements.ToArray();
        }

        /// <summary>Splits at the commas outside quotes and brackets.</summary>
        private static IEnumerable<string> SplitTopLevel(string text)
        {
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}') depth--;
                else if (c == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return text.Substring(start);
        }
    }
}
