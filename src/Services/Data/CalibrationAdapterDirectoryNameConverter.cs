using Agilent.TMDeveloper.ComponentModel.Services.Utility;

namespace Agilent.TMAdapters.Services.Data
{
	/// <summary>
	/// Converts a manufacturer information and model name to a string for use on the file system.
	/// </summary>
	internal class CalibrationAdapterDirectoryNameConverter : AdapterDirectoryNameConverter
	{
		/// <summary>
		/// Fixed suffix for calibration adapters; every call returns the same value.
		/// </summary>
		protected override string GetSuffix()
		{
			return "CalibrationData";
		}
	}
}
