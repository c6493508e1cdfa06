/*
 * Drives a calibration-data file-system adapter through CalAdapter, which exposes its protected
 * members, and checks storage, newest-first lookup, the two save formats, the persistence switch,
 * invalidation by moving or deleting, the catalog, header errors and SaveToFile/LoadFromFile round
 * trips in both serializer versions. xUnit builds a new instance for each test, so every test gets
 * its own GUID-named temporary directory, which the constructor points the adapter at and Dispose
 * removes. NewCal builds a two-row calibration with awkward values (quoted agency, comma in a
 * comment, NaN humidity, a missing comment), and AssertSame checks that these survive a round
 * trip.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Agilent.TMAdapters.Services.Data;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Xunit;

namespace TMAdapters.Standard.Tests
{
    /// <summary>
    /// RefLevel is the calibration's single fixed value. The tests cast whatever AddRow returns to
    /// the nested PowerCal.Row, so they rely on rows being created as this type, whose `new`
    /// modifier hides the inherited Row name.
    /// </summary>
    public class PowerCal : CalibrationData
    {
        public double RefLevel { get; set; }

        public new class Row : TmDataComponent.Row
        {
            public double Frequency { get; set; }
            public double Gain { get; set; }
            public string Comment { get; set; }
        }
    }

    /// <summary>Reaches the adapter's protected members the way the host's CalibrationDataManager does.</summary>
    public class CalAdapter : CalibrationDataFileSystemAdapter
    {
        /// <summary>
        /// Get and Set pass the adapter itself as the requestor, Set always uses StorageFlags.None,
        /// and GetByKey always asks for a PowerCal.
        /// </summary>
        public object Get(CalibrationDataRequest request) { return GetData(this, request); }
        public object GetByKey(string key) { return GetDataByKey(key, typeof(PowerCal)); }
        public bool Set(CalibrationData data) { return SetData(this, data, StorageFlags.None); }
        public DataSet Catalog() { return GetCatalog(); }
        public void Invalidate(CalibrationDataRequest request, StorageFlags flags) { InvalidateData(this, request, flags); }
        public void InvalidateByKey(string key) { InvalidateDataByKey(key); }
    }

    public class CalibrationDataFileSystemAdapterTests : IDisposable
    {
        private const string Soc = "Agilent,E4440A,MY123";
        /// <summary>
        /// The directory is named here but never created. SetData_DoesNothingWhenPersistDataIsOff
        /// depends on that, since it asserts that the directory still does not exist.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "caltest-" + Guid.NewGuid().ToString("N"));
        private readonly CalAdapter adapter = new CalAdapter();

        public CalibrationDataFileSystemAdapterTests()
        {
            adapter.Directory = dir;
            // Keeping ExpiredData under dir lets Dispose remove moved files too, and
            // InvalidateData_MovesTheFileAway... expects moved files at exactly this path.
            adapter.InvalidatedDataDirectory = Path.Combine(dir, "ExpiredData");
        }

        public void Dispose()
        {
            // Tests that never write leave no directory, and Directory.Delete would throw
            // DirectoryNotFoundException without this check.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        private static PowerCal NewCal(DateTime timeStamp, double refLevel)
        {
            // The embedded quotes here and the "a, b" comment below exercise escaping in both XML
            // and CSV. Soc and "Amp 1" must match Request() for GetData to find this calibration.
            PowerCal cal = new PowerCal { SubjectOfCalibration = Soc, Label = "Amp 1", TimeStamp = timeStamp, RefLevel = refLevel, Agency = "Lab \"A\"" };
            // Humidity is NaN so the read-back can prove that a missing condition survives;
            // AssertSame checks it with IsNaN.
            cal.EnvironmentalConditions = new EnvironmentalConditions(new EnvironmentalCondition(23.5), EnvironmentalCondition.NaN, new EnvironmentalCondition(101.3));
            PowerCal.Row row = (PowerCal.Row)cal.AddRow();
            row.Frequency = 1e9;
            row.Gain = 1.5;
            row.Comment = "a, b";
            // The second row leaves Comment unset, and AssertSame accepts either null or "" after
            // reading it back.
            row = (PowerCal.Row)cal.AddRow();
            row.Frequency = 2e9;
            row.Gain = -0.25;
            return cal;
        }

        private static CalibrationDataRequest Request()
        {
            return new CalibrationDataRequest(Soc, "Amp 1", typeof(PowerCal));
        }

        private static void AssertSame(PowerCal expected, PowerCal actual)
        {
            // The environmental conditions are compared with literals rather than with expected,
            // because NewCal always sets 23.5, NaN and 101.3. The rows are compared by position,
            // so the read-back must keep their insertion order.
            Assert.Equal(expected.UniqueIdentifier, actual.UniqueIdentifier);
            Assert.Equal(expected.SubjectOfCalibration, actual.SubjectOfCalibration);
            Assert.Equal(expected.TimeStamp, actual.TimeStamp);
            Assert.Equal(expected.Agency, actual.Agency);
            Assert.Equal(expected.RefLevel, actual.RefLevel);
            Assert.Equal(23.5, actual.EnvironmentalConditions.Temperature.Value);
            Assert.True(double.IsNaN(actual.EnvironmentalConditions.RelativeHumidity.Value));
            Assert.Equal(101.3, actual.EnvironmentalConditions.AtmosphericPressure.Value);
            PowerCal.Row[] rows = actual.AllRows.Cast<PowerCal.Row>().ToArray();
            Assert.Equal(2, rows.Length);
            Assert.Equal(1e9, rows[0].Frequency);
            Assert.Equal("a, b", rows[0].Comment);
            Assert.Equal(-0.25, rows[1].Gain);
            Assert.True(string.IsNullOrEmpty(rows[1].Comment));
        }

        [Fact]
        public void GetData_ReturnsTheNewestOfTwoStoredCalibrations()
        {
            // The two timestamps differ by a day and carry different RefLevels (-10 and -20), so
            // the check of -20 confirms that the newer file's content was read, not only its
            // identifier.
            PowerCal older = NewCal(DateTime.Today.AddDays(-2), -10);
            PowerCal newer = NewCal(DateTime.Today.AddDays(-1), -20);
            Assert.True(adapter.Set(older));
            Assert.True(adapter.Set(newer));

            PowerCal found = (PowerCal)adapter.Get(Request());

            Assert.Equal(newer.UniqueIdentifier, found.UniqueIdentifier);
            Assert.Equal(-20, found.RefLevel);
        }

        [Theory]
        [InlineData(SaveFormat.XML, ".xml")]
        [InlineData(SaveFormat.CSV, ".csv")]
        public void SetData_WritesAFileThatGetDataReadsBack(SaveFormat format, string extension)
        {
            // SaveFormat must be set before Set. Single() then proves that exactly one file was
            // written, and its extension shows which format was used.
            adapter.SaveFormat = format;
            PowerCal cal = NewCal(DateTime.Today.AddHours(-3), -10.5);

            adapter.Set(cal);

            Assert.Equal(extension, Path.GetExtension(Directory.GetFiles(dir).Single()));
            AssertSame(cal, (PowerCal)adapter.Get(Request()));
        }

        [Fact]
        public void SetData_DoesNothingWhenPersistDataIsOff()
        {
            // With persistence off, Set reports false and writes nothing, so the directory is not
            // even created.
            adapter.PersistData = false;
            Assert.False(adapter.Set(NewCal(DateTime.Today, 0)));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void InvalidateData_MovesTheFileAwayAndGetDataNoLongerFindsIt()
        {
            adapter.Set(NewCal(DateTime.Today.AddHours(-1), 1));
            string file = Directory.GetFiles(dir).Single();

            // With StorageFlags.None the file moves into ExpiredData under the same name. A later
            // Get throws DataComponentNotFoundException instead of returning null.
            adapter.Invalidate(Request(), StorageFlags.None);

            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(dir, "ExpiredData", Path.GetFileName(file))));
            Assert.Throws<DataComponentNotFoundException>(() => adapter.Get(Request()));
        }

        [Fact]
        public void InvalidateDataByKey_DeletesTheFileWhenThereIsNoInvalidatedDataDirectory()
        {
            // An empty InvalidatedDataDirectory makes invalidation delete the file. The key is the
            // file's full path, and an empty dir also proves that no ExpiredData folder was
            // created.
            adapter.InvalidatedDataDirectory = string.Empty;
            adapter.Set(NewCal(DateTime.Today.AddHours(-1), 1));
            string file = Directory.GetFiles(dir).Single();

            adapter.InvalidateByKey(file);

            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void GetCatalog_ListsOneRowPerStoredFile()
        {
            PowerCal xml = NewCal(DateTime.Today.AddDays(-1), 1);
            // The first Set runs with the adapter's default format, and the '*.xml' filter below
            // finds exactly one row, so that default is XML. The second Set writes CSV.
            adapter.Set(xml);
            adapter.SaveFormat = SaveFormat.CSV;
            adapter.Set(NewCal(DateTime.Today, 2));

            DataTable catalog = adapter.Catalog().Tables[0];

            Assert.Equal(2, catalog.Rows.Count);
            // In DataTable.Select, `*` is the LIKE wildcard, so this picks the single row whose
            // AdapterKey ends in .xml.
            DataRow row = catalog.Select("AdapterKey LIKE '*.xml'").Single();
            Assert.Equal(adapter.AdapterName, row["Adapter"]);
            Assert.Equal(typeof(PowerCal).FullName, row["TypeName"]);
            Assert.Equal(xml.UniqueIdentifier, row["UniqueIdentifier"]);
            // The catalog's AdapterKey, passed to GetDataByKey, must load the same calibration.
            // The comparer matches by UniqueIdentifier, and a null result from the `as` cast fails
            // the check.
            Assert.Equal(xml, adapter.GetByKey((string)row["AdapterKey"]) as PowerCal, new UniqueIdComparer());
        }

        [Theory]
        [InlineData("bad.csv", "Calibration Data Header,Version 9.9\nx, y\n")]
        [InlineData("bad.xml", "<DrivingData type=\"X, Y\" UniqueIdentifier=\"0f8fad5b-d9cb-469f-a165-70867728950e\"><FixedData/><Table/></DrivingData>")]
        public void GetDataByKey_FileWithABadHeader_ThrowsSerializationException(string name, string content)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, content);

            DataComponentSerializationException ex = Assert.Throws<DataComponentSerializationException>(() => adapter.GetByKey(file));
            // The exception's Location is expected to be exactly the path that was passed as the
            // key.
            Assert.Equal(file, ex.Location);
        }

        [Theory]
        [InlineData("export.xml", TmDataComponentSerializerVersion.Version_1_0)]
        [InlineData("export.csv", TmDataComponentSerializerVersion.Version_1_0)]
        [InlineData("export.xml", TmDataComponentSerializerVersion.Version_2_0)]
        [InlineData("export.csv", TmDataComponentSerializerVersion.Version_2_0)]
        public void SaveToFile_WritesAFileThatLoadFromFileReadsBack(string name, TmDataComponentSerializerVersion version)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            PowerCal cal = NewCal(DateTime.Today.AddHours(-5), 3.25);

            adapter.SaveToFile(file, cal, version);
            // LoadFromFile fills an existing instance rather than returning a new one.
            PowerCal loaded = new PowerCal();
            adapter.LoadFromFile(file, loaded);

            Assert.Equal(Soc, loaded.SubjectOfCalibration);
            Assert.Equal(cal.TimeStamp, loaded.TimeStamp);
            Assert.Equal(3.25, loaded.RefLevel);
            Assert.Equal(23.5, loaded.EnvironmentalConditions.Temperature.Value);
            Assert.Equal("a, b", loaded.AllRows.Cast<PowerCal.Row>().First().Comment);
        }

        [Theory]
        [InlineData("export.xml")]
        [InlineData("export.csv")]
        public void SaveToFile_Version2KeepsASubjectThatIsNotThreeParts(string name)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            PowerCal cal = NewCal(DateTime.Today, 1);
            // Unlike Soc, this subject has no commas and so cannot be split into three parts.
            // Version 2.0 must write it and read it back whole.
            cal.SubjectOfCalibration = "Bench 7";

            adapter.SaveToFile(file, cal, TmDataComponentSerializerVersion.Version_2_0);
            PowerCal loaded = new PowerCal();
            adapter.LoadFromFile(file, loaded);

            Assert.Equal("Bench 7", loaded.SubjectOfCalibration);
        }

        private class UniqueIdComparer : System.Collections.Generic.IEqualityComparer<PowerCal>
        {
            /// <summary>
            /// Equals returns false when either side is null, so a missing or wrongly typed result
            /// fails the comparison instead of throwing.
            /// </summary>
            public bool Equals(PowerCal x, PowerCal y) { return x != null && y != null && x.UniqueIdentifier == y.UniqueIdentifier; }
            public int GetHashCode(PowerCal obj) { return obj.UniqueIdentifier.GetHashCode(); }
        }
    }
}
