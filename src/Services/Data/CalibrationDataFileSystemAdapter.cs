using System;
using System.IO;
using System.Globalization;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Linq;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Actions;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMAdapters.Standard.Properties;
using System.Data;


namespace Agilent.TMAdapters.Services.Data
{
	/// <summary>
	/// <see cref="CalibrationDataAdapter"/> implementation stores data to 
	/// and loads data from .csv or .xml files.  Files are stored by default
	/// in {TmDeveloperData}\CalibrationData.
	/// 
	/// Consult the CalibrationDataAdapter base document for a discussion of how the 
	/// GetCatalog, GetData, SetData and Invalidate methods work.
	/// </summary>
	/// <remarks>
	///
	/// <para>
	/// Data is stored under a set path (with environment tokens allowed) assuming the file system can provide access.
	/// Files are stored in "*.xml" or "*.csv" format with a file name of the format: N1_N2_N3_Counter.xml, where:
	/// <list type="number">
	/// <item>N1 is the cleaned SubjectOfCalibration property.</item>
	/// <item>N2 is the type name.</item>
	/// <item>N3 is the cleaned Label property, omitted when the label is empty or "*".</item>
	/// <item>Counter is an integer to ensure unique names.</item>
	/// </list>
	/// The name without the counter is truncated to MaxFilenameLength less 5 characters.
	/// </para>
	/// <para>
	/// Querying the adapter determines all files that match the request.  If any matches are found, the best match (in terms 
	/// of matching object type and the most current time stamp, are chosen if there is more than one).
	/// </para>
	/// <para>
	/// Storing data is completed by building a file name based on the matching criteria rules and then writing the object 
	/// in the format selected by <see cref="SaveFormat"/> - the default is XML.  CSV is also accepted.
	/// </para>
	/// </remarks>
	public class CalibrationDataFileSystemAdapter : CalibrationDataAdapter
	{
		/// <summary>
		/// The adapter starts out needing a refresh. The flag becomes false only after a refresh
		/// succeeds.
		/// </summary>
		private bool m_needsRefresh = true;
		/// <summary>
		/// The brace-delimited token is decoded by GetDirectory on each use.
		/// </summary>
		private string m_directory = @"{TmDeveloperData}\CalibrationData";
		private string m_invalidatedDataDirectory = @"{TmDeveloperData}\CalibrationData\ExpiredData";
		private int m_MaxFilenameLength = 80;
		private bool m_persist = true;
		private EmptyFieldHandling m_EmptyFieldHandling = EmptyFieldHandling.Error;
		private RequireAllFields m_RequireAllFields = RequireAllFields.TableOnly;
		private SaveFormat m_saveFormat = SaveFormat.XML;
		private DataSet m_catalog = null;

		/// <summary>
		/// Gets a value to indicate if a refresh is required to make the data or catalog 
		/// knowledge of this adapter up to date with underlying persistent storage.
		/// </summary>
		/// <value>If true, the adapter needs to refresh the database of knowledge.</value>
		public override bool NeedsRefresh
		{
			get { return m_needsRefresh; }
		}

		/// <summary>
		/// Obtains the data requested of this adapter.
		/// </summary>
		/// <param name="requestor">Object requesting cal data.</param>
		/// <param name="request">Adapter request object.</param>
		/// <returns>The data correlating to the request, if available.</returns>
		protected override object GetData(object requestor, CalibrationDataRequest request)
		{
            Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - data request: {0}.", request));            

            CalDataHeaderInfo header = null;
			try
			{
				if (request == null)
				{
					throw new ArgumentNullException("request");
				}

				request = this.ResolveRequest(requestor, request, StorageFlags.None);
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - request resolved: {0}.", request));

                // The same hash is used by SetData, so data is looked up under the names it is
                // saved with.
                string searchPattern = HashRequest(requestor, request);
				string[] filenames = FindMatchingFilenames(searchPattern);
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - {0} candidate file(s): {1}.", filenames.Length, string.Join(",", filenames)));


                CalDataHeaderInfo[] headers = LoadHeaders(requestor, request, filenames, false);

                header = SelectHeader_BestMatch(requestor, request, headers);
				if (header == null)
				{
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - no files match request."));
                    throw new DataComponentNotFoundException(string.Format(Resources.DataComponentDataNotFound), request);
				}
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - best match: {0}.", header.Filename));

                object result = LoadData(header.Filename, request.Type);
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - data loaded."));

                return result;
			}
			catch (DataComponentNotFoundException)
			{
				throw;
			}
			catch (DataComponentSerializationException ex)
			{
				// If ResolveRequest threw, this is still the caller's original request. Otherwise
				// it is the resolved one.
				ex.Request = request;
				throw;
			}
			catch (Exception ex)
			{
				DataComponentSerializationException wrapper = new DataComponentSerializationException(string.Empty, ex);
				wrapper.Request = request;
				// The header is null when the failure came before a best match was chosen, and
				// then no location is recorded.
				if (header != null)
				{
					wrapper.Location = header.Filename;
				}
				throw wrapper;
			}
		}

