using System;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Values are implicit and run in order from zero, so inserting or reordering a member changes
	/// the numeric value of every later one. Add new issues at the end to keep stored or compared
	/// values stable. The trailing comments tag each member with its report: the first five go to
	/// the Syntax Error Report and the tagged rest to the Processing Error Report.
	/// </summary>
	public enum IssueEnums
	{
		/// <summary>
		/// Equipment Filter Expression Syntax Error
		/// </summary>
		FilterSyntaxError,						// Syntax Error Report

		/// <summary>
		/// Specified Asset does not exist in Database.
		/// </summary>
		FilterAssetNotDefined,					// Syntax Error Report

		/// <summary>
		/// Syntax Error in Prompt? statement
		/// </summary>
		PromptSyntaxError,						// Syntax Error Report

		/// <summary>
		/// Specified Asset does not exist in the Database.
		/// </summary>
		PromptAssetNotDefined,					// Syntax Error Report

		/// <summary>
		/// Specified Asset exists, but the Property does not exist.
		/// </summary>
		PromptAssetPropertyNotDefined,			// Syntax Error Report

		/// <summary>
		/// Specified Graphic File not found.
		/// </summary>
		GraphicFileNotFound,					// Processing Error Report

		/// <summary>
		/// HTML File specified does not exist.
		/// </summary>
		HtmlFileNotFound,						// Processing Error Report

		/// <summary>
		/// Specified state does not have default prompt.
		/// </summary>
		NoDefaultPromptInState,					// Processing Error Report

		/// <summary>
		/// Specified State does not have transition prompt.
		/// </summary>
		NoPromptInStateTransition,				// Processing Error Report

		/// <summary>
		/// Specified module does not have direct prompt.
		/// </summary>
		NoPromptInDirectPromptModule,			// Processing Error Report

		/// <summary>
		/// FROM State could not be found in the Connection File.
		/// </summary>
		TransitionFromStateNotFound,			// Processing Error Report

		/// <summary>
		/// Specified Path Group Constraint Could not be found.
		/// </summary>
		ConnectionPathGroupNotFound,			// Processing Error Report

		/// <summary>
		/// Parsing Error: The path specified exists, but in multiple modules.
		/// </summary>
		PathExistsInMultipleModule,				// Processing Error Report

		/// <summary>
		/// Parsing Error: The specified path does not exist in the specified 
		/// or any available connection module.
		/// </summary>
		PathNotFound,							// Processing Error Report

		/// <summary>
		/// Parsing Error: The Asset input could not be recognized.  Possibly a
		/// syntax error.
		/// </summary>
		PathAssetInputError,					// Processing Error Report

		/// <summary>
		/// Asset Type Resolution Failure
		/// </summary>
		StateTypeResolutionFailure,				// Processing Error Report

		/// <summary>
		/// State Construction Failure
		/// </summary>
		StateConstructionFailure,				// Processing Error Report

		/// <summary>
		/// At least one Path Entry has been excluded from the PathGroup
		/// </summary>
		ExcludedPathEntryInGroup,				// Processing Error Report

		/// <summary>
		/// Disconnect prompts could not be found using specified
		/// modules or specified asset, or all modules and specified
		/// asset.
		/// </summary>
		DisconnectPromptNotFound,				// Processing Error Report

		/// <summary>
		/// Specified assets were not found.
		/// </summary>
		AssetsNotFound,							// Processing Error Report

		/// <summary>
		/// None of the members from here to the end carries a report tag.
		/// </summary>
		PathAssetNotDefined,

		PathAssetTypeResolutionFailure,

		PathAssetTypeNotDefined,

		NoValidState,

		EmptyAcquisitionName,

		DisconnectPromptStateNotFound,

		/// <summary>
		/// C# allows the comma after the last member, and it has no effect.
		/// </summary>
		SubStateIsAState,
	}
}
