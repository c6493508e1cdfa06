/*
 * Stores resource name redirection data as an XML file through DataSet serialization. Save writes
 * the whole DataSet with its schema inline, and Refresh reads it back in Auto mode, which takes
 * that inline schema when present. Both suspend file change events around the file access, turn
 * them back on in finally, and wrap any failure in a DataComponentSerializationException.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Xml;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using System.IO;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    /// An File <see cref="ResourceNameFileAdapter"/> for reading and writing resource name data to an XML file.
    /// </summary>
    public class ResourceNameXmlFileAdapter : ResourceNameFileAdapter
    {
        #region Fields

        private const string m_DefaultFilename = "ResourceNameRedirection.xml";

        #endregion Fields

        #region File name converter

        private class ResourceNameXmlFileAdapterNameConverter : AdapterDirectoryNameConverter
        {
            protected override string GetSuffix()
            {
                return Path.Combine("ResourceName", m_DefaultFilename);
            }
        }
        #endregion File name converter

        #region Properties

        [DefaultValue(@"{TmDeveloperData}"+
            @"\ResourceName\" +m_DefaultFilename)]
        [Description("The full path of the file containing resource name redirection data; must be a valid file name.")]
        [TypeConverter(typeof(ResourceNameXmlFileAdapterNameConverter))]
        [RefreshProperties(RefreshProperties.All)]
        public override string NameRedirectionFile
        {
            get { return base.NameRedirectionFile; }
            set { base.NameRedirectionFile = CommonDirectories.CheckPath(value, false); }
        }

        protected override string DefaultNameRedirectionDataFile
        {
            get { return m_DefaultFilename; }
        }
        #endregion

        #region Methods
        
        protected override DataSet Refresh() 
        {
            DataSet tempSet = new DataSet();

            // A missing file returns an empty DataSet without touching change events.
            if (!File.Exists(GetFilename())) return tempSet;

            UnsubscribeFileChangeEvents();

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // With DTDs prohibited and no resolver, a file containing a DOCTYPE makes
                // XmlReader throw, and that error surfaces wrapped by the catch below.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(GetFilename(), settings))
                {
                    // Auto mode uses the inline schema that Save writes, so column types come back
                    // as they were saved rather than being inferred.
                    tempSet.ReadXml(reader, XmlReadMode.Auto);
                }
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
        
        protected override void Save(DataSet data) 
        {
            // A null DataSet returns at once without creating a directory or writing a file.
            if (data == null) return;

            string fileName = GetFilename();
            CreateDirectory(fileName); 

            UnsubscribeFileChangeEvents();
            
            try
            {
                // WriteSchema puts the schema inline ahead of the data, which Refresh relies on in
                // Auto mode.
                data.WriteXml(fileName, XmlWriteMode.WriteSchema);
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

        #endregion
    }
}
