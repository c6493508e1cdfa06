/*
 * Serializes a TmDataComponent to a sectioned CSV text and loads such text back into a DrivingData
 * object. Writing goes through StoreData: a header (format version, check flag, type info), then a
 * "Driving Data" section holding a name/value fixed table and a header-plus-rows column table,
 * each closed by an "End of" line. Reading shares one CsvReader and a running line counter.
 * LoadInto skips to the section, parsing the header on the way, buckets every table into
 * DrivingDataCSVStructure, compiles each table's UUT expression, then copies only the tables whose
 * expression (and, when labelled, name) match the requestor. TextReader or TextWriter must be set
 * before the matching call, and AdapterServiceProvider is what unit suffixes are parsed against.
 */
namespace Agilent.TMAdapters.Services.Data {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Soap;
    using System.Text;
    using System.Text.RegularExpressions;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMDeveloper.ComponentModel.Data;
    using Agilent.TMDeveloper.ComponentModel.Exceptions;
    using Agilent.TMDeveloper.ComponentModel.Utility;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMAdapters.Standard.Properties;

    
    /// <summary>
    /// All string-to-value conversion goes through ConvertFromString, so fixed values, column cells
    /// and generated sweep rows share the same parsing and "na" handling.
    /// </summary>
    internal class DrivingDataCsv {
        
        /// <summary>
        /// Cached converters used through ConvertFromInvariantString, so parsing and the sweep
        /// values Expand writes do not depend on the current culture.
        /// </summary>
        private System.ComponentModel.TypeConverter m_boolConverter = TypeDescriptor.GetConverter(typeof(bool));
        
        private System.ComponentModel.TypeConverter m_doubleConverter = TypeDescriptor.GetConverter(typeof(double));
        
        private readonly System.ComponentModel.TypeConverter m_intConverter = TypeDescriptor.GetConverter(typeof(int));
        
        /// <summary>
        /// Decides what happens to a null or unparsable value. Writing: Coerce replaces a null
        /// property value with GetDefaultValue, otherwise an empty field is written. Reading: Error
        /// throws a TmException naming the line, Coerce substitutes the default, and LeaveNull
        /// skips the assignment so the property keeps whatever value it had.
        /// </summary>
        public EmptyFieldHandling EmptyFieldHandling = EmptyFieldHandling.LeaveNull;
        
        /// <summary>
        /// Header keyword. A file lacking this line is read as version 1 because the constructor
        /// sets m_formatVersion to 1.
        /// </summary>
        private static string FormatVersionName = "FormatVersion";
        
        /// <summary>
        /// Version written by StoreData. Version 2 selects the "Fixed Values Data"/"Column Values
        /// Data" table naming, and version 1 selects the "Setup Variables" plus "Spec Data" layout.
        /// </summary>
        private static int FormatVersionNumber = 2;
        
        /// <summary>
        /// Header keyword whose boolean value enables CheckDrivingDataElements.CheckStatus after a
        /// version-2 load; StoreData always writes True for it.
        /// </summary>
        private static string CheckAllElementsName = "CheckAllElements";
        
        /// <summary>
        /// Every table read from the file, bucketed by LoadDrivingDataSectionTables and
        /// LoadSpecDataSectionTables before any is copied into the data object.
        /// </summary>
        private readonly DrivingDataCSVStructure m_csvDrivingData;
        
        /// <summary>
        /// Handed to UnitsConverter.ParseUnits when a number carries a unit suffix; writing does
        /// not use it.
        /// </summary>
        private ISite m_adapterServiceProvider;
        
        /// <summary>
        /// Set from the CheckAllElements header line and false unless the file says otherwise.
        /// </summary>
        private bool m_checkAllElements;
        
        /// <summary>
        /// Created per LoadInto for the target object; it records which fixed values and parametric
        /// columns were supplied.
        /// </summary>
        private CheckDrivingDataElements m_checkDD;
        
        /// <summary>
        /// Replaced with a new instance by ReadHeader and LoadInto. Every read helper uses this one
        /// instance, so "the current line" is whatever the last ReadLine left in it.
        /// </summary>
        private CsvReader m_csvReader;
        
        /// <summary>
        /// Null until a TypeInfo header line is parsed; each such line adds one entry.
        /// </summary>
        private TypeInfo[] m_fileTypeInfo;
        
        /// <summary>
        /// Defaults to 1 and is overwritten by a FormatVersion header line. It decides how tables
        /// are classified, which lists get expressions and which selection branch LoadInto takes.
        /// </summary>
        private int m_formatVersion;
        
        /// <summary>
        /// Count of lines consumed so far. Each loaded row stores the value current when it was
        /// read in its first column, so later conversion errors can name the file line.
        /// </summary>
        private int m_lineNumber;
        
        /// <summary>
        /// Prefix that labels tables; for example "Sweep" makes the version-2 reader look for
        /// "Sweep Fixed Values Data". Empty means unlabelled tables.
        /// </summary>
        private string m_tableIdentExpr;
        
        private System.IO.StreamReader m_textReader;
        
        private System.IO.StreamWriter m_textWriter;
        
        /// <summary>
        /// When true, every table passing the name test is loaded even if its UUT expression is
        /// false, and the search does not stop at the first hit.
        /// </summary>
        private bool m_validateAllTables;
        
        /// <summary>
        /// Name of the int column placed first in every table LoadCSVTable builds. Since it is
        /// always used lower-cased, the actual column name is "sdd_file_line_number", and column
        /// mapping skips it.
        /// </summary>
        private static string LineNumberName = "SDD_File_Line_Number";
        
        /// <summary>
        /// Version-1 name of the fixed name/value table; LoadCSVTable also uses it to choose the
        /// two-field row layout.
        /// </summary>
        internal static string SetupVariablesTableName = "Setup Variables";
        
        /// <summary>
        /// Section and table markers are compared after lower-casing and removing spaces, so
        /// "DRIVING DATA" or "DrivingData" match as well.
        /// </summary>
        internal static string DrivingDataSectionStart = "Driving Data";
        
        internal static string FixedDataTableName = "Fixed Values Data";
        
        internal static string ColumnDataTableName = "Column Values Data";
        
        private static string SpecDataSectionStart = "Spec Data";
        
        internal static string DrivingDataSectionEnd = "End of Driving Data";
        
        /// <summary>
        /// With a label in use the end line becomes "End of &lt;label&gt; Fixed Values Data".
        /// LoadCSVTable accepts any table whose end line equals "End of" plus its own name.
        /// </summary>
        internal static string FixedDataTableNameEnd = "End of Fixed Values Data";
        
        internal static string ColumnDataTableNameEnd = "End of Column Values Data";
        
        private static string SpecDataSectionEnd = "End of Spec Data";
        
        private static string TypeInfoName = "TypeInfo";

        /// <summary>
        /// Separator used by WriteLine between fields; header lines are written with ", " directly
        /// instead.
        /// </summary>
        internal static string WriteSeparator = ",";

        /// <summary>
        /// Version 1 is assumed until a FormatVersion header line says otherwise. The ident starts
        /// empty, so lookups use unlabelled table names.
        /// </summary>
        public DrivingDataCsv() {
            this.m_formatVersion = 1;
            this.m_tableIdentExpr = "";
            this.m_checkAllElements = false;
            this.m_csvReader = null;
            this.m_csvDrivingData = new DrivingDataCSVStructure();
        }

        /// <summary>
        /// Filled only while the header is parsed by ReadHeader or LoadInto; null if the file has
        /// no TypeInfo line.
        /// </summary>
        public TypeInfo[] FileTypeInfo {
            get {
                return this.m_fileTypeInfo;
            }
        }

        /// <summary>
        /// Stored for ConvertStringToInteger and ConvertStringToDouble, which pass it to
        /// UnitsConverter.ParseUnits.
        /// </summary>
        public ISite AdapterServiceProvider {
            set {
                this.m_adapterServiceProvider = value;
            }
        }

        /// <summary>
        /// Source for ReadHeader and LoadInto; each of those wraps it in a new CsvReader.
        /// </summary>
        public System.IO.StreamReader TextReader {
            get {
                return this.m_textReader;
            }
            set {
                this.m_textReader = value;
            }
        }

