using System;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Specifies the report switch that the application will use to produce filtered,
	/// or customized Error Reports, or the Syntax Error and Processing Error Reports from
	/// the Connection Data Validation Services.
	/// </summary>
	[Flags]
	public enum ReportSwitch
	{
		/// <summary>
		/// Syntax Error Report and Processing Error Report will not be produced.
		/// </summary>
		Off = 0,
		
		/// <summary>
		/// Syntax Errors will be reported in the Syntax Error and Processing Error Report.
		/// </summary>
		SyntaxError = 0x1, // 0001

		/// <summary>
		/// Asset Existence related errors will be reported in the Syntax Error and 
		/// Processing Error Report.
		/// </summary>
		AssetExistence = 0x2, //0010

		/// <summary>
		/// Asset Type Related Errors will be reported in the Syntax Error and Processing
		/// Error Report.
		/// </summary>
		AssetTypeRelated = 0x4,

		/// <summary>
		/// File Accessebility errors will be reported in the Syntax Error and 
		/// Processing Error Report.
		/// </summary>
		FileAccess = 0x8,

		/// <summary>
		/// State related Errors will be reported in the Syntax Error and Processing
		/// Error Report
		/// </summary>
		State = 0x10,

		/// <summary>
		/// Path related Errors will be reported in the Syntax Error and Processing
		/// Error Report
		/// </summary>
		Path = 0x20,

		/// <summary>
		/// Prompt related Errors will be reported in the Syntax Error and Processing
		/// Error Report
		/// </summary>
		Prompt = 0x40,

		/// <summary>
		/// All errors will be reported in the Syntax Error and Processing Error Report.
		/// </summary>
		All = 0x7F
	}
}