		/// <summary>
		/// Gets data using an opaque key.  This key is any string that makes sense to the derived adapter
		/// such as a database index, file name, or hashed key.
		/// </summary>
		/// <param name="adapterDataKey">the opaque key.</param>
		/// <param name="calDataType">Type of the cal data instance to fill.</param>
		/// <returns>Calibration data created from this key.</returns>
		protected override object GetDataByKey(string adapterDataKey, Type calDataType)
		{
			try
			{
				return this.LoadData(adapterDataKey, calDataType);
			}
			catch (DataComponentSerializationException ex)
			{
				ex.Location = adapterDataKey;
				throw;
			}
			catch (Exception ex)
			{
				throw new DataComponentSerializationException(string.Empty, ex) { Location = adapterDataKey };
			}
		}

		/// <summary>
		/// Saves the incoming data object per the request parameter.  Nothing is saved if the <see cref="PersistData"/>
		/// property is false.
		/// </summary>
		/// <param name="requestor">The data requesting saving data.</param>
		/// <param name="calibrationData">The data to save.</param>
		/// <param name="flags">Not applicable.</param>
		/// <returns>True if data is saved; false otherwise.</returns>
		protected override bool SetData(object requestor, object calibrationData, StorageFlags flags)
		{
			// This check comes before the argument checks, so with PersistData off even a null
			// argument returns false without throwing.
			if (!this.PersistData)
			{
				return false;
			}

			if (calibrationData == null)
			{
				throw new ArgumentNullException("calibrationData");
			}

			CalibrationData cal = calibrationData as CalibrationData;

			if (cal == null)
			{
				throw new ArgumentException(string.Format(Resources.DataComponentInvalidDataType, calibrationData.GetType(), typeof(CalibrationData)));
			}

			CalibrationDataRequest request = new CalibrationDataRequest(cal.SubjectOfCalibration, cal.Label, cal.GetType());
			// StorageFlags.None keeps the label, so stored files carry it in their name. The flags
			// argument is not used.
			request = this.ResolveRequest(requestor, request, StorageFlags.None);

			string searchPattern = HashRequest(requestor, request);
			string newFilename = GetUniqueFileName(searchPattern);
			this.StoreData(newFilename, cal);

            return true;
		}
        
