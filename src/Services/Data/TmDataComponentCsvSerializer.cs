namespace Agilent.TMAdapters.Services.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using Agilent.TMAdapters.Standard.Properties;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMDeveloper.ComponentModel.Data;
    using Agilent.TMDeveloper.ComponentModel.Exceptions;
    using Agilent.TMDeveloper.ComponentModel.Utility;

    /// <summary>
    /// Csv Serializer for data components.
    /// </summary>
    internal abstract class TmDataComponentCsvSerializer : TmDataComponentSerializer
    {
        /// <summary>
        /// Serializes and deserializes Environmental Conditions
        /// </summary>
        private const string EnvironmentalConditionHeader = "EnvironmentalConditions";

        /// <summary>
        /// The unique identifier attribute name.
        /// </summary>
        private const string s_uniqueAttribute = "UniqueIdentifier";

        /// <summary>
        /// Separator written between fields.
        /// </summary>
        private const char s_WriteSeparator = ',';

        /// <summary>
        /// Gets the version header string.
        /// </summary>
        /// <returns>String version header.</returns>
        protected abstract string GetHeaderVersion();

        /// <summary>
        /// Checks the version number in <paramref name="headerLine"/>.
        /// </summary>
        /// <param name="headerLine">Version header line.</param>
        /// <returns>Serializer version.</returns>
        protected abstract TmDataComponentSerializerVersion CheckHeaderVersion(string headerLine);

        /// <summary>
        /// Writes out the fixed header information to <paramref name="csvFile"/> for data in <paramref name="data"/>.
        /// </summary>
        /// <param name="csvFile">Output file.</param>
        /// <param name="data">Data.</param>
        protected abstract void WriteHeaderFixed(StreamWriter csvFile, TmDataComponent data);

        /// <summary>
        /// Reads data from <paramref name="filename"/> into
        /// the target data component.  If <paramref name="headerAttributesOptional"/>
        /// is False, all Agilent.TMDeveloper.ComponentModel.StandardAttribute.Yes properties in the component
        /// MUST EXIST in the file.
        /// </summary>
        /// <param name="filename">Filename.</param>
        /// <param name="data">Data component that will contain the data.</param>
        /// <param name="headerAttributesOptional">True if missing header attributes can be ignored.</param>
        /// <param name="nameRedirectionMap">
        /// Map that will redirect the name of certain values to other names when reading from a filename.
        /// </param>
        public override void ReadFile(
            string filename, 
            TmDataComponent data, 
            bool headerAttributesOptional,
            Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
        {
            // Parse normally closes this stream through its StreamReader. This Close covers
            // failures that happen before the reader exists, such as a null data argument.
            Stream dataStream = null;
            try
            {
                dataStream = File.OpenRead(filename);
                this.Parse(dataStream, data, nameRedirectionMap);
            }
            catch (DataComponentSerializationException ex)
            {
                // The line number set by Parse is kept; only the location is added. Rethrowing
                // with throw keeps the original stack trace.
                ex.Location = filename;
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped, so callers see a single exception type.
                throw new DataComponentSerializationException(ex) { Location = filename };
            }
            finally
            {
                if (dataStream != null)
                {
                    dataStream.Close();
                }
            }
        }

        /// <summary>
        /// Reads data from <paramref name="filename"/> into
        /// the target data component.  If <paramref name="headerAttributesOptional"/>
        /// is False, all Agilent.TMDeveloper.ComponentModel.StandardAttribute.Yes properties in the component
        /// MUST EXIST in the file.
        /// </summary>
        /// <param name="file">File.</param>
        /// <param name="data">Data component that will contain the data.</param>
        /// <param name="headerAttributesOptional">True if missing header attributes can be ignored.</param>
        /// <param name="nameRedirectionMap">
        /// Map that will redirect the name of certain values to other names when reading from a filename.
        /// </param>
        public override void ReadFile(
            Stream file, 
            TmDataComponent data, 
            bool headerAttributesOptional, 
            Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
        {
            // Parse wraps this stream in a StreamReader and closes that reader, which also closes
            // the caller's stream. The caller must not expect to reuse it.
            Stream resource = file;
            try
            {
                this.Parse(resource, data, nameRedirectionMap);
            }
            catch (DataComponentSerializationException ex)
            {
                // With no file name, the location is reported as an embedded resource.
                ex.Location = "Embedded Resource";
                throw;
            }
            catch (Exception ex)
            {
                throw new DataComponentSerializationException(ex) { Location = "Embedded Resource" };
            }
        }

        /// <summary>
        /// Writes out <paramref name="data"/> to CSV file <paramref name="filename"/>.
        /// </summary>
        /// <param name="filename">CSV file name.</param>
        /// <param name="data">Data to write.</param>
        public override void WriteFile(string filename, TmDataComponent data)
        {
            Stream csvStream = null;

            try
            {
                this.CreateDirectory(filename);
                // OpenOrCreate does not truncate an existing file, so the finally block trims it.
                // For example, if the old file was 1000 bytes and 600 are written now, the last
                // 400 old bytes would otherwise remain.
                csvStream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write);
                this.Generate(csvStream, data);
            }
            finally
            {
                if (csvStream != null)
                {
                    // If Generate throws, the file is cut to whatever the writer had already
                    // pushed to the stream. The text still held in its buffer is lost.
                    csvStream.SetLength(csvStream.Position); // truncate in case new file is shorter than previous one
                    csvStream.Close();
                }
            }
        }

        /// <summary>
        /// Reads the CSV data file headers into an actual data component.
        /// </summary>
        /// <param name="requestor">Requestor object.</param>
        /// <param name="file">Input csv stream.</param>
        /// <param name="data">Data to read headers into.</param>
        /// <param name="fullHeader">True is the whole thing should be read.</param>
        /// <param name="typeAqn">Type stored in the header(a temporary aqn - not the actual component aqn).</param>
        /// <returns>True if the headers were read without problem, false, otherwise.</returns>
        protected bool InternalReadHeader(object requestor, Stream file, TmDataComponent data, bool fullHeader, out string typeAqn)
        {
            int lineNumber = 0;
            StreamReader csvFile = null;
            typeAqn = string.Empty;
            Exception exceptionSeen = null;

            try
            {
                csvFile = new StreamReader(file);
                string versionLine = this.ReadLine(csvFile, ref lineNumber);

                // ... Lil' Sanity Check ... //
                if (versionLine == null)
                {
                    throw new DataComponentSerializationException(string.Format(Resources.DataComponentEmptyFile));
                }

                // Some old databases have trailing ',' which isn't used anymore.
                // Strip it off.
                versionLine = versionLine.TrimEnd(',', ' '); 

                // The version is stored on the instance before the header properties are parsed,
                // since ParseLines depends on it.
                this.Version = this.CheckHeaderVersion(versionLine);

                // The second line holds the type name; trailing separators are stripped the same
                // way as on the version line.
                typeAqn = this.ReadLine(csvFile, ref lineNumber);
                typeAqn = typeAqn.TrimEnd(',', ' ');

                // The CsvReader continues from the StreamReader after the two lines already read.
                CsvReader csv = new CsvReader(csvFile, 512);
                // Both branches stop at the "Table" marker, so the data table is never read here.
                // The flag only chooses which property names are accepted.
                if (fullHeader)
                {
                    this.ParseLines(csv, data, this.GetStandardPropertyNames(), ref lineNumber, null);
                }
                else
                {
                    this.ParseLines(csv, data, this.GetHeaderPropertyNames(), ref lineNumber, null);
                }

                return true;
            }
            catch (DataComponentSerializationException ex)
            {
                ex.LineNumber = lineNumber;
                exceptionSeen = ex;
            }
            catch (Exception ex2)
            {
                exceptionSeen = new DataComponentSerializationException(lineNumber, -1, string.Format(Resources.DataComponentGeneralReadError), ex2);
            }
            finally
            {
                // When a stream is passed in, the StreamReader is left unclosed, so the caller's
                // stream stays open.
                if (csvFile != null && file == null)
                {
                    csvFile.Close();
                }
            }

            // This is reached only on failure, since success returns inside the try block. The
            // error is traced, not thrown, and the caller gets false.
            Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info3, exceptionSeen, "  Error reading header - file skipped."));
            return false;
        }

        /// <summary>
        /// Generates data for <paramref name="data"/>, output csv stream to <paramref name="csvStream"/>.
        /// Returns true if statistics were output, otherwise false.
        /// </summary>
        /// <param name="csvStream">Stream for output.</param>
        /// <param name="data">Data.</param>
        /// <returns>True if data output was successful, otherwise false.</returns>
        private bool Generate(Stream csvStream, TmDataComponent data)
        {
            // The writer is not disposed here. Disposing it would close csvStream before WriteFile
            // truncates the file with SetLength.
            StreamWriter csv = new StreamWriter(csvStream);

            try
            {
                csv.AutoFlush = false;
                // The write order (version, fixed header, property lines, table) matches the order
                // Parse reads them back.
                csv.WriteLine(this.GetHeaderVersion());

                // write header
                this.WriteHeaderFixed(csv, data);

                // write data table
                this.WriteTable(csv, data);
            }
            catch (Exception ex)
            {
                Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo, new TmTraceEntry(this, TmTraceSwitch.DataSwitch, TmTraceLevel.Info, ex));
                throw;
            }

            // WriteFile reads Position right after this to truncate the file. AutoFlush is off and
            // the writer is never disposed, so this flush is the only point where the last
            // buffered text reaches the stream.
            csv.Flush();
            return true;
        }

        /// <summary>
        /// Reads CSV data from <paramref name="filename"/> into
        /// existing data component of type <paramref name="data"/>.
        /// </summary>
        /// <param name="filename">Filename.</param>
        /// <param name="data">Data component to read into.</param>
        /// <param name="nameRedirectionMap">Map used to redirect name.</param>
        private void Parse(Stream filename, TmDataComponent data, Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
        {
            // This check runs before the try block. ReadFile still wraps the resulting
            // ArgumentNullException as a DataComponentSerializationException.
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            int lineNumber = 0;
            StreamReader csvFile = null;
            try
            {
                csvFile = new StreamReader(filename);
                string versionLine = this.ReadLine(csvFile, ref lineNumber);

                // Sanity Check
                if (versionLine == null)
                {
                    throw new DataComponentSerializationException(string.Format(Resources.DataComponentEmptyFile));
                }

                // Some old databases have trailing ',' which isn't used anymore.
                // Strip it off.
                versionLine = versionLine.TrimEnd(',', ' ');

                // ParseLines reads Version to decide the Version_2_0 calibration handling, so it
                // must be set before property lines are parsed.
                this.Version = this.CheckHeaderVersion(versionLine);

                // Skip second line.
                if (this.Version == TmDataComponentSerializerVersion.Version_1_1)
                {
                    string classLine = this.ReadLine(csvFile, ref lineNumber);
                    classLine = classLine.TrimEnd(',', ' ');
                }

                // Read all property lines.
                CsvReader csv = new CsvReader(csvFile, 512);
                // The CsvReader wraps the same StreamReader, so it continues after the lines
                // already read. A null filter accepts every property line. ParseLines consumes the
                // "Table" marker, so ParseTable starts at the column header.
                this.ParseLines(csv, data, null, ref lineNumber, nameRedirectionMap);

                // Finally, read the table lines.
                this.ParseTable(csv, data, ref lineNumber, nameRedirectionMap);
            }
            catch (DataComponentSerializationException ex)
            {
                // lineNumber counts the lines consumed before the failure. It is attached to
                // errors thrown by the parsing helpers, which do not know the position.
                ex.LineNumber = lineNumber;
                throw;
            }
            catch (FileNotFoundException)
            {
                throw new DataComponentSerializationException(string.Format(Resources.DataComponentFileNotFound, filename));
            }
            catch (Exception ex)
            {
                throw new DataComponentSerializationException(lineNumber, -1, string.Format(Resources.DataComponentGeneralReadError), ex);
            }
            finally
            {
                if (csvFile != null)
                {
                    csvFile.Close();
                }
            }
        }

        /// <summary>
        /// Reads a single line from the text reader.
        /// </summary>
        /// <param name="reader">Stream reader from which to read.</param>
        /// <param name="lineNumber">Line number.</param>
        /// <returns>Line.</returns>
        private string ReadLine(TextReader reader, ref int lineNumber)
        {
            // The count is incremented even when the end of the stream returns null.
            string line = reader.ReadLine();
            lineNumber++;
            return line;
        }

        /// <summary>
        /// Reads a single line from the CsvReader.
        /// CR LF are considered embedded inside the value.
        /// </summary>
        /// <param name="reader">CsvReader.</param>
        /// <param name="lineNumber">Line number read in from input file.</param>
        /// <returns>True if another line was read in,
        /// False if this was the last one.</returns>
        private bool ReadLine(CsvReader reader, ref int lineNumber)
        {
            // The count grows by the value Read returns. Zero means no more rows.
            int rowsRead = reader.Read();
            lineNumber += rowsRead;
            return (rowsRead != 0) ? true : false;
        }

        /// <summary>
        /// Writes a line of "Cells"(Fields) to the specified TextWriter.
        /// </summary>
        /// <param name="writer">TextWriter.</param>
        /// <param name="fields">Fields(cells) to be written.</param>
        private void WriteLine(TextWriter writer, string[] fields)
        {
            StringBuilder line = new StringBuilder();

            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].IndexOf('"') != -1) // double-up quotes
                {
                    fields[i] = fields[i].Replace("\"", "\"\"");
                }

                if (i != 0)
                {
                    line.Append(s_WriteSeparator);
                }

                // Fields with quotes, apostrophes, commas, spaces or line breaks are wrapped in
                // quotes; the rest are written bare. For example, say "hi" becomes "say ""hi""",
                // abc stays abc, and an empty field leaves nothing between the commas.
                if (fields[i].IndexOfAny(new[] { '\'', '"', ',', ' ', '\r', '\n' }) == -1)
                {
                    line.Append(fields[i]);
                }
                else
                {
                    line.Append('"');
                    line.Append(fields[i]);
                    line.Append('"');
                }
            }

            writer.WriteLine(line.ToString());
        }

        /// <summary>
        /// Generates the environmental condition.
        /// </summary>
        /// <param name="writer">The writer to write to.</param>
        /// <param name="envConditions">The environmental conditions.</param>
        private void GenerateEnvironmentalConditions(TextWriter writer, EnvironmentalConditions envConditions)
        {
            // This array fixes the output order and also acts as a filter. Properties not named
            // here are sorted after these names and then skipped.
            string[] envCondOrder = new[] { "Temperature", "RelativeHumidity", "AtmosphericPressure" };
            foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(envConditions).Sort(envCondOrder))
            {
                if (Array.IndexOf(envCondOrder, pd.Name) != -1)
                {
                    // Each condition becomes a three-field line: the header, the property name and
                    // its invariant string value.
                    this.WriteLine(writer, new[] { EnvironmentalConditionHeader, pd.Name, pd.Converter.ConvertToInvariantString(pd.GetValue(envConditions)) });
                }
            }
        }

        /// <summary>
        /// Writes the properties of <paramref name="data"/> specified by <paramref name="properties"/>.
        /// </summary>
        /// <param name="writer">Output stream writer.</param>
        /// <param name="data">Data.</param>
        /// <param name="properties">Properties of the data to be written.</param>
        protected void WriteProperties(StreamWriter writer, object data, IEnumerable<PropertyDescriptor> properties)
        {
            // PropertyDescriptorCollection takes an array, so the sequence is materialised first.
            this.WriteProperties(writer, data, new PropertyDescriptorCollection(System.Linq.Enumerable.ToArray(properties)));
        }

        /// <summary>
        /// Writes the properties of <paramref name="data"/> specified by <paramref name="properties"/>.
        /// </summary>
        /// <param name="writer">Output stream writer.</param>
        /// <param name="data">Data.</param>
        /// <param name="properties">Properties of the data to be written.</param>
        protected void WriteProperties(StreamWriter writer, object data, PropertyDescriptorCollection properties)
        {
            foreach (PropertyDescriptor pd in properties)
            {
                // GetPropertyValue turns a throwing getter into null. Such a property is then
                // skipped, or coerced when EmptyFieldHandling is Coerce.
                object o = this.GetPropertyValue(data, pd);
                this.WriteProperty(writer, pd, o, false);
            }
        }

        /// <summary>
        /// Gets the value of the specified property.
        /// </summary>
        /// <param name="data">Data component.</param>
        /// <param name="pd">PropertyDescriptor for the property.</param>
        /// <returns>The value of the property</returns>
        private object GetPropertyValue(object data, PropertyDescriptor pd)
        {
            // All exceptions from the getter are swallowed and reported as null.
            object val = null;
            try
            {
                val = pd.GetValue(data);
            }
            catch
            {
            }

            return val;
        }

        /// <summary>
        /// Writes property <paramref name="propertyName"/> to output <paramref name="xwriter"/>.
        /// </summary>
        /// <param name="xwriter">Output stream.</param>
        /// <param name="data">Data to write from.</param>
        /// <param name="propertyName">Property to retrieve value from,
        /// and write to output.</param>
        protected void WriteProperty(StreamWriter xwriter, object data, string propertyName)
        {
            // forceWrite is true, so a property named explicitly is written even if it is
            // read-only.
            PropertyDescriptor pd = TypeDescriptor.GetProperties(data)[propertyName];
            this.WriteProperty(xwriter, pd, this.GetPropertyValue(data, pd), true);
        }

        /// <summary>
        /// Writes the value of property <paramref name="pd"/> to output <paramref name="xwriter"/>
        /// with a value of <paramref name="value"/> to output writer <paramref name="xwriter"/>.
        /// </summary>
        /// <param name="xwriter">Output stream.</param>
        /// <param name="pd">Property to write.</param>
        /// <param name="value">Value to write.</param>
        /// <param name="forceWrite">Determines whether or not to write the property even if its read-only.</param>
        protected void WriteProperty(StreamWriter xwriter, PropertyDescriptor pd, object value, bool forceWrite)
        {
            // Skip the 'site' property
            if (pd.Name == "Site")
            {
                // Site links a component to its container and is not data, so it is never written.
                return;
            }

            // Coercion runs before the null check. If the default value is also null, nothing is
            // written.
            if (value == null && this.EmptyFieldHandling == EmptyFieldHandling.Coerce)
            {
                value = this.GetDefaultValue(pd);
            }

            if (value == null)
            {
                return;
            }

            // Read-only properties are written only when forced, as WriteProperty does for an
            // explicitly named property.
            if (pd.IsReadOnly && !forceWrite)
            {
                return;
            }

            TypeConverter converter = pd.Converter;
            // Conversion must work in both directions, so only values that can also be parsed back
            // from text are written as name,value lines.
            if (converter != null && converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)))
            {
                string val = converter.ConvertToInvariantString(value);

                // in order to make the JS interface happy
                if (value is Agilent.TMDeveloper.ComponentModel.EnvironmentalCondition 
                    && (Agilent.TMDeveloper.ComponentModel.EnvironmentalCondition)value == EnvironmentalCondition.NaN)
                {
                    // NaN is written as an empty field. When ParseLines reads Version_2_0
                    // calibration data, it turns an empty condition back into NaN.
                    val = string.Empty;
                }

                this.WriteLine(xwriter, new string[] { pd.Name, val });
            }
            else
            {
                // This branch is reached only when no round-trip string converter exists.
                // EnvironmentalConditions then expands to one line per condition; any other type
                // is an error.
                if (pd.PropertyType == typeof(EnvironmentalConditions))
                {
                    this.GenerateEnvironmentalConditions(xwriter, value as EnvironmentalConditions);
                }
                else
                {
                    string str = string.Format(Resources.DataComponentCouldNotWriteProperty, pd.Name, pd.PropertyType, pd.ComponentType);
                    throw new DataComponentSerializationException(str);
                }
            }
        }

        /// <summary>
        /// Writes the data table out to output stream writer <paramref name="csv"/>
        /// for data component of type <paramref name="data"/>.
        /// </summary>
        /// <param name="csv">Output stream writer.</param>
        /// <param name="data">Data.</param>
        protected void WriteTable(StreamWriter csv, TmDataComponent data)
        {
            // With no writer or data, nothing is written, not even the marker.
            if (csv == null || data == null)
            {
                return;
            }

            ArrayList fields = new ArrayList();

            // The marker is written even when there are no columns. In that case no header line
            // follows and ParseTable returns without rows.
            csv.WriteLine("Table");
            if (data.Columns.Count > 0)
            {
                PropertyDescriptorCollection pdc = data.Columns.GetProperties();
                foreach (PropertyDescriptor pd in pdc)
                {
                    fields.Add(pd.Name);
                }

                this.WriteLine(csv, (string[])fields.ToArray(typeof(string)));
                IEnumerable rows = data;
                if (rows is DrivingData)
                {
                    rows = data.AllRows;
                }

                foreach (TmDataComponent.Row row in rows)
                {
                    fields.Clear();
                    foreach (PropertyDescriptor pd in pdc)
                    {
                        object val = null;
                        // A failing getter yields an empty field rather than a missing one. This
                        // keeps the row the same width as the header, which ParseTable requires.
                        try
                        {
                            val = pd.GetValue(row);
                        }
                        catch
                        {
                        }

                        // Null becomes an empty field. On reading, an empty field leaves
                        // non-string columns at their default.
                        string converted = this.ConvertToString(val, pd);
                        fields.Add(converted);
                    }

                    this.WriteLine(csv, (string[])fields.ToArray(typeof(string)));
                }
            }
        }

        /// <summary>
        /// Converts the input object(<paramref name="val"/> to string.
        /// </summary>
        /// <param name="val">Value to be converted.</param>
        /// <param name="pd">PropertyDescriptor.</param>
        /// <returns>String conversion of <paramref name="val"/>.</returns>
        private string ConvertToString(object val, PropertyDescriptor pd)
        {
            if (val == null)
            {
                return string.Empty;
            }

            TypeConverter converter = TmTypeDescriptor.GetConverter(pd);
            string retVal = converter.ConvertToInvariantString(val);

            // double-up the double-quotes
            if (pd.PropertyType == typeof(string[]))
            {
                retVal = retVal.Replace("\"", "\"\"");
            }

            return retVal;
        }

        /// <summary>
        /// Parses a single CSV data line into the IAcceptCsvData.
        /// </summary>
        /// <param name="ddata">Target data.</param>
        /// <param name="reader">CsvReader.</param>
        /// <param name="properties">The set of properties.</param>
        protected void ProcessLine(object ddata, CsvReader reader, PropertyDescriptorCollection properties)
        {
            this.ProcessLine(ddata, reader, properties, null, 0, null);
        }

        /// <summary>
        /// Parses a single CSV data line into the IAcceptCsvData.
        /// </summary>
        /// <param name="ddata">Target data.</param>
        /// <param name="reader">CsvReader.</param>
        /// <param name="properties">The set of properties.</param>
        /// <param name="fieldFilter">Filter of property field values that are accepted.</param>
        /// <param name="offset">Column offset.</param>
        /// <param name="nameRedirectionMap">Map of property names to alternative names.</param>
        protected void ProcessLine(object ddata, CsvReader reader, PropertyDescriptorCollection properties, string[] fieldFilter, int offset, Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
        {
            // Every line needs at least a name and a value, starting at the column offset.
            if (reader.FieldCount < (2 + offset))
            {
                string error = string.Format(Resources.DataComponentBadLineFormat, 2);
                throw new DataComponentSerializationException(error);
            }

            string name = reader[offset + 0];
            // The filter is applied to the name as it appears in the file, before redirection, so
            // filter entries must use file names.
            if (fieldFilter != null && Array.IndexOf(fieldFilter, name) == -1)
            {
                return;
            }

            if (properties == null)
            {
                properties = TypeDescriptor.GetProperties(ddata);
            }

            if (nameRedirectionMap != null)
            {
                // A null result from the map drops the line without error.
                name = nameRedirectionMap(name, DataNameRedirectionContext.FixedValue);
                if (name == null)
                {
                    return;
                }
            }

            // Names match case-insensitively. Any name that passes the filter and redirection must
            // resolve to a property, otherwise reading fails.
            PropertyDescriptor pd = properties.Find(name, true);
            if (pd == null)
            {
                string error = string.Format(Resources.DataComponentPropertyNotFound, name, ddata.GetType());
                throw new DataComponentSerializationException(error);
            }

            // EnvironmentalConditions lines have the form EnvironmentalConditions,Name,Value, as
            // written by GenerateEnvironmentalConditions. The target must be CalibrationData
            // because of the cast below. A Name outside the three known ones leaves the conditions
            // unchanged but still assigns them.
            if (pd.PropertyType == typeof(EnvironmentalConditions))
            {
                EnvironmentalConditions envConditions = (EnvironmentalConditions)pd.GetValue(ddata);
                // The value is converted before the name is checked, so a bad value fails even
                // when the name is unknown.
                EnvironmentalCondition newEnvCond = (EnvironmentalCondition)new EnvironmentalConditionConverter().ConvertFromInvariantString(reader[2]);

                switch (reader[1])
                {
                    case "Temperature":
                        envConditions = new EnvironmentalConditions(newEnvCond, envConditions.RelativeHumidity, envConditions.AtmosphericPressure);
                        break;
                    case "RelativeHumidity":
                        envConditions = new EnvironmentalConditions(envConditions.Temperature, newEnvCond, envConditions.AtmosphericPressure);
                        break;
                    case "AtmosphericPressure":
                        envConditions = new EnvironmentalConditions(envConditions.Temperature, envConditions.RelativeHumidity, newEnvCond);
                        break;
                }

                ((CalibrationData)ddata).EnvironmentalConditions = envConditions;
                return;
            }

            // This check comes after the EnvironmentalConditions branch because those lines carry
            // three fields. Every other property line may have only name and value populated.
            if (reader.PopulatedFieldCount > (2 + offset))
            {
                string error = string.Format(Resources.DataComponentBadLineFormat, 2 + offset);
                throw new DataComponentSerializationException(error);
            }

            string val = reader[1 + offset];

            // An empty value is skipped for non-string properties, which keep their current value.
            // For string properties the empty string is assigned.
            if (val != string.Empty || pd.PropertyType == typeof(string))
            {
                object objVal = null;
                try
                {
                    TypeConverter converter = TmTypeDescriptor.GetConverter(pd);
                    if (converter != null && converter.CanConvertFrom(typeof(string)))
                    {
                        objVal = converter.ConvertFromInvariantString(val);
                    }
                    else
                    {
                        // This fallback is used only when the converter cannot parse strings.
                        objVal = Convert.ChangeType(val, pd.PropertyType);
                    }
                }
                catch (Exception ex)
                {
                    string error = string.Format(Resources.DataComponentPropertyConversionError, val, pd.PropertyType, pd.Name, pd.ComponentType);
                    throw new DataComponentSerializationException(error, ex);
                }

                try
                {
                    pd.SetValue(ddata, objVal);
                }
                catch (Exception ex)
                {
                    string error = string.Format(Resources.DataComponentPropertySetError, pd.Name, val, pd.ComponentType);
                    throw new DataComponentSerializationException(error, ex);
                }
            }
        }

        /// <summary>
        /// Parses the header values
        /// </summary>
        /// <param name="reader">Reader to read from.</param>
        /// <param name="data">Data to write into.</param>
        /// <param name="fieldFilter">Permissable field names.</param>
        /// <param name="lineNumber">Line number read in from input file.</param>
        /// <param name="nameRedirectionMap">Map used to translate names.</param>
        private void ParseLines(CsvReader reader, TmDataComponent data, string[] fieldFilter, ref int lineNumber, Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
        {
            PropertyDescriptorCollection pdsFixed = data.FixedValues.GetProperties();
            PropertyDescriptorCollection pdsStandard = data.GetStandardProperties();
            PropertyDescriptorCollection properties = this.MergeProperties(pdsFixed, pdsStandard);

            ManufacturerInformation manufacturerInformation = null;
            // For Version_2_0 calibration data this value is assigned after the loop even when the
            // file has no condition lines. The target then receives the default-constructed
            // conditions.
            EnvironmentalConditions environmentalConditions = new EnvironmentalConditions();

            while (this.ReadLine(reader, ref lineNumber))
            {
                // The marker is compared exactly and case-sensitively, while other names below are
                // lowercased. A property line whose first field is exactly "Table" would end the
                // header section.
                if (reader[0] == "Table")
                {
                    break;
                }

                // The special names below are matched in lowercase, so their case in the file does
                // not matter.
                string firstCol = reader[0].ToLower();

                // In 3.8, we moved to the CalibrationData class having
                // its own properties for the environmental conditions
                // and manufacturer information. If these are in the file,
                // we want to read it into the calibration data class.
                if (this.Version == TmDataComponentSerializerVersion.Version_2_0
                    && data is CalibrationData)
                {
                    string value = reader[1];
                    
                    // The result of each Set call is assigned back, so this works whether the
                    // setter returns the same object or a new one. The object is created only when
                    // the first of these lines appears.
                    if (new List<string>() { "manufacturer", "model", "serial" }.Contains(firstCol))
                    {
                        switch (firstCol)
                        {
                            case "manufacturer":
                                manufacturerInformation = (manufacturerInformation ?? new ManufacturerInformation()).SetManufacturer(value);
                                break;
                            case "model":
                                manufacturerInformation = (manufacturerInformation ?? new ManufacturerInformation()).SetModel(value);
                                break;
                            case "serial":
                                manufacturerInformation = (manufacturerInformation ?? new ManufacturerInformation()).SetSerial(value);
                                break;
                        }
                    }
                    else if (new List<string>() { "temperature", "relativehumidity", "atmosphericpressure"}.Contains(firstCol))
                    {
                        EnvironmentalCondition envCond = string.IsNullOrEmpty(value) ? EnvironmentalCondition.NaN : (EnvironmentalCondition)new EnvironmentalConditionConverter().ConvertFromInvariantString(value);
                        switch (firstCol)
                        {
                            case "temperature":
                                // Each line builds a new instance with only that one condition
                                // replaced and the other two carried over.
                                environmentalConditions = new EnvironmentalConditions(envCond, environmentalConditions.RelativeHumidity, environmentalConditions.AtmosphericPressure);
                                break;
                            case "relativehumidity":
                                environmentalConditions = new EnvironmentalConditions(environmentalConditions.Temperature, envCond, environmentalConditions.AtmosphericPressure);
                                break;
                            case "atmosphericpressure":
                                environmentalConditions = new EnvironmentalConditions(environmentalConditions.Temperature, environmentalConditions.RelativeHumidity, envCond);
                                break;
                        }    
                    }
                    else
                    {
                        this.ProcessLine(data, reader, properties, fieldFilter, 0, nameRedirectionMap);
                    }
                }
                else if (firstCol.StartsWith(s_uniqueAttribute.ToLower()))
                {
                    this.SetUniqueIdentifier(data, reader);
                }
                else
                {
                    this.ProcessLine(data, reader, properties, fieldFilter, 0, nameRedirectionMap);
                }
            }

            // Place the manufacturer info and environmental conditions into the calibration data
            // after they have been parsed from the file
            if (this.Version == TmDataComponentSerializerVersion.Version_2_0
                    && data is CalibrationData)
            {
                ((CalibrationData)data).EnvironmentalConditions = environmentalConditions;
                if (manufacturerInformation != null)
                {
                    ((CalibrationData)data).SubjectOfCalibration = manufacturerInformation.ToString();
                }
            }
        }

        /// <summary>
        /// Sets the unique identifier attribute.
        /// </summary>
        /// <param name="data">Data component.</param>
        /// <param name="reader">Csv reader.</param>
        private void SetUniqueIdentifier(TmDataComponent data, CsvReader reader)
        {
            // For other component types the line is ignored. A malformed Guid throws
            // FormatException, which Parse wraps as a general read error.
            if (data is CalibrationData)
            {
                if (reader.FieldCount < 2)
                {
                    throw new DataComponentSerializationException("Missing unique identifier");
                }

                ((CalibrationData)data).SetUniqueIdentifier(new Guid(reader[1]));
            }
        }

        /// <summary>
        /// Parses a column definition, header names from a CSV line
        /// and then the remaining data lines into the <paramref name="ddata"/>.
        /// </summary>
        /// <param name="reader">CsvReader.</param>
        /// <param name="ddata">DrivingData where contents will be read into.</param>
        /// <param name="lineNumber">Line number read in from input file.</param>
        /// <param name="nameRedirectionMap">Name map used to change column names.</param>
        private void ParseTable(CsvReader reader, TmDataComponent ddata, ref int lineNumber, Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
        {
            // If no line follows the marker, the table stays empty.
            if (!this.ReadLine(reader, ref lineNumber))
            {
                return;
            }

            string[] header = reader.GetPopulatedFields();

            PropertyDescriptorCollection items = ddata.Columns.GetProperties();
            PropertyDescriptor[] properties = new PropertyDescriptor[header.Length];
            for (int i = 0; i < header.Length; i++)
            {
                // A column mapped to null is kept in position but its values are ignored in every
                // row.
                string name = reader[i];

                if (nameRedirectionMap != null)
                {
                    name = nameRedirectionMap(name, DataNameRedirectionContext.Column);
                    if (name == null)
                    {
                        // Skip
                        properties[i] = null;
                        continue;
                    }
                }

                // Column names match case-insensitively, and an unknown column fails the whole
                // read.
                PropertyDescriptor pd = items.Find(name, true);
                if (pd == null)
                {
                    throw new DataComponentSerializationException(string.Format(Resources.DataComponentColumnNotFound, header[i], ddata.GetType()));
                }

                properties[i] = pd;
            }

            // Check to make sure all property columns are here
            this.ValidateAllColumnsPresent(header, items, nameRedirectionMap);

            // Parse remaining lines of CSV file
            while (this.ReadLine(reader, ref lineNumber))
            {
                // A row needs at least as many fields as the header and no more populated ones.
                // For example, with three header columns a row of 1,2 is rejected.
                if (reader.FieldCount < header.Length || reader.PopulatedFieldCount > header.Length)
                {
                    string msg = string.Format(Resources.DataComponentBadDataCount, header.Length, reader.PopulatedFieldCount);
                    throw new DataComponentSerializationException(msg);
                }

                string[] columns = reader.GetPopulatedFields(header.Length);

                // The row is added before its values are converted. If conversion fails, a partly
                // filled row stays in ddata.
                TmDataComponent.Row row = ddata.AddRow();
                for (int ii = 0; ii < header.Length; ii++)
                {
                    PropertyDescriptor pdc = properties[ii];
                    if (pdc != null)
                    {
                        TypeConverter converter = TmTypeDescriptor.GetConverter(pdc);

                        string val = columns[ii];
                        object objVal = null;
                        if (val != string.Empty || pdc.PropertyType == typeof(string))
                        {
                            try
                            {
                                if (converter != null && converter.CanConvertFrom(typeof(string)))
                                {
                                    objVal = converter.ConvertFromInvariantString(val);
                                }
                                else
                                {
                                    objVal = Convert.ChangeType(val, pdc.PropertyType);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new DataComponentSerializationException(string.Format(Resources.DataComponentPropertyConversionError2, val, pdc.PropertyType, pdc.Name, ddata.GetType().FullName), ex);
                            }

                            try
                            {
                                pdc.SetValue(row, objVal);
                            }
                            catch (Exception ex)
                            {
                                throw new DataComponentSerializationException(string.Format(Resources.DataComponentPropertySetError, pdc.Name, val, pdc.ComponentType), ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits a line into fields by single commas.
        /// </summary>
        /// <param name="line">Line.</param>
        /// <param name="maxFields">Maximum fields</param>
        /// <returns>Split fields</returns>
        private string[] SplitFields(string line, int maxFields)
        {
            // This is a plain split that ignores quotes. With maxFields 2, a,b,c gives a and b,c.
            return line.Split(new[] { ',' }, maxFields);
        }

        /// <summary>
        /// Splits a line into fields by single commas.
        /// </summary>
        /// <param name="line">Line.</param>
        /// <returns>Split fields</returns>
        private string[] SplitFields(string line)
        {
            // Quotes are not honoured, so a quoted field containing a comma is split apart.
            return line.Split(new[] { ',' });
        }
    }
}
