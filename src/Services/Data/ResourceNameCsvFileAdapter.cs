/*
 * Stores resource name redirection data as a CSV file, loading it into a DataSet and writing a
 * DataSet back out. Refresh and Save suspend file change events around ReadCsvFile and
 * WriteCsvFile and wrap any error in a DataComponentSerializationException. Reading scans rows
 * through CsvReader until a start marker row, checks the next row as a header against the columns
 * that ResourceNameManager defines, then adds data rows until an end marker row. Writing puts
 * every table between the same two markers and quotes values that CsvReader would otherwise split,
 * trim or treat as quoted. The reader, the writer and the line counter are fields that the read
 * helpers share within one read.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    /// A <see cref="ResourceNameFileAdapter"/> for reading and writing resource name data to a CSV file.
    /// </summary>
	public class ResourceNameCsvFileAdapter : ResourceNameFileAdapter 
	{
        #region Fields

        /// <summary>
        /// Created fresh for each ReadCsvFile call over m_textReader; FindResoucreRedirectionTable
        /// and LoadResoucreRedirectionTable read rows from it in turn.
        /// </summary>
        private CsvReader m_csvReader;
        /// <summary>
        /// Physical line count so far, used in header error messages; it includes the blank lines
        /// that CsvReader.Read skips.
        /// </summary>
        private int m_lineNumber;
        private StreamReader m_textReader;
        private StreamWriter m_textWriter;
        /// <summary>
        /// Marker rows are matched ignoring case and spaces, so "END OF RESOURCE REDIRECTION TABLE"
        /// or "EndofResourceRedirectionTable" in the first field also match.
        /// </summary>
        private const string ResourceRedirectionTableNameEnd = "End of Resource Redirection Table";
        private const string ResourceRedirectionTableNameStart = "Resource Redirection Table";
        private const string TableName = "Table Name";
        private const string m_DefaultFilename = "ResourceNameRedirection.csv";

        #endregion Fields

        #region File name converter

        /// <summary>
        /// Its suffix is ResourceName joined with the default file name, which matches the tail of
        /// the DefaultValue path on NameRedirectionFile.
        /// </summary>
        private class ResourceNameCsvFileAdapterNameConverter : AdapterDirectoryNameConverter
        {
            protected override string GetSuffix()
            {
                return Path.Combine("ResourceName", m_DefaultFilename);
            }
        }
        #endregion File name converter

        #region Properties

        /// <summary>
        /// Gets or sets the resource name redirection file.
        /// </summary>
        /// <value> The resource name redirection file.  This value must be a 
        /// valid file name.</value>
        /// <remarks>
        /// This filename can be absolute or relative to the current directory.
        /// </remarks>
        /// <exception cref="ArgumentException">
        /// The value must be a valid non-empty file name.
        /// </exception>
        /// <exception cref="TmException">
        /// Failed to set the file name.
        /// </exception>
        [DefaultValue(@"{TmDeveloperData}" +
            @"\ResourceName\" + m_DefaultFilename)]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The full path of the file containing resource name redirection data; must be a valid file name.")]
        [TypeConverter(typeof(ResourceNameCsvFileAdapterNameConverter))]
        public override string NameRedirectionFile
        {
            get { return base.NameRedirectionFile; }
            // The value goes through CommonDirectories.CheckPath before the base class stores it.
            set { base.NameRedirectionFile = CommonDirectories.CheckPath(value, false); }
        }

        protected override string DefaultNameRedirectionDataFile
        {
            get { return m_DefaultFilename; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// A missing file yields an empty DataSet rather than an error.
        /// </summary>
        protected override DataSet Refresh()
        {
            DataSet tempSet = new DataSet();

            if (!File.Exists(GetFilename())) return tempSet;

            // Change events stay off during the read and are turned back on in finally, so they
            // are restored even when reading throws.
            UnsubscribeFileChangeEvents();

            try
            {
                tempSet = ReadCsvFile(GetFilename());
            }
            catch (Exception ex)
            {
                throw new DataComponentSerializationException(ex);
            }
            finally
            {
                SubscribeFileChangeEvents();
            }
            return tempSet;
        }

        /// <summary>
        /// A null DataSet returns at once: nothing is written and no directory is created.
        /// </summary>
        protected override void Save(DataSet data)
        {
            if (data == null) return;

            string fileName = GetFilename();
            // Runs before the file is opened for writing and before change events are turned off.
            CreateDirectory(fileName);

            UnsubscribeFileChangeEvents();

            try
            {
                WriteCsvFile(fileName, data);
            }
            catch (Exception ex)
            {
                throw new DataComponentSerializationException(ex);
            }
            finally
            {
                SubscribeFileChangeEvents();
            }
        }

        /// <summary>
        /// Opening the file and parsing it are in separate try blocks, so an open failure gets its
        /// own "problem accessing file" message, while a parse failure is reported as the adapter
        /// name plus the inner message. The reader is closed in finally once it has opened.
        /// </summary>
        private DataSet ReadCsvFile(string filenameWithPath)
        {
            DataSet set = new DataSet();
            // Tables added to this set inherit case-sensitive string comparison for constraints
            // and Select filters.
            set.CaseSensitive = true;

            try
            {
                m_textReader = new StreamReader(filenameWithPath);
                System.Diagnostics.Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                    new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                    AdapterName + " - resource redirection file '" + 
                    filenameWithPath + "' opened for writing."));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                    new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                    AdapterName + " - resource redirection file '" + 
                    filenameWithPath + "' failed to open for reading."));
                string msg = AdapterName + string.Format(
                    ": problem accessing file '{0}' - {1}", filenameWithPath, ex.Message);
                throw new TmException(msg);
            }

            try
            {
                // The 512 sets CsvReader's character buffer size; it limits only how much is read
                // per call, not how long a field may be.
                m_csvReader = new CsvReader(m_textReader, 512);
                m_lineNumber = 0;

                // First find the resource redirection table
                if (!FindResoucreRedirectionTable())
                    throw new TmException("'" + ResourceRedirectionTableNameStart + "' not found.");
                // The loaded table is the only table this method adds to the returned set.
                DataTable resourceRedirectionTable = LoadResoucreRedirectionTable();
                set.Tables.Add(resourceRedirectionTable);
            }
            catch (Exception ex)
            {
                throw new TmException(AdapterName + ": " + ex.Message);
            }
            finally
            {
                m_textReader.Close();                
            }

            return set;
        }

        /// <summary>
        /// Output layout per table: the start marker line, a header of unquoted column names joined
        /// by commas, one line per row, a blank line for every table but the last, then the end
        /// marker line. CsvReader.Read skips blank lines, so the extra blank line does not disturb
        /// reading back. Any write error becomes a TmException without the original exception, and
        /// the writer is closed in finally.
        /// </summary>
        private void WriteCsvFile(string filenameWithPath, DataSet data)
        {
            try
            {
                m_textWriter = new StreamWriter(filenameWithPath);
                System.Diagnostics.Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                    new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                    AdapterName + " - resource redirection file '" +
                    filenameWithPath + "' opened for writing."));
            }
            catch (Exception ex)
            {
                if (m_textWriter != null) m_textWriter.Close();
                System.Diagnostics.Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3,
                    new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Verbose,
                    AdapterName + " - resource redirection file '" + 
                    filenameWithPath + "' failed to open for writing."));
                string msg = AdapterName + string.Format(
                    ": problem accessing file '{0}' - {1}", filenameWithPath, ex.Message);
                throw new TmException(msg);
            }

            try
            {
                // Write each table out to a csv file, seperated by carriage return/line feed
                int tableCount = 0;
                foreach (DataTable table in data.Tables)
                {
                    tableCount++;
                    m_textWriter.WriteLine(ResourceRedirectionTableNameStart);
                    foreach (DataColumn column in table.Columns)
                    {
                        m_textWriter.Write(column.ColumnName);
                        if (column.Ordinal < table.Columns.Count - 1)
                        {
                            m_textWriter.Write(",");
                        }
                    }
                    m_textWriter.WriteLine();

                    foreach (DataRow row in table.Rows)
                    {
                        foreach (DataColumn column in table.Columns)
                        {
                            // Quote a value that would not read back unquoted, doubling its quotes
                            string value = row[column.ColumnName].ToString();
                            // CsvReader trims unquoted fields and treats a leading ' or " as an
                            // opening quote, so such values are wrapped in double quotes. For
                            // example, a"b,c becomes "a""b,c" and " x" keeps its leading space. A
                            // value holding only a single quote is wrapped too, so it reads back
                            // as content.
                            if (value.IndexOfAny(new char[] { ',', '"', '\'', '\r', '\n' }) >= 0 || value.Trim() != value)
                                value = "\"" + value.Replace("\"", "\"\"") + "\"";
                            m_textWriter.Write(value);
                            if (column.Ordinal < table.Columns.Count - 1)
                            {
                                m_textWriter.Write(",");
                            }

                        }
                        m_textWriter.WriteLine();
                    }
                    // Do not write the carriage return after the last table
                    if (tableCount < data.Tables.Count) m_textWriter.WriteLine();

                    // Written for each table, so a DataSet with several tables yields several
                    // start and end marker pairs; ReadCsvFile loads only the first pair.
                    m_textWriter.WriteLine(ResourceRedirectionTableNameEnd);
                }

            }
            catch (Exception)
            {
                throw new TmException("Error writing resource redirection CSV file");
            }
            finally
            {
                m_textWriter.Close();
            }

        }

        /// <summary>
        /// Discards rows until one whose first field, lowercased with spaces removed, equals
        /// "resourceredirectiontable"; false means input ran out first. Index 0 always exists after
        /// a successful Read because Read adds at least one field before returning a nonzero count.
        /// </summary>
        private bool FindResoucreRedirectionTable()
        {
            string token;
            do
            {
                if (!ReadLine(m_csvReader, ref m_lineNumber)) return false;
                token = m_csvReader[0].ToLower().Replace(" ", "");
            } while (!ResourceRedirectionTableNameStart.ToLower().Replace(" ", "").Equals(token));

            return true;
        }

        /// <summary>
        /// The header row must name only columns that the table defines, with as many names as the
        /// table has columns. GetPopulatedFields drops trailing empty fields, so a header ending in
        /// a comma still counts correctly.
        /// </summary>
        private DataTable LoadResoucreRedirectionTable()
        {
            DataTable table = MakeResourceNameTable();

            // Read past column description line
            if (!ReadLine(m_csvReader, ref m_lineNumber)) 
                throw new TmException("end of file detected.");

            string[] columns = m_csvReader.GetPopulatedFields();
            foreach (string column in columns)
            {
                if (!table.Columns.Contains(column))
                {
                    string message = string.Format("error on line {0} - {1} is not a valid column name", m_lineNumber, column);
                    throw new TmException(message);
                }
            }

            // Together with the name check above, this makes the header a permutation of the
            // table's columns when no name repeats.
            if (columns.GetLength(0) != table.Columns.Count)
            {
                string message = string.Format("error on line {0} - number of column names in table is not valid", m_lineNumber);
                throw new TmException(message);
            }

            ArrayList row = new ArrayList();

            // find and load redirection table
            for (;;)
            {
                if (!ReadLine(m_csvReader, ref m_lineNumber))
                    throw new TmException("end of file detected.");

                // The end marker is checked before the row is split into values, so the marker row
                // itself never becomes a data row. Reaching end of input first throws instead.
                if (m_csvReader[0].ToLower().Replace(" ", "").Equals(
                    ResourceRedirectionTableNameEnd.ToLower().Replace(" ", "")))
                    break;

                string[] values = m_csvReader.GetPopulatedFields();
                Hashtable hashRow = new Hashtable();
                // Build a hash of column names to data values
                for (int i = 0; i < values.GetLength(0); i++)
                {
                    // Values pair with header names by position; trailing empty fields were
                    // dropped, so a row of a,, gives only one entry and the later columns stay
                    // absent.
                    hashRow.Add(columns[i], values[i]);
                }
                row.Clear();
                // Now construct the row by searching the hash table for the column name
                // This allows column order not to matter.
                foreach (DataColumn column in table.Columns)
                {
                    // A column absent from hashRow gives null here, so short rows still add a
                    // full-width row in table column order.
                    row.Add(hashRow[column.ColumnName]);
                }
                table.Rows.Add(row.ToArray());
            }
            return table;
        }

        private DataTable MakeResourceNameTable()
        {

            DataTable resourceNamesTable = new DataTable(ResourceNameManager.DataTableName);
            ResourceNameManager.SetTableColumns(resourceNamesTable);
            return resourceNamesTable;

        }

        /// <summary>
        /// Adds Read's count, which includes skipped blank lines, to lineNumber. For example, one
        /// blank line followed by a data row adds 2. A count of zero means end of input and returns
        /// false.
        /// </summary>
        private bool ReadLine(CsvReader reader, ref int lineNumber)
        {
            int RetLines = reader.Read();
            lineNumber += RetLines;
            if (RetLines == 0) return false;
            return true;
        }

        #endregion Methods

	}
}
