namespace Agilent.TMAdapters.Services.Data
{
	/// <summary>
	/// File format a data adapter saves data in.
	/// </summary>
	public enum SaveFormat
	{
		/// <summary>
		/// XML file (.xml)
		/// </summary>
		XML,
		/// <summary>
		/// Comma separated values file (.csv)
		/// </summary>
		CSV
	}
}
