using System;
using System.ComponentModel;
using System.IO;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMAdapters.Standard.Properties;

namespace Agilent.TMAdapters.Services.Runtime
{
	/// <summary>
	/// Results output adapter to a CSV file
	/// </summary>
	public class ResultsCsvFileAdapter : ResultsAdapter
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public ResultsCsvFileAdapter()
		{
		}

		#region Editor C# Internal
		private class ResultsCsvFilenameConverter : AdapterDirectoryNameConverter
		{
			protected override string GetSuffix()
			{
				// Matches the tail of c_defaultFilename.
				return "Results\\Results1.csv";

			}
		}
		#endregion

		#region Configuration Properties

        /// <summary>
        /// Gets/sets the name of the file containing configuration data; 
        /// must be a valid file name. The filename should include the extension
        /// </summary>
		[Description("The name of the file containing configuration data; must be a valid file name. The filename should include the extension.")]
        [TypeConverter(typeof(ResultsCsvFilenameConverter))]
        [System.ComponentModel.DefaultValue(c_defaultFilename)]
        [Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
		public string Filename
		{
            set { m_filename = CommonDirectories.CheckPath(value, false); }
            get { return m_filename; }
		}

		private String GetDecodedFilename()
		{
			return CommonDirectories.DecodeDirectoryName(m_filename);
		}

		#endregion

		#region Public C# Interface - Timestamp

		/// <summary>
		/// Publish results: when the current field is the application, opens the results file
		/// and writes the formatted results into it; otherwise the items are stored.
		/// </summary>
		/// <param name="resultsManager">Output manager calling this method</param>
		/// <param name="resultsFieldPath">Base path name of results fields being processed</param>
		/// <param name="resultsField">Results field being published</param>
		public override void ResultsPublished(ResultsManager resultsManager, string resultsFieldPath, ResultField resultsField)
		{
			if (resultsManager.CurrentField.NameType == "Application")
			{
				try
				{
					resultsManager.AddQuotesToResultsFields = true;

					OpenFile();

					// Should one call and work off of this ResultsField.Field
					// else our string parsing in WriteToFile() becomes pointless.
					WriteToFile(resultsField);

					this.StoreItems = false;
				}
				finally
				{
					// The quoting flag is reset even if opening or writing throws, so it stays on
					// only for this write.
					resultsManager.AddQuotesToResultsFields = false;
				}
			}
			else
			{
				// Fields below the application level are stored and only written once the
				// application field is published.
				this.StoreItems = true;
			}
		}

		/// <summary>
		/// Start a results pass: nothing needs to be done by this adapter.
		/// </summary>
		/// <param name="resultsManager">Output manager calling this method</param>
		/// <param name="resultsFieldPath">Base path name of results fields being processed</param>
		public override void ResultsStarted(ResultsManager resultsManager, string resultsFieldPath)
		{
		}

		#endregion

		#region Private/Protected Methods

		private void OpenFile()
		{
			// Any failure while creating the directory is rethrown as
			// ResultsSerializationException with the decoded filename.
			string directoryName = Path.GetDirectoryName(GetDecodedFilename());
			try
			{
				if (!Directory.Exists(directoryName))
				{
					Directory.CreateDirectory(directoryName);
				}
			}
			catch (Exception e)
			{
				throw new ResultsSerializationException(string.Format(Resources.ResultsSerialization, GetDecodedFilename()), e);
			}
			try
			{
				if (File.Exists(GetDecodedFilename()))
				{
					// An existing file is truncated, so each application-level publish replaces
					// the earlier output instead of appending to it.
					fileStream = File.Open(GetDecodedFilename(), FileMode.Truncate, FileAccess.Write);
				}
				else
				{
					fileStream = File.Open(GetDecodedFilename(), FileMode.OpenOrCreate, FileAccess.Write);
				}
				textWriter = new StreamWriter(fileStream);
			}
			catch (Exception e)
			{
				// Closing the StreamWriter also closes the stream under it, so the stream is
				// closed directly only when no writer was created.
				if (textWriter != null)
				{
					textWriter.Close();
				}
				else if (fileStream != null)
				{
					fileStream.Close();
				}
				throw new ResultsSerializationException(string.Format(Resources.ResultsSerialization, GetDecodedFilename()), e);
			}
		}

		private void AddData()
		{
			OpenFile();
		}

		/// <summary>
		/// Write a row of data to the results file
		/// </summary>
		/// <param name="resultsField">ResultsField object containing row item data</param>
		private void WriteToFile(ResultField resultsField)
		{
			string formattedRowItems = resultsField.OutterFormattedValue;
			// Turns each "name = value" pair into two CSV fields, e.g. "Gain = 3.5" becomes
			// "Gain,3.5".
			formattedRowItems = formattedRowItems.Replace(" = ", ",");
			try
			{
				textWriter.Write(formattedRowItems);
				textWriter.Flush();
			}
			catch (Exception e)
			{
				throw new ResultsSerializationException(string.Format(Resources.ResultsSerialization, GetDecodedFilename()), e);
			}
			finally
			{
				// The writer is closed after every write, even when it fails, so each publish has
				// to call OpenFile again.
				textWriter.Close();
			}
		}


		#endregion

		#region Private/Protected Members

        private String m_filename = c_defaultFilename;
		private FileStream fileStream;
		private TextWriter textWriter;
        private const String c_defaultFilename = "{TmDeveloperData}\\Results\\Results1.csv";

		#endregion
	
	}
}
