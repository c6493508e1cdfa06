// Stand-in for the test executive's framework (not the maker's code): default instances of types.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    /// <summary>Creates default instances of types.</summary>
    public class TypeTypeConverter
    {
        /// <summary>"" for a string, the default of a value type, otherwise a new instance (null if there is no parameterless constructor).</summary>
        public static object CreateObject(Type type)
        {
            if (type == typeof(string))
                return string.Empty;
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (type.GetConstructor(Type.EmptyTypes) == null)
                return null;
            return Activator.CreateInstance(type);
        }
    }
}
