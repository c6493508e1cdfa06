namespace Agilent.TMAdapters.Services.Data
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using Agilent.TMAdapters.Standard.Properties;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMDeveloper.ComponentModel.Data;
    using Agilent.TMDeveloper.ComponentModel.Exceptions;
    using Agilent.TMDeveloper.ComponentModel.ParameterEvaluation;
    using Agilent.TMDeveloper.ComponentModel.Utility;

    using EnvironmentalConditions = Agilent.TMDeveloper.ComponentModel.EnvironmentalConditions;

    /// <summary>
    /// Abstract implementation of an ITmDataComponentSerializer.
    /// </summary>
    internal abstract class TmDataComponentSerializer
    {
        /// <summary>
        /// Serialization version.
        /// </summary>
        public TmDataComponentSerializerVersion Version { get; set; }

        /// <summary>
        /// Specify how EmptyField's are handled.
        /// </summary>
        public EmptyFieldHandling EmptyFieldHandling = EmptyFieldHandling.LeaveNull;

        /// <summary>
        /// Specify how RequireAllFields option is handled.
        /// </summary>
        public RequireAllFields RequireAllFields = RequireAllFields.TableOnly;

        /// <summary>
        /// Gets the names of the standard properties.
        /// </summary>
        /// <returns>String names of the standard column.</returns>
        protected abstract string[] GetStandardPropertyNames();

        /// <summary>
        /// Gets the names of the standard properties.
        /// </summary>
        /// <returns>String names of the standard column.</returns>
        protected abstract string[] GetHeaderPropertyNames();

        /// <summary>
        /// Gets the name of the root element.
        /// </summary>
        /// <returns>String name for the root element.</returns>
        protected abstract string GetRootName();

        /// <summary>
        /// Gets the base type of the data component serializer.
        /// </summary>
        /// <returns>Base type of the serializer.</returns>
        protected abstract Type GetBaseType();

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
        public abstract void ReadFile(
            string filename, 
            TmDataComponent data, 
            bool headerAttributesOptional, 
            Func<string, DataNameRedirectionContext, string> nameRedirectionMap);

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
        public abstract void ReadFile(
            Stream file, 
            TmDataComponent data, 
            bool headerAttributesOptional, 
            Func<string, DataNameRedirectionContext, string> nameRedirectionMap);

        /// <summary>
        /// Writes the contents of <paramref name="data"/> into the file specifed by <paramref name="filename"/>.
        /// </summary>
        /// <param name="filename">Filename.</param>
        /// <param name="data">Data component whose standard properties will be written.</param>
        public abstract void WriteFile(string filename, TmDataComponent data);

        /// <summary>
        /// Reads the data file headers into an actual data component.
        /// </summary>
        /// <param name="requestor">Requestor object.</param>
        /// <param name="file">Filename of the data file.</param>
        /// <param name="fullHeader">True is the whole thing should be read.</param>
        /// <returns>Actual data component containing the data headers from the file.</returns>
        public abstract object ReadHeader(object requestor, Stream file, bool fullHeader);

        /// <summary>
        /// Creates directory for <paramref name="filename"/> if necessary.
        /// </summary>
        /// <param name="filename">Filename.</param>
        protected void CreateDirectory(string filename)
        {
            // A bare file name such as "data.xml" gives an empty directory part, so nothing is
            // created and the file is resolved against the current directory.
            string directory = Path.GetDirectoryName(filename);
            if (directory != string.Empty)
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
        }

        /// <summary>
        /// Creates the specified file and returns a UTF-8 StreamWriter that can be used to write it.
        /// </summary>
        /// <param name="path">The path of the file to create.</param>
        /// <returns>A new StreamWriter object.</returns>
        protected StreamWriter CreateFile(string path)
        {
            // An empty path is rejected the same way as null, and both throw
            // ArgumentNullException.
            if (path == null || path == string.Empty)
            {
                throw new ArgumentNullException("path");
            }

            // The false argument overwrites an existing file instead of appending to it.
            // Encoding.UTF8 writes a byte order mark at the start.
            return new StreamWriter(path, false, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Merges the properties in coll1 and coll2 into a single collection without duplicates.
        /// </summary>
        /// <param name="coll1">Collection 1.</param>
        /// <param name="coll2">Collection 2.</param>
        /// <returns>A merged collection.</returns>
        protected PropertyDescriptorCollection MergeProperties(PropertyDescriptorCollection coll1, PropertyDescriptorCollection coll2)
        {
            // The table is keyed by property name, so a name found in both collections keeps the
            // descriptor from coll2, because coll2 is added last. For example, coll1 {A, B} and
            // coll2 {B, C} give three descriptors, and B comes from coll2. The result follows
            // hashtable order, not the order of either input.
            Hashtable itemList = new Hashtable();
            foreach (PropertyDescriptor pd in coll1)
            {
                itemList[pd.Name] = pd;
            }

            foreach (PropertyDescriptor pd in coll2)
            {
                itemList[pd.Name] = pd;
            }

            PropertyDescriptor[] pdArray = new PropertyDescriptor[itemList.Count];
            itemList.Values.CopyTo(pdArray, 0);
            return new PropertyDescriptorCollection(pdArray);
        }

        /// <summary>
        /// Returns the default value of the property.
        /// </summary>
        /// <param name="pd">PropertyDescriptor.</param>
        /// <returns>Default value.</returns>
        protected object GetDefaultValue(PropertyDescriptor pd)
        {
            // Any failure in either branch returns null instead of throwing.
            try
            {
                if (pd.Attributes[typeof(DefaultValueAttribute)] != null)
                {
                    return ((DefaultValueAttribute)pd.Attributes[typeof(DefaultValueAttribute)]).Value;
                }

                // With no DefaultValueAttribute, a new instance of the property type is used as
                // the default.
                return TypeTypeConverter.CreateObject(pd.PropertyType);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Check to see if all needed columns are going to be included in a file.
        /// </summary>
        /// <param name="fileColumnNames">The names of columns that will be in the file.</param>
        /// <param name="columns">A collection of PropertyDescriptor that define the columns of a data component.</param>
        /// <param name="nameRedirectionMap">The method that specifies the renaming of the columns.</param>
        protected void ValidateAllColumnsPresent(string[] fileColumnNames, PropertyDescriptorCollection columns, Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
        {
            // Only TableOnly reaches the column check. No returns at once and Yes throws.
            if (RequireAllFields == RequireAllFields.No)
            {
                return;
            }

            if (RequireAllFields == RequireAllFields.Yes)
            {
                NotImplementedException ni = new NotImplementedException("RequireAllFields 'Yes' not implemented for Basic Data Adapters'.  Please use 'TableOnly'.");
                throw ni;
            }

            foreach (PropertyDescriptor pd in columns)
            {
                // Standard (header) properties are exempt. Only the other columns must appear
                // among the file's element names.
                if (!pd.Attributes.Matches(StandardAttribute.Yes))
                {
                    bool foundColumn = false;
                    foreach (string fileColumnName in fileColumnNames)
                    {
                        // Each file name is mapped before the comparison, so a renamed column
                        // counts under its new name. A map that returns null takes that name out
                        // of the match.
                        string mappedFileColumnName = (nameRedirectionMap != null) ? nameRedirectionMap(fileColumnName, DataNameRedirectionContext.Column) : fileColumnName;
                        // The comparison ignores case, so "Freq" in the file matches a column
                        // named "freq".
                        if (mappedFileColumnName != null && mappedFileColumnName.ToLower() == pd.Name.ToLower())
                        {
                            foundColumn = true;
                            break;
                        }
                    }

                    if (!foundColumn)
                    {
                        // The first missing column stops the check. Any further missing columns
                        // are not reported.
                        throw new DataComponentSerializationException(string.Format("Column {0} missing in data.", pd.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the partial assembly qualified name of <paramref name="aqn"/>.
        /// </summary>
        /// <param name="aqn">Assembly qualified name.</param>
        /// <returns>Partial AQN.</returns>
        public static string GetPartialAqn(string aqn)
        {
            // Only the text after the last ']' is split, so the commas inside generic type
            // arguments stay intact. If there is no ']', typeEnd is 0 and the whole string is
            // split.
            int typeEnd = aqn.LastIndexOf(']') + 1;
            string[] aqnparts = aqn.Substring(typeEnd).Split(',');
            if (aqnparts.Length >= 2)
            {
                // Keeps the type name and the simple assembly name. For example, "Ns.Foo, Asm,
                // Version=..., Culture=neutral" gives "Ns.Foo, Asm". For "Ns.G`1[[X, A]], Asm,
                // ..." the part before the first comma is empty, so the result is "Ns.G`1[[X, A]],
                // Asm".
                return aqn.Substring(0, typeEnd) + aqnparts[0] + ", " + aqnparts[1].Trim();
            }

            // With no assembly part, the input is returned unchanged.
            return aqn;
        }
    }
}
