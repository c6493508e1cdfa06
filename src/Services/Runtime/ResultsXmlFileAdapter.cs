/*
 * Writes each published test result, with its place in the results tree, as an XML file under a
 * configurable directory. ResultsPublished acts only on test fields: it builds a file path, opens
 * an XmlTextWriter held in m_xmlWriter, and then drives the private Write* helpers, which all
 * write through that one shared writer. WriteParentNodeStart opens a node's element,
 * WriteCurrentNode and WriteChildren recurse down the tree, and WriteParent climbs the ancestors
 * and nests each one inside the still-open test element. Table-backed nodes are written by copying
 * matching tables and relations from the results manager's DataSet into a new DataSet whose cells
 * are all formatted strings.
 */
#region Using References
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Xml;
using System.IO;
using System.Drawing.Design;
using System.Windows.Forms.Design;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Utility;
#endregion

namespace Agilent.TMAdapters.Services.Runtime
{
    /// <summary>
    /// A results adapter that publishes results as an XML-formatted file to the
    /// run-time engine host's local file system.
    /// </summary>
    public class ResultsXmlFileAdapter : ResultsAdapter
    {
        #region Construction
        /// <summary>
        /// Default folder; the braced token is left in place here and only expanded by
        /// CommonDirectories.DecodeDirectoryName when a file is actually written.
        /// </summary>
        private const string c_directoryName = "{TmDeveloperData}\\Results";
        /// <summary>
        /// Default constructor
        /// </summary>
        public ResultsXmlFileAdapter()
            : base()
        {
        }
        #endregion
        #region Private Data
        /// <summary>
        /// Holds the path as returned by CheckPath, possibly still containing directory tokens, so
        /// it is decoded on every publish rather than once.
        /// </summary>
        string m_directoryName = c_directoryName;
        /// <summary>
        /// Set at the start of each ResultsPublished call; the table-writing code reads
        /// ResultsDataSet through it, so the Write* helpers are only valid after that assignment.
        /// </summary>
        ResultsManager m_resultsManager;
        /// <summary>
        /// Shared by every Write* helper during a single ResultsPublished call; it wraps the file
        /// stream and is closed in that call's finally block.
        /// </summary>
        XmlTextWriter m_xmlWriter;
        #endregion

