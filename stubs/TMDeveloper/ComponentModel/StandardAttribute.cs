// Stand-in for the test executive's framework (not the maker's code): marks a data component's standard properties.
using System;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>Marks a property as one of the framework's standard data properties.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StandardAttribute : Attribute
    {
        public static readonly StandardAttribute Yes = new StandardAttribute(true);
        public static readonly StandardAttribute No = new StandardAttribute(false);
        public static readonly StandardAttribute Default = No;

        public StandardAttribute(bool isStandard)
        {
            IsStandard = isStandard;
        }

        public bool IsStandard { get; private set; }

        public override bool Equals(object obj)
        {
            StandardAttribute other = obj as StandardAttribute;
            return other != null && other.IsStandard == IsStandard;
        }

        public override int GetHashCode()
        {
            return IsStandard.GetHashCode();
        }

        public override bool IsDefaultAttribute()
        {
            return Equals(Default);
        }
    }
}
