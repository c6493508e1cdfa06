/*
 * Exercises the file-system driving-data adapter through a subclass that exposes its protected
 * members, checking that data components round-trip through XML and CSV files, show up in the
 * catalog, and can be created, removed, validated and opened in editors. Each test instance gets
 * its own temporary directory path, assigned to the adapter in the constructor and deleted after
 * the adapter is disposed. SweepData and LimitSpec supply fixed values plus row classes for the
 * adapter to write and read back, while Band and OtherBand check how object-valued properties are
 * typed on load. Keys taken from the catalog or returned by CreateData are fed back into
 * GetDataByKey, so for file entries the key must be the full file path.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Agilent.TMAdapters.Services.Data;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Xunit;

namespace TMAdapters.Standard.Tests
{
    /// <summary>
    /// Fixed values StartFreq and Title plus a three-column row type; the Note column is where the
    /// tests put commas and line breaks that the CSV form has to carry.
    /// </summary>
    public class SweepData : DrivingData
    {
        public double StartFreq { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Hides the base Row with `new`; the casts applied to AddRow results rely on the component
        /// creating rows of this nested type.
        /// </summary>
        public new class Row : TmDataComponent.Row
        {
            public double Freq { get; set; }
            public double Power { get; set; }
            public string Note { get; set; }
        }
    }

    /// <summary>
    /// Derives from SpecificationData rather than DrivingData, so the catalog and key-based loading
    /// are also checked for a second base type.
    /// </summary>
    public class LimitSpec : SpecificationData
    {
        public double MaxPower { get; set; }

        public new class Row : TmDataComponent.Row
        {
            public double Freq { get; set; }
            public double Limit { get; set; }
        }
    }

    [Serializable]
    public class Band
    {
        public double Low;
        public double High;
    }

    /// <summary>
    /// Counts completed deserializations in a static field; the SOAP test asserts it stays zero,
    /// proving that an OtherBand value is refused before any instance is rebuilt.
    /// </summary>
    [Serializable]
    public class OtherBand
    {
        public static int Loaded;

        /// <summary>
        /// The formatter calls an OnDeserialized method after it finishes rebuilding an instance,
        /// so each finished load of an OtherBand adds one to Loaded.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void Done(System.Runtime.Serialization.StreamingContext context) { Loaded++; }
    }

    public class BandData : DrivingData
    {
        public Band Band { get; set; }
    }

    /// <summary>
    /// Uses the same property name as BandData but a different type, so a file written for one can
    /// be requested as the other.
    /// </summary>
    public class OtherBandData : DrivingData
    {
        public OtherBand Band { get; set; }
    }

    /// <summary>Reaches the adapter's protected members the way the host's TmDataManager does.</summary>
    public class DrivingAdapter : DrivingDataFileSystemAdapter
    {
        public object Get(object requestor, string identifier, Type type) { return GetData(requestor, identifier, type); }
        public object GetByKey(string key, Type type) { return GetDataByKey(key, type); }
        public bool Set(object requestor, string identifier, object data) { return SetData(requestor, identifier, data); }
        public DataSet Catalog() { return GetCatalog(); }
        public TmDataAdapter.InstanceDataInfo Info() { return GetDataInfo(); }
        public string Create(object requestor, Type type, TmDataAdapter.InstanceDataInfo info) { return CreateData(requestor, type, info); }
        public bool Remove(object requestor, string identifier, Type type) { return RemoveData(requestor, identifier, type); }
        /// <summary>
        /// Passes the adapter itself as the first argument of ValidateDataByKey.
        /// </summary>
        public LibraryManager.ValidationData Validate(string key, Type type) { return ValidateDataByKey(this, key, type); }
        public string[] Editors(string key) { return GetEditorsSupported(key); }
        public void Edit(string key, string editor) { EditDataByKey(this, key, editor); }
    }

    /// <summary>
    /// xUnit creates a new instance for every test and calls Dispose after it, so no directory or
    /// adapter state carries over between tests.
    /// </summary>
    public class DrivingDataFileSystemAdapterTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, making the path unique; nothing
        /// creates the directory here, which the PersistData test relies on.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ddtest-" + Guid.NewGuid().ToString("N"));
        private readonly DrivingAdapter adapter = new DrivingAdapter();

        public DrivingDataFileSystemAdapterTests()
        {
            adapter.Directory = dir;
        }

        public void Dispose()
        {
            // The directory is deleted recursively only if something created it, since tests that
            // never write leave none behind.
            adapter.Dispose();
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// The Description holds double quotes and the first Note holds a comma, so the CSV writer
        /// has to quote and escape; the second row leaves Note unset.
        /// </summary>
        private static SweepData NewSweep()
        {
            SweepData data = new SweepData { Description = "Power sweep, \"fast\"", Version = "1.2", StartFreq = 1.5e9, Title = "x" };
            SweepData.Row row = (SweepData.Row)data.AddRow();
            row.Freq = 1e6;
            row.Power = -10;
            row.Note = "a, b";
            row = (SweepData.Row)data.AddRow();
            row.Freq = 2e6;
            row.Power = -12.5;
            return data;
        }

        /// <summary>
        /// The path the adapter is expected to use: directory, identifier and extension, e.g.
        /// "Sweep 1" with ".csv" gives "Sweep 1.csv" in dir, spaces kept.
        /// </summary>
        private string FileOf(string identifier, string extension)
        {
            return Path.Combine(dir, identifier + extension);
        }

        [Theory]
        [InlineData(SaveFormat.XML, ".xml")]
        [InlineData(SaveFormat.CSV, ".csv")]
        public void SetData_WritesAFileThatGetDataLoadsBackEqual(SaveFormat format, string extension)
        {
            adapter.SaveFormat = format;

            // Set returns true once a file is written; the identifier alone names the file, and
            // SaveFormat picks the extension.
            Assert.True(adapter.Set(this, "Sweep 1", NewSweep()));
            SweepData loaded = (SweepData)adapter.Get(this, "Sweep 1", typeof(SweepData));

            Assert.True(File.Exists(FileOf("Sweep 1", extension)));
            Assert.Equal("Power sweep, \"fast\"", loaded.Description);
            Assert.Equal("1.2", loaded.Version);
            Assert.Equal(1.5e9, loaded.StartFreq);
            Assert.Equal("x", loaded.Title);
            // Rows come back in the order they were added, so rows[0] is the 1e6 row carrying "a,
            // b".
            SweepData.Row[] rows = loaded.AllRows.Cast<SweepData.Row>().ToArray();
            Assert.Equal(2, rows.Length);
            Assert.Equal("a, b", rows[0].Note);
            Assert.Equal(2e6, rows[1].Freq);
            Assert.Equal(-12.5, rows[1].Power);
        }

        [Fact]
        public void SetData_CsvKeepsLineBreaksInTexts()
        {
            adapter.SaveFormat = SaveFormat.CSV;
            SweepData data = NewSweep();
            // A CRLF pair in a fixed value and a bare LF in a cell must both come back unchanged,
            // so a line break inside a field must not end the record when the CSV is read.
            data.Title = "two\r\nlines";
            data.AllRows.Cast<SweepData.Row>().First().Note = "x\ny";

            adapter.Set(this, "Sweep", data);
            SweepData loaded = (SweepData)adapter.Get(this, "Sweep", typeof(SweepData));

            Assert.Equal("two\r\nlines", loaded.Title);
            Assert.Equal("x\ny", loaded.AllRows.Cast<SweepData.Row>().First().Note);
        }

        [Fact]
        public void GetData_XmlSoapValueLoadsOnlyAsThePropertysType()
        {
            // No SaveFormat is set, so these files use the default, which other tests show writes
            // ".xml".
            adapter.Set(this, "Band", new BandData { Band = new Band { Low = 1, High = 2 } });
            adapter.Set(this, "Other", new OtherBandData { Band = new OtherBand() });

            Assert.Equal(2, ((BandData)adapter.Get(this, "Band", typeof(BandData))).Band.High);
            // Reading the OtherBandData file as BandData must throw, and Loaded staying at zero
            // shows the value was never deserialized as an OtherBand.
            Assert.Throws<DataComponentSerializationException>(() => adapter.Get(this, "Other", typeof(BandData)));
            Assert.Equal(0, OtherBand.Loaded);
        }

        [Theory]
        [InlineData(SaveFormat.XML)]
        [InlineData(SaveFormat.CSV)]
        public void SetData_SpecificationDataLoadsBackThroughItsCatalogKey(SaveFormat format)
        {
            adapter.SaveFormat = format;
            LimitSpec spec = new LimitSpec { MaxPower = 3 };
            LimitSpec.Row row = (LimitSpec.Row)spec.AddRow();
            row.Freq = 5;
            row.Limit = 0.5;
            adapter.Set(this, "Limits", spec);

            // DataTable.Select takes a filter expression; Single fails the test unless exactly one
            // catalog entry matches.
            DataRow entry = adapter.Catalog().Tables[0].Select("Identifier = 'Limits'").Single();
            // The AdapterKey column goes straight back into GetByKey, so every key the catalog
            // publishes must load.
            LimitSpec loaded = (LimitSpec)adapter.GetByKey((string)entry["AdapterKey"], typeof(LimitSpec));

            Assert.Equal(typeof(LimitSpec).FullName, entry["TypeName"]);
            Assert.Equal(3, loaded.MaxPower);
            Assert.Equal(0.5, loaded.AllRows.Cast<LimitSpec.Row>().Single().Limit);
        }

        [Fact]
        public void SetData_DoesNothingWhenPersistDataIsOff()
        {
            adapter.PersistData = false;
            Assert.False(adapter.Set(this, "Sweep", NewSweep()));
            // The directory is not even created when persistence is off, because the constructor
            // only assigned its path.
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void GetData_UnknownIdentifier_ThrowsNotFound()
        {
            // Nothing was saved, so the directory does not exist; the lookup must still report not
            // found rather than fail on the missing folder.
            Assert.Throws<DataComponentNotFoundException>(() => adapter.Get(this, "missing", typeof(SweepData)));
        }

        [Fact]
        public void GetCatalog_ListsTheCsvAndXmlFiles()
        {
            // Saved with the default XML format before switching to CSV, so both formats sit in
            // one directory.
            adapter.Set(this, "Xml sweep", NewSweep());
            adapter.SaveFormat = SaveFormat.CSV;
            adapter.Set(this, "Csv sweep", NewSweep());

            DataTable catalog = adapter.Catalog().Tables[0];

            foreach (string file in new[] { FileOf("Xml sweep", ".xml"), FileOf("Csv sweep", ".csv") })
            {
                // For a file entry the AdapterKey is the full path, the Identifier is the file
                // name without extension, and Description and TypeName come from the file's
                // contents.
                DataRow row = catalog.Select("AdapterKey = '" + file + "'").Single();
                Assert.Equal(Path.GetFileNameWithoutExtension(file), row["Identifier"]);
                Assert.Equal(typeof(SweepData).FullName, row["TypeName"]);
                Assert.Equal("Power sweep, \"fast\"", row["Description"]);
                Assert.Equal(ResourceKind.DrivingData, row["ResourceKind"]);
            }
        }

        [Fact]
        public void GetCatalog_ListsEmbeddedResourcesUnderKeysThatLoad()
        {
            // The catalog also lists a resource embedded in the test assembly under its resource
            // name; no file exists in dir for it.
            DataRow row = adapter.Catalog().Tables[0].Select("Identifier = 'SweepResource.xml'").Single();

            SweepData byKey = (SweepData)adapter.GetByKey((string)row["AdapterKey"], typeof(SweepData));
            SweepData byName = (SweepData)adapter.Get(this, "res://SweepResource.xml", typeof(SweepData));

            Assert.Equal("Embedded sweep", row["Description"]);
            Assert.Equal(1e6, byKey.StartFreq);
            Assert.Equal(-12.5, byName.AllRows.Cast<SweepData.Row>().Last().Power);
        }

        [Fact]
        public void Catalog_IsRefreshedWhenAFileAppearsInTheDirectory()
        {
            Directory.CreateDirectory(dir);
            Assert.Empty(adapter.Catalog().Tables[0].Select("Identifier = 'Later'"));

            // This second adapter has catalog refresh turned off, so only the first adapter's own
            // refresh can make the new file appear in its catalog.
            DrivingAdapter other = new DrivingAdapter { Directory = dir, AutoCatalogRefresh = false };
            other.Set(this, "Later", NewSweep());

            // Polls up to 100 times at 100 ms, about ten seconds, because the catalog picks up the
            // new file asynchronously.
            for (int i = 0; i < 100 && adapter.Catalog().Tables[0].Select("Identifier = 'Later'").Length == 0; i++)
                Thread.Sleep(100);
            Assert.Single(adapter.Catalog().Tables[0].Select("Identifier = 'Later'"));
        }

        [Fact]
        public void CreateData_WritesAOneRowFileThatLoads()
        {
            // Info returns this adapter's own InstanceDataInfo subclass, whose File_Name chooses
            // the name of the created file.
            DrivingDataFileSystemAdapter.InstanceDataInfo info = (DrivingDataFileSystemAdapter.InstanceDataInfo)adapter.Info();
            info.File_Name = "New data";

            // Create returns the full path of the new file, here with the default ".xml"
            // extension.
            string path = adapter.Create(this, typeof(SweepData), info);

            Assert.Equal(FileOf("New data", ".xml"), path);
            SweepData loaded = (SweepData)adapter.GetByKey(path, typeof(SweepData));
            Assert.Equal(1, loaded.RowCount);
            // A created file has exactly one row, and an unset string fixed value loads as an
            // empty string rather than null.
            Assert.Equal(string.Empty, loaded.Title);
        }

        [Fact]
        public void CreateData_OverExistingFile_AsksAndCancelKeepsTheFile()
        {
            adapter.Set(this, "Data1", NewSweep());
            string before = File.ReadAllText(FileOf("Data1", ".xml"));
            CancellingUI ui = new CancellingUI();
            // The adapter reaches its UIManager through Site; ServiceSite hands the CancellingUI
            // out, so the overwrite question is answered Cancel.
            adapter.Site = new ServiceSite(ui);

            // The test expects the default info to target the existing Data1 file; Cancel makes
            // Create return null after one prompt and leave the file byte-for-byte unchanged.
            Assert.Null(adapter.Create(this, typeof(SweepData), adapter.Info()));
            Assert.Equal(1, ui.Asked);
            Assert.Equal(before, File.ReadAllText(FileOf("Data1", ".xml")));
        }

        [Fact]
        public void RemoveData_DeletesTheFileOnce()
        {
            adapter.Set(this, "Gone", NewSweep());

            Assert.True(adapter.Remove(this, "Gone", typeof(SweepData)));
            Assert.False(File.Exists(FileOf("Gone", ".xml")));
            // A second removal of the same identifier returns false rather than throwing.
            Assert.False(adapter.Remove(this, "Gone", typeof(SweepData)));
        }

        [Fact]
        public void ValidateDataByKey_AnswersValidInvalidAndNotFound()
        {
            adapter.Set(this, "Good", NewSweep());
            // A hand-written file whose fixed data holds an element, Nope, that SweepData has no
            // property for.
            File.WriteAllText(FileOf("Bad", ".xml"), "<DrivingData type=\"T, A\"><FixedData><Nope>1</Nope></FixedData><Table/></DrivingData>");

            Assert.Equal(LibraryManager.ValidationDataStatus.Valid, adapter.Validate(FileOf("Good", ".xml"), typeof(SweepData)).Status);
            LibraryManager.ValidationData bad = adapter.Validate(FileOf("Bad", ".xml"), typeof(SweepData));
            Assert.Equal(LibraryManager.ValidationDataStatus.Invalid, bad.Status);
            // The invalid result's message names the unknown element.
            Assert.Contains("Nope", bad.Info.Message);
            // A key with no file behind it reports NotFound, even with a null type.
            Assert.Equal(LibraryManager.ValidationDataStatus.NotFound, adapter.Validate("unknown", null).Status);
        }

        [Fact]
        public void Editors_ExcelOnlyForCsv()
        {
            // The editor list depends only on the key's extension, and no file needs to exist; CSV
            // keys get a third editor that XML keys lack.
            Assert.Equal(new[] { "Internal", "Notepad", "Excel" }, adapter.Editors(FileOf("a", ".csv")));
            Assert.Equal(new[] { "Internal", "Notepad" }, adapter.Editors(FileOf("a", ".xml")));
            // Asking for an editor the key's format does not offer throws DataComponentException.
            Assert.Throws<DataComponentException>(() => adapter.Edit(FileOf("a", ".xml"), "Excel"));
        }

        private class CancellingUI : UIManager
        {
            public int Asked;

            /// <summary>
            /// Only this ShowMessage overload is overridden; each call is counted and answered
            /// Cancel, without showing a dialog.
            /// </summary>
            public override DialogResult ShowMessage(object owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options)
            {
                Asked++;
                return DialogResult.Cancel;
            }
        }

        private class ServiceSite : ISite
        {
            private readonly object service;
            public ServiceSite(object service) { this.service = service; }
            public IComponent Component { get { return null; } }
            public IContainer Container { get { return null; } }
            public bool DesignMode { get { return false; } }
            public string Name { get; set; }
            /// <summary>
            /// Returns the wrapped object for any type it is an instance of, base classes and
            /// interfaces included, and null otherwise.
            /// </summary>
            public object GetService(Type serviceType) { return serviceType.IsInstanceOfType(service) ? service : null; }
        }
    }
}