		/// <summary>
		/// The use of refresh means that the derived adapter holds some kind of cached copy of the data
		/// it is responsible for holding.
		/// </summary>
		protected override void Refresh()
		{
			lock (this)
			{
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - refresh started."));
                try
				{
					// An empty hash lists every calibration file in the directory.
					string[] filenames = FindMatchingFilenames(string.Empty);
					// Full headers are read here because the catalog rows need every field.
					// Lookups only read the header fields needed for matching.
					CalDataHeaderInfo[] headers = LoadHeaders(null, null, filenames, true);
                    BuildCatalog(headers);
                    // The flag is cleared and listeners are notified only after the catalog is
                    // fully rebuilt.
                    m_needsRefresh = false;
					OnCatalogChanged();
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "Calibration data file system adapter - refresh complete."));
                }
				catch (Exception ex)
				{
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Error, ex, "Calibration data file system adapter - refresh failed."));
				}
			}
		}

		/// <summary>
		/// Obtains the catalog maintained by this adapter.  At a minimum, data should exist under keys
		/// for the following properties of the <see cref="CalibrationData"/> item:
		/// <list type="bullet">
		/// <item>SubjectOfCalibration</item>
		/// <item>TypeName</item>
		/// <item>TimeStamp</item>
		/// <item>Label</item>
		/// <item>Adapter (adapter name string)</item>
		/// <item>AdapterKey (adapter-specific data access key)</item>
		/// </list>
		/// </summary>
		/// <returns>The catalog maintained by this adapter.</returns>
		protected override DataSet GetCatalog()
		{
			lock (this)
			{
				if (m_catalog == null)
				{
					// Refresh takes the same lock. Monitor locks are reentrant, so the nested lock
					// on this thread does not deadlock.
					this.Refresh();
				}

				return m_catalog;
			}
		}

		/// <summary>
		/// Invalidates (deletes) the underlying persistance that houses this data.
		/// </summary>
		/// <param name="adapterDataKey">The adapter data key to request.</param>
		protected override void InvalidateDataByKey(string adapterDataKey)
		{
			InvalidateFile(adapterDataKey);
		}

		/// <summary>
		/// Invalidates a single item in underlying persistence via request object.  The flags control 
		/// how stale the incoming request can be compared to what is invalidated, for example directing 
		/// the function to invalidate based on the generic type parameter exclusively without regard to Label 
		/// or SubjectOfCalibration or expected timestamp, or direct lookback for time stamp matching and validation.
		/// </summary>
		/// <param name="requestor">The object making the request.</param>
		/// <param name="request">Data request object.</param>
		/// <param name="flags">Storage flags controlling which items are affected.</param>
		/// <exception cref="DataComponentSerializationException">Derived adapters may choose to wrap the inner exception in some document context information as the exception is passed through the derived adapter to the client.</exception>
		protected override void InvalidateData(object requestor, CalibrationDataRequest request, StorageFlags flags)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			request = this.ResolveRequest(requestor, request, flags);
			// The resolved request is hashed, so the label handling above also narrows the files
			// considered here.
			string hashedRequest = HashRequest(requestor, request);
			string[] filenames = FindMatchingFilenames(hashedRequest);
			CalDataHeaderInfo[] headers = LoadHeaders(requestor, request, filenames, false);

			CalDataHeaderInfo[] invalidated = new CalDataHeaderInfo[] {};

			// Preemptive invalidation passes false as the last IsAffected argument, while every
			// other flag passes true through SelectHeader_AllMatches.
			if (flags == StorageFlags.Preemptive)
			{
				invalidated = SelectHeader_AllAffected(requestor, request, headers);
			}
			else
			{
				invalidated = SelectHeader_AllMatches(requestor, request, headers);
			}

			this.InvalidateFiles(invalidated);
		}

		/// <summary>
		/// Invalidates a set of data via passing the calibration dataitem itself to the adapter.  
		/// Matching SubjectOfCalibration, Label, Type, and TimeStamp.
		/// </summary>
		/// <param name="requestor">Object making the request.</param>
		/// <param name="calibrationData">Actual cal data item to invalidate.</param>
		protected override void InvalidateData(object requestor, object calibrationData)
		{
			// A request object is rejected here so it is not treated as data. It belongs with the
			// overload that takes a CalibrationDataRequest.
			if (calibrationData is CalibrationDataRequest)
			{
				throw new ArgumentException(Resources.DataComponentInvalidateArgError1);
			}

			CalibrationData cal = calibrationData as CalibrationData;

			if (cal == null)
			{
				throw new ArgumentException(string.Format(Resources.DataComponentInvalidateArgError2, typeof(CalibrationData).Name));
			}

			// The item's own time stamp and a zero duration limit the match to that stored
			// instance rather than every file with the same subject, label and type.
			CalibrationDataRequest request = new CalibrationDataRequest(cal.SubjectOfCalibration, cal.Label, cal.GetType(), cal.TimeStamp, TimeSpan.Zero);
			this.InvalidateData(requestor, request, StorageFlags.None);
		}

		private string HashRequest(object requestor, CalibrationDataRequest request)
		{
			string result = CleanString(request.SubjectOfCalibration as string);

			if (request.Type != null)
			{
				// The short type name is used here, without namespace or assembly, so types with
				// the same simple name in different namespaces share one file name prefix.
				result += "_" + request.Type.Name;

                // intentionally exclude label from hashed name if no type; this lets us find 
                // labels anywhere in the name.  if we had the label in the hash, we would need
                // the label in any file which is stored with the label in the request, otherwise
                // we would not find the file.

                if (request.Label != null && request.Label != string.Empty && request.Label != "*")
                {
                    result += "_" + CleanString(request.Label);
                }
			}

			// The prefix is capped at MaxFilenameLength minus 5 so GetUniqueFileName can append
			// "_" plus a counter of up to four digits. With the default of 80 the prefix keeps at
			// most 75 characters, and "_9999" brings the name to 80 before the extension.
			if (result.Length > this.MaxFilenameLength - s_SpaceForRandomSuffix)
			{
				result = result.Substring(0, MaxFilenameLength - s_SpaceForRandomSuffix);
			}

			return result;
		}

		private string[] FindMatchingFilenames(string hashedRequest)
		{
			ArrayList filenames = new ArrayList();

			try
			{
				// The result is a prefix for a wildcard search, so a request with a type but no
				// label also finds files stored under any label. An empty hash lists every .csv
				// and .xml file in the directory. Both extensions are searched whatever SaveFormat
				// is, so files written in either format can be read.
				filenames.AddRange(System.IO.Directory.GetFiles(GetDirectory(), hashedRequest + "*.csv"));
				filenames.AddRange(System.IO.Directory.GetFiles(GetDirectory(), hashedRequest + "*.xml"));
			}
			catch (Exception ex)
			{
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, ex,"Exception while building file list."));
            }

            return (string[])filenames.ToArray(typeof(string));
		}

		private string GetUniqueFileName(string hashedRequest)
		{
			List<string> existing;
			if (!System.IO.Directory.Exists(GetDirectory()))
			{
				existing = new List<string>(new string[] { });
			}
			else
			{
				existing = new List<string>(System.IO.Directory.GetFiles(GetDirectory(), hashedRequest + "*" + GetExtension()));
			}

            // Counters start at 1 and the first unused one is taken, so gaps left by invalidated
            // files are reused. Only files with the current extension are compared, so a .csv and
            // an .xml file can carry the same counter.
            for (int attempt = 1; attempt < CalibrationDataFileSystemAdapter.s_RandomSuffixRange; attempt++)
            {
                string candidateName = Path.Combine(GetDirectory(), hashedRequest + "_" + attempt + GetExtension());
                // The comparison ignores case because Windows file names are case-insensitive.
                // Without it, a name differing only in case would count as free and overwrite the
                // existing file.
                if (existing.Find(delegate(string existingFile) { return existingFile.ToLowerInvariant().Equals(candidateName.ToLowerInvariant()); } ) == null)
                {
                    return candidateName;
                }
            }

            throw new DataComponentSerializationException(string.Format(Resources.CalDataUniqueFailure, CalibrationDataFileSystemAdapter.s_MaxUniquifyAttempts,hashedRequest));
        }

        private const string s_extension_csv = ".csv";
        private const string s_extension_xml = ".xml";
        private const int s_SpaceForRandomSuffix = 5;
        private const int s_RandomSuffixRange = 10000;
        private const int s_MaxUniquifyAttempts = 30;
        
        private string GetExtension()
		{
			switch (this.SaveFormat)
			{
				case SaveFormat.CSV:
					return CalibrationDataFileSystemAdapter.s_extension_csv;
				case SaveFormat.XML:
					return CalibrationDataFileSystemAdapter.s_extension_xml;
				default:
					// Unknown enum values fall back to XML.
					return CalibrationDataFileSystemAdapter.s_extension_xml;
			}
		}

		private CalibrationDataRequest ResolveRequest(object requestor, CalibrationDataRequest request, StorageFlags flags)
		{
			string subject_calibration = string.Empty;

			object v = request.SubjectOfCalibration;

			if (v == null)
			{
				throw new DataComponentSerializationException(string.Format(Resources.CalDataNullSOC));
			}

			// Only a non-empty string subject is accepted. Any other object type reaches the
			// CannotResolveSOC error below.
			if (v is string)
			{
				if (v as string == string.Empty)
				{
					throw new DataComponentSerializationException(string.Format(Resources.CalDataNullSOC));
				}

				subject_calibration = v as string;
			}

			if (subject_calibration == string.Empty)
			{
				throw new DataComponentSerializationException(string.Format(Resources.CalDataCannotResolveSOC, v));
			}

			string label = request.Label;

            // For Generic storage the label becomes "*", which HashRequest leaves out of the file
            // name, so files with any label match.
            if (flags == StorageFlags.Generic)
            {
                label = "*";
            }

			// A new request is returned, so the caller's request object is never modified.
			CalibrationDataRequest resolved = new CalibrationDataRequest(subject_calibration, label, request.Type, request.TimeStamp, request.Duration);

			return resolved;
		}

		private CalDataHeaderInfo[] LoadHeaders(object requestor, CalibrationDataRequest request, string[] filenames, bool fullHeaders)
		{
			ArrayList headers = new ArrayList();

			foreach (string filename in filenames)
			{
				CalDataHeaderInfo header = null;
				TmDataComponentSerializer serializer = this.GetSerializer(filename);
				using (FileStream file = File.OpenRead(filename))
				{
					// A null header is skipped, so that file is left out of matching and the
					// catalog. Open or read errors are not caught and end the whole load.
					header = (CalDataHeaderInfo)serializer.ReadHeader(requestor, file, fullHeaders);
					if (header != null)
					{
						header.SetAdapterFields(this.AdapterName, filename);
						headers.Add(header);
					}
				}
			}

			return (CalDataHeaderInfo[])(headers.ToArray(typeof(CalDataHeaderInfo)));
		}

		private void InvalidateFiles(CalDataHeaderInfo[] headers)
		{
			foreach (CalDataHeaderInfo header in headers)
			{
				this.InvalidateFile(header.Filename);
			}
		}

		private void InvalidateFile(string path)
		{
			lock (this)
			{
				// The raw setting is compared, not the decoded path. Only an empty string, which a
				// null assignment also produces, switches from moving to deleting.
				if (this.InvalidatedDataDirectory == String.Empty)
				{
					File.Delete(path);
				}
				else
				{
					System.IO.Directory.CreateDirectory(GetInvalidatedDirectory());
					string destination = Path.Combine(GetInvalidatedDirectory(), Path.GetFileName(path));
					// File.Move throws if the destination exists, so an earlier expired file with
					// the same name is deleted first and the newer one replaces it.
					if (File.Exists(destination))
					{
						File.Delete(destination);
					}
					File.Move(path, destination);
				}
			}
		}

		private CalDataHeaderInfo SelectHeader_BestMatch(object requestor, CalibrationDataRequest request, CalDataHeaderInfo[] headers)
		{
			int bestInIndex = -1;

			for (int i = 0; i < headers.Length; i++)
			{
				CalDataHeaderInfo header = headers[i];

				if (request.IsAMatch(header.SubjectOfCalibration, header.Label, header.TypeName, header.CreationTime, header.ExpiryTime))
				{
					// The comparison is strict, so on equal time stamps the first candidate stays.
					// CSV files are listed before XML files, so a CSV file wins such a tie. A
					// header without a TimeStamp reads as DateTime.MinValue and loses to any
					// stamped file.
					if (bestInIndex == -1 || header.CreationTime > headers[bestInIndex].CreationTime)
					{
                        Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "File chosen: time stamp is latest so far.", header.Filename));                        
                        bestInIndex = i;
					}
					else
					{
                        Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, "File rejected: time stamp is older than current best match.", header.Filename));
                    }
				}
			}

			if (bestInIndex != -1)
			{
				return headers[bestInIndex];
			}

			return null;
		}

		private CalDataHeaderInfo[] SelectHeader_AllMatches(object requestor, CalibrationDataRequest request, CalDataHeaderInfo[] headers)
		{
			ArrayList matches = new ArrayList();

			for (int i = 0; i < headers.Length; i++)
			{
				CalDataHeaderInfo header = headers[i];

				if (request.IsAffected(header.SubjectOfCalibration, header.Label, header.TypeName, header.CreationTime, header.ExpiryTime, true))
				{
					matches.Add(header);
				}
			}

			return (CalDataHeaderInfo[])(matches.ToArray(typeof(CalDataHeaderInfo)));
		}

		private CalDataHeaderInfo[] SelectHeader_AllAffected(object requestor, CalibrationDataRequest request, CalDataHeaderInfo[] headers)
		{
			ArrayList matches = new ArrayList();

			for (int i = 0; i < headers.Length; i++)
			{
				CalDataHeaderInfo header = headers[i];

				if (request.IsAffected(header.SubjectOfCalibration, header.Label, header.TypeName, header.CreationTime, header.ExpiryTime, false))
				{
					matches.Add(header);
				}
			}

			return (CalDataHeaderInfo[])(matches.ToArray(typeof(CalDataHeaderInfo)));
		}

		private object LoadData(string path, Type dataType)
		{
			TmDataComponentSerializer serializer = this.GetSerializer(path);
			// The type needs a public parameterless constructor and must derive from
			// CalibrationData, or creation or the cast throws.
			CalibrationData result = (CalibrationData)Activator.CreateInstance(dataType);
			serializer.ReadFile(path, result, false, null);

			return result;
		}

		private void StoreData(string filename, CalibrationData data)
		{
			// The lock serializes writes from this adapter instance. SaveToFile writes without it.
			lock (this)
			{
				TmDataComponentSerializer serializer = this.GetSerializer(filename);
				serializer.WriteFile(filename, data);
			}
		}

		private void BuildCatalog(CalDataHeaderInfo[] headers)
		{
			// A fresh data set replaces the old catalog, so files that are gone drop out.
			m_catalog = CalibrationDataManager.CreateFormattedDataSet();

            foreach (CalibrationDataFileSystemAdapter.CalDataHeaderInfo header in headers)
            {
                DataRow row = m_catalog.Tables[0].NewRow();
                header.LoadRow(row);
                m_catalog.Tables[0].Rows.Add(row);
            }
        }

		private TmDataComponentSerializer GetSerializer(string path)
		{
			// The extension is lower-cased, so ".XML" and ".Csv" work too. A new serializer is
			// made for each call, so format settings set on one never carry over to another.
			string ext = Path.GetExtension(path).ToLowerInvariant();
			TmDataComponentSerializer result = null;

			if (ext == CalibrationDataFileSystemAdapter.s_extension_csv)
			{
				result = new CalibrationDataCsvSerializer();
			}
			else if (ext == CalibrationDataFileSystemAdapter.s_extension_xml)
			{
				result = new CalibrationDataXmlSerializer();
			}
			else
			{
				throw new DataComponentSerializationException(string.Format(Resources.DataComponentBadFileExtension, ext));
			}

			result.EmptyFieldHandling = m_EmptyFieldHandling;
			result.RequireAllFields = m_RequireAllFields;
			return result;
		}

		private string GetDirectory()
		{
			// The directory tokens are decoded on every call, so changes to Directory take effect
			// at once.
			return CommonDirectories.DecodeDirectoryName(this.m_directory);
		}

		private string GetInvalidatedDirectory()
		{
			return CommonDirectories.DecodeDirectoryName(this.m_invalidatedDataDirectory);
		}

        

        /// <summary>
        /// Gets or sets the maximum number filename characters to use when 
        /// creating file based calibration data.  Values of 30 or less are ignored.
        /// </summary>
        /// <value>Maximum file name length (default = 80).</value>
        [DefaultValue(80)]
        [Description("Maximum number characters to use for calibration data filenames.")]
        public int MaxFilenameLength
        {
            get { return m_MaxFilenameLength; }
            set
            {
                // The limit is compared with s_MaxUniquifyAttempts (30), so values of 30 or less
                // leave the length unchanged.
                if (value > CalibrationDataFileSystemAdapter.s_MaxUniquifyAttempts)
                {
                    m_MaxFilenameLength = value;
                }
            }
        }

		/// <summary>
		/// Gets or sets the directory this adapter will read from and write to.
		/// </summary>
		/// <value>Directory (default={TmDeveloperData}\CalibrationData).</value>
		[DefaultValue(@"{TmDeveloperData}\CalibrationData")]
		[Description("The directory to use for loading and storing calibration data.")]
		[TypeConverter(typeof(CalibrationAdapterDirectoryNameConverter))]
		[Editor(typeof(System.Windows.Forms.Design.FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public string Directory
		{
			get { return this.m_directory; }
			set { m_directory = CommonDirectories.CheckPath(value, false); }
		}

        /// <summary>
        /// Gets or sets the format to use when serializing data.  XML is preferred,
        /// as loading CSV data requires the serializer to have extensive knowledge of 
        /// the object model being stored, while any object that supports serialization can 
        /// be stored in XML format.
        /// </summary>
		[DefaultValue(SaveFormat.XML)]
		public SaveFormat SaveFormat
		{
			get { return this.m_saveFormat; }
			set { this.m_saveFormat = value; }
		}

		/// <summary>
		/// Controls if this adapter should write data.
		/// </summary>
		[DefaultValue(true)]
		[Description("Controls if this adapter should write data.")]
		public bool PersistData
		{
			get { return m_persist; }
			set { m_persist = value; }
		}

		/// <summary>
		/// Directory to which invalidated and out-of-date data is moved.
		/// </summary>
		/// <remarks>
		/// If this value has the value string.Empty, then invalidated data will
		/// be deleted from disk rather than moved to a separate directory.  This
		/// can speed up the operation of this adapter and limit the number of 
		/// items the file system needs to maintain, but has the potential to 
		/// hide the presence of out-of-date calibration data.
		/// </remarks>
		[DefaultValue(@"{TmDeveloperData}\CalibrationData\ExpiredData")]
		[Description("Directory to which invalidated and expired data is moved.")]
		public string InvalidatedDataDirectory
		{
			get { return m_invalidatedDataDirectory; }
			set
			{
				if (value == null)
				{
					m_invalidatedDataDirectory = string.Empty;
				}
				else
				{
					m_invalidatedDataDirectory = value;
				}
			}
		}

		/// <summary>
		/// Determine how the adapter behaves when empty fields are encountered in an external file.
		/// </summary>
		[DefaultValue(EmptyFieldHandling.Error)]
		[Description("Determine how the adapter behaves when empty fields are encountered in an external file.")]
		public EmptyFieldHandling EmptyFieldHandling
		{
			get { return m_EmptyFieldHandling; }
			set { m_EmptyFieldHandling = value; }
		}

		/// <summary>
		/// Determine how the adapter behaves when not all fields are present in an external file.
		/// </summary>
		[DefaultValue(RequireAllFields.TableOnly)]
		[Description("Determine how the adapter behaves when not all fields are present in an external file.")]
		public RequireAllFields RequireAllFields
		{
			get { return m_RequireAllFields; }
			set { m_RequireAllFields = value; }
		}

		/// <summary>
		/// Allows derived adapter to save off cal data via a related data component adapter
		/// </summary>
		/// <param name="filename">Path to write calibration data to</param>
		/// <param name="calibrationData">Calibration data to write</param>
		/// <param name="version">Version of on-disk DataComponent format</param>
		public void SaveToFile(string filename, CalibrationData calibrationData, TmDataComponentSerializerVersion version)
		{
			TmDataComponentSerializer serializer = this.GetSerializer(filename);

			// The version is applied before writing, so the file is produced in the requested
			// header layout.
			serializer.Version = version;

			serializer.WriteFile(filename, calibrationData);
		}

		/// <summary>
		/// Allows the cal data component to load from a file directly
		/// </summary>
		/// <param name="filename">Path to Load cal data from</param>
		/// <param name="calibrationData">Cal data instance to load data into</param>
		public void LoadFromFile(string filename, CalibrationData calibrationData)
		{
			// TableOnly is passed explicitly here, so the adapter's RequireAllFields setting does
			// not apply.
			this.LoadFromFile(filename, calibrationData, null, RequireAllFields.TableOnly);
		}

		/// <summary>
		/// Loads cal data instance from a file
		/// </summary>
		/// <param name="filename">Path to Load cal data from</param>
		/// <param name="calibrationData">Cal data instance to load data into</param>
		/// <param name="nameRedirectionMap">XmlNodes with outer names that match nameRedirection root will be redirected to inner names designated by the function.</param>
		/// <param name="requireAllFields">How to handle missing fields in the incoming file</param>
		public void LoadFromFile(string filename, CalibrationData calibrationData, Func<string, DataNameRedirectionContext, string> nameRedirectionMap, RequireAllFields requireAllFields)
		{
			TmDataComponentSerializer serializer = this.GetSerializer(filename);

			serializer.RequireAllFields = requireAllFields;
			
			// True is passed where LoadData passes false.
			serializer.ReadFile(filename, calibrationData,true,nameRedirectionMap);
		}

		private class CalDataHeaderInfo
		{
			public string Filename;
			public string TypeAqn;
			public string TypeName;
			private readonly Hashtable HeaderFields = new Hashtable();

			public string SubjectOfCalibration
			{
				get { return (string)this.GetField("SubjectOfCalibration", string.Empty); }
			}

			public string Label
			{
				get { return (string)this.GetField("Label", string.Empty); }
			}

			public DateTime CreationTime
			{
				// The value is unboxed as DateTime, so whatever is stored under "TimeStamp" must
				// be a DateTime.
				get { return (DateTime)this.GetField("TimeStamp", default(DateTime)); }
			}

			public DateTime ExpiryTime
			{
				get { return (DateTime)this.GetField("Expiration", default(DateTime)); }
			}


			public static string[] GetStandardPropertyNames()
			{
				return new string[] { "UniqueIdentifier", "Version", "Description", "SubjectOfCalibration", "Label", "Agency", "ProcedureName", "ProcedureReference", "TimeStamp", "Expiration", "TraceabilityStatus", "EnvironmentalConditions" };
			}

			public static string[] GetHeaderPropertyNames()
			{
				return new string[] { "SubjectOfCalibration", "Label", "TimeStamp", "Expiration" };
			}

			public void LoadRow(DataRow row)
			{
				foreach (string key in this.HeaderFields.Keys)
				{
					// Every stored key must exist as a column in the catalog table, or the DataRow
					// indexer throws.
					row[key] = this.HeaderFields[key];
				}
			}

			public void SetAdapterFields(string adapterName, string filename)
			{
				this.Filename = filename;
				this.AddField("Adapter", adapterName);
				this.AddField("AdapterKey", filename);
			}

			public void SetFields(CalibrationData data, string aqn)
			{
				this.TypeAqn = aqn;
				if (this.TypeAqn != null)
				{
					this.TypeName = this.TypeAqn.Split(new char[] { ',' })[0];
				}

				this.SetTableFields(data);
			}

			private void SetTableFields(CalibrationData data)
			{
				this.AddField("SubjectOfCalibration", data.SubjectOfCalibration);
				this.AddField("Label", data.Label);
				this.AddField("Description", data.Description);
				this.AddField("Version", data.Version);
				this.AddField("Agency", data.Agency);
				this.AddField("Procedure", data.ProcedureName);
				this.AddField("ProcedureReference", data.ProcedureReference);
				this.AddField("TimeStamp", data.TimeStamp);
				this.AddField("Expiration", data.Expiration);
				this.AddField("Environment", data.EnvironmentalConditions);
				this.AddField("UniqueIdentifier", data.UniqueIdentifier);
				this.AddField("TraceabilityStatus", data.TraceabilityStatus);
				this.AddField("TypeName", this.TypeName);
				this.AddField("AssemblyName", this.TypeAqn);
				this.AddField("ResourceKind", ResourceKind.CalibrationData);
			}

			private void AddField(string fieldName, object data)
			{
				if (data != null)
				{
					// Null values are not stored, so a missing field falls back to the GetField
					// default. Hashtable.Add throws on a duplicate key, so each key may be added
					// only once per header; SetAdapterFields must run only once.
					this.HeaderFields.Add(fieldName, data);
				}
			}

			private object GetField(string fieldName, object defaultValue)
			{
				if (this.HeaderFields.ContainsKey(fieldName))
				{
					return this.HeaderFields[fieldName];
				}

				return defaultValue;
			}
		}

		private class CalibrationDataCsvSerializer : TmDataComponentCsvSerializer
		{
			private const string s_rootName = "DrivingData";
			private const string s_uniqueAttribute = "UniqueIdentifier";

			protected override string GetHeaderVersion()
			{
				switch (this.Version)
				{
					case TmDataComponentSerializerVersion.Version_1_0:
						return "Calibration Data Header,Version 1.0";
					case TmDataComponentSerializerVersion.Version_2_0:
						return "Calibration Data Header,Version 2.0";
					default:
						throw new NotSupportedException();
				}
			}

			protected override TmDataComponentSerializerVersion CheckHeaderVersion(string headerLine)
			{
				string pattern = "^Calibration Data Header,Version (.*)$";
				Match m = Regex.Match(headerLine, pattern);

				if (m.Success && m.Groups[1].Value == "1.0")
				{
					return TmDataComponentSerializerVersion.Version_1_0;
				}

				if (m.Success && m.Groups[1].Value == "2.0")
				{
					return TmDataComponentSerializerVersion.Version_2_0;
				}

				throw new DataComponentSerializationException(1, -1, string.Format(Resources.DataComponentCsvHeaderError, headerLine, this.GetHeaderVersion()));
			}

			protected override Type GetBaseType()
			{
				return typeof(CalibrationData);
			}

			public override object ReadHeader(object requestor, Stream file, bool fullHeader)
			{
				CalibrationData data = new CalibrationData();
				string typeName;

				if (this.InternalReadHeader(requestor, file, data, fullHeader, out typeName))
				{
					CalDataHeaderInfo header = new CalDataHeaderInfo();
					header.SetFields(data, typeName);
					return header;
				}

				return null;
			}

			protected override void WriteHeaderFixed(StreamWriter csvFile, TmDataComponent data)
			{
				CalibrationData cal = data as CalibrationData;

				if (this.Version == TmDataComponentSerializerVersion.Version_1_0)
				{
					// The version 1 layout starts with the assembly-qualified type name line.
					csvFile.WriteLine(data.GetType().AssemblyQualifiedName);
					this.WriteProperty(csvFile, TypeDescriptor.GetProperties(cal)[s_uniqueAttribute], cal.UniqueIdentifier, true);
					this.WriteProperties(csvFile, data, data.GetStandardProperties());
				}
				else if (this.Version == TmDataComponentSerializerVersion.Version_2_0)
				{
					// In version 2, a subject with exactly three comma-separated parts, such as
					// "A,B,C", is written as Manufacturer, Model and Serial. Any other subject is
					// written whole.
					string[] fields = cal.SubjectOfCalibration.Split(',');
					if (fields.Length == 3)
					{
						ManufacturerInformation mi = new ManufacturerInformation(fields[0], fields[1], fields[2]);
						this.WriteProperty(csvFile, mi, "Manufacturer");
						this.WriteProperty(csvFile, mi, "Model");
						this.WriteProperty(csvFile, mi, "Serial");
					}
					else
					{
						this.WriteProperty(csvFile, data, "SubjectOfCalibration");
					}

					this.WriteProperty(csvFile, data, "TimeStamp");
					this.WriteProperty(csvFile, data, "Expiration");
					this.WriteProperty(csvFile, cal.EnvironmentalConditions, "Temperature");
					this.WriteProperty(csvFile, cal.EnvironmentalConditions, "RelativeHumidity");
					this.WriteProperty(csvFile, cal.EnvironmentalConditions, "AtmosphericPressure");
					this.WriteProperty(csvFile, data, "Agency");
					this.WriteProperty(csvFile, data, "Label");
					this.WriteProperty(csvFile, data, "ProcedureName");
					this.WriteProperty(csvFile, data, "ProcedureReference");
					this.WriteProperty(csvFile, data, "TraceabilityStatus");
					this.WriteProperty(csvFile, data, "Description");
					this.WriteProperty(csvFile, data, "Version");
				}
				else
				{
					throw new NotSupportedException();
				}

				// Both versions end with the fixed values.
				this.WriteProperties(csvFile, data, data.FixedValues.GetProperties());
			}

			protected override string[] GetStandardPropertyNames()
			{
				return CalibrationDataFileSystemAdapter.CalDataHeaderInfo.GetStandardPropertyNames();
			}

			protected override string[] GetHeaderPropertyNames()
			{
				return CalibrationDataFileSystemAdapter.CalDataHeaderInfo.GetHeaderPropertyNames();
			}

			protected override string GetRootName()
			{
				return s_rootName;
			}
		}

		private class CalibrationDataXmlSerializer : TmDataComponentXmlSerializer
		{
			private const string s_rootName = "CalibrationData";
			private const string s_uniqueAttribute = "UniqueIdentifier";

			protected override Type GetBaseType()
			{
				return typeof(CalibrationData);
			}

			protected override void WriteCustomAttributes(XmlTextWriter xwriter, TmDataComponent data)
			{
				Guid uniqueId = ((CalibrationData)data).UniqueIdentifier;
				xwriter.WriteAttributeString(s_uniqueAttribute, new GuidConverter().ConvertToInvariantString(uniqueId));
			}

			protected override void ReadCustomAttributes(XmlTextReader xreader, object data, bool headerAttributesOptional)
			{
				if (xreader.MoveToAttribute("version"))
				{
					try
					{
						// The value is parsed as a number, so "2" and "2.0" both select version 2
						// and every other value fails. Without the attribute, Version keeps its
						// current value.
						double v = double.Parse(xreader.Value, CultureInfo.InvariantCulture);
						if (v == 2)
						{
							this.Version = TmDataComponentSerializerVersion.Version_2_0;
						}
						else
						{
							throw new FormatException();
						}
					}
					catch (Exception ex)
					{
						throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition, string.Format(Resources.DataComponentPropertySetError, "version", "", data.GetType()), ex);
					}
				}

				if (xreader.MoveToAttribute(s_uniqueAttribute))
				{
					string text = xreader.Value;
					Guid id = Guid.Empty;
					try
					{
						id = (Guid)new GuidConverter().ConvertFromInvariantString(text);
						((CalibrationData)data).SetUniqueIdentifier(id);
					}
					catch (Exception ex)
					{
						// If the text could not be converted, id is still Guid.Empty in this
						// message.
						throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition, string.Format(Resources.DataComponentPropertySetError, s_uniqueAttribute, id, data.GetType()), ex);
					}
				}
				else if (!headerAttributesOptional)
				{
					throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition, string.Format(Resources.DataComponentFailedToFindXmlAttribute, s_uniqueAttribute));
				}
			}

			public override object ReadHeader(object requestor, Stream file, bool fullHeader)
			{
				CalibrationData data = new CalibrationData();
				string typeName;

				if (this.InternalReadHeader(requestor, file, data, fullHeader, out typeName))
				{
					CalDataHeaderInfo header = new CalDataHeaderInfo();
					header.SetFields(data, typeName);
					return header;
				}

				return null;
			}

			protected override string[] GetStandardPropertyNames()
			{
				return CalibrationDataFileSystemAdapter.CalDataHeaderInfo.GetStandardPropertyNames();
			}

			protected override string[] GetHeaderPropertyNames()
			{
				return CalibrationDataFileSystemAdapter.CalDataHeaderInfo.GetHeaderPropertyNames();
			}

			protected override string GetRootName()
			{
				return s_rootName;
			}
		}
	}
}
