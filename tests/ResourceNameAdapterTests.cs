/*
 * Tests the resource-name redirection adapters in CSV and XML form, alone and through a
 * ResourceNameManager. An adapter is given a redirection file path: assigning RedirectionData
 * writes that file and reading it parses the file. The manager holds the XML adapter and then the
 * CSV one, and Resolve maps a kind and a name to a redirected name, returning the name unchanged
 * when nothing matches. TestFolder supplies temporary paths and removes them when disposed.
 */
using System.Data;
using System.IO;
using System.Threading;
using Agilent.TMAdapters.Services.Data;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Xunit;

namespace Agilent.TMAdapters.Standard.Tests
{
    public class ResourceNameAdapterTests
    {
        /// <summary>
        /// Picks the CSV or XML subclass; only the redirection file path is set on it.
        /// </summary>
        private static ResourceNameFileAdapter Adapter(bool csv, string file)
        {
            ResourceNameFileAdapter adapter = csv ? (ResourceNameFileAdapter)new ResourceNameCsvFileAdapter() : new ResourceNameXmlFileAdapter();
            adapter.NameRedirectionFile = file;
            return adapter;
        }

        /// <summary>The manager as StandardServiceManager fills it: the XML adapter, then the CSV one.</summary>
        private static ResourceNameManager Manager(string xmlFile, string csvFile)
        {
            // Adapters are added in this order, and the resolution test depends on an XML entry
            // being consulted before the CSV ones.
            ResourceNameManager manager = new ResourceNameManager();
            manager.Adapters.Add(Adapter(false, xmlFile), "XmlFileAdapter");
            manager.Adapters.Add(Adapter(true, csvFile), "CsvFileAdapter");
            return manager;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TableSavedByTheAdapterLoadsBackEqual(bool csv)
        {
            using (TestFolder folder = new TestFolder())
            {
                // The file sits in a subfolder the test never creates.
                string file = System.IO.Path.Combine(folder.File("ResourceName"), csv ? "names.csv" : "names.xml");
                DataSet data = new DataSet("Redirection");
                DataTable table = new DataTable(ResourceNameManager.DataTableName);
                ResourceNameManager.SetTableColumns(table);
                table.Rows.Add("ConnectionObject", "Dmm", "Dmm2");
                table.Rows.Add("", "Scope", "Scope1");
                // A comma, single quotes and double quotes in one row, with an empty kind in the
                // row above, so each format has to escape these and keep empty cells.
                table.Rows.Add("ASSET", "Bus,1", "'Gpib \"0\"'");
                data.Tables.Add(table);

                // The writer is disposed before a second adapter reads, so the data compared comes
                // from the file and not from the writer's memory.
                using (ResourceNameFileAdapter writer = Adapter(csv, file))
                    writer.RedirectionData = data;

                using (ResourceNameFileAdapter reader = Adapter(csv, file))
                {
                    DataTable read = reader.RedirectionData.Tables[ResourceNameManager.DataTableName];
                    Assert.Equal(3, read.Rows.Count);
                    for (int r = 0; r < 3; r++)
                        Assert.Equal(table.Rows[r].ItemArray, read.Rows[r].ItemArray);
                }
            }
        }

        [Fact]
        public void NamesResolveThroughTheManagerFromHandWrittenFiles()
        {
            using (TestFolder folder = new TestFolder())
            {
                string xml = folder.File("names.xml"), csv = folder.File("names.csv");
                File.WriteAllText(xml, "<Names><ResourceNameRedirection><ResourceKind>ConnectionObject</ResourceKind>"
                    + "<ResourceName>Dmm</ResourceName><RedirectedName>Dmm2</RedirectedName></ResourceNameRedirection></Names>");
                // The CSV file has a line before the table heading, puts its columns in a
                // different order, and leaves the kind empty.
                File.WriteAllText(csv, "Station names\r\nResource Redirection Table\r\nRedirectedName,ResourceName,ResourceKind\r\n"
                    + "Scope1,Scope,\r\nDmm9,Dmm,\r\nEnd of Resource Redirection Table\r\n");

                IResourceNameService service = Manager(xml, csv);
                // Dmm as ConnectionObject matches the XML entry; as ASSET that entry's kind does
                // not match, so the CSV row with an empty kind gives Dmm9.
                Assert.Equal("Dmm2", service.Resolve(ResourceKind.ConnectionObject, null, "Dmm"));
                Assert.Equal("Dmm9", service.Resolve(ResourceKind.ASSET, null, "Dmm"));
                Assert.Equal("Scope1", service.Resolve(ResourceKind.ConnectionObject, null, "Scope"));
                // Psu appears in neither file, so the name comes back unchanged.
                Assert.Equal("Psu", service.Resolve(ResourceKind.ConnectionObject, null, "Psu"));
            }
        }

        [Fact]
        public void ChangedFileIsReloaded()
        {
            using (TestFolder folder = new TestFolder())
            {
                string csv = folder.File("names.csv");
                // The heading text stops mid-row, so the two writes differ only in the redirected
                // name.
                string head = "Resource Redirection Table\nResourceKind,ResourceName,RedirectedName\n,Dmm,";
                File.WriteAllText(csv, head + "Dmm1\nEnd of Resource Redirection Table\n");
                // none.xml is never written, so only the CSV adapter supplies names.
                ResourceNameManager manager = Manager(folder.File("none.xml"), csv);
                Assert.Equal("Dmm1", manager.Resolve(ResourceKind.ASSET, null, "Dmm"));

                File.WriteAllText(csv, head + "Dmm2\nEnd of Resource Redirection Table\n");
                // Polls up to ten seconds, because the changed file is reloaded asynchronously.
                for (int i = 0; i < 100 && manager.Resolve(ResourceKind.ASSET, null, "Dmm") == "Dmm1"; i++)
                    Thread.Sleep(100);
                Assert.Equal("Dmm2", manager.Resolve(ResourceKind.ASSET, null, "Dmm"));
            }
        }

        [Fact]
        public void CsvHeaderLackingAColumnIsRefused()
        {
            using (TestFolder folder = new TestFolder())
            {
                string csv = folder.File("names.csv");
                // The heading lacks the ResourceKind column, so reading RedirectionData throws
                // instead of returning a table.
                File.WriteAllText(csv, "Resource Redirection Table\nResourceName,RedirectedName\nDmm,Dmm2\nEnd of Resource Redirection Table\n");
                Assert.Throws<DataComponentSerializationException>(() => Adapter(true, csv).RedirectionData);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MissingFileGivesAnEmptyTable(bool csv)
        {
            using (TestFolder folder = new TestFolder())
            {
                ResourceNameManager manager = new ResourceNameManager();
                manager.Adapters.Add(Adapter(csv, folder.File(csv ? "none.csv" : "none.xml")), "Adapter");
                // A missing file yields a DataSet with no tables rather than an exception, and
                // Resolve then returns the name unchanged.
                Assert.Equal(0, manager.Adapters["Adapter"].RedirectionData.Tables.Count);
                Assert.Equal("Dmm", manager.Resolve(ResourceKind.ASSET, null, "Dmm"));
            }
        }
    }
}