        /// <summary>
        /// Target for StoreData, which flushes it when done but does not close it.
        /// </summary>
        public System.IO.StreamWriter TextWriter {
            get {
                return this.m_textWriter;
            }
            set {
                this.m_textWriter = value;
            }
        }

        /// <summary>
        /// Spaces are stripped on set, so "My Sweep" is stored as "MySweep". A null value throws
        /// because Replace is called on it.
        /// </summary>
        public string TableIdentExpr {
            get {
                return this.m_tableIdentExpr;
            }
            set {
                this.m_tableIdentExpr = value.Replace(" ", "");
            }
        }

        [DefaultValue(false)]
        public bool ValidateAllTables {
            get {
                return this.m_validateAllTables;
            }
            set {
                this.m_validateAllTables = value;
            }
        }

        /// <summary>
        /// Checks whether the stream holds a driving data header. It resets the line count, builds
        /// a fresh reader and scans up to the "Driving Data" line, parsing FormatVersion,
        /// CheckAllElements and TypeInfo lines on the way. Any TmException (end of file first, or a
        /// missing or bad header value) becomes false. LoadInto builds its own reader and re-parses
        /// the header, so calling this first is not required.
        /// </summary>
        public bool ReadHeader() {
            this.m_lineNumber = 0;
            this.m_csvReader = new CsvReader(this.m_textReader, 512);
            try {
                this.NavigateToStartOfSection(DrivingDataSectionStart, true);
            }
            catch (TmException) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the partial assembly-qualified name for the component's StructureTypename and
        /// writes the whole document with it.
        /// </summary>
        public void StoreData(TmDataComponent data) {
            string aqn = TmDataComponentSerializer.GetPartialAqn(data.StructureTypename);
            this.StoreData(data, aqn);
        }

        /// <summary>
        /// Layout with an empty ident: "FormatVersion, 2", "CheckAllElements, True", "TypeInfo, ,
        /// &lt;aqn&gt;", a blank line, "Driving Data", a blank line, the fixed table, the column
        /// table, then "End of Driving Data". On reading, a TypeInfo line with fewer than four
        /// fields is rejected, and AQN is rebuilt from fields 2 and 3.
        /// </summary>
        private void StoreData(TmDataComponent data, string aqn) {
            this.m_textWriter.WriteLine(FormatVersionName + ", " + FormatVersionNumber);
            this.m_textWriter.WriteLine(CheckAllElementsName + ", True");
            this.m_textWriter.WriteLine(TypeInfoName + ", " + this.m_tableIdentExpr + ", " + aqn);
            this.m_textWriter.WriteLine();
            this.m_textWriter.WriteLine(DrivingDataSectionStart);
            this.m_textWriter.WriteLine();
            // Either table is skipped when empty. The reader classifies tables by name, not by
            // their position here.
            this.StoreFixedValuesDataTable(data, this.m_tableIdentExpr);
            this.StoreColumnValuesDataTable(data, this.m_tableIdentExpr);
            this.m_textWriter.WriteLine(DrivingDataSectionEnd);
            this.m_textWriter.Flush();
        }

        /// <summary>
        /// Writes "[ident ]Fixed Values Data", a UUT expression line, one "name,value" row per
        /// fixed property, then the matching end line and a blank line. Nothing at all is written
        /// when there are no fixed properties.
        /// </summary>
        private void StoreFixedValuesDataTable(TmDataComponent data, string tablename) {
            PropertyDescriptorCollection props = data.FixedValues.GetProperties();
            if (props.Count == 0) {
                return;
            }
            if (tablename.Equals("")) {
                this.m_textWriter.WriteLine(FixedDataTableName);
            }
            else {
                this.m_textWriter.WriteLine(tablename + " " + FixedDataTableName);
            }
            // Every written table gets this same UUT expression line. The reader takes the line
            // right after a table name as its expression and evaluates it against the selected
            // unit.
            this.m_textWriter.WriteLine("IsModel(\".*\")");
            foreach (PropertyDescriptor pd in props) {
                object val = null;
                // A property whose getter throws is written like a null value.
                try {
                    val = pd.GetValue(data);
                }
                catch {
                }
                // Only Coerce replaces null here; otherwise ConvertToString turns null into an
                // empty field.
                if (val == null && this.EmptyFieldHandling == EmptyFieldHandling.Coerce) {
                    val = this.GetDefaultValue(pd);
                }
                string text = this.ConvertToString(val, pd);
                this.WriteLine(new string[] { pd.Name, text });
            }
            this.m_textWriter.WriteLine(tablename.Equals("") ? FixedDataTableNameEnd : "End of " + tablename + " " + FixedDataTableName);
            this.m_textWriter.WriteLine();
        }

        /// <summary>
        /// Writes "[ident ]Column Values Data", the UUT expression line, a header row of column
        /// property names, and one row per data row in header order. It ends with the end line and
        /// a blank line. Nothing is written when there are no columns.
        /// </summary>
        private void StoreColumnValuesDataTable(TmDataComponent data, string tablename) {
            if (data.Columns.Count == 0) {
                return;
            }
            if (tablename.Equals("")) {
                this.m_textWriter.WriteLine(ColumnDataTableName);
            }
            else {
                this.m_textWriter.WriteLine(tablename + " " + ColumnDataTableName);
            }
            this.m_textWriter.WriteLine("IsModel(\".*\")");
            ArrayList fields = new ArrayList();
            ArrayList descriptors = new ArrayList();
            // Names and descriptors are collected in the same order so each row's values line up
            // with the header.
            foreach (PropertyDescriptor pd in data.Columns.GetProperties()) {
                fields.Add(pd.Name);
                descriptors.Add(pd);
            }
            this.WriteLine((string[])fields.ToArray(typeof(string)));
            PropertyDescriptorCollection props = new PropertyDescriptorCollection((PropertyDescriptor[])descriptors.ToArray(typeof(PropertyDescriptor)));
            // DrivingData rows come from AllRows; any other component is enumerated directly.
            IEnumerable rows = data;
            if (data is DrivingData) {
                rows = data.AllRows;
            }
            // An empty component gets a blank line between the header and the end marker.
            if (data.RowCount == 0) {
                this.TextWriter.WriteLine();
            }
            // Each cell goes through the same null, Coerce and conversion steps as a fixed value.
            foreach (TmDataComponent.Row row in rows) {
                fields.Clear();
                foreach (PropertyDescriptor pd in props) {
                    object val = null;
                    try {
                        val = pd.GetValue(row);
                    }
                    catch {
                    }
                    if (val == null && this.EmptyFieldHandling == EmptyFieldHandling.Coerce) {
                        val = this.GetDefaultValue(pd);
                    }
                    fields.Add(this.ConvertToString(val, pd));
                }
                this.WriteLine((string[])fields.ToArray(typeof(string)));
            }
            this.m_textWriter.WriteLine(tablename.Equals("") ? ColumnDataTableNameEnd : "End of " + tablename + " " + ColumnDataTableName);
            this.m_textWriter.WriteLine();
        }

        /// <summary>
        /// Default for a null value: the property's DefaultValueAttribute value if present, else an
        /// object created by TypeTypeConverter.CreateObject for the property type. Any exception
        /// gives null, so Coerce can still leave a value unset.
        /// </summary>
        private object GetDefaultValue(PropertyDescriptor pd) {
            try {
                DefaultValueAttribute defaultValue = pd.Attributes[typeof(DefaultValueAttribute)] as DefaultValueAttribute;
                if (defaultValue != null) {
                    return defaultValue.Value;
                }
                return TypeTypeConverter.CreateObject(pd.PropertyType);
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// Joins fields with WriteSeparator and wraps any field containing a space, apostrophe,
        /// double quote or comma in double quotes. For example, {"Freq", "1 GHz"} becomes Freq,"1
        /// GHz". Embedded quotes are not doubled here; ConvertToString does that for string and
        /// string[] values.
        /// </summary>
        private void WriteLine(string[] fields) {
            StringBuilder line = new StringBuilder();
            for (int i = 0; i < fields.Length; i++) {
                if (i != 0) {
                    line.Append(WriteSeparator);
                }
                if (fields[i].IndexOfAny(new char[] { ' ', '\'', '"', ',' }) == -1) {
                    line.Append(fields[i]);
                }
                else {
                    line.Append('"');
                    line.Append(fields[i]);
                    line.Append('"');
                }
            }
            this.m_textWriter.WriteLine(line.ToString());
        }

        /// <summary>
        /// Compiles every candidate table's UUT expression in one batch and stores the evaluator on
        /// the table. Version-2 files, and version-1 files without a label, use the fixed and
        /// column lists; a labelled version-1 file uses the spec list. Each table is keyed
        /// "&lt;name&gt;__&lt;expr&gt;", so Dictionary.Add throws ArgumentException if two tables
        /// share both name and expression.
        /// </summary>
        public void UpdateAllExpressions(object requestor, bool UseLabelledTables) {
            ArrayList[] tableLists;
            if (this.m_formatVersion > 1 || !UseLabelledTables) {
                tableLists = new ArrayList[] { this.m_csvDrivingData.FixedDataTables, this.m_csvDrivingData.ColumnDataTables };
            }
            else {
                tableLists = new ArrayList[] { this.m_csvDrivingData.SpecColumnDataTables };
            }
            Dictionary<string, string> expressions = new Dictionary<string, string>();
            foreach (ArrayList tables in tableLists) {
                foreach (DrivingDataTable table in tables) {
                    expressions.Add(string.Format("{0}__{1}", table.TableName, table.UUTExpr), table.UUTExpr);
                }
            }
            // The second loop indexes the result with the same key format, so a key missing from
            // the returned dictionary raises KeyNotFoundException.
            IDictionary<string, IExpressionEvaluator> evaluators = StandardDrivingDataAdapter.MakeExpressions(expressions, requestor);
            foreach (ArrayList tables in tableLists) {
                foreach (DrivingDataTable table in tables) {
                    string key = string.Format("{0}__{1}", table.TableName, table.UUTExpr);
                    table.Expression = evaluators[key];
                }
            }
        }

        /// <summary>
        /// Parses the whole stream and fills dataHolder, which must be a DrivingData because of the
        /// cast below. It parses the header up to "Driving Data", reads tables until the section
        /// end, and in version 1 also reads the "Spec Data" section. It then compiles expressions
        /// and copies the matching tables. A TmException is raised when no suitable table is found
        /// or a row fails to parse or convert.
        /// </summary>
        public void LoadInto(TmDataComponent dataHolder, object requestor) {
            this.m_lineNumber = 0;
            this.m_csvReader = new CsvReader(this.m_textReader, 512);
            // Passing true makes the header lines before the section get parsed here.
            this.NavigateToStartOfSection(DrivingDataSectionStart, true);
            // Each pass reads one line. If it is not a section end, it is the table name, and the
            // table is read through its end line.
            while (this.NavigateToStartOfTable()) {
                this.LoadDrivingDataSectionTables();
            }
            // Only version 1 has the second section, and it must exist or the navigation throws at
            // end of file.
            if (this.m_formatVersion == 1) {
                this.NavigateToStartOfSection(SpecDataSectionStart, false);
                while (this.NavigateToStartOfTable()) {
                    this.LoadSpecDataSectionTables();
                }
            }
            // Built before any table is copied so the Load*Table calls can mark supplied names.
            this.m_checkDD = new CheckDrivingDataElements((DrivingData)dataHolder);
            bool fixedLoaded = false;
            bool columnLoaded = false;
            // A non-empty ident switches to labelled names in version 2 and to spec tables in
            // version 1.
            bool useLabelledTables = this.m_tableIdentExpr != null && this.m_tableIdentExpr.Length != 0;
            this.UpdateAllExpressions(requestor, useLabelledTables);
            if (this.m_formatVersion > 1) {
                // Names are compared in lower case without spaces. Ident "MySweep" accepts
                // "mysweepfixedvaluesdata", i.e. a table named "My Sweep Fixed Values Data"; with
                // an empty ident only "Fixed Values Data" matches.
                string ident = this.m_tableIdentExpr.ToLower().Replace(" ", "");
                foreach (DrivingDataTable table in this.m_csvDrivingData.FixedDataTables) {
                    bool matchesModel = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
                    bool matchesName = table.TableName.ToLower().Replace(" ", "") == ident + FixedDataTableName.ToLower().Replace(" ", "");
                    // The name test always applies; ValidateAllTables replaces only the expression
                    // test. Without it the first matching table wins; with it, later fixed tables
                    // overwrite earlier values.
                    if ((this.m_validateAllTables || matchesModel) && matchesName) {
                        fixedLoaded = true;
                        this.LoadFixedDataTable(dataHolder, table, requestor);
                        if (!this.ValidateAllTables) {
                            break;
                        }
                    }
                }
                // Same selection for column tables. With ValidateAllTables each matching table
                // appends its rows, since CopyTable adds rows rather than replacing them.
                foreach (DrivingDataTable table in this.m_csvDrivingData.ColumnDataTables) {
                    bool matchesModel = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
                    bool matchesName = table.TableName.ToLower().Replace(" ", "") == ident + ColumnDataTableName.ToLower().Replace(" ", "");
                    if ((this.m_validateAllTables || matchesModel) && matchesName) {
                        columnLoaded = true;
                        this.LoadColumnDataTable(dataHolder, table, requestor);
                        if (!this.ValidateAllTables) {
                            break;
                        }
                    }
                }
                // Loading just one of the two kinds is accepted; only finding neither is an error.
                if (!fixedLoaded && !columnLoaded) {
                    string fixedName = FixedDataTableName;
                    string columnName = ColumnDataTableName;
                    if (useLabelledTables) {
                        fixedName = this.m_tableIdentExpr + " " + FixedDataTableName;
                        columnName = this.m_tableIdentExpr + " " + ColumnDataTableName;
                    }
                    throw new TmException(string.Format("cannot find a '{0}' or '{1}' table that matches the model/options selected ('{2}').", fixedName, columnName, this.BuildModelOptionString(requestor)));
                }
                // Completeness is checked only in this branch, so version-1 loads never call
                // CheckStatus.
                if (this.m_checkAllElements) {
                    this.m_checkDD.CheckStatus();
                }
            }
            else if (useLabelledTables) {
                if (this.m_csvDrivingData.SpecColumnDataTables.Count != 0) {
                    string ident = this.m_tableIdentExpr.ToLower().Replace(" ", "");
                    bool nameFound = false;
                    bool tableLoaded = false;
                    foreach (DrivingDataTable table in this.m_csvDrivingData.SpecColumnDataTables) {
                        bool matchesModel = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
                        // The name is tested apart from the expression result so the message can
                        // tell a missing name from an expression mismatch.
                        if (table.TableName.ToLower().Replace(" ", "") == ident) {
                            nameFound = true;
                            if (this.m_validateAllTables || matchesModel) {
                                tableLoaded = true;
                                this.LoadColumnDataTable(dataHolder, table, requestor);
                                if (!this.ValidateAllTables) {
                                    break;
                                }
                            }
                        }
                    }
                    if (!tableLoaded) {
                        string message;
                        if (nameFound) {
                            message = string.Format("cannot find a '{0}' table that matches the model/options selected ('{1}' in '{2}' section.).", this.m_tableIdentExpr, this.BuildModelOptionString(requestor), SpecDataSectionStart);
                        }
                        else {
                            message = string.Format("cannot find a '{0}' table in '{1}' section.).", this.m_tableIdentExpr, SpecDataSectionStart);
                        }
                        throw new TmException(message);
                    }
                }
            }
            else {
                foreach (DrivingDataTable table in this.m_csvDrivingData.FixedDataTables) {
                    bool matchesModel = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
                    if (this.m_validateAllTables || matchesModel) {
                        fixedLoaded = true;
                        this.LoadFixedDataTable(dataHolder, table, requestor);
                        if (!this.ValidateAllTables) {
                            break;
                        }
                    }
                }
                foreach (DrivingDataTable table in this.m_csvDrivingData.ColumnDataTables) {
                    bool matchesModel = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
                    if (this.m_validateAllTables || matchesModel) {
                        columnLoaded = true;
                        this.LoadColumnDataTable(dataHolder, table, requestor);
                        if (!this.ValidateAllTables) {
                            break;
                        }
                    }
                }
                if (!fixedLoaded && !columnLoaded) {
                    throw new TmException(string.Format("cannot find a table that matches the model/options selected ('{0}' in '{1}' section.).", this.BuildModelOptionString(requestor), DrivingDataSectionStart));
                }
            }
        }

        /// <summary>
        /// Adds the count returned by Read to lineNumber. A count of zero means the input is
        /// exhausted and is reported as false.
        /// </summary>
        private bool ReadLine(CsvReader reader, ref int lineNumber) {
            int linesRead = reader.Read();
            lineNumber = lineNumber + linesRead;
            return linesRead != 0;
        }

        /// <summary>
        /// Reads lines until one whose first field, lower-cased with spaces removed, equals the
        /// section name, leaving that line consumed. With LoadHeader, any FormatVersion,
        /// CheckAllElements and TypeInfo lines met along the way are parsed. Every other line,
        /// including data of sections not asked for, is skipped. End of input throws a TmException
        /// naming the section.
        /// </summary>
        private void NavigateToStartOfSection(string SectionName, bool LoadHeader) {
            ArrayList typeInfos = new ArrayList();
            while (true) {
                if (!this.ReadLine(this.m_csvReader, ref this.m_lineNumber)) {
                    throw new TmException("end of file detected before header or section '" + SectionName + "' found.");
                }
                string firstField = this.m_csvReader[0].ToLower().Replace(" ", "");
                string value = "";
                if (SectionName.ToLower().Replace(" ", "").Equals(firstField)) {
                    return;
                }
                if (LoadHeader && FormatVersionName.ToLower().Replace(" ", "").Equals(firstField)) {
                    try {
                        // A missing second field surfaces as an exception from the indexer and is
                        // reported as a missing value.
                        value = this.m_csvReader[1].ToLower().Replace(" ", "");
                    }
                    catch (Exception) {
                        throw new TmException("missing '" + FormatVersionName + "' value.");
                    }
                    try {
                        // Parsed invariantly as an int; for example "2" selects the version-2
                        // layout.
                        this.m_formatVersion = this.ToInt32(value);
                    }
                    catch (Exception) {
                        throw new TmException("the adapter version value '" + value + "' is not a valid integer");
                    }
                    continue;
                }
                if (LoadHeader && CheckAllElementsName.ToLower().Replace(" ", "").Equals(firstField)) {
                    try {
                        value = this.m_csvReader[1].ToLower().Replace(" ", "");
                    }
                    catch (Exception) {
                        throw new TmException("missing '" + CheckAllElementsName + "' value.");
                    }
                    try {
                        this.m_checkAllElements = this.ToBoolean(value);
                    }
                    catch (Exception) {
                        throw new TmException("the adapter version value '" + value + "' is not a valid boolean");
                    }
                    continue;
                }
                // A TypeInfo line needs a modifier and an AQN split over two fields. For example
                // "TypeInfo, Sweep, Ns.Type, Asm" gives TableModifier from field 1 and AQN from
                // fields 2 and 3 joined by a comma.
                if (LoadHeader && TypeInfoName.ToLower().Replace(" ", "").Equals(firstField)) {
                    if (this.m_csvReader.FieldCount < 4) {
                        throw new TmException("missing data type info. Should have three elements: 'modifier', 'type name', 'assembly qualified name'");
                    }
                    TypeInfo info = new TypeInfo();
                    info.TableModifier = this.m_csvReader[1];
                    info.AQN = this.m_csvReader[2] + "," + this.m_csvReader[3];
                    typeInfos.Add(info);
                    // Rebuilt after each line, so the array holds every TypeInfo line read so far.
                    this.m_fileTypeInfo = (TypeInfo[])typeInfos.ToArray(typeof(TypeInfo));
                }
            }
        }

        /// <summary>
        /// Reads the next line and returns false if it is the end of the driving data or spec data
        /// section; either end marker ends either section. Otherwise it returns true and leaves
        /// that line in the reader as the next table's name. End of input throws.
        /// </summary>
        private bool NavigateToStartOfTable() {
            if (!this.ReadLine(this.m_csvReader, ref this.m_lineNumber)) {
                throw new TmException("cannot find start of a table or end of section - end of file detected.");
            }
            string firstField = this.m_csvReader[0].ToLower().Replace(" ", "");
            if (DrivingDataSectionEnd.ToLower().Replace(" ", "").Equals(firstField) || SpecDataSectionEnd.ToLower().Replace(" ", "").Equals(firstField)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one table and files it. Version 2 puts names ending in "fixedvaluesdata" in the
        /// fixed list, names ending in "columnvaluesdata" in the column list, and drops any other
        /// table. Version 1 puts "Setup Variables" in the fixed list and everything else in the
        /// column list.
        /// </summary>
        private void LoadDrivingDataSectionTables() {
            DrivingDataTable table = this.LoadCSVTable();
            string name = table.TableName.ToLower().Replace(" ", "");
            if ((this.m_formatVersion > 1 && name.EndsWith(FixedDataTableName.ToLower().Replace(" ", ""))) || (this.m_formatVersion == 1 && name.Equals(SetupVariablesTableName.ToLower().Replace(" ", "")))) {
                this.m_csvDrivingData.FixedDataTables.Add(table);
                return;
            }
            if ((this.m_formatVersion > 1 && name.EndsWith(ColumnDataTableName.ToLower().Replace(" ", ""))) || this.m_formatVersion == 1) {
                this.m_csvDrivingData.ColumnDataTables.Add(table);
            }
        }

        /// <summary>
        /// Every table of the spec section is kept, whatever its name.
        /// </summary>
        private void LoadSpecDataSectionTables() {
            DrivingDataTable table = this.LoadCSVTable();
            this.m_csvDrivingData.SpecColumnDataTables.Add(table);
        }

        /// <summary>
        /// Reads one table whose name line is the reader's current line. The next line is the UUT
        /// expression; non-fixed tables then have a header line; rows follow until "End of
        /// &lt;name&gt;". Fixed tables ("Setup Variables" or names ending in "Fixed Values Data")
        /// get columns for line number, Name and Value and read two fields per row. Other tables
        /// get the line number column plus one string column per populated header field, named in
        /// lower case without spaces.
        /// </summary>
        private DrivingDataTable LoadCSVTable() {
            DrivingDataTable table;
            ArrayList rowValues = new ArrayList();
            int fieldCount;
            string tableName = this.m_csvReader[0];
            int nameLineNumber = this.m_lineNumber;
            string errorMessage = "error reading '" + tableName + "' Table";
            try {
                if (!this.ReadLine(this.m_csvReader, ref this.m_lineNumber)) {
                    throw new TmException(errorMessage + " - end of file detected.");
                }
                string uutExpr = this.m_csvReader[0];
                int uutExprLineNumber = this.m_lineNumber;
                errorMessage = errorMessage + " with UUT description '" + uutExpr + "'";
                table = new DrivingDataTable(tableName, nameLineNumber, uutExpr, uutExprLineNumber);
                if (tableName.ToLower().Replace(" ", "") == SetupVariablesTableName.ToLower().Replace(" ", "") || tableName.ToLower().Replace(" ", "").EndsWith(FixedDataTableName.ToLower().Replace(" ", ""))) {
                    // Zero marks a fixed table as having no header line.
                    table.ColumnLineNumber = 0;
                    fieldCount = 2;
                    table.Columns.Add(LineNumberName.ToLower().Replace(" ", ""), typeof(int));
                    table.Columns.Add("Name", typeof(string));
                    table.Columns.Add("Value", typeof(string));
                }
                else {
                    if (!this.ReadLine(this.m_csvReader, ref this.m_lineNumber)) {
                        throw new TmException(errorMessage + " - end of file detected.");
                    }
                    table.ColumnLineNumber = this.m_lineNumber;
                    table.Columns.Add(LineNumberName.ToLower().Replace(" ", ""), typeof(int));
                    // PopulatedFieldCount fixes how many fields every later row contributes. A
                    // duplicate header name makes Columns.Add throw, and that error is wrapped
                    // below.
                    fieldCount = this.m_csvReader.PopulatedFieldCount;
                    for (int field = 0; field < fieldCount; field++) {
                        table.Columns.Add(this.m_csvReader[field].ToLower().Replace(" ", ""), typeof(string));
                    }
                }
                while (true) {
                    rowValues.Clear();
                    if (!this.ReadLine(this.m_csvReader, ref this.m_lineNumber)) {
                        throw new TmException(errorMessage + " - end of file detected.");
                    }
                    // For example, a table named "Sweep Column Values Data" ends at a line whose
                    // first field normalizes to "endofsweepcolumnvaluesdata", which is what
                    // StoreColumnValuesDataTable writes.
                    if (this.m_csvReader[0].ToLower().Replace(" ", "").Equals("endof" + table.TableName.ToLower().Replace(" ", ""))) {
                        break;
                    }
                    // Short rows are an error only under EmptyFieldHandling.Error; otherwise the
                    // row is read with fieldCount fields regardless.
                    if (this.m_csvReader.PopulatedFieldCount < fieldCount && this.EmptyFieldHandling == EmptyFieldHandling.Error) {
                        string row = "";
                        for (int field = 0; field < this.m_csvReader.PopulatedFieldCount; field++) {
                            // The offending fields are concatenated without separators for the
                            // message.
                            row += this.m_csvReader[field];
                        }
                        throw new TmException(string.Concat(new object[] { errorMessage, " on line ", this.m_lineNumber, " - error reading row '", row, "'." }));
                    }
                    // The row's own line number goes first, matching the int column added above.
                    rowValues.Add(this.m_lineNumber);
                    for (int field = 0; field < fieldCount; field++) {
                        rowValues.Add(this.m_csvReader[field]);
                    }
                    table.Rows.Add(rowValues.ToArray());
                }
            }
            catch (TmException) {
                throw;
            }
            catch (Exception ex) {
                throw new TmException(errorMessage + " - unknown error reading table.", ex);
            }
            return table;
        }

        /// <summary>
        /// Copies each name/value row onto holder. The name is looked up, ignoring case and spaces,
        /// among the fixed value properties and then the standard properties. An unknown name
        /// throws with the row's line number, and a value that converts to null is handled per
        /// EmptyFieldHandling. Only names found among fixed values are recorded with m_checkDD.
        /// </summary>
        private void LoadFixedDataTable(TmDataComponent holder, DrivingDataTable sourceTable, object requestor) {
            PropertyDescriptor pd;
            PropertyDescriptorCollection fixedProps = holder.FixedValues.GetProperties();
            PropertyDescriptorCollection standardProps = holder.GetStandardProperties();
            // The "{0}" placeholder is filled with the row's line number by Replace just before a
            // throw.
            string errorMessage = string.Concat(new object[] { "error on line {0} of file - error loading '", sourceTable.TableName, "' table with UUT description '", sourceTable.UUTExpr, "' into data object '", holder, "'" });
            foreach (DataRow row in sourceTable.Rows) {
                int lineNumber = (int)row[0];
                string name = row[1].ToString().ToLower().Replace(" ", "");
                pd = fixedProps.Find(name, true);
                if (pd == null) {
                    pd = standardProps.Find(name, true);
                }
                if (pd == null) {
                    errorMessage = errorMessage.Replace("{0}", lineNumber.ToString());
                    throw new TmException(string.Concat(new object[] { errorMessage, " - unable to find the fixed value name '", row[1], "' in the data object fixed values." }));
                }
                // Both "na" and an unparsable value come back as null.
                object value = this.ConvertFromString(row[2].ToString(), pd);
                if (value == null && this.EmptyFieldHandling == EmptyFieldHandling.Error) {
                    errorMessage = errorMessage.Replace("{0}", lineNumber.ToString());
                    throw new TmException(string.Concat(new object[] { errorMessage, " - the fixed value name '", row[1], "' value '", row[2], "' doesn't match the data object fixed value type '", pd.PropertyType, "'." }));
                }
                if (value == null && this.EmptyFieldHandling == EmptyFieldHandling.Coerce) {
                    value = this.GetDefaultValue(pd);
                }
                if (value != null) {
                    pd.SetValue(holder, value);
                }
                // Standard properties are set but not recorded for the completeness check.
                if (fixedProps.Contains(pd)) {
                    this.m_checkDD.SetFixedDataStatus(pd.Name);
                }
            }
        }

        /// <summary>
        /// Maps each header column to a column property of holder and copies the rows through
        /// CopyTable. A start/stop/step or start/stop/numberofpoints triple in columns 1 to 3 is
        /// first expanded into one column of generated values. Every other header name must match a
        /// column property, ignoring case, or a TmException gives the header's line number. Errors
        /// from Expand and CopyTable receive this table's description as context.
        /// </summary>
        private void LoadColumnDataTable(TmDataComponent holder, DrivingDataTable sourceTable, object requestor) {
            Hashtable columnMap = new Hashtable();
            ArrayList columnNames = new ArrayList();
            foreach (DataColumn column in sourceTable.Columns) {
                columnNames.Add(column.ColumnName.ToLower().Replace(" ", ""));
            }
            int columnLineNumber = sourceTable.ColumnLineNumber;
            PropertyDescriptorCollection props = holder.Columns.GetProperties();
            PropertyDescriptor pd;
            string errorMessage = string.Concat(new object[] { "error loading '", sourceTable.TableName, "' table with UUT description '", sourceTable.UUTExpr, "' into data object '", holder, "'" });
            // For example, header "StartFreq, StopFreq, Step, Power" normalizes to startfreq,
            // stopfreq, step, power, and the suffix "freq" is captured here. Count > 3 guarantees
            // column 3 exists.
            Match startMatch = Regex.Match((string)columnNames[1], "^start(\\w*)$", RegexOptions.IgnoreCase);
            if (startMatch.Success && columnNames.Count > 3) {
                string name = startMatch.Groups[1].Value;
                if (Regex.Match((string)columnNames[2], "^stop" + name + "$", RegexOptions.IgnoreCase).Success && Regex.Match((string)columnNames[3], "^(step|numberofpoints)$", RegexOptions.IgnoreCase).Success) {
                    name = name.ToLower().Replace(" ", "");
                    pd = props.Find(name, true);
                    PropertyDescriptor startPd = props.Find("start" + name, true);
                    PropertyDescriptor stopPd = props.Find("stop" + name, true);
                    // Expansion needs a "freq" property and no "startfreq" or "stopfreq" property.
                    // If the object has real start and stop columns, the triple is mapped as plain
                    // columns instead.
                    if (pd != null && startPd == null && stopPd == null) {
                        try {
                            if (Regex.Match((string)columnNames[3], "^(step)$", RegexOptions.IgnoreCase).Success) {
                                sourceTable = this.Expand(sourceTable, name, true, pd, requestor);
                            }
                            else {
                                sourceTable = this.Expand(sourceTable, name, false, pd, requestor);
                            }
                        }
                        catch (TmException ex) {
                            ex.AddContext(errorMessage, string.Empty);
                            throw;
                        }
                        // The three header names are replaced by the single target name so the
                        // mapping loop sees the expanded table's columns, e.g. linenumber, freq,
                        // power.
                        columnNames.RemoveRange(1, 3);
                        columnNames.Insert(1, name);
                    }
                }
            }
            foreach (string columnName in columnNames) {
                if (columnName != LineNumberName.ToLower().Replace(" ", "")) {
                    pd = props.Find(columnName, true);
                    if (pd == null) {
                        errorMessage = "error on line " + columnLineNumber + " of file - " + errorMessage;
                        throw new TmException(errorMessage + " - unable to find the column name '" + columnName + "' in the data object columns.");
                    }
                    columnMap.Add(columnName, pd);
                    // Standard columns are not marked for the completeness check.
                    if (!pd.Attributes.Matches(new Attribute[] { StandardAttribute.Yes })) {
                        this.m_checkDD.SetColumnDataStatus(pd.Name);
                    }
                }
            }
            try {
                this.CopyTable((DrivingData)holder, sourceTable, columnMap, requestor);
            }
            catch (TmException ex) {
                ex.AddContext(errorMessage, string.Empty);
                throw;
            }
        }

        /// <summary>
        /// Builds a table with the line number column, the target column and source columns 4
        /// onward, producing several rows per source row. Start, stop and step are parsed with the
        /// target property's conversion, so unit suffixes are accepted, and then taken as doubles.
        /// Generated values are stored as invariant strings for CopyTable to parse again, and every
        /// generated row keeps the source row's line number.
        /// </summary>
        private DrivingDataTable Expand(DrivingDataTable source, string name, bool isStep, PropertyDescriptor destinationProperty, object requestor) {
            DrivingDataTable expanded = new DrivingDataTable(source.TableName, source.NameLineNumber, source.UUTExpr, source.UUTExprLineNumber);
            expanded.ColumnLineNumber = source.ColumnLineNumber;
            expanded.Columns.Add(LineNumberName.ToLower().Replace(" ", ""), typeof(int));
            expanded.Columns.Add(name, typeof(string));
            for (int col = 4; col < source.Columns.Count; col++) {
                expanded.Columns.Add(source.Columns[col].ColumnName, typeof(string));
            }
            string typeError = " - error on line {0} of file - the column name '{1}' value '{2}' doesn't match the data object column type '" + destinationProperty.PropertyType + "'.";
            string notIntegerError = " - error on line {0} of file - invalid '{1}' value '{2}' - not an integer.";
            string negativeStepError = " - error on line {0} of file - invalid '{1}' value '{2}' - must be 0 or greater.";
            string tooFewPointsError = " - error on line {0} of file - invalid '{1}' value '{2}' - must be 2 or greater.";
            foreach (DataRow row in source.Rows) {
                int lineNumber = (int)row[0];
                object value = this.ConvertFromString((string)row[1], destinationProperty);
                if (value == null) {
                    throw new TmException(string.Format(typeError, lineNumber, source.Columns[1].ColumnName, row[1]));
                }
                double start = Convert.ToDouble(value);
                value = this.ConvertFromString((string)row[2], destinationProperty);
                if (value == null) {
                    throw new TmException(string.Format(typeError, lineNumber, source.Columns[2].ColumnName, row[2]));
                }
                double stop = Convert.ToDouble(value);
                // Step mode: step must be at least 0 and is negated when start > stop. For
                // example, start 1, stop 2, step 0.5 gives 1, 1.5, 2, and start 5, stop 3, step 1
                // gives 5, 4, 3. Step 0 gives one row holding start, and a step larger than the
                // range also gives just the start.
                if (isStep) {
                    value = this.ConvertFromString((string)row[3], destinationProperty);
                    if (value == null) {
                        throw new TmException(string.Format(typeError, lineNumber, source.Columns[3].ColumnName, row[3]));
                    }
                    double step = Convert.ToDouble(value);
                    if (step < 0d) {
                        throw new TmException(string.Format(negativeStepError, lineNumber, source.Columns[3].ColumnName, row[3]));
                    }
                    if (start > stop) {
                        step = -step;
                    }
                    do {
                        DataRow newRow = expanded.NewRow();
                        newRow[0] = lineNumber;
                        newRow[name] = this.m_doubleConverter.ConvertToInvariantString(start);
                        // Columns after the triple move down by two because three source columns
                        // became one: source column 4 lands in column 2.
                        for (int col = 4; col < source.Columns.Count; col++) {
                            newRow[col - 2] = row[col];
                        }
                        expanded.Rows.Add(newRow);
                        start += step;
                        if (step == 0d || (step > 0d && start > stop)) {
                            break;
                        }
                    } while (!(step < 0d && start < stop));
                }
                else {
                    int points;
                    try {
                        points = this.ToInt32((string)row[3]);
                    }
                    catch (Exception) {
                        throw new TmException(string.Format(notIntegerError, lineNumber, source.Columns[3].ColumnName, row[3]));
                    }
                    if (points < 2) {
                        throw new TmException(string.Format(tooFewPointsError, lineNumber, source.Columns[3].ColumnName, row[3]));
                    }
                    for (int point = 0; point < points; point++) {
                        DataRow newRow = expanded.NewRow();
                        newRow[0] = lineNumber;
                        if (point < points - 1) {
                            newRow[name] = this.m_doubleConverter.ConvertToInvariantString(start + point * (stop - start) / (points - 1));
                        }
                        else {
                            newRow[name] = this.m_doubleConverter.ConvertToInvariantString(stop);
                        }
                        for (int col = 4; col < source.Columns.Count; col++) {
                            newRow[col - 2] = row[col];
                        }
                        expanded.Rows.Add(newRow);
                    }
                }
            }
            return expanded;
        }

        /// <summary>
        /// Appends one destination row per source row and converts each mapped cell to its
        /// property's type. Failures follow EmptyFieldHandling: Error throws naming the line,
        /// column, value and type; Coerce uses GetDefaultValue; LeaveNull leaves the cell unset.
        /// </summary>
        private void CopyTable(DrivingData destinationTable, DataTable sourceTable, Hashtable columnMap, object requestor) {
            string typeError = " - error on line {0} of file - the column name '{1}' value '{2}' doesn't match the data object column type '{3}'.";
            foreach (DataRow sourceRow in sourceTable.Rows) {
                int lineNumber = (int)sourceRow[0];
                DrivingData.Row destinationRow = destinationTable.AddRow();
                foreach (DataColumn column in sourceTable.Columns) {
                    if (column.ColumnName != LineNumberName.ToLower().Replace(" ", "")) {
                        // A column without a mapped property is skipped.
                        PropertyDescriptor pd = columnMap[column.ColumnName] as PropertyDescriptor;
                        if (pd != null) {
                            object value = this.ConvertFromString((string)sourceRow[column.ColumnName], pd);
                            if (value == null && this.EmptyFieldHandling == EmptyFieldHandling.Error) {
                                throw new TmException(string.Format(typeError, new object[] { lineNumber, column.ColumnName, sourceRow[column.ColumnName], pd.PropertyType }));
                            }
                            if (value == null && this.EmptyFieldHandling == EmptyFieldHandling.Coerce) {
                                value = this.GetDefaultValue(pd);
                            }
                            if (value != null) {
                                pd.SetValue(destinationRow, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats a value for writing with the property's converter in invariant form, and null
        /// gives an empty string. The generic ArrayConverter is swapped for a type-specific
        /// converter for string, bool, int, double, Interval and Estimate arrays. Any other
        /// non-array converter must convert both to and from string, or a
        /// DataComponentSerializationException is thrown.
        /// </summary>
        private string ConvertToString(object val, PropertyDescriptor pd) {
            if (val == null) {
                return string.Empty;
            }
            System.ComponentModel.TypeConverter converter = pd.Converter;
            if (converter.GetType() == typeof(ArrayConverter)) {
                if (pd.PropertyType == typeof(string[])) {
                    converter = new TmStringArrayTypeConverter();
                }
                else if (pd.PropertyType == typeof(bool[])) {
                    converter = new BooleanArrayConverter();
                }
                else if (pd.PropertyType == typeof(int[])) {
                    converter = new IntegerArrayConverter();
                }
                else if (pd.PropertyType == typeof(double[])) {
                    converter = new DoubleArrayConverter();
                }
                else if (pd.PropertyType == typeof(Interval[])) {
                    converter = new IntervalArrayConverter();
                }
                else if (pd.PropertyType == typeof(Estimate[])) {
                    converter = new EstimateArrayConverter();
                }
            }
            else if (converter == null || !converter.CanConvertFrom(typeof(string)) || !converter.CanConvertTo(typeof(string))) {
                throw new DataComponentSerializationException(string.Format(Resources.DataComponentCouldNotWriteProperty, pd.Name, pd.PropertyType, pd.ComponentType));
            }
            string text = converter.ConvertToInvariantString(val);
            // Double quotes in string values are doubled, so say "hi" becomes say ""hi"", and
            // WriteLine then wraps the field in quotes.
            if (pd.PropertyType == typeof(string[]) || pd.PropertyType == typeof(string)) {
                text = text.Replace("\"", "\"\"");
            }
            return text;
        }

        /// <summary>
        /// Parses one cell for the descriptor's property type. It returns null for "na" in any
        /// case, and for any failing value, since every exception is caught. int and double scalars
        /// accept unit suffixes, bool uses the invariant bool converter, and arrays have brackets
        /// and spaces removed before splitting. Types not handled here fall back to the property's
        /// converter when it accepts strings.
        /// </summary>
        private object ConvertFromString(string inputString, PropertyDescriptor descriptor) {
            try {
                // Checked first, so even a string property reads "NA" as null.
                if (inputString.ToLower().CompareTo("na") == 0) {
                    return null;
                }
                if (descriptor.PropertyType == typeof(string)) {
                    return inputString;
                }
                if (descriptor.PropertyType == typeof(string[])) {
                    TmStringArrayTypeConverter stringArrayConverter = new TmStringArrayTypeConverter();
                    return stringArrayConverter.ConvertFromInvariantString(inputString);
                }
                if (descriptor.PropertyType == typeof(bool)) {
                    return this.ToBoolean(inputString);
                }
                // For example "{true, false}" becomes "true,false" before the array converter sees
                // it.
                if (descriptor.PropertyType == typeof(bool[])) {
                    inputString = inputString.Replace(" ", "");
                    inputString = inputString.Replace("{", "").Replace("}", "");
                    inputString = inputString.Replace("(", "").Replace(")", "");
                    BooleanArrayConverter boolArrayConverter = new BooleanArrayConverter();
                    return boolArrayConverter.ConvertFromInvariantString(inputString);
                }
                if (descriptor.PropertyType == typeof(int)) {
                    return this.ConvertStringToInteger(inputString);
                }
                // For example "{1, 2, 3}" splits into "1", "2" and "3". A part that fails gives
                // null, casting that null to int throws, and the catch then returns null for the
                // whole array.
                if (descriptor.PropertyType == typeof(int[])) {
                    inputString = inputString.Replace(" ", "");
                    inputString = inputString.Replace("{", "").Replace("}", "");
                    inputString = inputString.Replace("(", "").Replace(")", "");
                    string[] parts = inputString.Split(new char[] { ',' });
                    int[] values = new int[parts.Length];
                    for (int i = 0; i < parts.Length; i++) {
                        values[i] = (int)this.ConvertStringToInteger(parts[i]);
                    }
                    return values;
                }
                if (descriptor.PropertyType == typeof(double)) {
                    return this.ConvertStringToDouble(inputString);
                }
                if (descriptor.PropertyType == typeof(double[])) {
                    inputString = inputString.Replace(" ", "");
                    inputString = inputString.Replace("{", "").Replace("}", "");
                    inputString = inputString.Replace("(", "").Replace(")", "");
                    string[] parts = inputString.Split(new char[] { ',' });
                    double[] values = new double[parts.Length];
                    for (int i = 0; i < parts.Length; i++) {
                        values[i] = (double)this.ConvertStringToDouble(parts[i]);
                    }
                    return values;
                }
                if (descriptor.PropertyType == typeof(Interval)) {
                    return this.ConvertStringToInterval(inputString);
                }
                // Separators between bounded intervals become '#' before splitting. For example
                // "{[1,2], (3,4)}" becomes "{[1,2]#(3,4)}", then "[1,2]#(3,4)" once the braces are
                // trimmed, giving "[1,2]" and "(3,4)".
                if (descriptor.PropertyType == typeof(Interval[])) {
                    inputString = inputString.Replace(" ", "");
                    inputString = inputString.Replace("),(", ")#(");
                    inputString = inputString.Replace("],(", "]#(");
                    inputString = inputString.Replace("),[", ")#[");
                    inputString = inputString.Replace("],[", "]#[");
                    inputString = inputString.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' });
                    inputString = inputString.Replace("((", "(").Replace("))", ")");
                    inputString = inputString.Replace("([", "[").Replace("])", "]");
                    string[] parts = inputString.Split(new char[] { '#' });
                    Interval[] values = new Interval[parts.Length];
                    for (int i = 0; i < parts.Length; i++) {
                        values[i] = (Interval)this.ConvertStringToInterval(parts[i]);
                    }
                    return values;
                }
                if (descriptor.PropertyType == typeof(Estimate)) {
                    return this.ConvertStringToEstimate(inputString);
                }
                // Same idea for estimates: "{(1,2,3),(4,5,6)}" becomes "{(1,2,3)#(4,5,6)}". After
                // "{(" and ")}" collapse, it is "(1,2,3)#(4,5,6)".
                if (descriptor.PropertyType == typeof(Estimate[])) {
                    inputString = inputString.Replace(" ", "");
                    inputString = inputString.Replace("},{", "}#{");
                    inputString = inputString.Replace("},(", "}#(");
                    inputString = inputString.Replace("),{", ")#{");
                    inputString = inputString.Replace("),(", ")#(");
                    inputString = inputString.Replace("{{", "{").Replace("}}", "}");
                    inputString = inputString.Replace("((", "(").Replace("))", ")");
                    inputString = inputString.Replace("{(", "(").Replace(")}", ")");
                    inputString = inputString.Replace("({", "{").Replace("})", "}");
                    string[] parts = inputString.Split(new char[] { '#' });
                    Estimate[] values = new Estimate[parts.Length];
                    for (int i = 0; i < parts.Length; i++) {
                        values[i] = (Estimate)this.ConvertStringToEstimate(parts[i]);
                    }
                    return values;
                }
                if (descriptor.Converter.CanConvertFrom(typeof(string))) {
                    return descriptor.Converter.ConvertFromInvariantString(inputString);
                }
                return null;
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Accepts an optional sign, digits and an optional unit word. The unit's prefix Value is
        /// used as a power of ten and the result floored; if ParseUnits reports a prefix Value of
        /// -3, "2500 m" becomes floor(2.5) = 2. Returns null if the pattern or the unit fails to
        /// parse, and out-of-range digits throw from ToInt32.
        /// </summary>
        private object ConvertStringToInteger(string inputString) {
            UnitsConverter unitsConverter = new UnitsConverter();
            Match match = Regex.Match(inputString, "^\\s*([+-]?\\d+)\\s*([\\w-]*)\\s*$");
            if (match.Success) {
                int value = this.ToInt32(match.Groups[1].Value);
                if (match.Groups.Count == 3 && match.Groups[2].Value != "") {
                    SiPrefix prefix;
                    string units;
                    if (unitsConverter.ParseUnits(this.m_adapterServiceProvider, match.Groups[2].Value, out prefix, out units, true, true)) {
                        value = (int)Math.Floor(value * Math.Pow(10d, (double)prefix.Value));
                    }
                    else {
                        return null;
                    }
                }
                return value;
            }
            return null;
        }

        /// <summary>
        /// "nan" in any case gives NaN. The number needs a digit after any decimal point, so ".5"
        /// and "1e3" parse but "1." does not. A unit word multiplies by ten to the prefix Value,
        /// and an unknown unit gives null.
        /// </summary>
        private object ConvertStringToDouble(string inputString) {
            UnitsConverter unitsConverter = new UnitsConverter();
            if (inputString.ToLower() == "nan") {
                return double.NaN;
            }
            Match match = Regex.Match(inputString, "^\\s*([+-]?\\d*\\.?\\d+(?:[eE][+-]?\\d+)?)\\s*([\\w-]*)\\s*$");
            if (match.Success) {
                double value = this.ToDouble(match.Groups[1].Value);
                if (match.Groups.Count == 3 && match.Groups[2].Value != "") {
                    SiPrefix prefix;
                    string units;
                    if (unitsConverter.ParseUnits(this.m_adapterServiceProvider, match.Groups[2].Value, out prefix, out units, true, true)) {
                        value *= Math.Pow(10d, (double)prefix.Value);
                    }
                    else {
                        return null;
                    }
                }
                return value;
            }
            return null;
        }

        /// <summary>
        /// '[' or ']' marks a closed bound and '(' or ')' an open one. Min and max are split by ','
        /// or '-' and each may carry units; for example "[1,2)" gives Interval(1, 2, Closed, Open).
        /// A bound that fails to parse yields null, and casting it to double throws.
        /// </summary>
        private object ConvertStringToInterval(string inputString) {
            inputString = inputString.Replace(" ", "");
            Regex intervalRegex = new Regex("^(?<leftBound>[\\[\\(])(?<min>[+-]?\\d*\\.?\\d+(?:[eE][+-]?\\d+)?(?:\\w?-?\\w*)?)[-,](?<max>[+-]?\\d*\\.?\\d+(?:[eE][+-]?\\d+)?(?:\\w?-?\\w*)??)(?<rightBound>[\\]\\)])$");
            Match match = intervalRegex.Match(inputString);
            if (match.Success) {
                string leftBound = match.Groups["leftBound"].Value;
                string rightBound = match.Groups["rightBound"].Value;
                return new Interval((double)this.ConvertStringToDouble(match.Groups["min"].Value), (double)this.ConvertStringToDouble(match.Groups["max"].Value), this.CharacterToBoundary(leftBound), this.CharacterToBoundary(rightBound));
            }
            return null;
        }

        /// <summary>
        /// Removes braces and parentheses and needs exactly three comma-separated numbers, as in
        /// "(1,2,3)". Any other count gives null, and an unparsable number makes the double cast
        /// throw.
        /// </summary>
        private object ConvertStringToEstimate(string inputString) {
            inputString = inputString.Replace(" ", "");
            inputString = inputString.Replace("{", "").Replace("}", "");
            inputString = inputString.Replace("(", "").Replace(")", "");
            string[] parts = inputString.Split(new char[] { ',' });
            if (parts.Length == 3) {
                return new Estimate((double)this.ConvertStringToDouble(parts[0]), (double)this.ConvertStringToDouble(parts[1]), (double)this.ConvertStringToDouble(parts[2]));
            }
            return null;
        }

        /// <summary>
        /// Text used only in error messages. Model "A" with options "X" and "Y" gives "model = A,
        /// options = X, Y", and no selected unit gives "model = No UUT Selected".
        /// </summary>
        private string BuildModelOptionString(object requestor) {
            ITestEnvironmentService environment = Agilent.TMFramework.ComponentModel.Utility.TmDefaultServiceProvider.GetService(requestor, typeof(ITestEnvironmentService)) as ITestEnvironmentService;
            string result = "model = " + (environment.UnitUnderTest == null ? "No UUT Selected" : (environment.UnitUnderTest as AssetDescriptor).Model);
            if (environment.UnitUnderTest != null) {
                AssetDescriptor asset = environment.UnitUnderTest as AssetDescriptor;
                for (int i = 0; i < asset.Options.Length; i++) {
                    if (i == 0) {
                        result = result + ", options = " + asset.Options[i];
                    }
                    else {
                        result = result + ", " + asset.Options[i];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The interval pattern only captures these four characters, so the ArgumentException is
        /// not reached from ConvertStringToInterval.
        /// </summary>
        private Interval.BoundaryType CharacterToBoundary(string boundChar) {
            if (boundChar == "[" || boundChar == "]") {
                return Interval.BoundaryType.Closed;
            }
            if (boundChar == "(" || boundChar == ")") {
                return Interval.BoundaryType.Open;
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Invariant parsing helpers that throw on invalid text; callers turn that into a
        /// TmException or a null value.
        /// </summary>
        private int ToInt32(string value) {
            return (int)this.m_intConverter.ConvertFromInvariantString(value);
        }

        private bool ToBoolean(string value) {
            return (bool)this.m_boolConverter.ConvertFromInvariantString(value);
        }

        private double ToDouble(string value) {
            return (double)this.m_doubleConverter.ConvertFromInvariantString(value);
        }

        /// <summary>
        /// Completeness tracker for one DrivingData. Every fixed value name, and every non-standard
        /// column marked parametric Independent or Dependent, starts as false and is set to true
        /// when a loaded table supplies it.
        /// </summary>
        private class CheckDrivingDataElements {
                        
            private System.Collections.Hashtable columnDataTable;
            
            private Type drivingDataType;
            
            private System.Collections.Hashtable fixedDataTable;
            
            public CheckDrivingDataElements(DrivingData holder) {
                this.columnDataTable = new Hashtable();
                this.fixedDataTable = new Hashtable();
                this.drivingDataType = holder.GetType();
                foreach (string key in holder.FixedValues.Names) {
                    this.fixedDataTable.Add(key, false);
                }
                PropertyDescriptorCollection props = holder.Columns.GetProperties();
                foreach (PropertyDescriptor pd in props) {
                    if (!pd.Attributes.Matches(StandardAttribute.Yes) & (pd.Attributes.Matches(ParametricAttribute.Independent) || pd.Attributes.Matches(ParametricAttribute.Dependent))) {
                        this.columnDataTable.Add(pd.Name, false);
                    }
                }
            }
            
            /// <summary>
            /// Throws for a name not among the holder's FixedValues.Names.
            /// </summary>
            public void SetFixedDataStatus(string key) {
                if (this.fixedDataTable.Contains(key)) {
                    this.fixedDataTable[key] = true;
                }
                else {
                    throw new TmException(string.Concat(new object[] { "drivng data object '", this.drivingDataType, "' doesn't have a fixed data name '", key, "'." }));
                }
            }
            
            /// <summary>
            /// Throws for an untracked name, so a non-standard column property without an
            /// Independent or Dependent marker cannot be loaded from a column table.
            /// </summary>
            public void SetColumnDataStatus(string key) {
                if (this.columnDataTable.Contains(key)) {
                    this.columnDataTable[key] = true;
                }
                else {
                    throw new TmException(string.Concat(new object[] { "drivng data object '", this.drivingDataType, "' doesn't have a column data name '", key, "'." }));
                }
            }
            
            /// <summary>
            /// Throws on the first fixed name still false, then on the first column still false;
            /// Hashtable order decides which one is reported.
            /// </summary>
            public void CheckStatus() {
                foreach (DictionaryEntry entry in this.fixedDataTable) {
                    if (((bool)entry.Value) == false) {
                        throw new TmException(string.Concat(new object[] { "source data missing fixed data name/value '", entry.Key, "' for the drivng data object '", this.drivingDataType, "'." }));
                    }
                }
                foreach (DictionaryEntry entry in this.columnDataTable) {
                    if (((bool)entry.Value) == false) {
                        throw new TmException(string.Concat(new object[] { "source data missing column data name/value '", entry.Key, "' for the drivng data object '", this.drivingDataType, "'." }));
                    }
                }
            }
        }
        
        /// <summary>
        /// Tables parsed from the file, kept as read until LoadInto selects among them.
        /// </summary>
        private class DrivingDataCSVStructure {
            
            public readonly ArrayList ColumnDataTables = new ArrayList();
            
            public readonly ArrayList FixedDataTables = new ArrayList();

            public readonly ArrayList SpecColumnDataTables = new ArrayList();
        }
        
        /// <summary>
        /// A DataTable whose first column is the int line number when built by this class. It also
        /// carries where the table came from in the file and its UUT expression.
        /// </summary>
        private class DrivingDataTable : DataTable {
            
            public readonly int NameLineNumber;
            
            /// <summary>
            /// Header line number, or 0 for fixed tables that have no header.
            /// </summary>
            public int ColumnLineNumber;
            
            /// <summary>
            /// Set by UpdateAllExpressions from UUTExpr; null until then.
            /// </summary>
            public IExpressionEvaluator Expression {get; set;}
            
            public readonly string UUTExpr;
            
            public readonly int UUTExprLineNumber;
            
            public DrivingDataTable() {
            }
            
            public DrivingDataTable(string name, string UUTExpr) : 
                    base(name) {
                this.UUTExpr = UUTExpr;
            }
            
            public DrivingDataTable(string name, int NameLineNumber, string UUTExpr, int UUTExprLineNumber) : 
                    base(name) {
                this.NameLineNumber = NameLineNumber;
                this.UUTExpr = UUTExpr;
                this.UUTExprLineNumber = UUTExprLineNumber;
            }
        }

        /// <summary>
        /// One TypeInfo header line: the table modifier and the assembly-qualified type name
        /// rebuilt from two fields.
        /// </summary>
        public class TypeInfo {
            
            public string AQN;
            
            public string TableModifier;
        }
    }
}
