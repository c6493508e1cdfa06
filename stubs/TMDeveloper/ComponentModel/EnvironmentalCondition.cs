// Stand-in for the test executive's framework (not the maker's code): one environmental reading.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>An environmental reading; NaN when not measured.</summary>
    [Serializable]
    [TypeConverter(typeof(EnvironmentalConditionConverter))]
    public class EnvironmentalCondition
    {
        public static readonly EnvironmentalCondition NaN = new EnvironmentalCondition(double.NaN);

        public EnvironmentalCondition(double value)
        {
            Value = value;
        }

        public double Value { get; private set; }

        public static bool operator ==(EnvironmentalCondition a, EnvironmentalCondition b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return a.Value.Equals(b.Value);
        }

        public static bool operator !=(EnvironmentalCondition a, EnvironmentalCondition b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as EnvironmentalCondition;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
