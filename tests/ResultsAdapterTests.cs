/*
 * Tests three results adapters (a CSV file, one XML file per test, and an XML log) each driven
 * through a ResultsManager that holds only that adapter. MakeTree builds a small result tree that
 * Publish hands to the CSV and per-test adapters, while the logging adapter receives entries
 * through WriteTrace. The tests check file names and layouts, appending across sessions, splitting
 * a log past a size, and that an output path that cannot be written surfaces as
 * ResultsSerializationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Agilent.TMAdapters.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Xunit;

namespace Agilent.TMAdapters.Standard.Tests
{
    public class ResultsAdapterTests
    {
        /// <summary>TM > App1 > Seq1 > {Test1 (Vout, RunID), Test2 (Vout)}.</summary>
        private static ResultField MakeTree()
        {
            // The root name "TM" does not appear in any CSV path; paths start at App1.
            ResultField root = new ResultField("TM", "");
            ResultField app = root.Add(new ResultField("App1", "Application"));
            app.Add(new ResultField("Operator", "", "joe"));
            ResultField seq = app.Add(new ResultField("Seq1", "Sequence"));
            ResultField test1 = seq.Add(new TmExecutableResultField("Test1", "Test", new DateTime(2024, 1, 2, 3, 4, 5)));
            // Units are written after the value with a space, giving "1.25 V".
            test1.Add(new ResultField("Vout", "", 1.25) { Units = "V" });
            test1.Add(new ResultField("RunID", "", 7));
            ResultField test2 = seq.Add(new TmExecutableResultField("Test2", "Test", new DateTime(2024, 1, 2, 3, 5, 0)));
            test2.Add(new ResultField("Vout", "", 2.5) { Units = "V" });
            return root;
        }

        private static ResultsManager Manager(ResultsAdapter adapter, string key)
        {
            ResultsManager manager = new ResultsManager();
            // Registers the adapter under the given key.
            manager.Adapters.Add(adapter, key);
            return manager;
        }

        [Fact]
        public void CsvAdapterWritesEveryResultOfTheApplication()
        {
            using (TestFolder folder = new TestFolder())
            {
                ResultsCsvFileAdapter csv = new ResultsCsvFileAdapter { Filename = folder.File("out/Results1.csv") };
                Manager(csv, "ResultsCsvFile").Publish(MakeTree());

                string[] lines = File.ReadAllLines(folder.File("out/Results1.csv"));
                // Only leaf fields produce lines, each a quoted dotted path from App1 and a quoted
                // value, in the order the fields were added; App1, Seq1 and the tests give no
                // lines of their own.
                Assert.Equal(new[]
                {
                    "\"App1.Operator\",\"joe\"",
                    "\"App1.Seq1.Test1.Vout\",\"1.25 V\"",
                    "\"App1.Seq1.Test1.RunID\",\"7\"",
                    "\"App1.Seq1.Test2.Vout\",\"2.5 V\"",
                }, lines);
            }
        }

        [Fact]
        public void XmlAdapterWritesOneFilePerTestWithItsParents()
        {
            using (TestFolder folder = new TestFolder())
            {
                ResultsXmlFileAdapter xml = new ResultsXmlFileAdapter { Directory = folder.Path };
                Manager(xml, "ResultsXmlFile").Publish(MakeTree());

                // One file per executable test field; names are sorted so files[0] is Test1's.
                string[] files = Directory.GetFiles(folder.Path).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                Assert.Equal(new[] { "Test12024-01-02T0304057.xml", "Test22024-01-02T030500.xml" }, files);

                XElement test1 = XElement.Load(folder.File(files[0]));
                // Each file is rooted at its test, with the element named by the field's second
                // constructor argument.
                Assert.Equal("Test", test1.Name.LocalName);
                Assert.Equal("Test1", (string)test1.Attribute("Name"));
                Assert.Equal("1.25 V", (string)test1.Element("Vout"));
                // The test's parents are nested inside it as child elements: the Sequence holds
                // both tests, and the Application with Operator sits inside that.
                XElement sequence = test1.Element("Sequence");
                Assert.Equal("Seq1", (string)sequence.Attribute("Name"));
                Assert.Equal(new[] { "Test1", "Test2" }, sequence.Elements("Test").Select(t => (string)t.Attribute("Name")));
                Assert.Equal("joe", (string)sequence.Element("Application").Element("Operator"));
            }
        }

        [Fact]
        public void LoggingAdapterAppendsEntriesAcrossSessions()
        {
            using (TestFolder folder = new TestFolder())
            {
                string log = folder.File("log/TmLogFile.xml");
                // Two sessions, each with a new adapter disposed at the end, so four entries show
                // that the second session appends to the existing log instead of replacing it.
                for (int session = 0; session < 2; session++)
                {
                    LoggingXmlFileAdapter logging = new LoggingXmlFileAdapter { Filename = log, IsLogging = true };
                    ResultsManager manager = Manager(logging, "LoggingXmlFile");
                    manager.WriteTrace("Cat", "Sub", TmTraceLevel.Info, "hello " + session, null, "App1.Seq1");
                    manager.WriteTrace("Cat", "Sub", TmTraceLevel.Error, "failed", new InvalidOperationException("boom"), "App1");
                    logging.Dispose();
                }

                XElement[] entries = XElement.Load(log).Elements("LogEntry").ToArray();
                Assert.Equal(4, entries.Length);
                // Index 2 is the first entry of the second session.
                Assert.Equal("hello 1", (string)entries[2].Element("Message"));
                Assert.Equal("Info", (string)entries[2].Element("Level"));
                // An exception passed to WriteTrace is written as a nested element carrying its
                // message.
                Assert.Equal("boom", (string)entries[3].Element("Exception").Element("Message"));
            }
        }

        [Fact]
        public void LoggingAdapterSplitsTheLogPastItsSize()
        {
            using (TestFolder folder = new TestFolder())
            {
                LoggingXmlFileAdapter logging = new LoggingXmlFileAdapter
                {
                    Filename = folder.File("TmLogFile.xml"), IsLogging = true, CanSplitFile = true, SplitFileSize = 150, FlushThreshold = 1
                };
                ResultsManager manager = Manager(logging, "LoggingXmlFile");
                manager.WriteTrace("Cat", "Sub", TmTraceLevel.Info, "first", null, "App1");
                manager.WriteTrace("Cat", "Sub", TmTraceLevel.Info, "second", null, "App1");
                logging.Dispose();

                // Split files take the log name plus "_split_" and a three-digit counter starting
                // at 000.
                Assert.Equal("first", (string)XElement.Load(folder.File("TmLogFile_split_000.xml")).Element("LogEntry").Element("Message"));
                Assert.Equal("second", (string)XElement.Load(folder.File("TmLogFile_split_001.xml")).Element("LogEntry").Element("Message"));
            }
        }

        [Fact]
        public void AFileThatCannotBeWrittenGivesResultsSerializationException()
        {
            using (TestFolder folder = new TestFolder())
            {
                // Each adapter's output is pointed at a folder, which no file can replace.
                Directory.CreateDirectory(folder.File("taken"));

                // The CSV adapter's Filename is the existing folder.
                ResultsCsvFileAdapter csv = new ResultsCsvFileAdapter { Filename = folder.File("taken") };
                Assert.Throws<ResultsSerializationException>(() => Manager(csv, "ResultsCsvFile").Publish(MakeTree()));

                File.WriteAllText(folder.File("file"), "");
                // The XML adapter's Directory is an existing file.
                ResultsXmlFileAdapter xml = new ResultsXmlFileAdapter { Directory = folder.File("file") };
                Assert.Throws<ResultsSerializationException>(() => Manager(xml, "ResultsXmlFile").Publish(MakeTree()));

                LoggingXmlFileAdapter logging = new LoggingXmlFileAdapter { Filename = folder.File("taken"), IsLogging = true };
                // ThrowsAny also accepts exceptions derived from ResultsSerializationException.
                Assert.ThrowsAny<ResultsSerializationException>(
                    () => Manager(logging, "LoggingXmlFile").WriteTrace("Cat", "Sub", TmTraceLevel.Info, "x", null, "App1"));
            }
        }
    }
}
