using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel.Utility;
using System.Diagnostics;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Data;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMAdapters.Standard;
using TMF = Agilent.TMFramework.ComponentModel;
using TMFS = Agilent.TMDeveloper.ComponentModel.Services;
using TMD = Agilent.TMDeveloper.ComponentModel;
using TMDU = Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using TMDS = Agilent.TMDeveloper.ComponentModel.Services.Data;
using TMDSU = Agilent.TMDeveloper.ComponentModel.Services.Utility;
using TMDSR = Agilent.TMDeveloper.ComponentModel.Services.Runtime;


namespace Agilent.TMAdapters.Services.Data
{
    /// <summary style="color:808080;">
    /// This driving data adapter loads and stores driving data and specification data
    /// in .csv files found in the adapter directories.
    /// </summary>
    public class StandardDrivingDataAdapter : TMDS.TmDataAdapter
    {
        /// <summary style="color:808080;">
        /// The directories adapter property
        /// </summary>
        internal string[] m_directories = new string[] { @"{TmDeveloperData}\DrivingData" };
        private string m_editorSelected = NotepadName;
        /// <summary style="color:808080;">
        /// A constant for the Excel editor type
        /// </summary>
        const string ExcelName = "Excel";
        private string m_filesNotFoundErrorMessage = "";
        private string m_loadDirectory = "";
        /// <summary>
        /// Stays true until the first successful Refresh.
        /// </summary>
        private bool m_needsRefresh = true;
        /// <summary style="color:808080;">
        /// The store directory adapter property
        /// </summary>
        private string m_storeDirectory = @"{TmDeveloperData}\DrivingData"; //default value to store driving data to
        /// <summary style="color:808080;">
        /// Editors supported by this adapter
        /// </summary>
        static readonly string[] m_editorsSupported = { NotepadName, ExcelName };
        const int m_formatVersion = 2;
        /// <summary style="color:808080;">
        /// A constant for the Notepad editor name
        /// </summary>
        const string NotepadName = "Notepad";
        const string s_extension_csv = ".csv";

        private DataSet m_catalog;
        private InstanceDataInfo m_instanceDataInfo;
        private TMDSU.DataFileSystemWatcher fileSystemWatcher;

