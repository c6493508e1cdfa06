namespace Agilent.TMAdapters.Services.Data
{
	/// <summary>
	/// Renamed data property name
	/// </summary>
	public enum DataNameRedirectionContext
	{
		/// <summary>
		/// Members take implicit values from zero, so FixedValue is the default.
		/// </summary>
		FixedValue,
		Column
	}
}
