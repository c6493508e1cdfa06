/*
 * Writes a TmDataComponent's fixed values and column rows as CSV text, and reads such text back
 * into a SpecificationData object. Writing emits FormatVersion, CheckAllElements and TypeInfo
 * header lines and a "Specification Data" section. The section holds a fixed-values table and a
 * column-values table, each opened by a name line and a UUT expression line and closed by an "End
 * of ..." line. Reading shares one CsvReader and a running line counter between the navigation and
 * table loaders. LoadInto buffers the section's tables, evaluates each table's UUT expression,
 * then copies matching tables into the holder through PropertyDescriptors and unit-aware string
 * converters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.Utility;
using Agilent.TMAdapters.Standard.Properties;
using Agilent.TMAdapters.Services;

namespace Agilent.TMAdapters.Services.Data
{
		/// <summary>
		/// Keeps the reader, line counter, format version, check flag and buffered tables as
		/// instance fields, which the read methods share and update in sequence.
		/// </summary>
		internal class SpecificationDataCsv
		{
			////////////////////////////////////////////////////////////////

			private class SpecificationDataCSVStructure
			{
				/// <summary>
				/// Column-values tables from the section in file order; for format 1 files every
				/// table other than Setup Variables lands here.
				/// </summary>
				public readonly ArrayList ColumnDataTables;
				/// <summary>
				/// Fixed-values tables, or format 1 "Setup Variables" tables, in file order;
				/// LoadInto goes through these before the column tables.
				/// </summary>
				public readonly ArrayList FixedDataTables;

				public SpecificationDataCSVStructure()
				{
					FixedDataTables = new ArrayList();
					ColumnDataTables = new ArrayList();
				}
			}

			////////////////////////////////////////////////////////////////

			private class SpecificationDataTable : DataTable
			{
				/// <summary>
				/// Running line counts from ReadLine, kept so Expand can carry them over to the
				/// table it builds in place of this one.
				/// </summary>
				public readonly int NameLineNumber;
				public readonly string UUTExpr;
				public readonly int UUTExprLineNumber;
				/// <summary>
				/// Line of the column heading row, used in the "unable to find the column name"
				/// error; fixed-value tables set it to 0 because they have no heading row.
				/// </summary>
				public int ColumnLineNumber;

				public SpecificationDataTable()
				{
				}

				public SpecificationDataTable(string name, string UUTExpr) : base(name)
				{
					this.UUTExpr = UUTExpr;
				}

				public SpecificationDataTable(string name, int NameLineNumber, string UUTExpr, int UUTExprLineNumber) : base(name)
				{
					this.NameLineNumber = NameLineNumber;
					this.UUTExpr = UUTExpr;
					this.UUTExprLineNumber = UUTExprLineNumber;
				}

				/// <summary>
				/// Evaluator built from UUTExpr by UpdateAllExpressions; it stays null for format 1
				/// files read with a table ident expression, where LoadInto returns before
				/// evaluating anything.
				/// </summary>
				public IExpressionEvaluator Expression { get; set; }
			}

			////////////////////////////////////////////////////////////////

			private class CheckSpecificationDataElements
			{
				/// <summary>
				/// Maps each non-standard parametric column name to whether a loaded table supplied
				/// it.
				/// </summary>
				private readonly Hashtable columnDataTable = new Hashtable();

				/// <summary>
				/// Maps each fixed-value name to whether a loaded fixed table supplied it.
				/// </summary>
				private readonly Hashtable fixedDataTable = new Hashtable();

				private readonly Type SpecificationDataType;

				/// <summary>
				/// Seeds both maps with false: every fixed value name, and each column that is not
				/// marked standard and carries the Independent or Dependent parametric attribute;
				/// other columns are not tracked at all.
				/// </summary>
				public CheckSpecificationDataElements(SpecificationData holder)
				{
					SpecificationDataType = holder.GetType();

					foreach (string name in holder.FixedValues.Names)
					{
						fixedDataTable.Add(name, false);
					}

					var colums = holder.Columns.GetProperties();
					foreach (PropertyDescriptor item in colums)
					{
						if (!item.Attributes.Matches(StandardAttribute.Yes))
						{
							if (item.Attributes.Matches(ParametricAttribute.Independent) || item.Attributes.Matches(ParametricAttribute.Dependent))
							{
								columnDataTable.Add(item.Name, false);
							}
						}
					}
				}

				/// <summary>
				/// Marks a fixed value as supplied; a name the holder does not list is an error
				/// rather than being ignored.
				/// </summary>
				public void SetFixedDataStatus(string key)
				{
					if (fixedDataTable.Contains(key))
					{
						fixedDataTable[key] = true;
					}
					else
					{
						var msg = string.Concat("drivng data object '", SpecificationDataType, "' doesn't have a fixed data name '", key, "'.");
						throw new TmException(msg);
					}
				}

				/// <summary>
				/// Called for every non-standard column mapped from a file heading, so a file
				/// column whose property lacks the Independent or Dependent attribute makes this
				/// throw even though the holder has that column.
				/// </summary>
				public void SetColumnDataStatus(string key)
				{
					if (columnDataTable.Contains(key))
					{
						columnDataTable[key] = true;
					}
					else
					{
						var msg = string.Concat("drivng data object '", SpecificationDataType, "' doesn't have a column data name '", key, "'.");
						throw new TmException(msg);
					}
				}

				/// <summary>
				/// Throws on the first entry still false, checking fixed values before columns;
				/// Hashtable order is unspecified, so when several names are missing which one is
				/// reported is not fixed.
				/// </summary>
				public void CheckStatus()
				{
					foreach (DictionaryEntry item in fixedDataTable)
					{
						if (!(bool) item.Value)
						{
							var msg = string.Concat("source data missing fixed data name/value '", item.Key, "' for the drivng data object '", SpecificationDataType, "'.");
							throw new TmException(msg);
						}
					}

					foreach (DictionaryEntry item in columnDataTable)
					{
						if (!(bool) item.Value)
						{
							var msg = string.Concat("source data missing column data name/value '", item.Key, "' for the drivng data object '", SpecificationDataType, "'.");
							throw new TmException(msg);
						}
					}
				}
			}

			////////////////////////////////////////////////////////////////

			#region Text Symbols

			internal static string ColumnDataTableName = "Column Values Data";

			/// <summary>
			/// On read, end lines are matched as "endof" plus the normalized table name rather than
			/// against this text, so a prefixed table ends with "End of &lt;prefix&gt; Column
			/// Values Data".
			/// </summary>
			internal static string ColumnDataTableNameEnd = "End of Column Values Data";

			private static string CheckAllElementsName = "CheckAllElements";

			/// <summary>
			/// Section and table names are compared after lowercasing and removing spaces, so
			/// "FixedValuesData" or "fixed values data" in a file match this too.
			/// </summary>
			internal static string FixedDataTableName = "Fixed Values Data";

			internal static string FixedDataTableNameEnd = "End of Fixed Values Data";

			private static string FormatVersionName = "FormatVersion";

			/// <summary>
			/// Version written by StoreData; files at version 2 or above use prefixed table names
			/// and the name filter in LoadInto, version 1 uses the older layout.
			/// </summary>
			private static int FormatVersionNumber = 2;

			/// <summary>
			/// Name of the extra first column every buffered table gets, holding each row's file
			/// line for error messages; it is always stored lowercased as "sdd_file_line_number".
			/// </summary>
			private static string LineNumberName = "SDD_File_Line_Number";

			/// <summary>
			/// Format 1 name of the fixed-values table; in format 1 any other table is treated as
			/// column data.
			/// </summary>
			internal static string SetupVariablesTableName = "Setup Variables";

			internal static string SpecificationDataSectionEnd = "End of Specification Data";

			internal static string SpecificationDataSectionStart = "Specification Data";

			private static string TypeInfoName = "TypeInfo";

			#endregion Text Symbols

			/// <summary>
			/// Separator used by WriteLine between fields; the header lines in StoreData write ", "
			/// directly instead.
			/// </summary>
			internal static string WriteSeparator = ",";

			private readonly SpecificationDataCSVStructure m_csvSpecificationData;

			private ISite m_adapterServiceProvider;

			/// <summary>
			/// Set from the file's CheckAllElements line; when true, LoadInto requires every
			/// tracked fixed and column name to have been supplied.
			/// </summary>
			private bool m_checkAllElements;

			/// <summary>
			/// Created in LoadInto after the tables are buffered and before any are loaded, since
			/// the loaders mark names in it.
			/// </summary>
			private CheckSpecificationDataElements m_checkDD;

			private CsvReader m_csvReader;

			/// <summary>
			/// Rebuilt by NavigateToStartOfSection each time it reads a header, with one entry per
			/// TypeInfo line found before the section start.
			/// </summary>
			private TypeInfo[] m_fileTypeInfo;

			/// <summary>
			/// Defaults to 1 in the constructor, so a file with no FormatVersion line is read under
			/// the format 1 rules.
			/// </summary>
			private int m_formatVersion;

			/// <summary>
			/// Running line count advanced by ReadLine and reset to 0 whenever a new CsvReader is
			/// created.
			/// </summary>
			private int m_lineNumber;

			/// <summary>
			/// Table name prefix with spaces removed; empty means the unprefixed table names.
			/// </summary>
			private string m_tableIdentExpr;

			private StreamReader m_textReader;

			private StreamWriter m_textWriter;

			/// <summary>
			/// When true, every name-matching table is loaded whatever its UUT expression gives,
			/// instead of stopping at the first match.
			/// </summary>
			private bool m_validateAllTables;

            /// <summary>
            /// Controls missing values. On write, Coerce replaces null property values with
            /// defaults. On read, Error throws for short rows or unconvertible values, Coerce
            /// substitutes a default, and LeaveNull leaves the property unchanged.
            /// </summary>
            public EmptyFieldHandling EmptyFieldHandling = EmptyFieldHandling.LeaveNull;

			/// <summary>
			/// These converters are used with the invariant culture, so numbers and booleans parse
			/// and print the same under any current culture.
			/// </summary>
			private readonly TypeConverter m_boolConverter = TypeDescriptor.GetConverter(typeof (bool));

			private readonly TypeConverter m_doubleConverter = TypeDescriptor.GetConverter(typeof (double));

			private readonly TypeConverter m_intConverter = TypeDescriptor.GetConverter(typeof (int));

			/// <summary>
			/// Starts as format 1 with no prefix and no element check; reading a header replaces
			/// these with the file's values.
			/// </summary>
			public SpecificationDataCsv()
			{
				m_formatVersion = 1;
				m_tableIdentExpr = "";
				m_checkAllElements = false;
				m_csvReader = null;
				m_csvSpecificationData = new SpecificationDataCSVStructure();
			}

			/// <summary>
			/// Null until ReadHeader or LoadInto has read a TypeInfo line.
			/// </summary>
			public TypeInfo[] FileTypeInfo 
			{
				get
				{
					return m_fileTypeInfo;
				}
			}

			#region Public API

			/// <summary>
			/// Passed to UnitsConverter.ParseUnits whenever numbers with unit suffixes are parsed.
			/// </summary>
			public ISite AdapterServiceProvider
			{
				set
				{
					m_adapterServiceProvider = value;
				}
			}

			public StreamReader TextReader
			{
				get
				{
					return m_textReader;
				}
				set
				{
					m_textReader = value;
				}
			}

			public StreamWriter TextWriter
			{
				get
				{
					return m_textWriter;
				}
				set
				{
					m_textWriter = value;
				}
			}

			/// <summary>
			/// The setter strips spaces, so "Model A" becomes "ModelA" and written tables are named
			/// "ModelA Fixed Values Data"; LoadInto compares against this stripped form.
			/// </summary>
			public string TableIdentExpr
			{
				get
				{
					return m_tableIdentExpr;
				}
				set
				{
					m_tableIdentExpr = value.Replace(" ", "");
				}
			}

			/// <summary>
			/// Also makes LoadInto load name-matching tables whose UUT expression is false.
			/// </summary>
			[DefaultValue(false)]
			public bool ValidateAllTables
			{
				get
				{
					return m_validateAllTables;
				}
				set
				{
					m_validateAllTables = value;
				}
			}

			// reads the header to get the TypeInfo from the file
			public bool ReadHeader()
			{
				// initialize the csv reader
				m_lineNumber = 0;
				// Each call wraps TextReader in a fresh CsvReader and restarts the line count.
				m_csvReader = new CsvReader(m_textReader, 512);
				// Any TmException during the search turns into false: end of input before the
				// section, a missing or non-numeric FormatVersion or CheckAllElements value, or a
				// short TypeInfo line. On true the header fields are filled in and the current
				// record is the section start line.
				try
				{
					// read from the top of the file until top of spec section found - return value not checked because search will throw exception
					NavigateToStartOfSection(SpecificationDataSectionStart, true);
				}
				catch (TmException)
				{
					return false;
				}
				return true;
			}
			
			/// <summary>
			/// Writes the whole file for data, putting the partial assembly-qualified name of its
			/// structure type into the TypeInfo line.
			/// </summary>
			public void StoreData(TmDataComponent data)
			{
				var partialAqn = TmDataComponentSerializer.GetPartialAqn(data.StructureTypename);
				StoreData(data, partialAqn);
			}

			#endregion Public API

			#region IO of Specification Data in a csv file

			/// <summary>
			/// CheckAllElements is always written as True, so reading a file produced here enforces
			/// that every tracked name is present. aqn goes out unquoted, so a comma inside it
			/// splits it into two CSV fields, which NavigateToStartOfSection joins again.
			/// </summary>
			private void StoreData(TmDataComponent data, string aqn)
			{
				// store the general header information
				m_textWriter.WriteLine(FormatVersionName + ", " + FormatVersionNumber);
				m_textWriter.WriteLine(CheckAllElementsName + ", True");
				m_textWriter.WriteLine(TypeInfoName + ", "+ m_tableIdentExpr +", "+ aqn);
				m_textWriter.WriteLine();

				// write the start of the spec section
				m_textWriter.WriteLine(SpecificationDataSectionStart);
				m_textWriter.WriteLine();

				// write the data
				StoreFixedValuesDataTable(data, m_tableIdentExpr);
				StoreColumnValuesDataTable(data, m_tableIdentExpr);

				// write the end of the spec section
				m_textWriter.WriteLine(SpecificationDataSectionEnd);
				m_textWriter.Flush();
			}

			/// <summary>
			/// Writes one Name,Value row per fixed value property and writes nothing when there are
			/// none, so LoadInto then finds only a column table.
			/// </summary>
			private void StoreFixedValuesDataTable(TmDataComponent data, string tablename)
			{
				var properties = data.FixedValues.GetProperties();
				if (properties.Count == 0)
				{
					return;
				}

				if (tablename.Equals(""))
				{
					m_textWriter.WriteLine(FixedDataTableName);
				}
				else
				{
					m_textWriter.WriteLine(tablename + " " + FixedDataTableName);
				}
				// Every table written here gets this same UUT expression line.
				m_textWriter.WriteLine("IsModel(\".*\")");

				foreach (PropertyDescriptor propertyDescriptor in properties)
				{
					object val = null;
					// A getter that throws is written as an empty field, or as the default under
					// Coerce, instead of stopping the write.
					try
					{
						val = propertyDescriptor.GetValue(data);
					}
					catch
					{
					}
					
					if (val == null && EmptyFieldHandling == EmptyFieldHandling.Coerce)
					{
						val = GetDefaultValue(propertyDescriptor);
					}

					string writeStr = ConvertToString(val, propertyDescriptor);
					WriteLine(new string[]
						          {
							          propertyDescriptor.Name,
							          writeStr
						          });
				}
				// The end line must be "End of " plus the start line's text so the reader's test
				// matches, e.g. "End of ModelA Fixed Values Data" normalizes to
				// "endofmodelafixedvaluesdata".
				m_textWriter.WriteLine(tablename.Equals("") ? FixedDataTableNameEnd : "End of " + tablename + " " + FixedDataTableName);
				m_textWriter.WriteLine();
			}

			/// <summary>
			/// Writes a heading row of column property names, then one row per data row with values
			/// in the same descriptor order as the heading.
			/// </summary>
			private void StoreColumnValuesDataTable(TmDataComponent data, string tablename)
			{
				if (data.Columns.Count == 0)
				{
					return;
				}
				if (tablename.Equals(""))
				{
					m_textWriter.WriteLine(ColumnDataTableName);
				}
				else
				{
					m_textWriter.WriteLine(tablename + " " + ColumnDataTableName);
				}
				m_textWriter.WriteLine("IsModel(\".*\")");

				// propertyNames first collects the heading names, then is cleared and reused as
				// each row's value buffer.
				var propertyNames = new ArrayList();
				var propDescriptors = new ArrayList();
				foreach (PropertyDescriptor pd in data.Columns.GetProperties())
				{
					propertyNames.Add(pd.Name);
					propDescriptors.Add(pd);
				}
				
				WriteLine((string[]) propertyNames.ToArray(typeof (string)));
				var columns = (PropertyDescriptor[]) propDescriptors.ToArray(typeof (PropertyDescriptor));
			        var descriptors = new PropertyDescriptorCollection(columns);

			        // SpecificationData rows come from AllRows; other components are enumerated
			        // directly.
			        System.Collections.IEnumerable Rows = data;
				if (Rows is SpecificationData)
				{
					Rows = data.AllRows;
				}

				// An empty component still gets its name, expression and heading lines, plus a
				// blank line before the end line.
				if (data.RowCount == 0)
				{
					TextWriter.WriteLine();
				}

			        foreach (TmDataComponent.Row row in Rows)
			        {
			            propertyNames.Clear();
			            foreach (PropertyDescriptor pd in descriptors)
			            {
			                object val = null;
			                try
			                {
			                    val = pd.GetValue(row);
			                }
			                catch
			                {
			                }

			                if (val == null && EmptyFieldHandling == EmptyFieldHandling.Coerce)
			                {
			                    val = GetDefaultValue(pd);
			                }
			                
							string writeStr = ConvertToString(val, pd);
			                propertyNames.Add(writeStr);
			            }
			            WriteLine((string[]) propertyNames.ToArray(typeof (string)));
			        }
				m_textWriter.WriteLine(tablename.Equals("") ? ColumnDataTableNameEnd : "End of " + tablename + " " + ColumnDataTableName);
				m_textWriter.WriteLine();
			}

			/// <summary>
			/// Default for a null value: the DefaultValueAttribute value if the property has one,
			/// otherwise a new instance of the property type from TypeTypeConverter. Any exception
			/// yields null, which callers treat as no value.
			/// </summary>
			private object GetDefaultValue(PropertyDescriptor pd)
			{
				try
				{
					if (pd.Attributes[typeof (DefaultValueAttribute)] != null)
					{
						return ((DefaultValueAttribute) pd.Attributes[typeof (DefaultValueAttribute)]).Value;
					}
					else
					{
						return TypeTypeConverter.CreateObject(pd.PropertyType);
					}
				}
				catch
				{
				}
				return null;
			}

			/// <summary>
			/// Joins fields with WriteSeparator and wraps a field in double quotes when it contains
			/// a space, apostrophe, double quote or comma. Quote doubling happens earlier in
			/// ConvertToString, so the string value a"b c is written as "a""b c".
			/// </summary>
			private void WriteLine(string[] fields)
			{
				StringBuilder sb = new StringBuilder();

				for (int i = 0; i < fields.Length; i++)
				{
					if (i != 0)
					{
						sb.Append(WriteSeparator);
					}
					if (fields[i].IndexOfAny(new char[] {' ', '\'', '"', ','}) == -1)
					{
						sb.Append(fields[i]);
					}
					else
					{
						sb.Append('"');
						sb.Append(fields[i]);
						sb.Append('"');
					}
				}

				m_textWriter.WriteLine(sb.ToString());
			}

			/// <summary>
			/// Builds one evaluator per buffered table, keyed by table name and UUT expression
			/// joined with "_", e.g. Fixed Values Data_IsModel(".*"). Two tables with the same name
			/// and expression would make Dictionary.Add throw ArgumentException. For format 1 with
			/// labelled tables no keys are added and the method returns before assigning any
			/// Expression.
			/// </summary>
			public void UpdateAllExpressions(object requestor, bool UseLabelledTables)
			{
				var expr = new Dictionary<string, string>();

				if (m_formatVersion > 1)
				{
					if (m_csvSpecificationData.FixedDataTables.Count != 0)
					{
						foreach (SpecificationDataTable table in m_csvSpecificationData.FixedDataTables)
						{
							var key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
							expr.Add(key, table.UUTExpr);
						}
					}

					if (m_csvSpecificationData.ColumnDataTables.Count != 0)
					{
						foreach (SpecificationDataTable table in m_csvSpecificationData.ColumnDataTables)
						{
							var key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
							expr.Add(key, table.UUTExpr);
						}
					}
				}
				else
				{
					if(UseLabelledTables == false)
					{
						if (m_csvSpecificationData.FixedDataTables.Count != 0)
						{
							foreach (SpecificationDataTable table in m_csvSpecificationData.FixedDataTables)
							{
								var key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
								expr.Add(key, table.UUTExpr);
							}
						}

						if (m_csvSpecificationData.ColumnDataTables.Count != 0)
						{
							foreach (SpecificationDataTable table in m_csvSpecificationData.ColumnDataTables)
							{
								var key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
								expr.Add(key, table.UUTExpr);
							}
						}

					}
				}

				// All expressions are created in one call and then looked up by the same key
				// strings, so both key-building loops must format keys identically.
				var evaluators = StandardDrivingDataAdapter.MakeExpressions(expr, requestor);

				int okCount = 0;
				if (m_formatVersion > 1)
				{
					if (m_csvSpecificationData.FixedDataTables.Count != 0)
					{
						foreach (SpecificationDataTable table in m_csvSpecificationData.FixedDataTables)
						{
							string key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
							table.Expression = evaluators[key];
							okCount++;
						}
					}

					if (m_csvSpecificationData.ColumnDataTables.Count != 0)
					{
						foreach (SpecificationDataTable table in m_csvSpecificationData.ColumnDataTables)
						{
							string key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
							table.Expression = evaluators[key];
							okCount++;
						}
					}
				}
				else
				{
					if(UseLabelledTables == true)
					{
                        return;  // old file, no need to check and evaluate all UUT expressions
					}
					else
					{
						if (m_csvSpecificationData.FixedDataTables.Count != 0)
						{
							foreach (SpecificationDataTable table in m_csvSpecificationData.FixedDataTables)
							{
								string key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
								table.Expression = evaluators[key];
								okCount++;
							}
						}

						if (m_csvSpecificationData.ColumnDataTables.Count != 0)
						{
							foreach (SpecificationDataTable table in m_csvSpecificationData.ColumnDataTables)
							{
								string key = String.Format("{0}_{1}", table.TableName, table.UUTExpr);
								table.Expression = evaluators[key];
								okCount++;
							}
						}
					}
					
				}
			}

			/// <summary>
			/// The reader is recreated on TextReader, tables are buffered, expressions are
			/// evaluated, and matching fixed and column tables are copied into dataHolder, which
			/// must be a SpecificationData for the checker cast. The buffered table lists are only
			/// appended to, so a second call on one instance also sees the tables from the first
			/// call.
			/// </summary>
			public void LoadInto(TmDataComponent dataHolder, object requestor)
			{
				m_lineNumber = 0;
				m_csvReader = new CsvReader(m_textReader, 512);

				NavigateToStartOfSection(SpecificationDataSectionStart, true);

				// Buffers tables until the "End of Specification Data" line; end of input before
				// that line throws.
				while (NavigateToStartOfTable())
				{
					LoadSpecificationDataSectionTables();
				}
				m_checkDD = new CheckSpecificationDataElements((SpecificationData) dataHolder);

				bool bFixedTableFound = false;
				bool bColumnTableFound = false;
				bool bTableFound = false;
				// Labelled tables are in use whenever a non-empty prefix was set.
				bool bUseModelOptions = m_tableIdentExpr != null && m_tableIdentExpr.Length > 0;
				UpdateAllExpressions(requestor, bUseModelOptions);
				if (m_formatVersion > 1)
				{
                    if (m_csvSpecificationData.FixedDataTables.Count != 0)
                    {
                        foreach (SpecificationDataTable table in m_csvSpecificationData.FixedDataTables)
                        {
                            // The expression is evaluated for every table in the list, before the
                            // name test.
                            bool bTableExpressionOk = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
                            // The name test compares stripped, lowercased names, so prefix
                            // "ModelA" matches "ModelA Fixed Values Data" but not "ModelB Fixed
                            // Values Data" or the unprefixed name; an empty prefix matches only
                            // the unprefixed name.
                            bool bIsFixedTable = table.TableName.ToLower().Replace(" ", "") == (m_tableIdentExpr.ToLower().Replace(" ", "") + FixedDataTableName.ToLower().Replace(" ", ""));
                            if (m_validateAllTables || bTableExpressionOk)
                            {
                                if (bIsFixedTable)
                                {
                                    bFixedTableFound = true;
                                    LoadFixedDataTable(dataHolder, table, requestor);
                                    // Without ValidateAllTables only the first name-matching table
                                    // with a true expression is loaded; with it, every
                                    // name-matching table is loaded in order, and later fixed
                                    // values overwrite earlier ones.
                                    if (!ValidateAllTables)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

					if (m_csvSpecificationData.ColumnDataTables.Count != 0)
					{
						foreach (SpecificationDataTable table in m_csvSpecificationData.ColumnDataTables)
						{
							bool bTableExpressionOk = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
							bool bIsColumnTable = table.TableName.ToLower().Replace(" ", "") == (m_tableIdentExpr.ToLower().Replace(" ", "") + ColumnDataTableName.ToLower().Replace(" ", ""));
							if (m_validateAllTables || bTableExpressionOk)
							{
								if (bIsColumnTable)
								{
									bColumnTableFound = true;
									// Each loaded column table appends its rows to the holder
									// through CopyTable.
									LoadColumnDataTable(dataHolder, table, requestor);
									if (!ValidateAllTables)
									{
										break;
									}
								}
							}
						}
					}

					// Finding either kind is enough, so a file with only a matching column table
					// succeeds.
					bTableFound = bFixedTableFound || bColumnTableFound;
					if (!bTableFound)
					{
						string err="";
						string FixedTable = FixedDataTableName;
						string ColTable = ColumnDataTableName;
						if(bUseModelOptions == true)
						{
							FixedTable = m_tableIdentExpr +" "+ FixedDataTableName;
							ColTable = m_tableIdentExpr +" "+ ColumnDataTableName;
						}
						err = String.Format("cannot find a '{0}' or '{1}' table that matches the model/options selected ('{2}').", FixedTable, ColTable, BuildModelOptionString(requestor));
						throw new TmException(err);
					}
					else if (m_checkAllElements)
					{
						m_checkDD.CheckStatus();
					}
				}
				else
				{
					if(bUseModelOptions == true)
					{
						// can't parse a format 1 file with tableIdentExpr being 
                        // passed in - because IsModel doesn't exist in a format 1 file
						return;
					}
					// Format 1 has no name filter: the first Setup Variables table and the first
					// other table whose expressions are true are loaded.
					if (m_csvSpecificationData.FixedDataTables.Count != 0)
					{
						foreach (SpecificationDataTable table in m_csvSpecificationData.FixedDataTables)
						{
							var result = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
							if (m_validateAllTables || result)
							{
								bFixedTableFound = true;
								LoadFixedDataTable(dataHolder, table, requestor);
								if (!ValidateAllTables)
								{
									break;
								}
							}
						}
					}

					if (m_csvSpecificationData.ColumnDataTables.Count != 0)
					{
						foreach (SpecificationDataTable table in m_csvSpecificationData.ColumnDataTables)
						{
							var result = StandardDrivingDataAdapter.EvaluateExpression(table.Expression, requestor);
							if (m_validateAllTables || result)
							{
								bColumnTableFound = true;
								LoadColumnDataTable(dataHolder, table, requestor);
								if (!ValidateAllTables)
								{
									break;
								}
							}
						}
					}

					bTableFound = bFixedTableFound || bColumnTableFound;
					if (!bTableFound)
					{
						string err = string.Format("cannot find a table that matches the model/options selected ('{0}' in '{1}' section.).", BuildModelOptionString(requestor), SpecificationDataSectionStart);
						throw new TmException(err);
					}
				}
			}

			#region member functions only used when reading a specdata file

			////////////////////////////////////////////////////////////////

			private bool ReadLine(CsvReader reader, ref int lineNumber)
			{
				// Advances by the count Read returns, so m_lineNumber follows the reader's own
				// line accounting; a count of zero means end of input.
				var count = reader.Read();
				lineNumber += count;
				return (count == 0) ? false : true;
			}

			// this routine looks for the standard header information and returns only whether or not the end of file has been found
			private void NavigateToStartOfSection(string SectionName, bool LoadHeader)
			{
				// Local list, so each call rebuilds FileTypeInfo from scratch.
				var TypeList = new ArrayList();
				while (true)
				{
					if (!ReadLine(m_csvReader, ref m_lineNumber))
					{
						throw new TmException("end of file detected before header or section '" + SectionName + "' found.");
					}

					var name = m_csvReader[0].ToLower().Replace(" ", "");   // remove ' ' from comparison
					
					var stringInfo = "";

					if (SectionName.ToLower().Replace(" ", "").Equals(name))
					{
						break;
					}
					else
					{
						if (LoadHeader && FormatVersionName.ToLower().Replace(" ", "").Equals(name))
						{
							try
							{
								stringInfo = m_csvReader[1].ToLower().Replace(" ", "");
							}
							catch (Exception)
							{
								throw new TmException("missing '" + FormatVersionName + "' value.");
							}
							try
							{
								// Parsed with the invariant int converter; any value above 1
								// switches on the format 2 rules.
								m_formatVersion = ToInt32(stringInfo);
							}
							catch (Exception)
							{
								throw new TmException("the adapter version value '" + stringInfo + "' is not a valid integer");
							}
						}
						else if (LoadHeader && CheckAllElementsName.ToLower().Replace(" ", "").Equals(name))
						{
							try
							{
								stringInfo = m_csvReader[1].ToLower().Replace(" ", "");
							}
							catch (Exception)
							{
								throw new TmException("missing '" + CheckAllElementsName + "' value.");
							}
							try
							{
								m_checkAllElements = ToBoolean(stringInfo);
							}
							catch (Exception)
							{
								throw new TmException("the adapter version value '" + stringInfo + "' is not a valid boolean");
							}
						}
						else
						{
							if (LoadHeader)
							{
								if (TypeInfoName.ToLower().Replace(" ", "").Equals(name))
								{
									// Needs a modifier plus the type name spread over two fields;
									// fields 2 and 3 are rejoined with a comma to form AQN, and
									// any fields after the fourth are dropped.
									if (m_csvReader.FieldCount < 4)
									{
										throw new TmException("missing data type info. Should have three elements: 'modifier', 'type name', 'assembly qualified name'");
									}
									var typeInfo = new TypeInfo();
									typeInfo.TableModifier = m_csvReader[1];
									typeInfo.AQN = m_csvReader[2] + "," + m_csvReader[3];
									TypeList.Add(typeInfo);
									m_fileTypeInfo = (TypeInfo[]) TypeList.ToArray(typeof (TypeInfo));
								}
							}
						}
					}
				}
			}

			// returns true if a new table is found, false if the end of section is found.  Throws if end of file so no need to put in check
			private bool NavigateToStartOfTable()
			{
				// Consumes exactly one record; on true that record stays current so LoadCSVTable
				// can read the table name from it.
				if (!ReadLine(m_csvReader, ref m_lineNumber))
				{
					throw new TmException("cannot find start of a table or end of section - end of file detected.");
				}

				var name = m_csvReader[0].ToLower().Replace(" ", "");
				if (SpecificationDataSectionEnd.ToLower().Replace(" ", "").Equals(name))
				{
					return false;
				}
				return true;
			}

			// loads a fixed values or column values data table
			private void LoadSpecificationDataSectionTables()
			{
				// Classifies by name suffix, e.g. "ModelA Fixed Values Data" goes to the fixed
				// list in format 2. In format 2 a table ending in neither suffix is read through
				// and discarded; in format 1 every table other than Setup Variables counts as
				// column data.
				var table = LoadCSVTable();
				var tableName = table.TableName.ToLower().Replace(" ", "");
				if ((m_formatVersion > 1 && tableName.EndsWith(FixedDataTableName.ToLower().Replace(" ", ""))) ||
				    (m_formatVersion == 1 && tableName.Equals(SetupVariablesTableName.ToLower().Replace(" ", ""))))
				{
					m_csvSpecificationData.FixedDataTables.Add(table);
				}
				else if ((m_formatVersion > 1 && tableName.EndsWith(ColumnDataTableName.ToLower().Replace(" ", ""))) 
					|| m_formatVersion == 1)
				{
					m_csvSpecificationData.ColumnDataTables.Add(table);
				}
			}

			private SpecificationDataTable LoadCSVTable()
			{
				SpecificationDataTable table;
				var RowValues = new ArrayList();

				// a Table consists of a table identifier line specifying the table name and UUT description
				// followed by zero, one or more lines of the table contents. The table is terminated with a special
				// close table line that has the same table name as the table identifier line proceeded by "endof".
				int columnCount;
				// The caller has already read the name line, so the current record's first field
				// is the table name, kept with its original case and spaces.
				string tableName = m_csvReader[0];
				int table_NameLineNumber = m_lineNumber;
				// error grows to include the UUT description once it is read, so later messages
				// carry both.
				string error = "error reading '" + tableName + "' Table";
				try
				{
					if (!ReadLine(m_csvReader, ref m_lineNumber))
					{
						throw new TmException(error + " - end of file detected.");
					}
					string UUTExpr = m_csvReader[0];  // the UUT description
					int table_UUTExprLineNumber = m_lineNumber;
					error = error + " with UUT description '" + UUTExpr + "'";
					table = new SpecificationDataTable(tableName, table_NameLineNumber, UUTExpr, table_UUTExprLineNumber);

					// Load the table header - fixed values and setup variables tables have fixed Name/Value
					//   columns, all other tables read the next line which contains the column headings
					if (tableName.ToLower().Replace(" ", "") == SetupVariablesTableName.ToLower().Replace(" ", "") || tableName.ToLower().Replace(" ", "").EndsWith(FixedDataTableName.ToLower().Replace(" ", ""))) // fixed values || Setup Variables
					{
						// Set the column data table header
						table.ColumnLineNumber = 0;  // no line numbers for fixed values
						// Fixed and Setup Variables tables have no heading row; each data row is
						// Name, Value.
						columnCount = 2;

						table.Columns.Add(LineNumberName.ToLower().Replace(" ", ""), typeof (int));

						table.Columns.Add("Name", typeof (string));
						table.Columns.Add("Value", typeof (string));
					}
					else
					{
						// load the column data table headers
						if (!ReadLine(m_csvReader, ref m_lineNumber))
						{
							throw new TmException(error + " - end of file detected.");
						}

						table.ColumnLineNumber = m_lineNumber;

						// Set the column data table header
						table.Columns.Add(LineNumberName.ToLower().Replace(" ", ""), typeof (int));

						// The column count comes from the heading row's populated fields, and
						// every heading is lowercased and stripped of spaces, so "Start Freq"
						// becomes "startfreq". DataTable rejects duplicate headings, which
						// surfaces as the wrapped unknown-error TmException.
						columnCount = m_csvReader.PopulatedFieldCount;
						for (int fieldIndex = 0; fieldIndex < columnCount; fieldIndex++)
						{
							table.Columns.Add(m_csvReader[fieldIndex].ToLower().Replace(" ", ""));
						}
					}
					while (true)
					{
						// clear the Row buffer
						RowValues.Clear();

						// read the CSV line
						if (!ReadLine(m_csvReader, ref m_lineNumber))
						{
							throw new TmException(error + " - end of file detected.");
						}

						// detect the end of this specification data table
						if (m_csvReader[0].ToLower().Replace(" ", "").Equals("endof" + table.TableName.ToLower().Replace(" ", "")))
						{
							break;
						}

						// read the table row fields - check for an end field exists
						if (m_csvReader.PopulatedFieldCount < columnCount && EmptyFieldHandling == EmptyFieldHandling.Error)
						{
							string errorFields = "";
							for (int fieldIndex = 0; fieldIndex < m_csvReader.PopulatedFieldCount; fieldIndex++)
							{
								errorFields += m_csvReader[fieldIndex];
							}
							throw new TmException(error + " on line " + m_lineNumber + " - error reading row '" + errorFields + "'.");
						}

						// Row layout is the line number first, then one string per column,
						// matching the columns added above.
						RowValues.Add(m_lineNumber);

						for (int fieldIndex = 0; fieldIndex < columnCount; fieldIndex++)
						{
							RowValues.Add(m_csvReader[fieldIndex]);
						}
						table.Rows.Add(RowValues.ToArray());
					}
				}
				catch (TmException)
				{
					throw; // rethrow the TmException as it we have already added the context
				}
				catch (Exception ex)
				{
					// Any other failure, such as a reader or DataTable exception, is wrapped with
					// the table name and UUT description.
					throw new TmException(error + " - unknown error reading table.", ex);
				}

				return table;
			}

			// Load a fixed data table
			private void LoadFixedDataTable(TmDataComponent holder, SpecificationDataTable sourceTable, object requestor)
			{
				PropertyDescriptor pd;

				// get the fixed values collection and look for the value
				var FixedPropertyDescriptors = holder.FixedValues.GetProperties();
				var StandardPropertyDescriptors = holder.GetStandardProperties();

				// The "{0}" placeholder is replaced with the row's line number just before a
				// throw.
				string exceptionContext = "error on line {0} of file - error loading '" + sourceTable.TableName + "' table with UUT description '" + sourceTable.UUTExpr + "' into data object '" + holder + "'";
				foreach (DataRow row in sourceTable.Rows)
				{
					int lineNumber = (int) row[0];
					// Names are matched case-insensitively after removing spaces, first among
					// fixed values and then among standard properties.
					string name = row[1].ToString().ToLower().Replace(" ", "");

					// first try to find the name in the fixed value properties
					pd = FixedPropertyDescriptors.Find(name, true);

					// if field not found look into standard properties
					if (pd == null)
					{
						pd = StandardPropertyDescriptors.Find(name, true);
					}

					// validate that the current name in the SDD file exists in the holder type
					if (pd == null)
					{
						exceptionContext = exceptionContext.Replace("{0}", lineNumber.ToString());
						throw new TmException(exceptionContext + " - unable to find the fixed value name '" + row[1] + "' in the data object fixed values.");
					}

					// A null result (unconvertible text, "NA" or a converter failure) is an error
					// under Error, becomes the property default under Coerce, and leaves the
					// property unchanged under LeaveNull.
					var value = ConvertFromString(row[2].ToString(), pd);

					if (value == null && EmptyFieldHandling == EmptyFieldHandling.Error)
					{
						exceptionContext = exceptionContext.Replace("{0}", lineNumber.ToString());
						throw new TmException(exceptionContext + " - the fixed value name '" + row[1] + "' value '" + row[2] + "' doesn't match the data object fixed value type '" + pd.PropertyType + "'.");
					}
					if (value == null && EmptyFieldHandling == EmptyFieldHandling.Coerce)
					{
						value = GetDefaultValue(pd);
					}
					if (value != null)
					{
						pd.SetValue(holder, value);
					}
					
					// Only fixed values count toward the completeness check; standard properties
					// set here are not tracked.
					if (FixedPropertyDescriptors.Contains(pd))
					{
						m_checkDD.SetFixedDataStatus(pd.Name);
					}
				}
			}

			// Load a full column data table
			private void LoadColumnDataTable(TmDataComponent holder, SpecificationDataTable sourceTable, object requestor)
			{
				// Maps each normalized file column name to the holder's column descriptor for
				// CopyTable.
				var sourceToDestColumn = new Hashtable();
				var sourceColumnNames = new ArrayList();

				// The list includes the line-number column at index 0, so the first data column is
				// index 1.
				foreach (DataColumn column in sourceTable.Columns)
				{
					// remove ' ' from comparison
					sourceColumnNames.Add(column.ColumnName.ToLower().Replace(" ", ""));
				}

				int ColumnLineNumber = sourceTable.ColumnLineNumber;
				PropertyDescriptorCollection holderColumns = holder.Columns.GetProperties();

				PropertyDescriptor pd;
				string exceptionContext = "error loading '" + sourceTable.TableName + "' table with UUT description '" + sourceTable.UUTExpr + "' into data object '" + holder + "'";
				// Range form uses columns 1 to 3 named "start<name>", "stop<name>" and "step" or
				// "numberofpoints"; "startfreq", "stopfreq", "step" give name "freq". This is
				// expanded only when the holder has a "freq" column but no "startfreq" or
				// "stopfreq" column; otherwise the three columns load as ordinary columns.
				Match match = Regex.Match(((string) sourceColumnNames[1]), "^start(\\w*)$", RegexOptions.IgnoreCase);
				if (match.Success && sourceColumnNames.Count > 3)
				{
					// Found in 'magic column' 'start'
					string name = match.Groups[1].Value;

					match = Regex.Match(((string) sourceColumnNames[2]), "^stop" + name + "$", RegexOptions.IgnoreCase);

					if (match.Success)
					{
						// Found in 'magic column 'stop'
						match = Regex.Match(((string) sourceColumnNames[3]), "^(step|numberofpoints)$", RegexOptions.IgnoreCase);

						if (match.Success)
						{
							// Found in 'magic column 'step' or 'numberofpoints'
							name = name.ToLower().Replace(" ", "");

							// If name is a column in the driving data object AND not startname AND not stopname
							// then this is a column range and the table is expanded
							pd = holderColumns.Find(name, true);
							PropertyDescriptor pdStart = holderColumns.Find("start" + name, true);
							PropertyDescriptor pdStop = holderColumns.Find("stop" + name, true);

							if ((pd != null) && (pdStart == null) && (pdStop == null))
							{
								try
								{
									match = Regex.Match(((string) sourceColumnNames[3]), "^(step)$", RegexOptions.IgnoreCase);

									if (match.Success)
									{
										// Found magic column 'step'
										sourceTable = Expand(sourceTable, name, true, pd, requestor);
									}
									else
									{
										// must be magic column 'numberofpoints'
										sourceTable = Expand(sourceTable, name, false, pd, requestor);
									}
								}
								catch (TmException ex)
								{
									// Expand errors get this table's context added before
									// propagating.
									ex.AddContext(exceptionContext, string.Empty);
									throw;
								}

								// Remove the three magic columns - note we can't grab the 'name' value from the column
								// heading as it can have numbers added to make unique to support ranges on STAP etc.
								sourceColumnNames.RemoveRange(1, 3);
								// After expansion the names list mirrors the expanded table: line
								// number, the range name, then the remaining columns.
								sourceColumnNames.Insert(1, name);
							}
						}
					}
				}

				// Build the column table hashmap. Holds a link between the source column name 
				// and the driving data object property descriptor
				foreach (string key in sourceColumnNames)
				{
					// skip line number - as we used this only for reporting
					if (key != LineNumberName.ToLower().Replace(" ", ""))
					{
						// Every file column must exist in the holder, matched ignoring case, or
						// loading fails with the heading line number.
						pd = holderColumns.Find(key, true);
						if (pd == null)
						{
							exceptionContext = "error on line " + ColumnLineNumber + " of file - " + exceptionContext;
							throw new TmException(exceptionContext + " - unable to find the column name '" + key + "' in the data object columns.");
						}

						// Standard columns are accepted but not mapped, so CopyTable skips their
						// values; non-standard ones are also marked in the checker, which throws
						// if the column lacks the Independent or Dependent attribute.
						if (!pd.Attributes.Matches(StandardAttribute.Yes))
						{
							sourceToDestColumn.Add(key, pd);
							m_checkDD.SetColumnDataStatus(pd.Name);
						}
					}
				}

				// fill the destination table
				try
				{
					// The cast needs a SpecificationData holder, as LoadInto already requires.
					CopyTable(((SpecificationData) holder), sourceTable, sourceToDestColumn, requestor);
				}
				catch (TmException ex)
				{
					ex.AddContext(exceptionContext, string.Empty);
					throw;
				}
			}

			private SpecificationDataTable Expand(SpecificationDataTable source, string name, bool isStep, PropertyDescriptor destinationProperty, object requestor)
			{
				// Builds a table with one row per generated value; its columns are the line
				// number, the range name, then source columns 4 onward, so source column i lands
				// at index i - 2.
				var dest = new SpecificationDataTable(source.TableName, source.NameLineNumber, source.UUTExpr, source.UUTExprLineNumber);
				dest.ColumnLineNumber = source.ColumnLineNumber;
				dest.Columns.Add(LineNumberName.ToLower().Replace(" ", ""), typeof (int));
				dest.Columns.Add(name, typeof (string));
				for (int fieldIndex = 4; fieldIndex < source.Columns.Count; fieldIndex++)
				{
					dest.Columns.Add(source.Columns[fieldIndex].ColumnName, typeof (string));
				}

				// column conversion error string
				string columnConversonError = " - error on line {0} of file - the column name '{1}' value '{2}' doesn't match the data object column type '" + destinationProperty.PropertyType + "'.";

				// NumberOfPoints conversion error string
				string stepConversionError = " - error on line {0} of file - invalid '{1}' value '{2}' - not an integer.";

				// step conversion error string
				string stepZeroConversionError = " - error on line {0} of file - invalid '{1}' value '{2}' - must be 0 or greater.";

				// NumberOfPoints conversion error string
				string stepLessThaneTwoConversionError = " - error on line {0} of file - invalid '{1}' value '{2}' - must be 2 or greater.";


				foreach (DataRow row in source.Rows)
				{
					// convert the line number
					int lineNumber = (int) row[0];

					// Start and stop are parsed under the destination property's rules, so unit
					// suffixes accepted there are accepted here, then widened to double.
					var value = ConvertFromString((string) row[1], destinationProperty);
					if (value == null)
					{
						throw new TmException(string.Format(columnConversonError, lineNumber, source.Columns[1].ColumnName, row[1]));
					}

					// get the start value
					double start = Convert.ToDouble(value);
					value = ConvertFromString((string) row[2], destinationProperty);
					if (value == null)
					{
                        throw new TmException(string.Format(columnConversonError, lineNumber, source.Columns[2].ColumnName, row[2]));
					}

					// get the stop value
					double stop = Convert.ToDouble(value);


					// A negative step is rejected, its sign flips when start > stop, and values
					// come from repeated addition until one passes stop: 1, 2, 0.5 gives 1, 1.5,
					// 2; 5, 3, 1 gives 5, 4, 3. A step of 0 yields one row at start, and the last
					// row is the last sum not past stop.
					if (isStep)
					{
						value = ConvertFromString((string) row[3], destinationProperty);
						if (value == null)
						{
							throw new TmException(string.Format(columnConversonError, lineNumber, source.Columns[3].ColumnName, row[3]));
						}

						double step = Convert.ToDouble(value);
						if (step < 0)
						{
							throw new TmException(string.Format(stepZeroConversionError, lineNumber, source.Columns[3].ColumnName, row[3]));
						}

						// make a negative step to count down 
						if (start > stop)
						{
							step = -step;
						}

						do
						{
							// add a row
							DataRow dr = dest.NewRow();
							dr[0] = lineNumber;
							// Generated values are stored as invariant double strings and parsed
							// again by CopyTable into the destination type.
							dr[name] = m_doubleConverter.ConvertToInvariantString(start);
                            for (int fieldIndex = 4; fieldIndex < source.Columns.Count; fieldIndex++)
							{
								dr[fieldIndex - 2] = row[fieldIndex];
							}
							dest.Rows.Add(dr);

							// adjust the value
							start += step;

							// stop once the value has passed the stop value
							if ((step == 0) || ((step > 0) && (start > stop)))
							{
								break;
							}
							else
							{
								if ((step < 0) && (start < stop))
								{
									break;
								}
							}
						}
						while (true);
					}
					else
					{
						// row[3] must be a plain integer of at least 2; points are evenly spaced
						// and the last is set to stop exactly, so 0, 10, 5 gives 0, 2.5, 5, 7.5,
						// 10.
						int numberOfPoints;
						try
						{
							numberOfPoints = ToInt32((string) row[3]);
						}
						catch (Exception)
						{
							throw new TmException(string.Format(stepConversionError, lineNumber, source.Columns[3].ColumnName, row[3]));
						}

						if (numberOfPoints < 2)
						{
							throw new TmException(string.Format(stepLessThaneTwoConversionError, lineNumber, source.Columns[3].ColumnName, row[3]));
						}

						// make the points
						for (int i = 0; i < numberOfPoints; i++)
						{
							// add a row
							DataRow dr = dest.NewRow();
							dr[0] = lineNumber;
							if (i < numberOfPoints - 1)
							{
								dr[name] = m_doubleConverter.ConvertToInvariantString(start + i * (stop - start) / (numberOfPoints - 1));
							}
							else
							{
								dr[name] = m_doubleConverter.ConvertToInvariantString(stop);
							}

							for (int fieldIndex = 4; fieldIndex < source.Columns.Count; fieldIndex++)
							{
								dr[fieldIndex - 2] = row[fieldIndex];
							}
							dest.Rows.Add(dr);
						}
					}
				}
				return dest;
			}

			// source table is definately a CSVTable as we control the loading of the table
			private void CopyTable(SpecificationData destinationTable, DataTable sourceTable, Hashtable columnMap, object requestor)
			{
				// Adds one holder row per source row and fills each mapped column; unmapped
				// columns, such as standard ones, keep whatever AddRow gave them.
				SpecificationData.Row row;
				PropertyDescriptor destinationColumn; // destination column descriptor

				string conversonError = " - error on line {0} of file - the column name '{1}' value '{2}' doesn't match the data object column type '{3}'.";

				foreach (DataRow sourceRow in sourceTable.Rows)
				{
					var lineNumber = (int) sourceRow[0];
					row = destinationTable.AddRow();
					
					foreach (DataColumn item in sourceTable.Columns)
					{
						// skip the line number column
						if (item.ColumnName != LineNumberName.ToLower().Replace(" ", ""))
						{
							// Source column names are already normalized, so they match the
							// columnMap keys built from the same names.
							destinationColumn = columnMap[item.ColumnName] as PropertyDescriptor;
							if (destinationColumn != null)
							{
								var value = ConvertFromString((string) sourceRow[item.ColumnName], destinationColumn);
								// Null handling follows the same EmptyFieldHandling rules as fixed
								// values, with the file line in the message.
								if (value == null && EmptyFieldHandling == EmptyFieldHandling.Error)
								{
									throw new TmException(string.Format(conversonError, lineNumber, item.ColumnName, sourceRow[item.ColumnName], destinationColumn.PropertyType));
								}
								if (value == null && EmptyFieldHandling == EmptyFieldHandling.Coerce)
								{
									value = GetDefaultValue(destinationColumn);
								}
								if (value != null)
								{
									destinationColumn.SetValue(row, value);
								}
							}
						}
					}
				}
			}

			#endregion member functions only used when reading a specdata file

			#endregion IO of Specification Data in a csv file

			////////////////////////////////////////////////////////////////

			private string ConvertToString(object val, PropertyDescriptor pd)
			{
				// A null value is written as an empty field.
				if (val == null)
				{
					return String.Empty;
				}

				// Get the appropriate TypeConverter
				TypeConverter converter = pd.Converter;
				// For arrays whose descriptor reports a plain ArrayConverter, a specific converter
				// is chosen by element type; arrays of other element types keep the
				// ArrayConverter.
				if (converter.GetType() == typeof(ArrayConverter))
				{
					// PropertyDescriptor.Converter sometimes is assigned ArrayConverter instead of one of the
					//  type converters in TMDeveloper.  We reassign a custom converter if this is the case
					//  However, sometimes it is set to be a custom converter, in such a case, we do not need to
					//  reasign converter. 
					if (pd.PropertyType == typeof(string[]))
					{
						converter = new TmStringArrayTypeConverter();
					}
					else if (pd.PropertyType == typeof(bool[]))
					{
						converter = new BooleanArrayConverter();
					}
					else if (pd.PropertyType == typeof(int[]))
					{
						converter = new IntegerArrayConverter();
					}
					else if (pd.PropertyType == typeof(double[]))
					{
						converter = new DoubleArrayConverter();
					}
					else if (pd.PropertyType == typeof(Interval[]))
					{
						converter = new IntervalArrayConverter();
					}
					else if (pd.PropertyType == typeof(Estimate[]))
					{
						converter = new EstimateArrayConverter();
					}
				}
				else
				{
					// Non-array properties need a converter that works from and to string,
					// otherwise the write fails naming the property, its type and the component
					// type.
					if (converter == null || !converter.CanConvertFrom(typeof(string)) || !converter.CanConvertTo(typeof(string)))
					{
						throw new DataComponentSerializationException(
							string.Format(
								Resources.DataComponentCouldNotWriteProperty,
								pd.Name,
								pd.PropertyType, // the current type
								pd.ComponentType)); // the component type (which component is source of this exception).
					}
				}

				//Utilize the type converter to write out an invariant string
				string resultString = converter.ConvertToInvariantString(val);

				//escape quote characters in string properties so that their quoted field reads back, and in string[]
				//properties because the EndArray() matching parser doesn't handle them.
				if (pd.PropertyType == typeof(string[]) || pd.PropertyType == typeof(string))
				{
					resultString = resultString.Replace("\"", "\"" + "\"");
				}

				return resultString;
			}

			private object ConvertFromString(string inputString, PropertyDescriptor descriptor)
			{
				try
				{
					// "NA" in any case means no value and returns null before any type check, even
					// for string properties.
					if (inputString.ToLower().CompareTo("na") == 0)
					{
						return null;
					}
					else if (descriptor.PropertyType == typeof(string))
					{
						return inputString;
					}
					else if (descriptor.PropertyType == typeof(string[]))
					{
						TmStringArrayTypeConverter stringConverter = new TmStringArrayTypeConverter();
						return stringConverter.ConvertFromInvariantString(inputString);
					}
					else if (descriptor.PropertyType == typeof(bool))
					{
						return ToBoolean(inputString);
					}
					else if (descriptor.PropertyType == typeof(bool[]))
					{
						// Array forms accept optional braces, parentheses and spaces, so "{1, 2,
						// 3}" and "(1,2,3)" both reduce to 1,2,3.
						inputString = inputString.Replace(" ", "");
						inputString = inputString.Replace("{", "").Replace("}", "");
						inputString = inputString.Replace("(", "").Replace(")", "");
						BooleanArrayConverter boolConverter = new BooleanArrayConverter();
						return boolConverter.ConvertFromInvariantString(null, inputString);
					}
					else if (descriptor.PropertyType == typeof(int))
					{
						return ConvertStringToInteger(inputString);
					}
					else if (descriptor.PropertyType == typeof(int[]))
					{
						inputString = inputString.Replace(" ", "");
						inputString = inputString.Replace("{", "").Replace("}", "");
						inputString = inputString.Replace("(", "").Replace(")", "");
						string[] Split = inputString.Split(',');
						var tempValue = new int[Split.GetLength(0)];
						for (int i = 0; i < Split.GetLength(0); i++)
						{
							// One element that fails to parse makes the cast throw, and the catch
							// turns the whole array into null.
							tempValue[i] = ((int) ConvertStringToInteger(Split[i]));
						}
						return tempValue;
					}
					else if (descriptor.PropertyType == typeof(double))
					{
						return ConvertStringToDouble(inputString);
					}
					else if (descriptor.PropertyType == typeof(double[]))
					{
						inputString = inputString.Replace(" ", "");
						inputString = inputString.Replace("{", "").Replace("}", "");
						inputString = inputString.Replace("(", "").Replace(")", "");
						string[] Split = inputString.Split(',');
						var tempValue = new double[Split.GetLength(0)];
						for (int i = 0; i < Split.GetLength(0); i++)
						{
							tempValue[i] = ((double) ConvertStringToDouble(Split[i]));
						}
						return tempValue;
					}
					else if (descriptor.PropertyType == typeof(Interval))
					{
						return ConvertStringToInterval(inputString);
					}
					else if (descriptor.PropertyType == typeof(Interval[]))
					{
						inputString = inputString.Replace(" ", "");
						// Separators between adjacent intervals become "#", the outer braces are
						// trimmed and doubled brackets collapsed, so "{[1-2], (3,4)}" becomes
						// "[1-2]#(3,4)" and splits into two intervals.
						inputString = inputString.Replace("),(", ")#(");
						inputString = inputString.Replace("],(", "]#(");
						inputString = inputString.Replace("),[", ")#[");
						inputString = inputString.Replace("],[", "]#[");
						inputString = inputString.TrimStart('{').TrimEnd('}');
						inputString = inputString.Replace("((", "(").Replace("))", ")");
						inputString = inputString.Replace("([", "[").Replace("])", "]");
						string[] Split = inputString.Split('#');
						var tempValue = new Interval[Split.GetLength(0)];
						for (int i = 0; i < Split.GetLength(0); i++)
						{
							tempValue[i] = ((Interval) ConvertStringToInterval(Split[i]));
						}
						return tempValue;
					}
					else if (descriptor.PropertyType == typeof(Estimate))
					{
						return ConvertStringToEstimate(inputString);
					}
					else if (descriptor.PropertyType == typeof(Estimate[]))
					{
						inputString = inputString.Replace(" ", "");
						// Estimates are split the same way: "{(1,2,3),(4,5,6)}" becomes
						// "(1,2,3)#(4,5,6)", and ConvertStringToEstimate then strips each piece's
						// brackets.
						inputString = inputString.Replace("},{", "}#{");
						inputString = inputString.Replace("},(", "}#(");
						inputString = inputString.Replace("),{", ")#{");
						inputString = inputString.Replace("),(", ")#(");
						inputString = inputString.Replace("{{", "{").Replace("}}", "}");
						inputString = inputString.Replace("((", "(").Replace("))", ")");
						inputString = inputString.Replace("{(", "(").Replace(")}", ")");
						inputString = inputString.Replace("({", "{").Replace("})", "}");
						string[] Split = inputString.Split('#');
						var tempValue = new Estimate[Split.GetLength(0)];
						for (int i = 0; i < Split.GetLength(0); i++)
						{
							tempValue[i] = ((Estimate) ConvertStringToEstimate(Split[i]));
						}
						return tempValue;
					}
					// Default case - use the type converter, if it's available
					if (descriptor.Converter.CanConvertFrom(typeof(string)))
					{
						return descriptor.Converter.ConvertFromInvariantString(inputString);
					}
					else
					{
						return null;
					}
				}
				catch (Exception ex)
				{
					// Every failure, including parse errors and casts of a null sub-result, comes
					// back as null so callers apply EmptyFieldHandling instead of seeing the
					// exception.
					string message = ex.Message;
					return null;
				}
			}

			// <int> <units>, ex. '25 mA', '100mA'
			private object ConvertStringToInteger(string inputString)
			{
				var unitsHandler = new UnitsConverter();
				// Accepts an optional sign, digits and an optional unit word; an unrecognised unit
				// gives null. Only the prefix scales the number: with a prefix Value of 3, 25
				// becomes 25000, and with -3 it becomes Math.Floor(0.025) = 0.
				Match match = Regex.Match(inputString, @"^\s*([+-]?\d+)\s*([\w-]*)\s*$");
				if (match.Success)
				{
					int value = ToInt32(match.Groups[1].Value);
					if (match.Groups.Count == 3 && match.Groups[2].Value != "")
					{
						SiPrefix prefix;
						string units;
						if (unitsHandler.ParseUnits(m_adapterServiceProvider, match.Groups[2].Value, out prefix, out units, true, true))
						{
							value = (int) Math.Floor(value*Math.Pow(10.0d, prefix.Value));
						}
						else
						{
							return null;
						}
					}
					return value;
				}
				return null;
			}

			// <double> <units>, ex. '0.025 mA', '+5.555e+3MA', '5e-2 dB'
			private object ConvertStringToDouble(string inputString)
			{
				var unitsHandler = new UnitsConverter();

				// "nan" in any case yields NaN; the regex below would not accept it.
				if (inputString.ToLower() == "nan")
				{
					return double.NaN;
				}
				else
				{
					// The number needs at least one digit after any decimal point, so "5." is
					// rejected while ".5" and "5e-2" are accepted.
					Match match =
						Regex.Match(inputString, @"^\s*([+-]?\d*\.?\d+(?:[eE][+-]?\d+)?)\s*([\w-]*)\s*$");
					if (match.Success)
					{
						double value = ToDouble(match.Groups[1].Value);
						if (match.Groups.Count == 3 && match.Groups[2].Value != "")
						{
							SiPrefix prefix;
							string units;
							if (unitsHandler.ParseUnits(m_adapterServiceProvider, match.Groups[2].Value, out prefix, out units, true, true))
							{
								value *= Math.Pow(10.0d, prefix.Value);
							}
							else
							{
								return null;
							}
						}
						return value;
					}
					return null;
				}
			}

			// <min>-<max> -or- <min>,<max> enclosed in [] or () bounds
			// ex. (10-90), (0.50MA-200.00MA), [1000-2000000]
			private object ConvertStringToInterval(string inputString)
			{
				inputString = inputString.Replace(" ", "");
				// Min and max may carry unit suffixes and are split at "-" or ",", so "(10-90)"
				// gives 10 and 90 with exclusive bounds. Each side goes through
				// ConvertStringToDouble, and a null result makes the cast throw.
				var regexA =
					new Regex(@"^(?<leftBound>[\[\(])(?<min>[+-]?\d*\.?\d+(?:[eE][+-]?\d+)?(?:\w?-?\w*)?)[-,](?<max>[+-]?\d*\.?\d+(?:[eE][+-]?\d+)?(?:\w?-?\w*)??)(?<rightBound>[\]\)])$");
				Match matchA = regexA.Match(inputString);
				if (matchA.Success)
				{
					var c = new string[] {matchA.Groups["leftBound"].Value, matchA.Groups["rightBound"].Value};
					var interval = new Interval((double) ConvertStringToDouble(matchA.Groups["min"].Value), (double) ConvertStringToDouble(matchA.Groups["max"].Value), CharacterToBoundary(c[0]), CharacterToBoundary(c[1]));
					return interval;
				}
				return null;
			}

			// format - '{value,unc,dir}', where value, unc, and dir are doubles; ex. (50.2, 0.76, 2.6), {0.76,2.6,0.76}
			private object ConvertStringToEstimate(string inputString)
			{
				// After removing brackets and spaces the text must split into exactly three
				// comma-separated numbers, otherwise the result is null.
				inputString = inputString.Replace(" ", "");
				inputString = inputString.Replace("{", "").Replace("}", "");
				inputString = inputString.Replace("(", "").Replace(")", "");
				string[] Split = inputString.Split(',');
				if (Split.GetLength(0) == 3)
				{
					var estimate = new Estimate((double) ConvertStringToDouble(Split[0]), (double) ConvertStringToDouble(Split[1]), (double) ConvertStringToDouble(Split[2]));
					return estimate;
				}
				return null;
			}

			private string BuildModelOptionString(object requestor)
			{
				// Describes the current UUT for error messages, e.g. "model = M1, options = A, B",
				// or "model = No UUT Selected" when none is set.
				string ModelOptions = "";
				ITestEnvironmentService testEnvironment = TmDefaultServiceProvider.GetService(requestor, typeof (ITestEnvironmentService)) as ITestEnvironmentService;
				// Display model name as the first parameter in error message
				ModelOptions = "model = " + (testEnvironment.UnitUnderTest == null ? "No UUT Selected" : ((AssetDescriptor)testEnvironment.UnitUnderTest).Model);
				if (testEnvironment.UnitUnderTest != null)
				{
					for (int index=0; index < ((AssetDescriptor)testEnvironment.UnitUnderTest).Options.Length; index++ )
					{
						if (index == 0)
						{
							// first option - display as the option
							ModelOptions += ", options = " + ((AssetDescriptor)testEnvironment.UnitUnderTest).Options[index];
						}
						else
						{
							// display concatenate the next option to the first option - each option seperated by ', '
							ModelOptions += ", " + ((AssetDescriptor)testEnvironment.UnitUnderTest).Options[index];
						}
					}
				}

				return ModelOptions;
			}

			/// <summary>
			/// Square brackets mean inclusive and parentheses exclusive; anything else throws
			/// ArgumentException.
			/// </summary>
			private Interval.BoundaryType CharacterToBoundary(string boundChar)
			{
				if (boundChar == "[" || boundChar == "]")
				{
					return Interval.BoundaryType.Inclusive;
				}
				else if (boundChar == "(" || boundChar == ")")
				{
					return Interval.BoundaryType.Exclusive;
				}
				else
				{
					throw new ArgumentException();
				}
			}

			/// <summary>
			/// These helpers use the invariant converters and throw on bad text; callers turn the
			/// failures into TmException messages or null.
			/// </summary>
			private int ToInt32(string value)
			{
				return (int) m_intConverter.ConvertFromInvariantString(value);
			}

			private bool ToBoolean(string value)
			{
				return (bool) m_boolConverter.ConvertFromInvariantString(value);
			}

			private double ToDouble(string value)
			{
				return (double) m_doubleConverter.ConvertFromInvariantString(value);
			}

			/// <summary>
			/// One TypeInfo header line: TableModifier is field 1 and AQN is fields 2 and 3 joined
			/// with a comma.
			/// </summary>
			public class TypeInfo
			{
				public string AQN;
				public string TableModifier;
			}
		}
}
