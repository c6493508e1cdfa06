// Stand-in for the test executive's framework (not the maker's code): the framework's converter lookup.
using System.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    /// <summary>Finds the converter to use for a property.</summary>
    public static class TmTypeDescriptor
    {
        public static TypeConverter GetConverter(PropertyDescriptor pd)
        {
            return pd.Converter;
        }
    }
}
