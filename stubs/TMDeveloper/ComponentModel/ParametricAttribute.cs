// Stand-in for the test executive's framework (not the maker's code): marks a data column as an independent (stimulus) or dependent (response) parameter.
using System;

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum ParametricKind
    {
        None,
        Independent,
        Dependent
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ParametricAttribute : Attribute
    {
        public static readonly ParametricAttribute None = new ParametricAttribute(ParametricKind.None);
        public static readonly ParametricAttribute Independent = new ParametricAttribute(ParametricKind.Independent);
        public static readonly ParametricAttribute Dependent = new ParametricAttribute(ParametricKind.Dependent);
        public static readonly ParametricAttribute Default = None;

        public ParametricAttribute(ParametricKind kind)
        {
            Kind = kind;
        }

        public ParametricKind Kind { get; private set; }

        public override bool Equals(object obj)
        {
            ParametricAttribute other = obj as ParametricAttribute;
            return other != null && other.Kind == Kind;
        }

        public override int GetHashCode()
        {
            return Kind.GetHashCode();
        }

        public override bool IsDefaultAttribute()
        {
            return Equals(Default);
        }
    }
}
