/*
 * Supplies "DrivingData" as the suffix that the inherited AdapterDirectoryNameConverter logic uses
 * when converting adapter directory names.
 */
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;

namespace Agilent.TMAdapters.Services.Data
{
    internal class DrivingAdapterDirectoryNameConverter : AdapterDirectoryNameConverter
    {
        protected override string GetSuffix() 
        {
            return "DrivingData";
        }
    }
}
