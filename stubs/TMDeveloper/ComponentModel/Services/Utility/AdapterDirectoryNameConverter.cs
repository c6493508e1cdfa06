// Stand-in for the test executive's framework (not the maker's code): the property-grid converter that offers an adapter's default folder or file.
using System.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Services.Utility
{
    public abstract class AdapterDirectoryNameConverter : StringConverter
    {
        /// <summary>The adapter's folder or file below {TmDeveloperData}.</summary>
        protected abstract string GetSuffix();

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(new[] { CommonDirectories.TmDeveloperDataToken + "\\" + GetSuffix() });
        }
    }
}
