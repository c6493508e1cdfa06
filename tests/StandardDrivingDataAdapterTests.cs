/*
 * Tests the standard driving-data adapter, which reads sectioned CSV files from a list of
 * directories, where one file can hold several tables chosen by the unit under test's model and
 * options. The constructor puts a test environment service and an expression service on the static
 * default service provider, and SetUut replaces the unit between calls, which changes the table a
 * later load picks. Copy places fixture files from Data/StandardDrivingData beside the test
 * binaries into the temporary folder. Keys are file paths with an optional ":" and table name, and
 * catalog identifiers follow the same pattern without the directory.
 */
using System;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.TMAdapters.Services.Data;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMFramework.ComponentModel.Utility;
using Xunit;

namespace Agilent.TMAdapters.Standard.Tests
{
    public class StandardSweepData : DrivingData
    {
        public double Power { get; set; }
        public double Span { get; set; }

        public new class Row : TmDataComponent.Row
        {
            /// <summary>
            /// Frequency is the independent column; Gain is an array so one row carries several
            /// dependent values.
            /// </summary>
            [Parametric(ParametricKind.Independent)]
            public double Frequency { get; set; }

            [Parametric(ParametricKind.Dependent)]
            public double[] Gain { get; set; }
        }
    }

    public class StandardLimitSpec : SpecificationData
    {
        public double MaxPower { get; set; }

        public new class Row : TmDataComponent.Row
        {
            [Parametric(ParametricKind.Independent)]
            public double Frequency { get; set; }

            /// <summary>
            /// The limit is an Interval, so a row's limit is tested by containment rather than
            /// equality.
            /// </summary>
            [Parametric(ParametricKind.Dependent)]
            public Interval Limit { get; set; }
        }
    }

    /// <summary>Reaches the adapter's protected members the way the host's TmDataManager does.</summary>
    public class StandardAdapter : StandardDrivingDataAdapter
    {
        public object Get(object requestor, string identifier, Type type) { return GetData(requestor, identifier, type); }
        public object GetByKey(string key, Type type) { return GetDataByKey(key, type); }
        public DataSet Catalog() { return GetCatalog(); }
        public TmDataAdapter.InstanceDataInfo Info() { return GetDataInfo(); }
        public string Create(object requestor, Type type, TmDataAdapter.InstanceDataInfo info) { return CreateData(requestor, type, info); }
        public LibraryManager.ValidationData Validate(string key, Type type) { return ValidateDataByKey(null, key, type); }
    }

    public class StandardDrivingDataAdapterTests : IDisposable
    {
        private readonly TestFolder folder = new TestFolder();
        private readonly StandardAdapter adapter = new StandardAdapter();
        private readonly TestEnvironmentService environment = new TestEnvironmentService();
        private readonly object requestor = new StandardAdapterTestsRequestor();

        public StandardDrivingDataAdapterTests()
        {
            adapter.Directories = new[] { folder.Path };
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(ITestEnvironmentService), environment);
            services.AddService(typeof(IExpressionService), new ExpressionService());
            // The default provider is static, so Dispose sets it back to null after every test.
            TmDefaultServiceProvider.Default = services;
            SetUut("N5242A");
        }

        public void Dispose()
        {
            adapter.Dispose();
            TmDefaultServiceProvider.Default = null;
            folder.Dispose();
        }

        /// <summary>
        /// Builds a new descriptor each call, so options from an earlier call never remain.
        /// </summary>
        private void SetUut(string model, params string[] options)
        {
            AssetDescriptor uut = new AssetDescriptor { Name = "UUT" };
            uut.ManufacturerInformation = new ManufacturerInformation("Agilent", model, "US1");
            uut.ManufacturerInformation.Options.AddRange(options);
            environment.UnitUnderTest = uut;
        }

        private string Copy(string name)
        {
            string file = folder.File(name);
            // File.Copy without overwrite throws if the name is already in the folder, so each
            // fixture can be copied only once per test.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StandardDrivingData", name), file);
            return file;
        }

        private StandardSweepData Sweep(string identifier)
        {
            return (StandardSweepData)adapter.Get(requestor, identifier, typeof(StandardSweepData));
        }