        #region Private Directory Type Converter
        /// <summary>
        /// Lets the property grid's converter for Directory work with a "Results" suffix supplied
        /// to the AdapterDirectoryNameConverter base.
        /// </summary>
        private class ResultsXmlDirectoryConverter : AdapterDirectoryNameConverter
        {
            protected override string GetSuffix()
            {
                return "Results";
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Defines the absolute or relative directory where the results file will be created. The
        /// directory is created if it does not exist at the time the file is created.
        /// </summary>
        /// <remarks>File Naming:  The results file is named based on the name of the top 
        /// "results node" for which this adapter was created.</remarks>
        [
        Editor(typeof(FolderNameEditor), typeof(UITypeEditor)),
        DefaultValue(c_directoryName),
        TypeConverter(typeof(ResultsXmlDirectoryConverter)),
        Description("The absolute or relative folder where the results file will be located; " +
            "an empty string causes the running application's directory to be used. " +
            "The directory is created if it does not exist."),
        RefreshProperties(RefreshProperties.All)
        ]
        public string Directory
        {
            set
            {
                // The raw value is not stored; whatever CheckPath returns becomes the directory
                // used and shown by the getter.
                m_directoryName = CommonDirectories.CheckPath(value, false);
            }
            get
            {
                return m_directoryName;
            }
        }

        /// <summary>
        /// Defines whether the Table schema should be written out when writing Xml
        /// for a table data.
        /// </summary>
        [
        Description("Defines whether the Table schema should be written out when " +
            "writing Xml for a table data."),
        DefaultValue(false)
        ]
        public bool WriteTableSchema
        {
            // An auto-property starts as false, which matches the DefaultValue attribute, so
            // schemas are omitted unless this is turned on.
            get;
            set;
        }
        #endregion


        #region ResultsStarted

        /// <summary>
        /// Nothing is written when results start; the whole file is produced later, in
        /// ResultsPublished.
        /// </summary>
        public override void ResultsStarted(ResultsManager resultsManager, string resultsFieldPath)
        {
            
        }
        #endregion

        #region ResultsPublished

        /// <summary>
        /// Writes the results to an xml file after the test executive has completed its processing.  
        /// </summary>
        public override void ResultsPublished(ResultsManager resultsManager, string resultsFieldPath, ResultField resultsField)
        {
            // Stored before the IsTest check, so the manager is refreshed even for non-test fields
            // that write nothing.
            m_resultsManager = resultsManager;
            if (resultsField.IsTest)
            {
                // We are storing the items seperately.
                base.StoreItems = false;
                FileStream fs = null;
                string filePath = string.Empty;
                try
                {
                    // Tokens in the stored directory are expanded here, just before the folder is
                    // created and the path is built.
                    string fullDir = CommonDirectories.DecodeDirectoryName(m_directoryName);

                    if (!System.IO.Directory.Exists(fullDir))
                    {
                        System.IO.Directory.CreateDirectory(fullDir);
                    }

                    // The file name starts with the manager's current field name, not
                    // resultsField.Name, and has no extension yet.
                    filePath = Path.Combine(fullDir, m_resultsManager.CurrentField.Name);

                    TmExecutableResultField executableResultField = resultsField as TmExecutableResultField;
                    if (executableResultField != null)
                    {
                        // The sortable "s" pattern gives yyyy-MM-ddTHH:mm:ss; stripping colons
                        // yields yyyy-MM-ddTHHmmss, because a colon is not allowed in a Windows
                        // file name.
                        string date = executableResultField.StartTime.ToString("s").Replace(":", "");
                        filePath += date;
                    }

                    ResultField runIDField = resultsField["RunID"];
                    if (runIDField != null)
                    {
                        // The RunID value is appended right after the timestamp with no separator,
                        // giving a name of the form NameTimestampRunID.xml.
                        filePath = filePath + runIDField.Value;
                    }

                    filePath += ".xml";
                    // FileMode.Create truncates an existing file of the same name, so republishing
                    // with an identical name, time and RunID overwrites it.
                    fs = File.Open(filePath, FileMode.Create, FileAccess.Write);
                    m_xmlWriter = new XmlTextWriter(new StreamWriter(fs));

                    // The test's own element is left open here; everything written by
                    // WriteChildren and WriteParent lands inside it until the WriteEndElement
                    // below.
                    WriteParentNodeStart(resultsField);
                    WriteChildren(resultsField);                    

                    // Ancestors are written after the children, nested inside the test element,
                    // rather than wrapped around it.
                    if (resultsField.Parent != null)
                    {
                        WriteParent(resultsField.Parent);
                    }
                    // With XmlTextWriter's default formatting no line breaks are emitted, so raw
                    // newlines are inserted between elements throughout to keep the file readable.
                    m_xmlWriter.WriteRaw("\n");
                    m_xmlWriter.WriteEndElement();
                    m_xmlWriter.Flush();

                }
                catch (XmlException ex)
                {
                    // XML errors are rewrapped with the file path and the XmlException's line and
                    // position so the message points into the output file.
                    throw new ResultsXmlSerializationException(string.Format(
                        Standard.Properties.Resources.ResultsXmlSerialization, filePath, ex.LineNumber, ex.LinePosition), ex);
                }
                catch (Exception ex)
                {
                    // Any other failure, including directory creation or file open errors, is
                    // rewrapped with the target file path; the XML-specific exception thrown above
                    // is not caught here.
                    throw new ResultsSerializationException(string.Format(
                        Standard.Properties.Resources.ResultsSerialization, filePath), ex);
                }
                finally
                {
                    // Closing the writer also closes the StreamWriter and FileStream it wraps, so
                    // the file handle is released on both success and failure.
                    if (m_xmlWriter != null)
                    {
                        m_xmlWriter.Close();
                    }
                }
            }
            else
            {
                //We are storing the items.
                base.StoreItems = true;
            }
        } 
        #endregion  

        #region Result Xml Writing methods

        /// <summary>
        /// Opens an element for a node and writes its attributes and, when it has a table, the
        /// table data, but never closes it; the caller must issue the matching WriteEndElement.
        /// </summary>
        private void WriteParentNodeStart(ResultField e)
        {
            // A node named exactly "TM:" gets no element at all, so nothing is opened for it here.
            if (e.Name == "TM:")
            {
                return;
            }
            // When NameType is set it becomes the element name and the node's own name moves into
            // a Name attribute; otherwise the node name itself is the element name.
            if (e.NameType != null && e.NameType != string.Empty)
            {
                m_xmlWriter.WriteStartElement(e.NameType);
                m_xmlWriter.WriteAttributeString("Name", e.Name);
            }
            else
            {
                m_xmlWriter.WriteStartElement(e.Name);
            }
            if(e.AttributeCollection !=null)
            {
                foreach(DictionaryEntry entry in  e.AttributeCollection)
                {
                    m_xmlWriter.WriteAttributeString(entry.Key.ToString(),entry.Value.ToString());
                }
            }

            // Units and FormatString become attributes only when they are not the empty string.
            if(e.Units != string.Empty)
            {
                m_xmlWriter.WriteAttributeString("Units", e.Units);
            }

            if (e.FormatString != string.Empty)
            {
                m_xmlWriter.WriteAttributeString("FormatString", e.FormatString);
            }

            if (e.HasTable)
            {
                // The DataSet is named from the final segment of the locator-style table name that
                // LocatorManipulator.GetFinalValue returns, prefixed with "Set_".
                DataSet ds = new DataSet("Set_" + LocatorManipulator.GetFinalValue(e.TableName));
                DataTable d = m_resultsManager.ResultsDataSet.Tables[e.TableName];

                // Every table whose name begins with the root table's name is copied, so a root
                // named "A" also pulls in "A.B" and "A.B.C"; the same prefix test selects
                // relations below.
                foreach (DataTable dt in m_resultsManager.ResultsDataSet.Tables)
                {
                    if (dt.TableName.StartsWith(d.TableName))
                    {
                        DataTable newDataTable = this.CopyTableStructure(dt);
                        newDataTable.TableName = "Table_" + LocatorManipulator.GetFinalValue(dt.TableName);
                        ds.Tables.Add(newDataTable);
                    }
                }

                // Relations are rebuilt between the copies by looking up each copied table by its
                // "Table_" name and each column by name; copying Nested keeps child rows nested
                // under parent rows when WriteXml runs.
                foreach (DataRelation dr in m_resultsManager.ResultsDataSet.Relations)
                {
                    if (dr.RelationName.StartsWith(d.TableName))
                    {   
                        DataColumn[] parentColumns = new DataColumn[dr.ParentColumns.Length];
                        int index = 0;
                        foreach (DataColumn pc in dr.ParentColumns)
                        {
                            parentColumns[index++] = ds.Tables["Table_" + LocatorManipulator.GetFinalValue(dr.ParentTable.TableName)].Columns[pc.ColumnName];
                        }
                        DataColumn[] childColumns = new DataColumn[dr.ChildColumns.Length];
                        
                        index = 0;
                        foreach (DataColumn cc in dr.ChildColumns)
                        {
                            childColumns[index++] = ds.Tables["Table_" + LocatorManipulator.GetFinalValue(dr.ChildTable.TableName)].Columns[cc.ColumnName];
                        }

                        DataRelation newDataRelation = new DataRelation("Relation_" + LocatorManipulator.GetFinalValue(dr.RelationName), parentColumns, childColumns);
                        newDataRelation.Nested = dr.Nested;
                        ds.Relations.Add(newDataRelation);
                    }
                }

                // Rows are filled in a second pass over the tables, after every table and relation
                // already exists in the new DataSet.
                foreach (DataTable dt in m_resultsManager.ResultsDataSet.Tables)
                {
                    if (dt.TableName.StartsWith(d.TableName))
                    {
                        DataTable dataTable = ds.Tables["Table_" + LocatorManipulator.GetFinalValue(dt.TableName)];
                        this.CopyTable(dataTable, dt);
                    }
                }
                m_xmlWriter.WriteRaw("\n");
                // The schema, when requested, is written just ahead of the data, inside the node's
                // open element.
                if (this.WriteTableSchema)
                {
                    ds.WriteXmlSchema(m_xmlWriter);
                }
                ds.WriteXml(m_xmlWriter);
            }
        }

        /// <summary>
        /// Writes one node and, depending on its kind, part or all of its subtree; each branch
        /// opens and closes its own element.
        /// </summary>
        private void WriteCurrentNode(ResultField cN)
        {
            // Tests and sequences are summarized rather than expanded: only their ReportingName,
            // RunID and Outcome children are written, each through a recursive call.
            if (cN.IsTest || cN.IsSequence)
            {
                m_xmlWriter.WriteRaw("\n");
                this.WriteParentNodeStart(cN);
                if (cN["ReportingName"] != null)
                {
                    this.WriteCurrentNode(cN["ReportingName"]);
                }
                if (cN["RunID"] != null)
                {
                    this.WriteCurrentNode(cN["RunID"]);
                }
                if (cN["Outcome"] != null)
                {
                    this.WriteCurrentNode(cN["Outcome"]);
                }
                m_xmlWriter.WriteRaw("\n");
                m_xmlWriter.WriteEndElement();
            }
            else if (cN.HasChildren && !cN.HasTable)
            {
                //Write the current node.
                m_xmlWriter.WriteRaw("\n");
                // Branch for nodes with children and no table; it recurses through WriteChildren,
                // so nested groups are written to any depth.
                this.WriteParentNodeStart(cN);

                //RecursiveCall
                this.WriteChildren(cN);

                m_xmlWriter.WriteRaw("\n");
                m_xmlWriter.WriteEndElement();
            }
            else
            {
                m_xmlWriter.WriteRaw("\n");
                // Leaf or table node: the element is opened directly here, so unlike
                // WriteParentNodeStart it writes no Units or FormatString attributes.
                if (cN.NameType != null && cN.NameType != string.Empty)
                {
                    m_xmlWriter.WriteStartElement(cN.NameType);
                    m_xmlWriter.WriteAttributeString("Name", cN.Name);
                }
                else
                {
                    m_xmlWriter.WriteStartElement(cN.Name);
                }
                // AttributeCollection is enumerated without a null check here, unlike in
                // WriteParentNodeStart.
                foreach (DictionaryEntry entry in cN.AttributeCollection)
                {
                    m_xmlWriter.WriteAttributeString(entry.Key.ToString(), entry.Value.ToString());
                }
                if (cN.HasTable)
                {
                    // Same table-copying steps as in WriteParentNodeStart: collect tables by name
                    // prefix, rebuild relations between the copies, then fill rows.
                    DataSet ds = new DataSet("Set_" + LocatorManipulator.GetFinalValue(cN.TableName));
                    DataTable d = m_resultsManager.ResultsDataSet.Tables[cN.TableName];

                    foreach (DataTable dt in m_resultsManager.ResultsDataSet.Tables)
                    {
                        if (dt.TableName.StartsWith(d.TableName))
                        {
                            DataTable newDataTable = this.CopyTableStructure(dt);
                            newDataTable.TableName = "Table_" + LocatorManipulator.GetFinalValue(dt.TableName);                            
                            ds.Tables.Add(newDataTable);
                        }
                    }

                    foreach (DataRelation dr in m_resultsManager.ResultsDataSet.Relations)
                    {
                        if (dr.RelationName.StartsWith(d.TableName))
                        {
                            
                            DataColumn[] parentColumns = new DataColumn[dr.ParentColumns.Length];
                            int index = 0;
                            foreach (DataColumn pc in dr.ParentColumns)
                            {
                                parentColumns[index++] = ds.Tables["Table_" + LocatorManipulator.GetFinalValue(dr.ParentTable.TableName)].Columns[pc.ColumnName];
                            }
                            DataColumn[] childColumns = new DataColumn[dr.ChildColumns.Length];

                            index = 0;
                            foreach (DataColumn cc in dr.ChildColumns)
                            {
                                childColumns[index++] = ds.Tables["Table_" + LocatorManipulator.GetFinalValue(dr.ChildTable.TableName)].Columns[cc.ColumnName];
                            }
                            
                            DataRelation newDataRelation = new DataRelation("Relation_" + LocatorManipulator.GetFinalValue(dr.RelationName), parentColumns, childColumns);
                            newDataRelation.Nested = dr.Nested;
                            ds.Relations.Add(newDataRelation);                            
                        }
                    }

                    foreach (DataTable dt in m_resultsManager.ResultsDataSet.Tables)
                    {
                        if (dt.TableName.StartsWith(d.TableName))
                        {
                            DataTable dataTable = ds.Tables["Table_" + LocatorManipulator.GetFinalValue(dt.TableName)];
                            this.CopyTable(dataTable, dt);
                        }
                    }
                    m_xmlWriter.WriteRaw("\n");
                    if (this.WriteTableSchema)
                    {
                        ds.WriteXmlSchema(m_xmlWriter);
                    }
                    ds.WriteXml(m_xmlWriter);
                }
                else
                {
                    // A node without a table is written as the element's text, using its
                    // FormattedValue rather than its raw value.
                    m_xmlWriter.WriteString(cN.FormattedValue);
                }
                m_xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Makes an empty table with the same column names, expressions and column mappings, but
        /// every column is typed string, because CopyTable stores formatted text with units.
        /// </summary>
        private DataTable CopyTableStructure(DataTable dt)
        {
            DataTable dataTable = new DataTable();
            foreach (DataColumn dataColumn in dt.Columns)
            {
                DataColumn newColumn = new DataColumn(dataColumn.ColumnName, typeof(string), dataColumn.Expression, dataColumn.ColumnMapping);
                    
                dataTable.Columns.Add(newColumn);
            }
            return dataTable;
        }

        /// <summary>
        /// Copies every source row into the destination as text, formatting each cell with its
        /// column's Units, FormatProvider and FormatString extended properties.
        /// </summary>
        private void CopyTable(DataTable destinationTable, DataTable sourceTable)
        {
            // These per-column settings are indexed by column ordinal and read once per table,
            // then reused for every row.
            string[] units = new string[sourceTable.Columns.Count];
            Type[] formatProvider = new Type[sourceTable.Columns.Count];
            string[] formatString = new string[sourceTable.Columns.Count];

            foreach (DataColumn dc in sourceTable.Columns)
            {
                if( dc.ExtendedProperties.Contains("Units"))
                {
                    units[dc.Ordinal] = (string)dc.ExtendedProperties["Units"];
                }
                else
                {
                    units[dc.Ordinal] = string.Empty;
                }
                if( dc.ExtendedProperties.Contains("FormatProvider"))
                {
                    formatProvider[dc.Ordinal] = (Type)dc.ExtendedProperties["FormatProvider"];
                }
                else
                {
                    formatProvider[dc.Ordinal] = null;
                }
                if (dc.ExtendedProperties.Contains("FormatString"))
                {
                    formatString[dc.Ordinal] = (string)dc.ExtendedProperties["FormatString"];
                }
                else
                {
                    formatString[dc.Ordinal] = string.Empty;
                }
            }
            string unit;
            string temp;
            foreach (DataRow sourceRow in sourceTable.Rows)
            {
                //Create a New Row
                DataRow newRow = destinationTable.NewRow();
                foreach (DataColumn dc in sourceTable.Columns)
                {
                    unit = units[dc.Ordinal];
                    temp = string.Empty;

                    // With no format string the value is formatted with a prefix value of 0, and
                    // the stored units text assigned just above is appended unchanged.
                    if (formatString[dc.Ordinal] == string.Empty)
                    {
                        temp = ResultField.FormatObject(sourceRow[dc], 0, formatProvider[dc.Ordinal], formatString[dc.Ordinal]);
                    }
                    else
                    {
                        UnitsConverter converter = new UnitsConverter();
                        SiPrefix defaultSi = SiPrefix.Default;
                        // When the units text parses, the prefix it yields is passed to
                        // FormatObject and the remaining unit text is appended; when it is null or
                        // does not parse, the raw units text is appended and the default prefix is
                        // used.
                        if (units[dc.Ordinal] == null || !converter.ParseUnits(Site, units[dc.Ordinal], out defaultSi, out unit))
                        {
                            unit = units[dc.Ordinal];
                            defaultSi = SiPrefix.Default;
                        }
                        temp = ResultField.FormatObject(sourceRow[dc], defaultSi.Value, formatProvider[dc.Ordinal], formatString[dc.Ordinal]);
                    }
                    // Unit text goes straight after the number with no space.
                    if (unit != string.Empty)
                    {
                        temp = temp + unit;
                    }
                        
                    // The destination column is found by name, which matches because
                    // CopyTableStructure reused the source column names.
                    newRow[dc.ColumnName] = temp;
                }
                destinationTable.Rows.Add(newRow);
            }
        }

        /// <summary>
        /// Writes an ancestor's element, its published children and then, recursively, its own
        /// ancestors inside it, so the chain ends up nested with the farthest ancestor innermost.
        /// </summary>
        private void WriteParent(ResultField xN)
        {
            // Climbing stops at a node named "TM", which is neither opened nor closed.
            if (xN.Name == "TM")
            {
                return;
            }
            m_xmlWriter.WriteRaw("\n");
            this.WriteParentNodeStart(xN);

            foreach (ResultField entry in xN)
            {
                // Only children whose PublishAction is not None are written here, whereas
                // WriteChildren writes every child.
                if (entry.PublishAction != TMFramework.ComponentModel.PublishActions.None)
                {
                    this.WriteCurrentNode(entry);
                }
            }
            if (xN.Parent != null)
            {
                this.WriteParent(xN.Parent);
            }
            m_xmlWriter.WriteRaw("\n");
            m_xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes each direct child through WriteCurrentNode, which may recurse back into this
        /// method for nested groups.
        /// </summary>
        private void WriteChildren(ResultField rF)
        {
            foreach (ResultField entry in rF)
            {
                this.WriteCurrentNode(entry);
            }
        }
        #endregion
    }
}
