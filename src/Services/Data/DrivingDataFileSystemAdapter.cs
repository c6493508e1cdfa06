/*
 * Stores driving data and specification data components as CSV or XML files in a configurable
 * directory, and also exposes .csv and .xml manifest resources embedded in loaded assemblies. A
 * request resolves an identifier to a path or resource key, picks a serializer from the extension
 * plus the requested type or the content's first line or root element, and reads or writes the
 * component through that serializer. A catalog DataSet holds one row per readable file or resource
 * header and is rebuilt by Refresh. The first catalog build starts a file system watcher, so later
 * .csv or .xml changes trigger another Refresh. GetSerializer copies the adapter's empty-field and
 * required-field settings into every serializer it creates, and the catalog, store and delete
 * operations lock on the adapter instance.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Data.SqlClient;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMAdapters.Standard.Properties;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMAdapters.Services.Data;
using System.Collections;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    /// Summary description for DrivingDataFileSystemAdapter.
    /// </summary>
    public class DrivingDataFileSystemAdapter : TmDataAdapter
    {
        #region Subtypes...

        #region Internal Types...

        /// <summary>
        /// Collects one file's or resource's header values as name/value pairs so they can be
        /// copied into a catalog row. Each ReadHeader override below fills it through SetFields,
        /// and LoadHeaders then adds the adapter fields with SetAdapterFields.
        /// </summary>
        private class DrivingDataHeaderInfo
        {
            /// <summary>
            /// Keys are catalog column names: LoadRow writes each key into the row by name, so
            /// every key added here must exist as a column of the catalog table.
            /// </summary>
            private Hashtable HeaderFields = new Hashtable();
            public string Filename;
            /// <summary>
            /// Stays null when the aqn string contains no comma, and AddField then skips the
            /// AssemblyName entry.
            /// </summary>
            private string TypeAssemblyName;
            public string TypeClassName;

            public string Identifier
            {
                // Returns the identifier stored by SetAdapterFields, or an empty string if that
                // method has not run yet.
                get { return (string) GetField("Identifier", string.Empty); }
            }

            /// <summary>
            /// The CSV and XML serializers below return this list from GetStandardPropertyNames, so
            /// it must agree with the header properties they read.
            /// </summary>
            public static string[] GetStandardPropertyNames()
            {
                return new string[] {"Version", "Description"};
            }

            public static string[] GetHeaderPropertyNames()
            {
                // No extra header properties are defined, so both serializer kinds receive an
                // empty array.
                return new string[] {};
            }

            /// <summary>
            /// Copies only the fields that were added, so columns without an entry keep the row's
            /// default value, for example AssemblyName when the aqn had no comma.
            /// </summary>
            public void LoadRow(DataRow row)
            {
                foreach (string field in HeaderFields.Keys)
                    row[field] = HeaderFields[field];
            }

            /// <summary>
            /// Filename and AdapterKey both receive the disk path or the prefixed resource key, and
            /// GetTypeFromCatalog later matches on AdapterKey. AddField uses Hashtable.Add, which
            /// throws on a duplicate key, so this method and SetFields can each run only once per
            /// instance.
            /// </summary>
            public void SetAdapterFields(string adapterName, string filename, string identifier)
            {
                Filename = filename;
                AddField("Identifier", identifier);
                AddField("Adapter", adapterName);
                AddField("AdapterKey", filename);
            }

            public void SetFields(TmDataComponent data, string aqn)
            {
                // Keeps the first two comma-separated terms. For "Ns.MyData, MyAssembly,
                // Version=x", TypeClassName becomes "Ns.MyData" and TypeAssemblyName becomes
                // "MyAssembly"; any later terms are dropped.
                string[] terms = aqn.Split(',');
                if (terms.Length > 1)
                {
                    TypeClassName = terms[0].Trim();
                    TypeAssemblyName = terms[1].Trim();
                }
                else
                    TypeClassName = aqn;

                // The values are taken from the component that InternalReadHeader has just filled,
                // so this call only makes sense after the header has been read.
                SetTableFields(data);
            }

            private void SetTableFields(TmDataComponent data)
            {
                AddField("Description", data.Description);
                AddField("Version", data.Version);
                AddField("TypeName", TypeClassName);
                AddField("AssemblyName", TypeAssemblyName);
                // Every entry gets ResourceKind.DrivingData, including entries read by the
                // specification serializers.
                AddField("ResourceKind", ResourceKind.DrivingData);
            }

            private void AddField(string fieldName, Object data)
            {
                // Null values are not stored, which leaves the matching catalog column at its
                // default. A repeated field name throws ArgumentException from Hashtable.Add.
                if (data != null)
                    HeaderFields.Add(fieldName, data);
            }

            private object GetField(string fieldName, object defaultValue)
            {
                // Returns defaultValue for any field that was never added.
                if (HeaderFields.ContainsKey(fieldName))
                    return HeaderFields[fieldName];
                else
                    return defaultValue;
            }
        }

        /// <summary>
        /// CSV serializer for driving data. It fixes the header line text and the root name, and
        /// writes a fixed header made of the type name followed by the standard and fixed-value
        /// properties.
        /// </summary>
        private class DrivingDataCsvSerializer : TmDataComponentCsvSerializer
        {
		    /// <summary>
		    /// Must be the exact first line of a driving data CSV file. GetSerializer trims
		    /// trailing commas and spaces from a file's first line and compares it only with the
		    /// specification header, so every other first line falls through to this class.
		    /// </summary>
		    internal const string s_HeaderVersion = "Driving Data Header,Version 1.0";
		    internal const string s_rootName = "DrivingData";

		    protected override string GetHeaderVersion()
			{
				return s_HeaderVersion;
			}

		    protected override TmDataComponentSerializerVersion CheckHeaderVersion(string headerLine)
		    {
			    if (headerLine != s_HeaderVersion)
				    throw new DataComponentSerializationException(1, -1, string.Format(Resources.DataComponentCsvHeaderError, headerLine, GetHeaderVersion()));
			    return TmDataComponentSerializerVersion.Version_1_0;
		    }

		    protected override Type GetBaseType()
			{
				return typeof(DrivingData);
			}

			public override object ReadHeader(object requestor, Stream file, bool fullHeader)
			{
				// A scratch instance that only receives the header values. When InternalReadHeader
				// returns false, null is returned and LoadHeaders leaves the file out of the
				// catalog.
				DrivingData data = new DrivingData();
				string aqn;

				if(InternalReadHeader(requestor, file, data, fullHeader, out aqn) == false)
					return null;

				DrivingDataHeaderInfo info = new DrivingDataHeaderInfo();
				info.SetFields(data, aqn);
				return info;			
			}

			protected override void WriteHeaderFixed(StreamWriter csvFile, TmDataComponent data)
			{
				// This write order, type name line first, then standard properties, then fixed
				// values, is the layout the fixed header consists of.
				csvFile.WriteLine(GetPartialAqn(data.StructureTypename));
				WriteProperties(csvFile, data, data.GetStandardProperties());
				WriteProperties(csvFile, data, data.FixedValues.GetProperties());
			}

		    protected override string[] GetStandardPropertyNames()
			{
				return DrivingDataHeaderInfo.GetStandardPropertyNames();
			}

		    protected override string[] GetHeaderPropertyNames()
			{
				return DrivingDataHeaderInfo.GetHeaderPropertyNames();
			}

		    protected override string GetRootName()
			{
				return s_rootName;
			}
		}

		/// <summary>
		/// XML serializer for driving data. It adds no custom attributes on either write or read,
		/// so only what the base XML serializer handles is used. GetSerializer picks it for any XML
		/// document whose root element is not named SpecificationData.
		/// </summary>
		private class DrivingDataXmlSerializer : TmDataComponentXmlSerializer
		{
		    internal const string s_rootName = "DrivingData";
		    internal const string s_uniqueAttribute = "UniqueIdentifier";

		    protected override Type GetBaseType()
			{
				return typeof(DrivingData);
			}

		    /// <summary>
		    /// Writes nothing beyond the base class output.
		    /// </summary>
		    protected override void WriteCustomAttributes(XmlTextWriter xwriter, TmDataComponent data)
			{
			}

		    /// <summary>
		    /// Reads nothing beyond the base class input, whatever headerAttributesOptional says.
		    /// </summary>
		    protected override void ReadCustomAttributes(XmlTextReader xreader, object data, bool headerAttributesOptional)
			{
			}

			/// <summary>
			/// Uses the same header flow as the CSV serializer: read into a scratch DrivingData,
			/// then reduce it to a DrivingDataHeaderInfo for the catalog.
			/// </summary>
			public override object ReadHeader(object requestor, Stream file, bool fullHeader)
			{
				DrivingData data = new DrivingData();
				string aqn;

				if(InternalReadHeader(requestor, file, data, fullHeader, out aqn) == false)
					return null;

				DrivingDataHeaderInfo info = new DrivingDataHeaderInfo();
				info.SetFields(data, aqn);
				return info;			
			}

		    protected override string[] GetStandardPropertyNames()
			{
				return DrivingDataHeaderInfo.GetStandardPropertyNames();
			}

		    protected override string[] GetHeaderPropertyNames()
			{
				return DrivingDataHeaderInfo.GetHeaderPropertyNames();
			}

		    protected override string GetRootName()
			{
				return s_rootName;
			}
		}


		/// <summary>
		/// CSV serializer for specification data. It differs from the driving data CSV serializer
		/// only in header line, base type and root name. It is chosen when a CSV file's trimmed
		/// first line equals s_HeaderVersion, or when the requested type derives from
		/// SpecificationData.
		/// </summary>
		private class SpecificationDataCsvSerializer : TmDataComponentCsvSerializer
		{
		    /// <summary>
		    /// GetSerializer compares a CSV file's first line against this text to recognise
		    /// specification data.
		    /// </summary>
		    internal const string s_HeaderVersion = "Specification Data Header,Version 1.0";
		    internal const string s_rootName = "SpecificationData";

		    protected override string GetHeaderVersion()
			{
				return s_HeaderVersion;
			}

		    protected override TmDataComponentSerializerVersion CheckHeaderVersion(string headerLine)
		    {
			    if (headerLine != s_HeaderVersion)
				    throw new DataComponentSerializationException(1, -1, String.Format(Resources.DataComponentCsvHeaderError, headerLine, GetHeaderVersion()));
			    return TmDataComponentSerializerVersion.Version_1_0;
		    }

		    protected override Type GetBaseType()
			{
				return typeof(SpecificationData);
			}

			public override object ReadHeader(object requestor, Stream file, bool fullHeader)
			{
				DrivingData data = new DrivingData();
				string aqn;

				if(InternalReadHeader(requestor, file, data, fullHeader, out aqn) == false)
					return null;

				DrivingDataHeaderInfo info = new DrivingDataHeaderInfo();
				info.SetFields(data, aqn);
				return info;			
			}

			/// <summary>
			/// Specification CSV files get the same fixed header layout as driving data files: type
			/// name, then standard properties, then fixed values.
			/// </summary>
			protected override void WriteHeaderFixed(StreamWriter csvFile, TmDataComponent data)
			{
				csvFile.WriteLine(GetPartialAqn(data.StructureTypename));
				WriteProperties(csvFile, data, data.GetStandardProperties());
				WriteProperties(csvFile, data, data.FixedValues.GetProperties());
			}

		    protected override string[] GetStandardPropertyNames()
			{
				return DrivingDataHeaderInfo.GetStandardPropertyNames();
			}

		    protected override string[] GetHeaderPropertyNames()
			{
				return DrivingDataHeaderInfo.GetHeaderPropertyNames();
			}

		    protected override string GetRootName()
			{
				return s_rootName;
			}
		}

		/// <summary>
		/// XML serializer for specification data. It is chosen when the document's root element is
		/// named SpecificationData, or when the requested type derives from SpecificationData.
		/// </summary>
		private class SpecificationDataXmlSerializer : TmDataComponentXmlSerializer
		{
		    /// <summary>
		    /// GetSerializer compares the XML root element name with this value when it has no type
		    /// to go by.
		    /// </summary>
		    internal const string s_rootName = "SpecificationData";
		    internal const string s_uniqueAttribute= "UniqueIdentifier";

		    protected override Type GetBaseType()
			{
				return typeof(SpecificationData);
			}

		    protected override void WriteCustomAttributes(XmlTextWriter xwriter, TmDataComponent data)
			{
			}

		    protected override void ReadCustomAttributes(XmlTextReader xreader, object data, bool headerAttributesOptional)
			{
			}

			public override object ReadHeader(object requestor, Stream file, bool fullHeader)
			{
				// The header is read into a SpecificationData scratch instance, then reduced to
				// DrivingDataHeaderInfo, the single header form the catalog uses.
				SpecificationData data = new SpecificationData();
				string aqn;

				if(InternalReadHeader(requestor, file, data, fullHeader, out aqn) == false)
					return null;

				DrivingDataHeaderInfo info = new DrivingDataHeaderInfo();
				info.SetFields(data, aqn);
				return info;			
			}

		    protected override string[] GetStandardPropertyNames()
			{
				return DrivingDataHeaderInfo.GetStandardPropertyNames();
			}

		    protected override string[] GetHeaderPropertyNames()
			{
				return DrivingDataHeaderInfo.GetHeaderPropertyNames();
			}

		    protected override string GetRootName()
			{
				return s_rootName;
			}
		}
        #endregion

        /// <summary>
        /// Instance data stored with adapter instance.
        /// </summary>

	        public class InstanceDataInfo : TmDataAdapter.InstanceDataInfo
	        {
	            /// <summary>
	            /// Supplies the Select_Editor drop-down list. The list depends on the instance's
	            /// Save_Format, so the ExcelName editor is offered only for CSV.
	            /// </summary>
	            internal class EditorTypeConverter : TypeConverter
	            {
	                public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
	                {
	                    // Expects context.Instance to be the InstanceDataInfo being edited, and
	                    // reads its Save_Format to choose between the XML and CSV lists.
	                    DrivingDataFileSystemAdapter.InstanceDataInfo parentData = context.Instance as DrivingDataFileSystemAdapter.InstanceDataInfo;
	                    if (parentData.Save_Format == SaveFormat.XML)
	                        return new StandardValuesCollection(m_editorsSupportedXml);
	                    else
	                        return new StandardValuesCollection(m_editorsSupportedCsv);
	                }

	                public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
	                {
	                    return true;
	                }

	                public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
	                {
	                    // Being exclusive limits a property grid to the listed editors and allows
	                    // no typed-in value.
	                    return true;
	                }
	            }

		    /// <summary>
		    /// Starts as "Internal", which appears in both the CSV and the XML editor list.
		    /// </summary>
		    private string editorSelected = "Internal";
    
		    /// <summary>
		    /// CreateData passes this name through ResolveIdentifier, so it is cleaned and cut to
		    /// MaxFilenameLength before the extension of the chosen Save_Format is added.
		    /// </summary>
		    [Description("The file name (without extensions) to save driving data in.")]
	            public string File_Name
	            {
	                get { return m_filename; }
	                set { m_filename = value; }
	            }


		    private string m_filename = "Data1";

		    /// <summary>
		    /// RefreshProperties.All makes a property grid re-read every property after a change,
		    /// so Select_Editor shows its adjusted value and list after a format switch.
		    /// </summary>
		    [RefreshProperties(RefreshProperties.All)]
		    [Description("The file type to save driving data in.")]
		    public SaveFormat Save_Format
		    {
			    get { return m_saveFormat; }
			    set
			    {
				    m_saveFormat = value;
				    // Switching to XML replaces ExcelName with NotepadName because the XML list
				    // lacks ExcelName. Switching to CSV keeps the current editor, since every XML
				    // choice is also a CSV choice.
				    if (m_saveFormat == SaveFormat.XML)
				    {
					    if (editorSelected == ExcelName)
							editorSelected = NotepadName;
				    }
			    }
		    }

		    /// <summary>
		    /// Defaults to XML, matching the adapter's own default format.
		    /// </summary>
		    SaveFormat m_saveFormat = SaveFormat.XML;
    
		    /// <summary>
		    /// The TypeConverter limits the values to EditorTypeConverter's list for the current
		    /// Save_Format.
		    /// </summary>
		    [Description("The editor to select.")]
		    [TypeConverter(typeof(DrivingDataFileSystemAdapter.InstanceDataInfo.EditorTypeConverter))]
		    [Browsable(true)]
		    public override string Select_Editor
		    {
			    get { return editorSelected; }
			    set { editorSelected = value; }
		    }
	    }

		#endregion

        #region Statics & constants...

        /// <summary>
        /// These names serve both as the switch labels in EditDataByKey and as the program names
        /// handed to Process.Start there.
        /// </summary>
        private const string ExcelName = "Excel";
        private const string NotepadName = "Notepad";
        private const string s_extension_csv = ".csv";
        private const string s_extension_xml = ".xml";
        /// <summary>
        /// Editor lists by file kind: GetEditorsSupported picks one by key, and EditorTypeConverter
        /// picks one by save format.
        /// </summary>
        private static readonly string[] m_editorsSupportedCsv = {"Internal", NotepadName, ExcelName};
        private static readonly string[] m_editorsSupportedXml = {"Internal", NotepadName };

        #endregion

        #region Member fields...

        /// <summary>
        /// Null until the first Refresh, which GetCatalog triggers on demand. Its first build also
        /// starts the file watcher.
        /// </summary>
        private DataSet m_catalog;
        /// <summary>
        /// The CSV list is the larger one, and GetDataInfo hands it to a new InstanceDataInfo as
        /// EditorsSupported.
        /// </summary>
        private readonly string[] m_editorsSupportedAll = m_editorsSupportedCsv;
        private string m_editorSelected = "Internal";
        private bool m_needsRefresh = true;
        private bool m_AutoCatalogRefresh = true;

        /// <summary>
        /// Kept undecoded; GetDirectory runs it through CommonDirectories.DecodeDirectoryName every
        /// time a path is built, so a change takes effect on the next call.
        /// </summary>
        private string m_directory = @"{TmDeveloperData}\DrivingData";

        /// <summary>
        /// GetSerializer copies this into each serializer it creates. CreateData switches it to
        /// Coerce only for the duration of its own write.
        /// </summary>
        private EmptyFieldHandling m_EmptyFieldHandling = EmptyFieldHandling.LeaveNull;

        /// <summary>
        /// Created by GetDataInfo, or replaced by the info object passed into CreateData.
        /// </summary>
        private InstanceDataInfo m_instanceDataInfo;
        /// <summary>
        /// The MaxFilenameLength setter accepts only values above 30, so this never drops below 31
        /// after the default.
        /// </summary>
        private int m_MaxFilenameLength = 80;
        private bool m_persist = true;
        private RequireAllFields m_RequireAllFields = RequireAllFields.TableOnly;
        /// <summary>
        /// Selects the extension SetData writes with and the extension FindFilename tries first.
        /// CreateData overwrites it with the instance's Save_Format.
        /// </summary>
        private SaveFormat m_saveFormat = SaveFormat.XML;

        #region Fields for monitoring external changes...

        /// <summary>
        /// Created by SubscribeFileChangeEvents and disposed by UnsubscribeFileChangeEvents.
        /// </summary>
        private DataFileSystemWatcher fileSystemWatcher;
        /// <summary>
        /// True while HandleFileChanged runs; UnsubscribeFileChangeEvents waits when it sees this
        /// flag set.
        /// </summary>
        private bool m_IsHandlingFileChanged;

        #endregion

        #endregion

        #region Public members...

        #region Public properties...

        /// <summary>
        /// Indicates that an operation effecting the data catalog has occurred and this adapter should be refreshed.
        /// </summary>
        public override bool NeedsRefresh
        {
            // Starts true and is cleared only by a Refresh that finishes building the catalog.
            get { return m_needsRefresh; }
        }

	    protected override string EditorSelected
	    {
		    get { return m_editorSelected; }
		    set { m_editorSelected = value; }
	    }

        #endregion

        #region Public methods...

        /// <summary>
        /// Resolves an identifier to a disk file or embedded resource and loads it as the requested
        /// type. Types that are neither data components nor components get null. Not-found and
        /// serialization errors pass through unchanged, and any other failure is wrapped.
        /// </summary>
        protected override object GetData(object requestor, string identifier, Type type)
        {
            if (!(type.IsSubclassOf(typeof (TmDataComponent)) ||
                  type.IsSubclassOf(typeof (TmComponent))))
                return null;

            Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                              new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                               "Driving data file system adapter - data request: {0}.", identifier));
            string path = null;
            try
            {
                // This throw is inside the try, so it reaches the general catch below and is
                // rethrown as a DataComponentSerializationException.
                if (identifier == null)
                    throw new ArgumentNullException("request");

                // A long name is cut to MaxFilenameLength characters here, while resource
                // identifiers pass through uncut.
                string resolvedIdentifier = ResolveIdentifier(requestor, identifier);

                // Returns null when neither the .xml nor the .csv file exists.
                path = FindFilename(resolvedIdentifier);
        
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                  new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                                   "Driving data file system adapter - request resolved: {0}.",
                                                   path ?? "<file not found>"));

                // Resource keys skip the File.Exists check because they name an embedded stream
                // rather than a disk file.
                if (path == null || (!path.StartsWith(FileResourceIdentifier) && !File.Exists(path)))
                {
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                      new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                                       "Driving data file system adapter - no files match request."));
                    throw new DataComponentNotFoundException(
                        string.Format(Resources.DataComponentDataNotFound2, identifier, GetDirectory()));
                }

                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                  new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                                   "Driving data file system adapter - found file: {0}.", path));

                object data = LoadData(requestor, path, type);

                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                  new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                                   "Driving data file system adapter - data loaded."));
                return data;
            }
            catch (DataComponentNotFoundException)
            {
                // Not-found and serialization errors keep their own types so callers can tell them
                // apart; only other exceptions are wrapped.
                throw;
            }
            catch (DataComponentSerializationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Wraps the failure as the inner exception and adds the path as Location when one
                // was resolved.
                DataComponentSerializationException x = new DataComponentSerializationException(string.Empty, ex);
                if (path != null)
                    x.Location = path;
                throw x;
            }
        }

        /// <summary>
        /// Treats the key as a full path or resource key already, so no resolution or search takes
        /// place. LoadData receives a null requestor, which makes a resource lookup start at the
        /// data type's assembly.
        /// </summary>
        protected override object GetDataByKey(string adapterDataKey, Type type)
        {
            if (!(type.IsSubclassOf(typeof (TmDataComponent)) || type.IsSubclassOf(typeof(TmComponent))))
                return null;

            try
            {
                return LoadData(null, adapterDataKey, type);
            }
            catch (DataComponentSerializationException e)
            {
                // Sets Location on the existing exception and rethrows it, which keeps its
                // original stack trace.
                e.Location = adapterDataKey;
                throw;
            }
            catch (Exception ex)
            {
                throw new DataComponentSerializationException(string.Empty, ex) { Location = adapterDataKey };
            }
        }

        /// <summary>
        /// Returns false without writing when PersistData is off. The path uses the current
        /// SaveFormat's extension: an identifier cleaned to Run1 with XML format becomes
        /// &lt;directory&gt;\Run1.xml. Unlike GetData, no existing file with the other extension is
        /// looked up.
        /// </summary>
        protected override bool SetData(object requestor, string identifier, object data)
        {
            if (!PersistData)
                return false;

            string filename = ResolveIdentifier(requestor, identifier);
            string path = System.IO.Path.Combine(GetDirectory(), filename) + GetExtension();
            SetDataByKey(path, data);
            return true;
        }

        /// <summary>
        /// Accepts only TmDataComponent instances; any other object raises ArgumentException naming
        /// both the actual and the expected type.
        /// </summary>
        protected override void SetDataByKey(string adapterDataKey, object data)
        {
            if (data == null)
                throw new ArgumentNullException("drivingData");

            TmDataComponent dataComponent = data as TmDataComponent;
            if (dataComponent == null)
            {
                string message = string.Format(Resources.DataComponentInvalidDataType, data.GetType(),
                                               typeof (TmDataComponent));
                throw new ArgumentException(message);
            }

            StoreData(adapterDataKey, dataComponent);
        }

        /// <summary>
        /// Rebuilds the catalog from every .csv and .xml file in the directory plus the embedded
        /// resources. Any error is traced and swallowed, so the previous catalog and a true
        /// NeedsRefresh stay in place.
        /// </summary>
        protected override void Refresh()
        {
            lock (this)
            {
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                  new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                                   "Driving data file system adapter - refresh started."));

                try
                {
                    // An empty base name makes the search pattern match every file with either
                    // extension.
                    string[] filenames = FindFilenames(string.Empty);
                    DrivingDataHeaderInfo[] headers = LoadHeaders(null, filenames, true);
                    BuildCatalog(headers);
                    // Cleared only after BuildCatalog succeeds, so a failure anywhere above leaves
                    // NeedsRefresh true.
                    m_needsRefresh = false;
                    OnCatalogChanged();

                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                      new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                                       "Driving data file system adapter - refresh complete."));
                }
                catch (Exception e)
                {
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo,
                                      new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Error, e,
                                                       "Driving data file system adapter - refresh failed."));
                }
            }
        }

        /// <summary>
        /// Builds the catalog on first use. Refresh takes the same lock again, which the monitor
        /// allows on the same thread. If that first Refresh fails before building anything, null is
        /// returned.
        /// </summary>
        protected override DataSet GetCatalog()
        {
            lock (this)
            {
                if (m_catalog == null)
                    Refresh();

                return m_catalog;
            }
        }

        /// <summary>
        /// Refreshes only when a file was actually deleted, so the catalog drops the removed entry.
        /// </summary>
        protected override bool RemoveDataByKey(string adapterDataKey)
        {
            if (RemoveFile(adapterDataKey))
            {
                Refresh();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the identifier the same way GetData does. When FindFilename returns null, or
        /// the key names a resource that has no disk file, RemoveFile returns false and no refresh
        /// happens.
        /// </summary>
        protected override bool RemoveData(object requestor, string identifier, Type type)
        {
            if (!(type.IsSubclassOf(typeof (TmDataComponent)) ||
                  type.IsSubclassOf(typeof(TmComponent))))
                return false;

            if (identifier == null)
                throw new ArgumentNullException("identifier");

            string filename = ResolveIdentifier(requestor, identifier);
            string path = FindFilename(filename);
            if (RemoveFile(path))
            {
                Refresh();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the object once and then returns the same instance on every call, including an
        /// instance replaced by CreateData.
        /// </summary>
        protected override TmDataAdapter.InstanceDataInfo GetDataInfo()
        {
            if (m_instanceDataInfo == null)
            {
                m_instanceDataInfo = new InstanceDataInfo();
                m_instanceDataInfo.AdapterName = AdapterName;
                m_instanceDataInfo.Select_Editor = m_editorSelected;
                m_instanceDataInfo.EditorsSupported = m_editorsSupportedAll;
            }

            return m_instanceDataInfo;
        }

        /// <summary>
        /// Creates a new component with one row, writes it under File_Name with the chosen format's
        /// extension, refreshes the catalog and returns the path. It returns an empty string for
        /// unsupported types and null when the user declines to overwrite.
        /// </summary>
        protected override string CreateData(object requestor, Type type, TmDataAdapter.InstanceDataInfo info)
        {
            if (!(type.IsSubclassOf(typeof (TmDataComponent)) ||
                  type.IsSubclassOf(typeof (TmComponent))))
                return string.Empty;

            // The cast requires the info to be this adapter's InstanceDataInfo. Copying
            // Save_Format also changes the adapter-wide format used by later SetData and
            // FindFilename calls.
            m_instanceDataInfo = (InstanceDataInfo) info;
            m_saveFormat = m_instanceDataInfo.Save_Format;

            // The row is added before saving so the new file holds a row of default values.
            TmDataComponent newData = CreateDataInstance(requestor, type);

            // Save first row to make validation, etc easier
            newData.AddRow();


            string filename = ResolveIdentifier(requestor, m_instanceDataInfo.File_Name);
            string path = System.IO.Path.Combine(GetDirectory(), filename) +
                          GetExtension(m_instanceDataInfo.Save_Format);

            if (File.Exists(path))
            {
                // Asks through the UIManager service: OK proceeds to overwrite, and Cancel ends
                // with a null result and nothing written.
                UIManager uiManager = (UIManager) GetService(typeof (UIManager));
                string message = string.Format("File '{0}' already exists, overwrite?", path);
                DialogResult result = uiManager.ShowMessage(this, message, string.Empty, MessageBoxButtons.OKCancel,
                                                            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2,
                                                            0);
                if (result == DialogResult.Cancel)
                    return null;
            }

            // When new driving data instance is created add a single row
            // containing the default value of each field.
            // Since we are creating it we need to ensure non-null values

            EmptyFieldHandling tempEmptyField = this.m_EmptyFieldHandling;
            // Must be set before SetDataByKey because GetSerializer copies the current mode into
            // the serializer it creates. The finally block restores the configured mode even if
            // the write throws.
            this.m_EmptyFieldHandling = EmptyFieldHandling.Coerce;
            try
            {
                SetDataByKey(path, newData);
            }
            finally
            {
                this.m_EmptyFieldHandling = tempEmptyField;
            }

            // Rebuilds the catalog so the new file appears in it.
            Refresh();
            OnCatalogChanged();

            return path;
        }

        /// <summary>
        /// Starts an external program, named by the editor constant, with the key as its argument.
        /// "Internal" and any unknown editor fall to the default case and do nothing here.
        /// </summary>
        protected override void EditDataByKey(object requestor, string adapterDataKey, string editor)
        {
            switch (editor)
            {
                case NotepadName:
                    Process.Start(NotepadName, adapterDataKey);
                    break;
                case ExcelName:
                    // Keys ending in .xml are refused for the ExcelName editor, which matches its
                    // absence from m_editorsSupportedXml.
                    if (adapterDataKey.EndsWith(s_extension_xml))
                        throw new DataComponentException(string.Format(Resources.DataComponentInvalidFileType,
                                                                                s_extension_xml));
                    // The quotes keep a path that contains spaces together as one argument.
                    adapterDataKey = '\"' + adapterDataKey + '\"';

                    Process.Start(ExcelName, adapterDataKey);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Any occurrence of ".csv" in the trimmed key selects the CSV list, not only one at the
        /// end. Every other key, including resource keys ending in .xml, gets the XML list.
        /// </summary>
        protected override string[] GetEditorsSupported(string adapterDataKey)
        {
            adapterDataKey = adapterDataKey.Trim();
            if (adapterDataKey.LastIndexOf(s_extension_csv) != -1)
                return m_editorsSupportedCsv;
            else
                return m_editorsSupportedXml;
        }

        /// <summary>
        /// Validates by fully loading the data. A null type gives NotFound, an unsupported type
        /// gives null, a successful load gives Valid, and a DataComponentSerializationException
        /// gives Invalid with its message. Exceptions of other types propagate to the caller.
        /// </summary>
        protected override LibraryManager.ValidationData ValidateDataByKey(object requestor, string adapterDataKey, Type type)
        {
            if(type == null)
                return new LibraryManager.ValidationData(LibraryManager.ValidationDataStatus.NotFound, 
                    string.Empty, 
                    this.AdapterName, 
                    adapterDataKey,
                    new LibraryManager.ValidationDataInfo("Adapter key invalid"));

            if (!(type.IsSubclassOf(typeof (TmDataComponent)) ||
                  type.IsSubclassOf(typeof (TmComponent))))
                return null;

            LibraryManager.ValidationData data;

            try
            {
                // The loaded object is discarded; only whether loading succeeds matters.
                GetDataByKey(adapterDataKey, type);
                data = new LibraryManager.ValidationData(LibraryManager.ValidationDataStatus.Valid, 
                    type.FullName, 
                    this.AdapterName, 
                    adapterDataKey);
            }
            catch (DataComponentSerializationException e)
            {
                data = new LibraryManager.ValidationData(LibraryManager.ValidationDataStatus.Invalid,
                    type.FullName,
                    this.AdapterName,
                    adapterDataKey,
                    new LibraryManager.ValidationDataInfo(e.Message));
            }

            return data;
        }

        #endregion

        #region Public attributes...

        /// <summary>
        /// Maximum number of characters to use for driving data filenames
        /// </summary>
        [Description("Maximum number characters to use for driving data filenames.")]
        [DefaultValue(80)]
        public int MaxFilenameLength
        {
            get { return m_MaxFilenameLength; }
            set
            {
                // Values of 30 or less are ignored without error, keeping the previous length.
                if (value > 30)
                    m_MaxFilenameLength = value;
            }
        }

        /// <summary>
        /// Directory where driving data is saved
        /// </summary>
        [Editor(typeof (FolderNameEditor), typeof (System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof (DrivingAdapterDirectoryNameConverter))]
        [Description("The directory to use for loading and storing driving data.")]
        [DefaultValue(@"{TmDeveloperData}\DrivingData")]
        public string Directory
        {
            get { return m_directory; }
            set
            {
                // Rebuilds the catalog right away only if one already exists and
                // AutoCatalogRefresh is on. Otherwise the next GetCatalog builds it from the new
                // directory.
                m_directory = CommonDirectories.CheckPath(value, false);

                if (AutoCatalogRefresh && m_catalog != null)
                {
                    Refresh();
                    OnCatalogChanged();
                }
            }
        }

        /// <summary>
        /// Save format
        /// </summary>
        [DefaultValue(SaveFormat.XML)]
        public SaveFormat SaveFormat
        {
            // Read by SetData for the extension and by FindFilename for the search order;
            // CreateData overwrites it from the instance info.
            get { return m_saveFormat; }
            set { m_saveFormat = value; }
        }

        /// <summary>
        /// To persist data or not
        /// </summary>
        [Description("Controls if this adapter should write data.")]
        [DefaultValue(true)]
        public bool PersistData
        {
            get { return m_persist; }
            set { m_persist = value; }
        }

        /// <summary>
        /// How empty fields should be handled
        /// </summary>
        [Description("Determine how the adapter behaves when empty fields are encountered in an external file.")]
        [DefaultValue(EmptyFieldHandling.LeaveNull)]
        public EmptyFieldHandling EmptyFieldHandling
        {
            // Takes effect only for serializers that GetSerializer creates after the change, since
            // each one copies the value when it is created.
            get { return m_EmptyFieldHandling; }
            set { m_EmptyFieldHandling = value; }
        }

        /// <summary>
        /// Whether all fields must be included in a table to parse any data
        /// </summary>
        [DefaultValue(RequireAllFields.TableOnly)]
        [Description("Determine how the adapter behaves when not all fields are present in an external file.")]
        public RequireAllFields RequireAllFields
        {
            // Copied into each new serializer in the same way as EmptyFieldHandling.
            get { return m_RequireAllFields; }
            set { m_RequireAllFields = value; }
        }

        /// <summary>
        /// Whether or not the catalog (the contents of the specified directory) for this adapter should be automatically
        /// refreshed once the specified directory changes (creating, deleting, renaming or modifying files with
        /// compatible types).
        /// </summary>
        [Description("Enables refreshing adapter catalog if data files change (new, edited, renamed)")]
        [DefaultValue(true)]
        public bool AutoCatalogRefresh
        {
            // Turning this off disposes the watcher at once. Turning it back on starts no watcher,
            // because BuildCatalog subscribes only while the catalog is still null.
            get { return m_AutoCatalogRefresh; }
            set
            {
                m_AutoCatalogRefresh = value;
                if (!m_AutoCatalogRefresh)
                {
                    UnsubscribeFileChangeEvents();
                }
            }
        }

        #endregion

        #endregion

        #region Private and internal members...

        #region Private methods...

        /// <summary>
        /// Scans the catalog rows for an AdapterKey equal to the key, joins the row's TypeName and
        /// AssemblyName as "TypeName, AssemblyName", and passes that to GetType(string). Returns
        /// null when no row matches.
        /// </summary>
        private Type GetTypeFromCatalog(string adapterDataKey)
        {
            DataSet catalog = GetCatalog();
            foreach (DataRow row in catalog.Tables[0].Rows)
            {
                if ((string) row["AdapterKey"] == adapterDataKey)
                    return GetType((string) row["TypeName"] + ", " + (string) row["AssemblyName"]);
            }

            return null;
        }

        private string GetExtension()
        {
            // Uses the adapter-wide SaveFormat property.
            return GetExtension(SaveFormat);
        }

        private string GetExtension(SaveFormat format)
        {
            switch (format)
            {
                case SaveFormat.CSV:
                    return s_extension_csv;
                case SaveFormat.XML:
                    return s_extension_xml;
                // Any format other than CSV or XML falls back to the .xml extension.
                default:
                    return s_extension_xml;
            }
        }

        /// <summary>
        /// Collects the CSV files first and then the XML files whose names start with baseName.
        /// Returns an empty array when the decoded directory does not exist.
        /// </summary>
        private string[] FindFilenames(string baseName)
        {
            ArrayList filenames = new ArrayList();

            if (System.IO.Directory.Exists(GetDirectory()))
            {
                string[] intermediateFilenames;
                // Directory.GetFiles with a three-letter extension pattern also matches longer
                // extensions, so "*.csv" can return a .csvx file; the EndsWith checks below drop
                // those.
                intermediateFilenames = System.IO.Directory.GetFiles(GetDirectory(), baseName + "*" + s_extension_csv);
                // weed out any file names that don't have the exact desired extension.
                foreach (string filename in intermediateFilenames)
                {
                    if (filename.EndsWith(s_extension_csv))
                        filenames.Add(filename);
                }

                intermediateFilenames = System.IO.Directory.GetFiles(GetDirectory(), baseName + "*" + s_extension_xml);
                // weed out any file names that don't have the exact desired extension.
                foreach (string filename in intermediateFilenames)
                {
                    if (filename.EndsWith(s_extension_xml))
                        filenames.Add(filename);
                }
            }

            return (string[]) filenames.ToArray(typeof(String));
        }

        /// <summary>
        /// Tries the save format's extension first and the other one second. With Run1.csv and
        /// Run1.xml both present, CSV format returns Run1.csv and XML format returns Run1.xml.
        /// Resource keys are returned unchanged, and null means neither file exists.
        /// </summary>
        private string FindFilename(string resolvedIdentifer)
        {
            if (resolvedIdentifer.StartsWith(FileResourceIdentifier))
                return resolvedIdentifer;

            // XML comes first for every format except CSV.
            string[] extensions = {s_extension_xml, s_extension_csv};
            if (m_saveFormat == SaveFormat.CSV)
                extensions = new string[] {s_extension_csv, s_extension_xml};

            string path = System.IO.Path.Combine(GetDirectory(), resolvedIdentifer) + extensions[0];
            if (File.Exists(path))
                return path;

            path = System.IO.Path.Combine(GetDirectory(), resolvedIdentifer) + extensions[1];
            if (File.Exists(path))
                return path;

            return null;
        }

        private string ResolveIdentifier(object requestor, string identifier)
        {
            // The identifier is first passed through CleanString; a resource key keeps its full
            // length after that.
            string filename = CleanString(identifier);
            if (filename.StartsWith(FileResourceIdentifier))
                return filename;

            // With the default MaxFilenameLength of 80, a 100-character name keeps only its first
            // 80 characters.
            if (filename.Length > MaxFilenameLength)
                filename = filename.Substring(0, MaxFilenameLength);
            return filename;
        }

        /// <summary>
        /// Reads the headers of the given files, then of every embedded .csv or .xml resource in
        /// the current domain's assemblies. A file is skipped when no serializer can be chosen for
        /// it, but errors from opening or reading a file propagate to Refresh, which traces them
        /// and keeps the previous catalog.
        /// </summary>
        private DrivingDataHeaderInfo[] LoadHeaders(object requestor, string[] filenames, bool fullHeaders)
        {
            ArrayList infos = new ArrayList();

            foreach (string filename in filenames)
            {
                DrivingDataHeaderInfo info = null;
                TmDataComponentSerializer serializer = null;
                try
                {
                    serializer = GetSerializer(filename, null);
                }
                catch
                {
                    // A file whose serializer can't be chosen, such as an empty CSV or malformed
                    // XML, is left out of the catalog.
                    continue;
                }
                if (serializer != null)
                {
                    using (FileStream file = File.OpenRead(filename))
                    {
                        // Every ReadHeader override in this class returns either a
                        // DrivingDataHeaderInfo or null, which makes this cast hold.
                        info = (DrivingDataHeaderInfo)serializer.ReadHeader(requestor, file, fullHeaders);
                        if (info != null)
                        {
                            // For C:\Data\Run1.csv the identifier is Run1, while Filename and
                            // AdapterKey hold the full path.
                            info.SetAdapterFields(AdapterName, filename, Path.GetFileNameWithoutExtension(filename));
                            infos.Add(info);
                        }
                    }
                }
            }

            // Any exception in this block stops the resource scan, but the headers collected so
            // far, file headers included, are still returned.
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Don't look at the framework assemblies, there shouldn't be any csv's
                    // or xml's in those anyway.
                    if (assembly.FullName.StartsWith("Microsoft.") ||
                        assembly.FullName.StartsWith("System"))
                        continue;
                    string[] names = new string[0];
                    try
                    {
                        Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceVerbose,
                                          new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose, assembly.GetName().FullName));
                        // An assembly whose resource names cannot be read is skipped, and the scan
                        // moves on to the next assembly.
                        names = assembly.GetManifestResourceNames();
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (string name in names)
                    {
                        // csv and xml file access via embedded resources
                        if (name.EndsWith(s_extension_csv) || name.EndsWith(s_extension_xml))
                        {
                            DrivingDataHeaderInfo info = null;
                            using (Stream file = assembly.GetManifestResourceStream(name))
                            {
                                // Since no disk file exists, the format is sniffed from the
                                // resource stream's first line or root element. For CSV the reader
                                // built over the stream is not closed, so the stream stays open
                                // for the rewind below.
                                TmDataComponentSerializer serializer = GetSerializer(name, null, file);
                                file.Position = 0; // GetSerializer read the start of the resource
                                info = (DrivingDataHeaderInfo)serializer.ReadHeader(requestor, file, fullHeaders);
                                if (info != null)
                                {
                                    // The key is FileResourceIdentifier plus the resource name,
                                    // the prefixed form that GetData and LoadData recognise. The
                                    // identifier is the full resource name, extension included.
                                    info.SetAdapterFields(AdapterName, FileResourceIdentifier + name, name);
                                    infos.Add(info);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.GetHashCode();
            }



            return (DrivingDataHeaderInfo[])infos.ToArray(typeof(DrivingDataHeaderInfo));
        }

        /// <summary>
        /// Returns false for null paths, missing files and resource keys, which have no disk file,
        /// and true after deleting. Runs under the adapter lock.
        /// </summary>
        private bool RemoveFile(string path)
        {
            lock (this)
            {
                if (path == null || !File.Exists(path))
                    return false;

                File.Delete(path);
                return true;
            }
        }

        /// <summary>
        /// Chooses a serializer from the path and the requested type, creates an empty instance of
        /// that type, and fills it from either a disk file or an embedded resource.
        /// </summary>
        private object LoadData(object requestor, string path, Type dataType)
        {
            string extension = System.IO.Path.GetExtension(path);

            TmDataComponentSerializer serializer = GetSerializer(path, dataType);

            TmDataComponent data = CreateDataInstance(requestor, dataType);
            // Resource lookup starts at the requestor's assembly and walks up the requestor's base
            // types. For a requestor of type C : B : object, it tries C's assembly, then B's, then
            // object's, and stops when a stream is found or no base type remains.
            if (path.StartsWith(FileResourceIdentifier))
            {
                if (requestor == null)
                    requestor = data; // by key: look in the data type's assemblies
                // Stripping the prefix leaves the raw manifest resource name.
                path = path.Remove(0, FileResourceIdentifier.Length);
                Stream fileStream = requestor.GetType().Assembly.GetManifestResourceStream(path);
                Type requestorType = requestor.GetType();
                while (fileStream == null)
                {
                    if (requestorType.BaseType == null)
                        break;
                    fileStream = requestorType.BaseType.Assembly.GetManifestResourceStream(path);
                    requestorType = requestorType.BaseType;
                }
                if (fileStream == null)
                {
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                              new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info,
                                               "Driving data file system adapter - no files match request."));
                    throw new DataComponentNotFoundException(
                        string.Format(Resources.DataComponentDataNotFound2, path, requestor.GetType().Assembly.FullName));
                }
                // The resource is read with the serializer chosen from the resource name's
                // extension and the requested type.
                serializer.ReadFile(fileStream, data, false, null);
            }
            else
                serializer.ReadFile(path, data, false, null);

            return data;
        }

        /// <summary>
        /// Runs under the adapter lock so stores and refreshes on this adapter don't interleave.
        /// The serializer depends on the target extension and the data's runtime type: a
        /// SpecificationData subclass saved to .xml uses SpecificationDataXmlSerializer.
        /// </summary>
        private void StoreData(string filename, TmDataComponent data)
        {
            lock (this)
            {
                TmDataComponentSerializer serializer = GetSerializer(filename, data.GetType());
                serializer.WriteFile(filename, data);
            }
        }

        /// <summary>
        /// Replaces the catalog with a new formatted DataSet and adds one row per header, in the
        /// given order: files first, then resources.
        /// </summary>
        private void BuildCatalog(DrivingDataHeaderInfo[] headers)
        {
            // only subscribe if catalog is loaded for the first time
            if (AutoCatalogRefresh && m_catalog == null)
                SubscribeFileChangeEvents();

            // Column names come from TmDataManager.CreateFormattedDataSet, and every header field
            // name used by LoadRow has to exist there.
            m_catalog = TmDataManager.CreateFormattedDataSet();

            foreach (DrivingDataHeaderInfo header in headers)
            {
                DataRow row = m_catalog.Tables[0].NewRow();
                header.LoadRow(row);
                m_catalog.Tables[0].Rows.Add(row);
            }
        }

    

        /// <summary>
        /// Without a stream, any sniffing opens the file at path itself.
        /// </summary>
        private TmDataComponentSerializer GetSerializer(string path, Type dataType)
        {
            return GetSerializer(path, dataType, null);
        }

        /// <summary>
        /// The extension, lower-cased, decides between CSV and XML, and any other extension throws.
        /// With a known type, SpecificationData subclasses get a specification serializer and every
        /// other type gets a driving data one. With a null type, the file or stream content
        /// decides.
        /// </summary>
        private TmDataComponentSerializer GetSerializer(string path, Type dataType, Stream stream)
        {
            string extension = System.IO.Path.GetExtension(path).ToLower();

            TmDataComponentSerializer serializer = null;
            if (extension == s_extension_csv)
            {                
                if (dataType == null)
                {
                    // just checking if csv file is CSpecificationData or CDrivingData
                    if (File.Exists(path) || stream != null)
                    {
                   
                        StreamReader csvFile = null;
                        if (stream != null)
                        {
                            csvFile = new StreamReader(stream);
                        }
                        else
                        {
                            csvFile = new StreamReader(path);
                        }
                        // A first line such as "Specification Data Header,Version 1.0,," trims to
                        // the specification header. Any other first line, including a driving data
                        // header, selects DrivingDataCsvSerializer.
                        string s = csvFile.ReadLine();
                        if (s == null)
                            throw new DataComponentSerializationException(string.Format(Resources.DataComponentEmptyFile));

                        s = s.TrimEnd(new char[] { ',', ' ' });
                        if (s.Equals(SpecificationDataCsvSerializer.s_HeaderVersion))
                            serializer = new SpecificationDataCsvSerializer();
                        else
                            serializer = new DrivingDataCsvSerializer();
                        // A stream supplied by the caller is left open so the caller can rewind
                        // and reuse it; only a reader opened on a path is closed here.
                        if (stream == null)
                            csvFile.Close();
                    }
                    else
                    {
                        // Reached with a null type when the file does not exist, so this branch
                        // yields DrivingDataCsvSerializer.
                        if (dataType != null && dataType.IsSubclassOf(typeof(SpecificationData)))
                            serializer = new SpecificationDataCsvSerializer();
                        else
                            serializer = new DrivingDataCsvSerializer();
                    }
                }
                else
                {
                    if(dataType != null && dataType.IsSubclassOf(typeof(SpecificationData)))
                        serializer = new SpecificationDataCsvSerializer();
                    else
                        serializer = new DrivingDataCsvSerializer();
                }
            }
            else if (extension == s_extension_xml)
            {
                if (dataType == null)
                {
                    // just want to look if xml files is from CSpecificationData type or CDrivingData
                    if (File.Exists(path) || stream != null)
                    {

                        Stream fileStream = null;
                        if (stream != null)
                        {
                            fileStream = stream;
                        }
                        else
                        {
                            //The string of the path passed to the XmlTextReader constructor must be to a xml file only. 
                            //It can't do a relative checking for the path that contains strings like '..\\SamplesDrivingData\\ODT\\odt.xml'
                            fileStream = System.IO.File.OpenRead(path);
                        }

                        // Setting XmlResolver to null stops the reader from fetching external DTDs
                        // or entities while it sniffs the root element.
                        XmlTextReader xmlFile = new XmlTextReader(fileStream);
                        xmlFile.XmlResolver = null;
                        XmlDocument file = new XmlDocument();
                        // Loads the whole document just to read its root element name. Malformed
                        // XML throws, which LoadHeaders treats as a skip for disk files.
                        file.Load(xmlFile);
                        // A root element named SpecificationData selects the specification
                        // serializer, and any other root selects the driving data one.
                        if (file.DocumentElement.Name == SpecificationDataXmlSerializer.s_rootName)
                            serializer = new SpecificationDataXmlSerializer();
                        else
                            serializer = new DrivingDataXmlSerializer();
                        if(stream == null)
                            fileStream.Close();
                    }
                    else
                    {
                        if (dataType != null && dataType.IsSubclassOf(typeof(SpecificationData)))
                            serializer = new SpecificationDataXmlSerializer();
                        else
                            serializer = new DrivingDataXmlSerializer();
                    }
                }
                else
                {
                    if(dataType != null && dataType.IsSubclassOf(typeof(SpecificationData)))
                        serializer = new SpecificationDataXmlSerializer();
                    else
                        serializer = new DrivingDataXmlSerializer();
                }
            }
            else
            {
                throw new DataComponentSerializationException(
                    string.Format(Resources.DataComponentBadFileExtension, extension));
            }

            // The current adapter settings are copied when the serializer is created, so later
            // changes don't reach serializers that already exist.
            serializer.EmptyFieldHandling = m_EmptyFieldHandling;
            serializer.RequireAllFields = m_RequireAllFields;
    
            return serializer;
        }
        
        /// <summary>
        /// Resolve the m_directory member to an absolute pathname.
        /// </summary>
        /// <returns></returns>
        private string GetDirectory()
        {
            return CommonDirectories.DecodeDirectoryName(m_directory);
        }

        #endregion

        #region Dispose methods

        /// <summary>
        /// Stops file watching under the adapter lock before base disposal. With disposing false,
        /// only the base Dispose runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock(this)
            {
                if(disposing)
                    UnsubscribeFileChangeEvents();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Support to monitor external data file changes

        /// <summary>
        /// Subscribe to file change and rename events occuring in the directory we are working in.
        /// Call when adapter is refreshed for the first time.
        /// </summary>
        private void SubscribeFileChangeEvents()
        {
            // Watches the Directory property value for files matching *.csv and *.xml. Changes go
            // to HandleFileChanged and renames to HandleFileRenamed, and each call replaces the
            // field with a new watcher.
            fileSystemWatcher = new DataFileSystemWatcher(
                new string[] { Directory },
                new string[] { "*" + s_extension_csv, "*" + s_extension_xml },
                new FileSystemEventHandler(HandleFileChanged),
                new RenamedEventHandler(HandleFileRenamed));
        }

        /// <summary>
        /// Unsubscribe from monitoring file changes, e.g. when adapter is disposed.
        /// </summary> 
        protected void UnsubscribeFileChangeEvents()
        {
            // Does nothing when no watcher was ever created.
            if (fileSystemWatcher == null)
                return;

            fileSystemWatcher.Dispose();
            // Waits two seconds while a change handler is running. HandleFileChanged sets the flag
            // before calling this method, so each handled change also pauses its own thread for
            // two seconds here.
            if (m_IsHandlingFileChanged)
                System.Threading.Thread.Sleep(2000);
        }


        /// <summary>
        /// HandleFileRenamed : delegate to handle file renamed event
        /// </summary>
        private void HandleFileRenamed(object source, RenamedEventArgs e)
        {
            // Reports a rename as a change of the old name. The handler ignores the event details
            // and rebuilds the whole catalog anyway.
            HandleFileChanged(source,
                new FileSystemEventArgs(e.ChangeType, Path.GetDirectoryName(e.OldFullPath), e.OldName));
        }

        /// <summary>
        /// Delegate to handle changed, creatde or deleted files
        /// </summary>
        public void HandleFileChanged(object source, FileSystemEventArgs e)
        {
            // Order matters here: the watcher is stopped first so events raised during the rebuild
            // don't start another one, then the catalog is refreshed and listeners are notified,
            // and finally a new watcher is created.
            m_IsHandlingFileChanged = true;

            UnsubscribeFileChangeEvents();

            // Takes the adapter lock, so this handler waits for any store, delete or catalog call
            // already in progress.
            Refresh();

            OnCatalogChanged();

            m_IsHandlingFileChanged = false;

            // Besides the first BuildCatalog, this is the only place where a watcher is created.
            SubscribeFileChangeEvents();
        }

        #endregion

        #endregion
    }
}