        [Fact]
        public void CatalogHasARowPerTypeInfoAndSkipsForeignFiles()
        {
            // Sweep.csv yields two catalog rows, one for its default table and one for ":Low",
            // while Foreign.csv yields none.
            string sweep = Copy("Sweep.csv"), limits = Copy("Limits.csv");
            Copy("Foreign.csv");

            // Sorting by key gives Limits, then Sweep, then "Sweep:Low", since the plain path is a
            // prefix of the ":Low" key.
            DataRow[] rows = adapter.Catalog().Tables[0].Rows.Cast<DataRow>().OrderBy(r => (string)r["AdapterKey"]).ToArray();
            Assert.Equal(new[] { limits, sweep, sweep + ":Low" }, rows.Select(r => (string)r["AdapterKey"]));
            Assert.Equal(new[] { "Limits", "Sweep", "Sweep:Low" }, rows.Select(r => (string)r["Identifier"]));
            Assert.Equal(typeof(StandardSweepData).FullName, rows[2]["TypeName"]);
        }

        [Fact]
        public void CatalogIsRefreshedWhenAFileArrives()
        {
            Assert.Equal(0, adapter.Catalog().Tables[0].Rows.Count);
            Copy("Sweep.csv");
            // Polls up to 150 times at 100 ms, about fifteen seconds, for the catalog to notice
            // the copied file.
            for (int i = 0; i < 150 && adapter.Catalog().Tables[0].Rows.Count == 0; i++)
                Thread.Sleep(100);
            Assert.Equal(2, adapter.Catalog().Tables[0].Rows.Count);
        }

        [Fact]
        public void LoadsTheTableVariantOfTheUutAndTheOtherAfterTheUutChanges()
        {
            Copy("Sweep.csv");
            StandardSweepData data = Sweep("Sweep");
            Assert.Equal(-10, data.Power);
            Assert.Equal(10e6, data.Span);

            // The same identifier loads different values after the unit changes, so the table
            // choice is made again on each load.
            SetUut("E5071C");
            data = Sweep("Sweep");
            Assert.Equal(-20, data.Power);
            Assert.Equal(1e9, data.Span);
        }

        [Fact]
        public void ModelOptionsFilterSelectsTheTableByOption()
        {
            Copy("Sweep.csv");
            // Option 010 picks the -30 table, adding 020 picks the -40 table, and 030 alone
            // matches neither, so loading throws.
            SetUut("N5242A", "010");
            Assert.Equal(-30, Sweep("Sweep:Low").Power);

            SetUut("N5242A", "010", "020");
            Assert.Equal(-40, Sweep("Sweep:Low").Power);

            SetUut("N5242A", "030");
            Assert.Throws<DataComponentSerializationException>(() => Sweep("Sweep:Low"));
        }

        [Fact]
        public void ModelOptionsFilterTakesACommaSeparatedOptionList()
        {
            // The filter line is a quoted CSV cell whose options value "010, 020" is a list; a
            // unit with only 020 matches it.
            File.WriteAllText(folder.File("List.csv"), "FormatVersion,2\r\nDriving Data\r\nFixed Values Data\r\n"
                + "\"Model = N5242A Options = \"\"010, 020\"\"\"\r\nPower,1\r\nEnd of Fixed Values Data\r\nEnd of Driving Data\r\n");
            SetUut("N5242A", "020");
            Assert.Equal(1, Sweep("List").Power);
        }

        [Fact]
        public void RangeRowExpandsIntoPoints()
        {
            Copy("Sweep.csv");
            StandardSweepData.Row[] rows = Sweep("Sweep").AllRows.Cast<StandardSweepData.Row>().ToArray();
            // One range row expands into three points, 1e9, 1.5e9 and 2e9, and each point carries
            // the same Gain array.
            Assert.Equal(new[] { 1e9, 1.5e9, 2e9 }, rows.Select(r => r.Frequency));
            Assert.All(rows, r => Assert.Equal(new double[] { 1, 2 }, r.Gain));
        }

        [Fact]
        public void SpecificationDataLoadsWithUnitsAndIntervals()
        {
            Copy("Limits.csv");
            StandardLimitSpec spec = (StandardLimitSpec)adapter.Get(requestor, "Limits", typeof(StandardLimitSpec));
            // MaxPower is compared to 12 decimal places because the value read with units comes
            // out as a floating-point result.
            Assert.Equal(5e-3, spec.MaxPower, 12);
            StandardLimitSpec.Row row = spec.AllRows.Cast<StandardLimitSpec.Row>().Single();
            Assert.True(row.Limit.Contains(0));
            Assert.False(row.Limit.Contains(2));
        }