        /// <summary style="color:808080;">
        /// Defines the parameters that will be shown to the user
        /// when a new driving data file is created.
        /// </summary>
        public new class InstanceDataInfo : TMDS.TmDataAdapter.InstanceDataInfo
        {

            /// <summary style="color:808080;">
            /// internal class that defines the type converter used to create a drop box in the GUI that the user selects Notepad or Excel editors
            /// Use for selecting the type of editor intended to use to view the file.
            /// </summary>
            internal class EditorTypeConverter : TypeConverter
            {
                public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
                {
                    // The drop-down offers only Notepad and Excel, and because the list is
                    // exclusive no other text can be typed.
                    return new StandardValuesCollection(m_editorsSupported);
                }

                public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
                {
                    return true;
                }

                public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
                {
                    return true;
                }
            }

            /// <summary style="color:808080;">
            /// internal class that defines the type converter used to create a drop box in the GUI that lists the directories
            /// the new file can be stored in.
            /// </summary>
            internal class MyDirConverter : TypeConverter
            {
                public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
                {
                    return true;
                }

                public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
                {
                    return true;
                }

                public override TypeConverter.StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
                {
                    // Returns no list when the edited object is not this adapter's info.
                    var AdapterInfo = context.Instance as StandardDrivingDataAdapter.InstanceDataInfo;
                    if (AdapterInfo != null)
                    {
                        return new StandardValuesCollection(AdapterInfo.Directories);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// GetDataInfo replaces this value with the adapter's current editor.
            /// </summary>
            private string editorSelected = "Internal";

            private string m_filename = "Data1";

            private string m_tablename = "";

            /// <summary style="color:808080;">
            ///  The file name to save the driving data to
            /// </summary>
            [Description("The file name (without extensions) to save driving data in.")]
            public string File_Name
            {
                get { return m_filename; }
                set { m_filename = value; }
            }

            /// <summary style="color:808080;">
            ///  The directories the file can be stored in.
            /// </summary>
            [Browsable(false)]
            public string[] Directories
            {
                get;
                set;
            }

            /// <summary style="color:808080;">
            ///  The directory to store the file in.
            /// </summary>
            [TypeConverter(typeof(MyDirConverter))]
            public string Directory
            {
                get;
                set;
            }

            /// <summary style="color:808080;">
            ///  The optional table name used to identify driving data tables in files.
            /// </summary>
            [Description("Optional table name for driving data")]
            public string Table_Name
            {
                get { return m_tablename; }
                set { m_tablename = value; }
            }

            /// <summary style="color:808080;">
            ///  The editor to select.  In this case "Notepad" and "Excel" are supported.
            /// </summary>
            [Description("The editor to select.")]
            [Browsable(true)]
            [TypeConverter(typeof(EditorTypeConverter))]
            public override string Select_Editor
            {
                get { return editorSelected; }
                set { editorSelected = value; }
            }
        }

        /// <summary style="color:808080;">
        /// Returns the instance data info (which is used to create a new driving data file)
        /// </summary>
        /// <returns>A driving data InstanceDataInfo object</returns>
        protected override TmDataAdapter.InstanceDataInfo GetDataInfo()
        {
            // Built once and then cached. Later changes to the editor or the directories do not
            // reach an info that already exists.
            if (m_instanceDataInfo == null)
            {
                m_instanceDataInfo = new InstanceDataInfo();
                m_instanceDataInfo.AdapterName = this.AdapterName;
                m_instanceDataInfo.Select_Editor = m_editorSelected;
                m_instanceDataInfo.EditorsSupported = m_editorsSupported;
                // The adapter's array itself is assigned here, not a copy.
                m_instanceDataInfo.Directories = this.m_directories;

		        // m_directories can be empty sometimes -
		        // ex. when creating a user config where the adapter information is loaded in paginfo
		        // but Directories is empty
                if (m_instanceDataInfo.Directory != "" && (m_instanceDataInfo.Directories != null) && m_instanceDataInfo.Directories.Length > 0)
                {
                    m_instanceDataInfo.Directory = m_instanceDataInfo.Directories[0]; // set the default store driving data directory to store the file in
                }
            }
            return m_instanceDataInfo;
        }

        /// <summary style="color:808080;">
        /// Create expression evaluator for use with driving data file import.
        /// 
        /// Filter expression items may produce SetupData frames.  While they are allowed, they are not recommended.
        /// </summary>
        /// <param name="filterStrings">A dictionary of filterstrings to use.  The key will be the table identifier.</param>
        /// <param name="requestor">The requestor for the expressions.  If null then only global items (UUT) can be used.</param>
        public static IDictionary<string, IExpressionEvaluator> MakeExpressions(IDictionary<string, string> filterStrings, object requestor)
        {
            IExpressionService exprService = TmDefaultServiceProvider.GetService(requestor, typeof(IExpressionService)) as IExpressionService;
            ITestEnvironmentService testEnv = TmDefaultServiceProvider.GetService(requestor, typeof(ITestEnvironmentService)) as ITestEnvironmentService;
            Hashtable userGlobals = new Hashtable();
            IDictionary<string, string> filterStringsNew = new Dictionary<string, string>();
            // An empty filter becomes "true", so that table always matches. Filters starting with
            // "Model" are translated first, and a bad one throws with the offending option name.
            foreach (KeyValuePair<string, string> filterString in filterStrings)
            {
                if (string.IsNullOrEmpty(filterString.Value))
                    filterStringsNew.Add(filterString.Key, "true");
                else if (filterString.Value.StartsWith("Model"))
                {
                    bool invalidFormat = false; ;
                    string optionName = string.Empty;
                    filterStringsNew.Add(filterString.Key, ModelOptionFilterConverter.MatchModelInfo(string.Empty, filterString.Value, out invalidFormat, out optionName));
                    if (invalidFormat)
                        throw new DataComponentSerializationException(string.Format("Invalid Filter format: {0}", optionName));
                }
                else
                    filterStringsNew.Add(filterString.Key, filterString.Value);
            }

            // Globals exist only when there is a requestor: "Requestor", "UUT", and each child
            // component under its site name. Hashtable.Add throws on a duplicate name, for example
            // a child sited as "UUT".
            if (requestor != null)
            {
                userGlobals.Add("Requestor", requestor);
                userGlobals.Add("UUT", testEnv.UnitUnderTest);
                ITmRuntime runtimeRequestor = requestor as ITmRuntime;
                if (runtimeRequestor != null)
                {
                    foreach (System.ComponentModel.IComponent c in runtimeRequestor.ChildComponents)
                    {
                        userGlobals.Add(c.Site.Name, c);
                    }
                }
            }

            IDictionary<string, IExpressionEvaluator> expression;
            try
            {
                expression = exprService.CreateExpressionEvaluator(
                                    requestor, filterStringsNew, CodeLanguage.CSharp, userGlobals, typeof(DrivingDataExpressionEvaluator));
            }
            catch (Exception ex)
            {
                throw new DataComponentSerializationException(string.Format("Invalid Filter format: {0}", ex.Message), ex);
            }

            return expression;
        }

        /// <summary style="color:808080;">
        /// Evaluate an expression.
        /// </summary>
        /// <param name="expression">The DrivingDataExpressionEvaluator to evaluate.</param>
        /// <param name="requestor">Requestor in case the expression uses it.  This value can be null if the expression uses only globals.</param>
        public static bool EvaluateExpression(IExpressionEvaluator expression, object requestor)
        {
            return expression.Evaluate(requestor);
        }

        /// <summary style="color:808080;">
        /// Creates and empty Driving data expression evaluator.
        /// </summary>
        /// <param name="filterString">Expression string to use.</param>
        /// <param name="requestor">The Driving data item to be the implicit requestor.</param>
        public static IExpressionEvaluator MakeExpression(string filterString, object requestor)
        {
            IExpressionService exprService = TmDefaultServiceProvider.GetService(requestor, typeof(IExpressionService)) as IExpressionService;
            ITestEnvironmentService testEnv = TmDefaultServiceProvider.GetService(requestor, typeof(ITestEnvironmentService)) as ITestEnvironmentService;
            Hashtable userGlobals = new Hashtable();
            // Follows the same filter rules as MakeExpressions, for a single filter.
            if (string.IsNullOrEmpty(filterString))
                filterString = "true";
            if (filterString.StartsWith("Model"))
            {
                bool invalidFormat = false; ;
                string optionName = string.Empty;
                filterString = ModelOptionFilterConverter.MatchModelInfo(string.Empty, filterString, out invalidFormat, out optionName);
                if (invalidFormat)
                    throw new DataComponentSerializationException(string.Format("Invalid Filter format: {0}", optionName));
            }
            if (requestor != null)
            {
                userGlobals.Add("Requestor", requestor);
                userGlobals.Add("UUT", testEnv.UnitUnderTest);
                ITmRuntime runtimeRequestor = requestor as ITmRuntime;
                if (runtimeRequestor != null)
                {
                    foreach (System.ComponentModel.IComponent c in runtimeRequestor.ChildComponents)
                    {
                        userGlobals.Add(c.Site.Name, c);
                    }
                }
            }

            IExpressionEvaluator expression;
            try
            {
                expression = exprService.CreateExpressionEvaluator(
                                    requestor, filterString, CodeLanguage.CSharp, userGlobals, typeof(DrivingDataExpressionEvaluator));
            }
            catch (Exception ex)
            {
                throw new DataComponentSerializationException(string.Format("Invalid Filter format: {0}",ex.Message), ex);
            }

            return expression;
        }

        /// <summary style="color:808080;">
        ///  The directories this adapter can look for driving data in
        /// </summary>
        [TypeConverter(typeof(TmStringArrayTypeConverter))]
        public string[] Directories
        {
            get
            {
                return m_directories;
            }
            set
            {
                // Every path is checked before any is assigned, so a bad entry leaves the old
                // directories in place. A null array throws here.
                foreach (string d in value)
                {
                    TMDSU.CommonDirectories.CheckPath(d, false);
                }
                m_directories = value;

                // The store directory falls back to the first directory only while it is empty.
                if (m_storeDirectory == null || m_storeDirectory == string.Empty)
                {
                    if (m_directories != null && m_directories.Length > 0)
                    {
                        m_storeDirectory = m_directories[0];
                    }
                }
                // Rebuilds only when a catalog already exists. Otherwise GetCatalog builds one
                // when it is first asked.
                if (AutoCatalogRefresh && m_catalog != null)
                {
                    Refresh();
                    OnCatalogChanged();
                }
            }
        }

        /// <summary style="color:808080;">
        ///  The directory to store driving data.  If a file already
        /// exists at this location, it will be overwritten.  One
        /// of the directories listed must be the same as this (ignoring the file name).
        /// </summary>
        [DefaultValue("{TmDeveloperData}\\DrivingData")]
        [Editor(typeof(FolderNameEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(DrivingAdapterDirectoryNameConverter))]
        [Description("The directory to use for storing driving data.")]
        public string StoreDirectory
        {
            get
            {
                return m_storeDirectory;
            }
            set
            {
                // Null and empty are both stored as an empty string, which lets the Directories
                // setter supply a default.
                if (value == null || value == string.Empty)
                {
                    m_storeDirectory = string.Empty;
                    return;
                }
                // GetFullPath throws for a malformed path, so such a value is rejected before it
                // is stored. The stored value keeps its undecoded "{...}" form.
                string path = TMDSU.CommonDirectories.DecodeDirectoryName(value);
                path = Path.GetFullPath(path);
                m_storeDirectory = value;
            }
        }

        /// <summary style="color:808080;">
        /// Determine how the adapter behaves when empty fields are encountered in an external file.
        /// </summary>
        [DefaultValue(EmptyFieldHandling.LeaveNull)]
        [Description("Determine how the adapter behaves when empty fields are encountered in an external file.")]
        public EmptyFieldHandling EmptyFieldHandling
        {
            get
            {
                return m_EmptyFieldHandling;
            }
            set
            {
                m_EmptyFieldHandling = value;
            }
        }

        /// <summary style="color:808080;">
        /// Enables refreshing adapter catalog if data files change (new, edited, renamed)
        /// </summary>
        [Description("Enables refreshing adapter catalog if data files change (new, edited, renamed)")]
        [DefaultValue(true)]
        public bool AutoCatalogRefresh
        {
            get
            {
                return this.m_AutoCatalogRefresh;
            }
            set
            {
                m_AutoCatalogRefresh = value;
                // Turning this off stops the watcher. Turning it on does not start one;
                // BuildCatalog starts a watcher only when it builds the first catalog.
                if (!m_AutoCatalogRefresh)
                {
                    UnsubscribeFileChangeEvents();
                }
            }
        }

        /// <summary style="color:808080;">
        /// Internal Dispose method for cleanliness.  Dispose the parent adapter classes.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Taken so that disposal does not interleave with Refresh or StoreData, which hold the
            // same lock.
            lock (this)
            {
                if (disposing)
                {
                    UnsubscribeFileChangeEvents();
                }
            }
            base.Dispose(disposing);
        }

        private void SubscribeFileChangeEvents()
        {
            // Creates a new watcher over the current Directories, for .csv files only.
            fileSystemWatcher = new TMDSU.DataFileSystemWatcher(this.Directories, new string[] { "*" + s_extension_csv }, HandleFileChanged, HandleFileRenamed);
        }

        /// <summary style="color:808080;">
        /// Unsubscribe file change events and wait till any file changes currently being handled have stopped
        /// </summary>
        protected void UnsubscribeFileChangeEvents()
        {
            if (fileSystemWatcher == null) return;
                
            fileSystemWatcher.Dispose();
            // Waits a fixed 2000 ms; it does not check that the handler has ended.
            if (m_IsHandlingFileChanged)
            {
                System.Threading.Thread.Sleep(2000);
            }
        }
        private void HandleFileRenamed(object source, RenamedEventArgs e)
        {
            // The handler rescans everything and does not read its arguments. The rename is
            // forwarded as a change on the old name.
            HandleFileChanged(source, new FileSystemEventArgs(
                                          e.ChangeType, Path.GetDirectoryName(e.OldFullPath), e.OldName));
        }

        private bool m_IsHandlingFileChanged = false;
        private bool m_AutoCatalogRefresh = true;
        private EmptyFieldHandling m_EmptyFieldHandling = EmptyFieldHandling.LeaveNull;

        /// <summary style="color:808080;">
        /// Catches the filewatcher events and rebuilds the adapter catalog.
        /// </summary>
        /// <param name="source">The event source</param>
        /// <param name="e">The file system event arguments</param>
        public void HandleFileChanged(object source, FileSystemEventArgs e)
        {
            // Because the flag is already set, the unsubscribe below sleeps 2000 ms before Refresh
            // runs.
            m_IsHandlingFileChanged = true;
            // The watcher is disposed during the rebuild and recreated afterwards, so the new
            // watcher uses the current Directories.
            UnsubscribeFileChangeEvents();
            Refresh();
            OnCatalogChanged();
            m_IsHandlingFileChanged = false;
            SubscribeFileChangeEvents();
        }

        /// <summary style="color:808080;">
        /// True until the catalog has been refreshed.
        /// </summary>
        public override bool NeedsRefresh
        {
            get
            {
                return m_needsRefresh;
            }
        }

        /// <summary style="color:808080;">
        /// Accessor method for editor selected
        /// </summary>
        protected override string EditorSelected
        {
            get
            {
                return m_editorSelected;
            }
            set
            {
                m_editorSelected = value;
            }
        }

        /// <summary style="color:808080;">
        /// Indicate that the catalog needs to be refreshed.
        /// Refreshes the catalog of Driving data
        /// File System Data  Declaratively.
        /// Multiple threads can call this function simultaneously.
        /// the Data Adapter makes no guarantee about
        /// the state of the returned catalog.  Between
        /// the time the user obtains the catalog and
        /// requests specific data,
        /// </summary>
        protected override void Refresh()
        {
            // Monitor locks are reentrant, so GetCatalog can call this while it holds the lock.
            lock (this)
            {
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                    new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                    "Driving data file system adapter - refresh started."));
                try
                {
                    // An empty base name lists every .csv file in every adapter directory.
                    string[] filenames = FindFilenames("");
                    var headers = LoadHeaders(filenames);
                    BuildCatalog(headers);
                    // Cleared only after a successful rebuild.
                    m_needsRefresh = false;
                    OnCatalogChanged();
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                        new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                        "Driving data file system adapter - refresh complete."));
                }
                catch (Exception ex)
                {
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo,
                                      new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Error, ex, "Error occured refreshing catalog."));
                }
            }
        }

        /// <summary style="color:808080;">
        /// Property to get catalog from internal variable. Creates
        /// catalog using refresh if internal variable is null.
        /// Used by public GetCatalog to return copy of internal catalog.
        /// </summary>
        /// <returns>
        /// Catalog internal DataSet variable.
        /// </returns>
        protected override DataSet GetCatalog()
        {
            DataSet setCatalog;
            lock (this)
            {
                // Built on first use. This can still return null if that first refresh failed.
                if (m_catalog == null)
                {
                    Refresh();
                }
                setCatalog = m_catalog;
            }
            return setCatalog;
        }

        /// <summary style="color:808080;">
        /// Loads the data of one driving data file (and optional table) into a new instance of the given type.
        /// </summary>
        /// <param name="requestor">Object requesting the data from this adapter.</param>
        /// <param name="identifier">String reference used to find the data within the adapter.
        /// For use with .csv driving data adapter, this will be a filename (a driving data file).</param>
        /// <param name="type">The class type of the data being loaded.</param>
        /// <returns>The loaded data.</returns>
        protected override Object GetData(Object requestor, String identifier, Type type)
        {
            // IsSubclassOf is false for a type itself, so only types derived from TmDataComponent
            // or TmComponent are served. Any other type returns null.
            if (!type.IsSubclassOf(typeof(TmDataComponent))
                && !type.IsSubclassOf(typeof(TMF.TmComponent))) 
            {
                return null;
            }

            Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                AdapterName + " - data request: {0}.", identifier));

            string filename = null;
            string tableident = null;

            try
            {
                if (identifier == null)
                {
                    throw new ArgumentNullException("request");
                }

                GetFilenameAndTableIdent(identifier, out filename, out tableident);

                // File.Exists is false for a null or empty name, so a name that was not found
                // lands here. The null test runs before StartsWith so a null name does not throw.
                // Resource names skip the existence check.
                if (!File.Exists(filename) && (filename == null || !filename.StartsWith(DataAdapter.FileResourceIdentifier)))
                {
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                        new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                        AdapterName + " - no files match request."));
                    throw new DataComponentNotFoundException(string.Format(Standard.Properties.Resources.DataComponentDataNotFound3, identifier, m_filesNotFoundErrorMessage));
                }
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                    new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                    AdapterName + " - found file: {0}.", filename));

                object data = LoadData(requestor, filename, tableident, type, false);
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                    new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                    AdapterName + " - data loaded."));
                return data;
            }
            catch (DataComponentNotFoundException)
            {
                throw;
            }
            catch (DataComponentSerializationException)
            {
                throw;
            }
            catch (Exception e)
            {
                DataComponentSerializationException error = new DataComponentSerializationException(String.Empty, e);
                if (filename != null)
                {
                    error.Location = filename;
                }
                throw error;
            }
        }

        /// <summary style="color:808080;">
        /// Internal get data method for cleanliness
        /// </summary>
        protected override Object GetDataByKey(String adapterDataKey, Type type)
        {
            if (!type.IsSubclassOf(typeof(TmDataComponent))
                && !type.IsSubclassOf(typeof(TMF.TmComponent)))
            {
                return null;
            }

            Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                new TmTraceEntry(null, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                AdapterName + " - data request: {0}.", adapterDataKey));

            try
            {
                if (adapterDataKey == null)
                {
                    throw new ArgumentNullException("request");
                }
                string filename;
                string tableident;
                GetFilenameAndTableIdent(adapterDataKey, out filename, out tableident);
                // The adapter itself is the requestor here, so resource keys are searched from the
                // adapter's own type chain.
                return LoadData(this, filename, tableident, type, false);
            }
            catch (DataComponentSerializationException dcse)
            {
                dcse.Location = adapterDataKey;
                throw;
            }
            catch (Exception e)
            {
                throw new DataComponentSerializationException(String.Empty, e) { Location = adapterDataKey };
            }
        }

        /// <summary style="color:808080;">
        /// Reads a given file
        /// </summary>
        /// <param name="requestor">Object requesting the data.</param>
        /// <param name="filenameWithPath">The filename to load.</param>
        /// <param name="tableIdent">Optional table identifier to use inside file.</param>
        /// <param name="type">The type of data which we are being asked for.</param>
        /// <param name="validateData">True if this data will be validated.  If false it can skip sections that we can't parse.</param>
        private object LoadData(Object requestor, String filenameWithPath, string tableIdent, Type type, bool validateData)
        {
            TmDataComponent data = null;
            StreamReader reader = null;

            // is this an embedded resource or a file?
            if (filenameWithPath.StartsWith(DataAdapter.FileResourceIdentifier))
            {
                // After the prefix is removed, what remains is used as the manifest resource name.
                filenameWithPath = filenameWithPath.Remove(0, DataAdapter.FileResourceIdentifier.Length);

                // try and load the embedded resource from the requestor assembly.
                System.IO.Stream resourceStream = requestor.GetType().Assembly.GetManifestResourceStream(filenameWithPath);

                // search up the stack for the embedded resource if needed.
                Type testType = requestor.GetType();
                // Walks up the requestor's base types so that a resource embedded in a base
                // class's assembly is found from a derived type. The walk ends after the type
                // whose BaseType is null. This branch dereferences requestor, so it needs a
                // non-null requestor.
                while (resourceStream == null)
                {
                    if (testType.BaseType == null)
                    {
                        break;
                    }
                    
                    resourceStream = testType.BaseType.Assembly.GetManifestResourceStream(filenameWithPath);
                    testType = testType.BaseType;
                }

                if (resourceStream != null)
                {
                    reader = new System.IO.StreamReader(resourceStream);
                }
            }
            else
            {
                reader = GetFile(filenameWithPath);
            }

            if (reader == null)
            {
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                    new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                    AdapterName + " - no files match request."));
                throw new DataComponentNotFoundException(string.Format(Standard.Properties.Resources.DataComponentDataNotFound3, filenameWithPath, m_filesNotFoundErrorMessage));
            }

            Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                AdapterName + " - Driving data '" + filenameWithPath + "' found."));

            data = CreateDataInstance(requestor, type);

            // for specification data.
            if (type.IsSubclassOf(typeof(SpecificationData)))
            {
                var dd = new SpecificationDataCsv();
                dd.AdapterServiceProvider = this.Site;
                dd.TextReader = reader;
                dd.TableIdentExpr = tableIdent;
                dd.EmptyFieldHandling = m_EmptyFieldHandling;
                // Only ValidateDataByKey passes true. Ordinary loads may skip sections that cannot
                // be parsed.
                dd.ValidateAllTables = validateData;
                try
                {
                    dd.LoadInto(data, requestor);
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                        new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                        AdapterName + " - driving data loaded into " + type + "."));
                }
                catch (TMF.TmException tme)
                {
                    // Adds the file name to the message and rethrows the same exception, keeping
                    // its type and stack.
                    tme.AddContext(string.Format("error parsing driving data file '{0}' - ", filenameWithPath));
                    throw;
                }
                catch (Exception ex)
                {
                    throw new TMF.TmException(string.Format("error parsing driving data file '{0}' - ", filenameWithPath), ex);
                }
                finally
                {
                    // The reader is closed on both success and failure. Closing a StreamReader
                    // also closes a resource stream under it.
                    reader.Close();
                }
            }
            else
            {
                var dd = new DrivingDataCsv();
                dd.AdapterServiceProvider = this.Site;
                dd.TextReader = reader;
                dd.TableIdentExpr = tableIdent;
                dd.EmptyFieldHandling = m_EmptyFieldHandling;
                dd.ValidateAllTables = validateData;
                try
                {
                    dd.LoadInto(data, requestor);
                    Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                                        new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                                        AdapterName + " - driving data loaded into " + type + "."));
                }
                catch (TMF.TmException tme)
                {
                    tme.AddContext(string.Format("error parsing driving data file '{0}' - ", filenameWithPath));
                    throw;
                }
                catch (Exception ex)
                {
                    throw new TMF.TmException(string.Format("error parsing driving data file '{0}' - ", filenameWithPath), ex);
                }
                finally
                {
                    reader.Close();
                }
            }
            return data;
        }

        /// <summary style="color:808080;">
        /// We cannot define which type is associated with the data by key.
        /// </summary>
        protected override bool RemoveDataByKey(String adapterDataKey)
        {
            // should be removed implicitly in file editor
            return false;
        }

        /// <summary style="color:808080;">
        /// Not supported
        /// </summary>
        protected override bool SetData(object requestor, string identifier, object data)
        {
            return false;
        }

        /// <summary style="color:808080;">
        /// Stores data to adapterdatakey.  Does not apply to this driver.
        /// </summary>
        protected override void SetDataByKey(string adapterDataKey, object data)
        {
        }

        /// <summary style="color:808080;">
        /// Stores the data to the specified location.
        /// </summary>
        /// <param name="adapterDataKey">The Adapter data key to store.</param>
        /// <param name="data">The data to store.</param>
        private void StoreData(string adapterDataKey, Object data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("drivingData");
            }

            TmDataComponent testData = data as TmDataComponent;
            // Only TmDataComponent instances can be written.
            if (testData == null)
            {
                throw new ArgumentException(string.Format(Standard.Properties.Resources.DataComponentInvalidDataType, data.GetType(), typeof(DrivingData)));
            }

            string filenameWithPath = string.Empty;
            string tableident = string.Empty;
            GetFilenameAndTableIdent(adapterDataKey, out filenameWithPath, out tableident);                

            // Serializes writes with Refresh, Dispose and other stores on this adapter.
            lock (this)
            {
                // The writer is chosen by type in the same way as in LoadData, so a file is read
                // back by the same format that wrote it.
                if (data.GetType().IsSubclassOf(typeof(SpecificationData)))
                {
                    // OpenOrCreate does not truncate an existing file, which is why the finally
                    // block below sets the length.
                    using (Stream oStream = new FileStream(filenameWithPath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(oStream))
                        {
                            var dd = new SpecificationDataCsv();
                            dd.TextWriter = sw;
                            dd.AdapterServiceProvider = this.Site;
                            dd.TableIdentExpr = tableident;
                            dd.EmptyFieldHandling = m_EmptyFieldHandling;
                            try
                            {
                                dd.StoreData((TmDataComponent)data);
                            }
                            catch (TMF.TmException tme)
                            {
                                tme.AddContext(string.Format("error storing driving data file '{0}' - ", filenameWithPath));
                                throw;
                            }
                            catch (Exception ex)
                            {
                                throw new TMF.TmException(string.Format("error storing driving data file '{0}' - ", filenameWithPath), ex);
                            }
                            finally
                            {
                                // in case the driving data being stored fits in to a file that already has more stuff in it -
                                // resize file to stream end position to avoid trailing information on a saved file.
                                oStream.SetLength(oStream.Position);
                            }
                        }
                    }
                }
                else
                {
                    using (Stream oStream = new FileStream(filenameWithPath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(oStream))
                        {
                            var dd = new DrivingDataCsv();
                            dd.TextWriter = sw;
                            dd.AdapterServiceProvider = this.Site;
                            dd.TableIdentExpr = tableident;
                            dd.EmptyFieldHandling = m_EmptyFieldHandling;
                            try
                            {
                                dd.StoreData((TmDataComponent)data);
                            }
                            catch (TMF.TmException tme)
                            {
                                tme.AddContext(string.Format("error storing driving data file '{0}' - ", filenameWithPath));
                                throw;
                            }
                            catch (Exception ex)
                            {
                                throw new TMF.TmException(string.Format("error storing driving data file '{0}' - ", filenameWithPath), ex);
                            }
                            finally
                            {
                                // in case the driving data being stored fits in to a file that already has more stuff in it -
                                // resize file to stream end position to avoid trailing information on a saved file.
                                oStream.SetLength(oStream.Position);
                            }
                        }
                    }
                }
            }
        }

        /// <summary style="color:808080;">
        /// For the driving data file adapter, this isn't applicable.
        /// </summary>
        protected override bool RemoveData(Object requestor, String identifier, Type type)
        {
            return false;
        }

        /// <summary style="color:808080;">
        /// Loads an instance of driving data into the allowed types and returns the 
        /// URI to the newly created resource.
        /// </summary>
        /// <param name="requestor">the object calling this function.</param>
        /// <param name="type">what C# type is needed to load into</param>
        /// <param name="info">An instance of the driving data InstanceDataInfo class.</param>
        /// <returns>The URI</returns>
        protected override string CreateData(object requestor, Type type, TmDataAdapter.InstanceDataInfo info)
        {
            // An unsupported type returns an empty string. A cancelled overwrite returns null.
            if (!type.IsSubclassOf(typeof(TmDataComponent))
                && !type.IsSubclassOf(typeof(TMF.TmComponent)))
            {
                return string.Empty;
            }
            // The info must be this adapter's InstanceDataInfo, or the cast throws. It replaces
            // the cached info used by GetDataInfo.
            m_instanceDataInfo = (InstanceDataInfo)info;
            // The directory chosen in the dialog becomes the adapter's store directory and stays
            // in effect after this call.
            m_storeDirectory = m_instanceDataInfo.Directory;

            TmDataComponent instance = CreateDataInstance(requestor, type);
		    // One row is added so the new file gets a table body as well as a header.
		    instance.AddRow();
            // already made sure that m_directories is not null before showing the directory info
    		string filename = Path.Combine(GetDirectory(m_storeDirectory), m_instanceDataInfo.File_Name + s_extension_csv);

            // Check if file exists.
            if (File.Exists(filename))
            {
                TMDSR.UIManager uiManager = (TMDSR.UIManager)this.GetService(typeof(TMDSR.UIManager));

                string message = string.Format("File '{0}' already exists, overwrite?", filename);
                DialogResult dr = uiManager.ShowMessage(this, message, "", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, 0);

                if (dr == DialogResult.Cancel)
                {
                    return null;
                }
            }

            // The returned key is the full path, with ":Table" added when a table name was given,
            // so it takes the ".csv:" branch when it is parsed back.
            string tableIdentifier = filename;
            if (m_instanceDataInfo.Table_Name != "")
            {
                tableIdentifier = tableIdentifier + ":" + m_instanceDataInfo.Table_Name;
            }

            //temporarily change empty field behavior so that new file will be populated w/ new table rows.
            var oldEmptyFieldBehavior = m_EmptyFieldHandling;
            // Coerce applies only to this store. The finally block restores the previous setting
            // even if the store throws.
            m_EmptyFieldHandling = EmptyFieldHandling.Coerce;
            try
            {
                StoreData(tableIdentifier, instance);
            }
            finally
            {
                m_EmptyFieldHandling = oldEmptyFieldBehavior;
            }
            Refresh();
            OnCatalogChanged();
            return tableIdentifier;
        }

        /// <summary style="color:808080;">
        /// Edits the driving data by key.  In this case the editor is selected by the specified parameter,
        /// or defaults back to the editor specified in setup if the editor value is not accepted.
        /// </summary>
        /// <param name="requestor">The requesting object.</param>
        /// <param name="adapterDataKey">The key to edit.</param>
        /// <param name="editor">The editor to use.</param>
        protected override void EditDataByKey(object requestor, string adapterDataKey, string editor)
        {
            //open the file and then launch it.
            string filename = string.Empty;
            string tableident = string.Empty;
            GetFilenameAndTableIdent(adapterDataKey, out filename, out tableident);

            // Editor names other than Excel and Notepad do nothing.
            switch (editor)
            {
                case ExcelName:
                    // Quoted so a path with spaces reaches Excel as one argument. Notepad gets the
                    // path unquoted.
                    filename = "\"" + filename + "\"";
                    Process.Start(ExcelName, filename);
                    break;
                case NotepadName:
                    Process.Start(NotepadName, filename);
                    break;
            }
        }

        /// <summary style="color:808080;">
        /// Obtains the list of editors that this application is currently supporting.
        /// </summary>
        /// <returns>An array of strings with the editors that are currently supported by this adapter.</returns>
        protected override string[] GetEditorsSupported(string adapterDataKey)
        {
            return m_editorsSupported;
        }

        /// <summary style="color:808080;">
        /// Validates that the requested data can be loaded to the declared type.
        /// </summary>
        /// <param name="requestor">The requesting object.</param>
        /// <param name="adapterDataKey">The key to check.</param>
        /// <param name="type">The type to check.</param>
        protected override LibraryManager.ValidationData ValidateDataByKey(object requestor, string adapterDataKey, Type type)
        {
            // A missing type or key is reported as an Error status rather than thrown.
            if (type == null)
            {
                return new LibraryManager.ValidationData(LibraryManager.ValidationDataStatus.Error, string.Empty, AdapterName, adapterDataKey, new LibraryManager.ValidationDataInfo("Adapter key invalid"));
            }
            if (adapterDataKey == null)
            {
                return new LibraryManager.ValidationData(LibraryManager.ValidationDataStatus.Error, string.Empty, AdapterName, adapterDataKey, new LibraryManager.ValidationDataInfo("Adapter key invalid"));
            }

            if (!type.IsSubclassOf(typeof(TmDataComponent))
                && !type.IsSubclassOf(typeof(TMF.TmComponent)))
            {
                // Types this adapter does not serve return null, not a status.
                return null;
            }

            try
            {
                string filename;
                string tableident;
                GetFilenameAndTableIdent(adapterDataKey, out filename, out tableident);
                // Loads with validation of all tables. Parse errors come back as TmException and
                // are reported as a Failure status, while other exceptions are thrown.
                LoadData(null, filename, tableident, type, true);
                return new LibraryManager.ValidationData(LibraryManager.ValidationDataStatus.Success, type.FullName,
                                                         AdapterName, adapterDataKey);
            }
            catch (TMF.TmException e)
            {
                return new LibraryManager.ValidationData(LibraryManager.ValidationDataStatus.Failure, type.FullName, AdapterName, adapterDataKey, new LibraryManager.ValidationDataInfo(e.Message));
            }
            catch (Exception e)
            {
                throw new DataComponentSerializationException(String.Empty, e) { Location = adapterDataKey };
            }
        }

        /// <summary style="color:808080;">
        ///Breaks apart the key into the table and filename.
        /// </summary>
        /// <param name="dataKey">Input datakey to parse</param>
        /// <param name="filename">Output file name</param>
        /// <param name="tableIdent">Output table name</param>
        private void GetFilenameAndTableIdent(string dataKey, out string filename, out string tableIdent)
        {
            bool isactualfile = false;
            // Trimmed first so that spaces around a key never become part of the path or the table
            // name.
            dataKey = dataKey.Trim();
            // Any key that contains ".csv" is taken as a path as it stands. Every other key is a
            // bare name that is looked up in Directories.
            if (dataKey.LastIndexOf(s_extension_csv) != -1)
            {
                isactualfile = true;
            }

            filename = string.Empty;
            tableIdent = string.Empty;

            // A full path with a table looks like "C:\Data\Data1.csv:Limits". Splitting on ':'
            // gives "C", "\Data\Data1.csv" and "Limits", so the drive colon is why the table comes
            // from the token after the one holding ".csv" and not from a fixed position. Removing
            // ":Limits" from the key then leaves "C:\Data\Data1.csv".
            if (isactualfile && dataKey.LastIndexOf(s_extension_csv + ":") != -1)
            {
                string[] tokens = dataKey.Split(':');
                // the pattern here is fairly strict - there needs to be only 1 each of :filename.ext: i.e. two :'s in the string and it needs to be in the right place
                // after someone puts the : for some unknown reason, look for something that ends with the file extension.
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (tokens[i].IndexOf(s_extension_csv) != -1)
                    {
                        tableIdent = tokens[i + 1];
                    }
                }
                // now have the file name and the ident, so reconstruct the filename without the trailing table identifier
                filename = dataKey.Replace(":" + tableIdent, string.Empty);
            }
            else if (isactualfile)
            {
                filename = dataKey;
            }
            else
            {
                // A bare key such as "Data1:Limits" resolves "Data1" through the adapter
                // directories and uses "Limits" as the table. The file name can come back null or
                // empty when it is not found.
                string[] tokens = dataKey.Split(':');
                filename = GetFilenameWithPath(tokens[0]);

                if (tokens.Length > 1)
                {
                    tableIdent = tokens[1];
                }
            }
        }

        /// <summary style="color:808080;">
        ///Obtains the .n type from the catalog, using the adapter key.
        /// </summary>
        /// <param name="adapterDataKey">The key into the catalog (used to lookup the scan).</param>
        /// <returns>A Type object.</returns>
        private Type GetTypeFromCatalog(string adapterDataKey)
        {
            DataSet catalog = GetCatalog();
            foreach (DataRow row in catalog.Tables[0].Rows)
            {
                // The first row with a matching key wins.
                if ((string)row["AdapterKey"] == adapterDataKey)
                {
                    return GetType((string)row["TypeName"] + ", " + (string)row["AssemblyName"]);
                }
            }
            return null;
        }

        /// <summary style="color:808080;">
        /// Gets the filename that will be opened. 
        /// </summary>
        /// <param name="filename">The file name to load (just the filename, no paths).</param>
        /// <returns>The retrieved filename.</returns>
        protected string GetFilenameWithPath(string filename)
        {
            // Resource identifiers pass through unchanged, with no directory and no extension
            // added.
            if (filename.StartsWith(DataAdapter.FileResourceIdentifier))
            {
                return filename;
            }

            string fqfn = string.Empty;

            // Null means no directories are configured. An empty string at the end means none of
            // them held the file.
            if (Directories == null || Directories.Length == 0)
            {
                m_filesNotFoundErrorMessage = "no driving data directories defined for this driving data adapter";
                return null;
            }

            bool firstTime = true;

            // Directories are searched in order, and the first directory that holds the file wins.
            foreach (string d in Directories)
            {
                fqfn = Path.Combine(GetDirectory(d), filename + s_extension_csv);

                if (File.Exists(fqfn))
                {
                    m_loadDirectory = GetDirectory(d);
                    return fqfn;
                }
                else
                {
                    // Collects the searched directories into the not-found text, for example
                    // "C:\A, C:\B". The text is kept in a field, so it reflects the most recent
                    // lookup.
                    if (firstTime)
                    {
                        m_filesNotFoundErrorMessage = GetDirectory(d);
                    }
                    else
                    {
                        m_filesNotFoundErrorMessage += ", " + GetDirectory(d);
                    }
                    firstTime = false;
                }
            }
            // An empty result makes GetData fail its File.Exists test and report the directory
            // list built above.
            return string.Empty;
        }

        /// <summary style="color:808080;">
        /// Obtains the file.  This is better to do centrally since the adapter
        /// keep track of what directory the file was found in.
        /// </summary>
        /// <param name="fileNameWithPath">The file name with its path [use GetFilenameWithPath(string)]</param>
        /// <returns>A Text reader of the filename provided.</returns>
        protected StreamReader GetFile(string fileNameWithPath)
        {
            if (File.Exists(fileNameWithPath))
            {
                return new StreamReader(fileNameWithPath);
            }
            return null;
        }

        /// <summary style="color:808080;">
        /// Finds the csv files in the adapter directories whose names start with the base name.
        /// </summary>
        /// <param name="baseName">The base form of the csv file to search for.</param>
        private string[] FindFilenames(string baseName)
        {
            if (m_directories == null || m_directories.Length == 0) return new string[0];

            var allFiles = new System.Collections.ArrayList();

            foreach (string s in m_directories)
            {
                // Null entries and directories that do not exist are skipped.
                if (s != null && Directory.Exists(GetDirectory(s)))
                {
                    // on a case insensitive file system a pattern like "*.html"
                    // also matches "*.htm"
                    // we need the actual length, so we need to look through the strings
                    string[] names = Directory.GetFiles(GetDirectory(s), baseName + "*" + s_extension_csv);

                    foreach (string name in names)
                    {
                        // For example, "Data1.csvold" can match the pattern and is dropped here.
                        // EndsWith is case-sensitive, so "DATA1.CSV" is dropped as well.
                        if (name.EndsWith(s_extension_csv))
                        {
                            allFiles.Add(name);
                        }
                    }
                }
            }
            // Files from all directories are kept in directory order. The same name in two
            // directories gives two entries with different paths.
            return (string[])allFiles.ToArray(typeof(string));
        }

        /// <summary style="color:808080;">
        ///Decodes the directory name.
        /// </summary>
        /// <param name="directory">Directory resource ident.</param>
        /// <returns>Decoded string.</returns>
        private string GetDirectory(string directory)
        {
            return TMDSU.CommonDirectories.DecodeDirectoryName(directory);
        }

        /// <summary> General goal is to use this function to locate required header info (a list of AQN for creating new instances and
        /// a LoadRow assignment for loading each row.</summary>
        private DrivingDataHeaderInfo[] LoadHeaders(string[] filenames)
        {
            ArrayList headers = new ArrayList();
            foreach (string fileName in filenames)
            {
                // read the file and try to locate the Driving_Data or Specification_Data section
                StreamReader SR = GetFile(fileName);

                string tmp;
                // 1 time through read, looking at the start of each line.  Break at first occurance of the string

                bool stillLooking = true;
                bool isSpecData = false;
                while (stillLooking)
                {
                    tmp = SR.ReadLine();

                    if (tmp == null)
                        break;
                    if (tmp.StartsWith(DrivingDataCsv.DrivingDataSectionStart))
                    {
                        stillLooking = false;
                    }
                    else if (tmp.StartsWith(SpecificationDataCsv.SpecificationDataSectionStart))
                    {
                        isSpecData = true;
                        stillLooking = false;
                    }
                    else
                        stillLooking = true;
                }
                SR.Close();

                // dont both parsing the whole header out of this file, isn't relevant yet.

                // open the whole thing again.
                SR = GetFile(fileName);
                if (isSpecData)
                {
                    //Test code for reading the header only of the file.
                    SpecificationDataCsv dd = new SpecificationDataCsv();
                    dd.AdapterServiceProvider = this.Site;
                    dd.TextReader = SR;

                    bool foundheader = false;
                    try
                    {
                        // A header error is logged and only this file is left out of the catalog.
                        foundheader = dd.ReadHeader();
                    }
                    catch (TMF.TmException tme)
                    {
                        tme.AddContext(string.Format("error parsing header in driving data file '{0}' - ", fileName));
                        Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Error, tme, "  Error reading header - file skipped."));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Error, new TMF.TmException(string.Format("error header in parsing driving data file '{0}' - ", fileName), ex), "  Error reading header - file skipped."));
                    }
                    finally
                    {
                        SR.Close();
                    }

                    //Parse out the string for each table present in the file.
                    if (foundheader && dd.FileTypeInfo != null && dd.FileTypeInfo.Length > 0)
                    {
                        // make a new row for each table in the driving data file.
                        foreach (SpecificationDataCsv.TypeInfo tinfo in dd.FileTypeInfo)
                        {
                            var tmpHeaderInfo = new DrivingDataHeaderInfo();
                            string id = fileName;
                            string name = Path.GetFileNameWithoutExtension(fileName);
                            // Each table in a file gets its own catalog key: the full path, plus
                            // ":modifier" when the modifier is not blank. For "C:\D\Data1.csv"
                            // with table "Limits" the key is "C:\D\Data1.csv:Limits" and the
                            // identifier is "Data1:Limits". These keys parse back through
                            // GetFilenameAndTableIdent.
                            if (tinfo.TableModifier.Trim() != string.Empty)
                            {
                                id = id + ":" + tinfo.TableModifier.Trim();
                                name = name + ":" + tinfo.TableModifier.Trim();
                            }
                            // Description and Version in the row come from a new, empty instance,
                            // not from the file.
                            SpecificationData tmp2 = new SpecificationData();
                            tmpHeaderInfo.SetAdapterFields(AdapterName, id, name);
                            tmpHeaderInfo.SetFields(tmp2, tinfo.AQN);
                            headers.Add(tmpHeaderInfo);
                        }
                    }
                }
                else
                {
                    //Test code for reading the header only of the file.
                    var dd = new DrivingDataCsv();
                    dd.AdapterServiceProvider = this.Site;
                    dd.TextReader = SR;

                    bool foundheader = false;
                    try
                    {
                        foundheader = dd.ReadHeader();
                    }
                    catch (TMF.TmException tme)
                    {
                        tme.AddContext(string.Format("error parsing header in driving data file '{0}' - ", fileName));
                        Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Error, tme, "  Error reading header - file skipped."));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Error, new TMF.TmException(string.Format("error header in parsing driving data file '{0}' - ", fileName), ex), "  Error reading header - file skipped."));
                    }
                    finally
                    {
                        SR.Close();
                    }

                    //Parse out the string for each table present in the file.
                    if (foundheader && dd.FileTypeInfo != null && dd.FileTypeInfo.Length > 0)
                    {
                        // make a new row for each table in the driving data file.
                        foreach (DrivingDataCsv.TypeInfo tinfo in dd.FileTypeInfo)
                        {
                            var tmpHeaderInfo = new DrivingDataHeaderInfo();
                            string id = fileName;
                            string name = Path.GetFileNameWithoutExtension(fileName);
                            if (tinfo.TableModifier.Trim() != string.Empty)
                            {
                                // Keep this key form in step with the parsing in
                                // GetFilenameAndTableIdent, or catalog keys will not load.
                                id = id + ":" + tinfo.TableModifier.Trim();
                                name = name + ":" + tinfo.TableModifier.Trim();
                            }
                            // Description and Version in the row come from a new, empty instance,
                            // not from the file.
                            DrivingData tmp2 = new DrivingData();
                            tmpHeaderInfo.SetAdapterFields(AdapterName, id, name);
                            tmpHeaderInfo.SetFields(tmp2, tinfo.AQN);
                            headers.Add(tmpHeaderInfo);
                        }
                    }
                }
            }

            return (DrivingDataHeaderInfo[])headers.ToArray(typeof(DrivingDataHeaderInfo));
        }

        /// <summary style="color:808080;">
        /// Used internally to load header info from files.  This is used
        /// to generate a new catalog.
        /// </summary>
        internal class DrivingDataHeaderInfo
        {
            internal string AdapterKey;

            /// <summary style="color:808080;">
            /// Identifier.  In this case the FQFN of the driving data at the key.
            /// </summary>
            internal string Identifier
            {
                get
                {
                    return (string)GetField("Identifier", string.Empty);
                }
            }

            /// <summary style="color:808080;">
            /// The hash table storing driving data header information
            /// </summary>
            private readonly Hashtable HeaderFields = new Hashtable();

            /// <summary style="color:808080;">
            /// Loads a header line into a DataRow
            /// </summary>
            /// <param name="row">The row to load the headers into</param>
            internal void LoadRow(DataRow row)
            {

                foreach (string key in HeaderFields.Keys)
                {
                    // The catalog table needs a column for every field name. The DataRow indexer
                    // throws for an unknown column.
                    row[key] = HeaderFields[key];
                }
            }

            /// <summary style="color:808080;">
            /// Fill in standard data adapter fields.
            /// </summary>
            /// <param name="adapterName"></param>
            /// <param name="adapterKey"></param>
            /// <param name="identifier"></param>
            internal void SetAdapterFields(string adapterName, string adapterKey, string identifier)
            {
                // Fields with null values are skipped and stay at the column default.
                // Hashtable.Add throws on a repeated name, so each field can be set only once per
                // instance.
                this.AdapterKey = adapterKey;
                AddField("Adapter", adapterName);
                AddField("AdapterKey", adapterKey);
                AddField("Identifier", identifier);
            }

            /// <summary style="color:808080;">
            /// Fill in any extra information from the passed object.
            /// </summary>
            /// <param name="data"></param>
            internal void SetFields(TmDataComponent data, string aqn)
            {
                // // AQN is class name, assembly name
                // example: "Agilent.TMDeveloper.ComponentModel.Data.DrivingData, Agilent.TMDeveloper.ComponentModel"
                const char sep = ',';
                string[] aqnParts = aqn.Split(sep);
                if (aqnParts.Length <= 1)
                {
                    // special case - no comma separator, just assume aqn is the full human readable type name
                    TypeClassName = aqn;
                }
                else
                {
                    // add a few things the app specifically needs for nicer display
                    TypeClassName = aqnParts[0].Trim();
                    TypeAssemblyName = aqnParts[1].Trim();
                }
                SetTableFields(data);
            }

            /// <summary style="color:808080;">
            /// Sets additional table header fields, if any (not base of type).
            /// </summary>
            /// <param name="data"></param>
            private void SetTableFields(TmDataComponent data)
            {
                AddField("Description", data.Description);
                AddField("Version", data.Version);
                AddField("TypeName", this.TypeClassName);
                AddField("AssemblyName", this.TypeAssemblyName);
                AddField("ResourceKind", ResourceKind.DataType);
            }

            internal string TypeClassName;
            private string TypeAssemblyName;

            private void AddField(string fieldName, object data)
            {
                if (data != null)
                {
                    HeaderFields.Add(fieldName, data);
                }
            }

            private object GetField(string fieldName, object defaultValue)
            {
                if (HeaderFields.ContainsKey(fieldName))
                {
                    return HeaderFields[fieldName];
                }
                return defaultValue;
            }
        }

        /// <summary style="color:808080;">
        /// Rebuild the catalog from the known data sources.
        /// </summary>
        private void BuildCatalog(DrivingDataHeaderInfo[] headers)
        {
            // The watcher is started only on the first build, so later rebuilds do not stack
            // watchers.
            if (AutoCatalogRefresh && m_catalog == null)
            {
                SubscribeFileChangeEvents();
            }

            // A new DataSet replaces the old one, and anyone holding the previous catalog keeps
            // that snapshot.
            m_catalog = TmDataManager.CreateFormattedDataSet();
            foreach (DrivingDataHeaderInfo header in headers)
            {
                DataRow row = m_catalog.Tables[0].NewRow();
                header.LoadRow(row);
                m_catalog.Tables[0].Rows.Add(row);
            }
        }       
    }
} // end of namespace
