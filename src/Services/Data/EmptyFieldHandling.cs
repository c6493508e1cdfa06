namespace Agilent.TMAdapters.Services.Data
{
	/// <summary>
	/// Determine what to do when an empty field is encountered.
	/// </summary>
	public enum EmptyFieldHandling
	{
		/// <summary>
		/// Throw an exception
		/// </summary>
		Error, 
		/// <summary>
		/// Leave as a null string
		/// </summary>
		LeaveNull,
		/// <summary>
		/// Pick a sensible value for each primitive type
		/// </summary>
		Coerce
	}
}