        [Fact]
        public void FixedValuesTableSetsStandardPropertiesWhateverTheHeadingsCase()
        {
            // Section headings in lower case are accepted, and Description set in a fixed-values
            // table fills the standard property.
            File.WriteAllText(folder.File("Std.csv"), "FormatVersion,2\r\nDriving Data\r\nfixed values data\r\ntrue\r\nDescription,Mine\r\nPower,1\r\n"
                + "end of fixed values data\r\nEnd of Driving Data\r\n");
            Assert.Equal("Mine", Sweep("Std").Description);
            File.WriteAllText(folder.File("Spec.csv"), "FormatVersion,2\r\nSpecification Data\r\nFixed Values Data\r\ntrue\r\nDescription,Mine\r\n"
                + "End of Fixed Values Data\r\nEnd of Specification Data\r\n");
            Assert.Equal("Mine", ((StandardLimitSpec)adapter.Get(requestor, "Spec", typeof(StandardLimitSpec))).Description);
        }

        [Fact]
        public void RangeHeadingWithoutStepNamesTheUnknownColumn()
        {
            File.WriteAllText(folder.File("Short.csv"), "FormatVersion,2\r\nDriving Data\r\nColumn Values Data\r\ntrue\r\nStartFrequency,StopFrequency\r\n"
                + "1e9,2e9\r\nEnd of Column Values Data\r\nEnd of Driving Data\r\n");
            DataComponentSerializationException error = Assert.Throws<DataComponentSerializationException>(() => Sweep("Short"));
            // A range heading with Start and Stop but no Step fails, and the inner message names
            // the column in lower case.
            Assert.Contains("unable to find the column name 'startfrequency'", error.InnerException.Message);
        }

        [Fact]
        public void ResourceKeyReadsTheFileEmbeddedInTheRequestorsAssembly()
        {
            Assert.Equal(-10, Sweep("res://StandardSweep.csv").Power);
        }

        [Fact]
        public void FileMadeByCreateDataLoadsBack()
        {
            StandardDrivingDataAdapter.InstanceDataInfo info = (StandardDrivingDataAdapter.InstanceDataInfo)adapter.Info();
            info.File_Name = "Created";
            info.Table_Name = "My Table";
            string key = adapter.Create(requestor, typeof(StandardSweepData), info);

            // The key is the file path plus ":" and the table name; the catalog identifier drops
            // the space, giving "Created:MyTable".
            Assert.Equal(folder.File("Created.csv") + ":My Table", key);
            StandardSweepData data = (StandardSweepData)adapter.GetByKey(key, typeof(StandardSweepData));
            Assert.Equal(1, data.RowCount);
            Assert.Contains(adapter.Catalog().Tables[0].Rows.Cast<DataRow>(), r => (string)r["Identifier"] == "Created:MyTable");
        }

        [Fact]
        public void NewFileInfoWithNoDirectoriesHasNoDirectory()
        {
            adapter.Directories = new string[0];
            // With no directories configured, new-file info has a null directory.
            Assert.Null(((StandardDrivingDataAdapter.InstanceDataInfo)adapter.Info()).Directory);
        }

        [Fact]
        public void ValidationNamesTheLineOfABadValue()
        {
            string good = Copy("Sweep.csv"), bad = Copy("BadValue.csv");
            // Empty fields are treated as errors during this validation.
            adapter.EmptyFieldHandling = EmptyFieldHandling.Error;

            // This adapter reports Success and Failure, not Valid and Invalid, and the failure
            // message gives the line number and names the property and its bad value.
            Assert.Equal(LibraryManager.ValidationDataStatus.Success, adapter.Validate(good, typeof(StandardSweepData)).Status);
            LibraryManager.ValidationData result = adapter.Validate(bad, typeof(StandardSweepData));
            Assert.Equal(LibraryManager.ValidationDataStatus.Failure, result.Status);
            Assert.Contains("error on line 7", result.Info.Message);
            Assert.Contains("'Span' value 'wide'", result.Info.Message);
        }

        [Fact]
        public void InvalidModelOptionsFilterIsRefused()
        {
            File.WriteAllText(folder.File("Odd.csv"), "FormatVersion,2\r\nDriving Data\r\nFixed Values Data\r\nModel N5242A\r\nPower,1\r\n"
                + "End of Fixed Values Data\r\nEnd of Driving Data\r\n");
            DataComponentSerializationException error = Assert.Throws<DataComponentSerializationException>(() => Sweep("Odd"));
            // A filter line without "=" is refused, and the message quotes the line.
            Assert.Contains("Invalid Filter format: Model N5242A", error.Message);
        }
    }

    /// <summary>
    /// Empty; it only gives the tests a requestor type from this assembly.
    /// </summary>
    public class StandardAdapterTestsRequestor
    {
    }
}
