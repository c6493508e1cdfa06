/*
 * Exercises BaseConnectionProvider through ConnectionHost. It covers loading configuration from
 * copied station files or inline XML, state changes driven by connecting paths, schema checks,
 * module filters against the unit under test, asset text, failure retries, clearing, and embedded
 * configuration per location. Most tests keep one order: StationFolder copies the files and
 * repoints {TmDeveloperData}, Initialized initializes a new Test requestor into Idle, and Module
 * fetches a named ConnectionModule for that test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using Agilent.TMAdapters.Services.Station;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Xunit;

namespace Agilent.TMAdapters.Standard.Tests
{
    public class ConnectionProviderTests
    {
        /// <summary>A fresh {TmDeveloperData} folder holding copies of the given configuration files.</summary>
        internal static TestFolder StationFolder(params string[] files)
        {
            TestFolder folder = new TestFolder();
            foreach (string file in files)
                File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Connections", file), folder.File(file));
            CommonDirectories.TmDeveloperData = folder.Path;
            return folder;
        }

        private static Test Initialized(ConnectionHost host, string configurationFile)
        {
            // The {TmDeveloperData} prefix is resolved against the folder set by StationFolder, so
            // StationFolder must run before this helper.
            host.Provider.ConfigurationFile = @"{TmDeveloperData}\" + configurationFile;
            Test test = host.Requestor<Test>();
            host.Service.Initialize(test, "Idle");
            return test;
        }

        private static ConnectionModule Module(ConnectionHost host, Test test, string name)
        {
            // The cast assumes GetConnection returns a ConnectionModule when asked for that type.
            return (ConnectionModule)host.Service.GetConnection(test, name, typeof(ConnectionModule));
        }

        /// <summary>
        /// Connecting A1 and B1 is expected to reach Stimulus. Connecting A2 then moves to
        /// Analysis, which disconnects A1 while B1 stays connected.
        /// </summary>
        [Fact]
        public void ConnectingTheStatePathsReachesTheStateAndTheNextStateDropsTheExcludedPath()
        {
            using (StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                Test test = Initialized(host, "Station.xml");
                ConnectionModule matrix = Module(host, test, "Matrix");
                ConnectionModule fixture = Module(host, test, "Fixture");
                List<ConnectionStatusChangeEventArgs> events = new List<ConnectionStatusChangeEventArgs>();
                host.Provider.StatusChanged += (sender, e) => events.Add(e);

                matrix.Connect("A1");
                fixture.Connect("B1");

                Assert.Equal("Stimulus", host.Provider.ConnectionStateStore.CurrentTestConnectionState);
                // Single also asserts that the component service created exactly one component,
                // the RecordingState, and that it was told of Stimulus only.
                Assert.Equal(new[] { "Stimulus" }, ((RecordingState)host.Created.Single()).Reached);
                // IsPath false marks an event about a state rather than a path.
                Assert.Contains(events, e => !e.IsPath && e.ConnectionPathName == "Stimulus" && e.Status == ConnectionStatus.Connected);
                Assert.Equal(ConnectionStatus.Connected, matrix.GetPath("A1").Status);

                matrix.Connect("A2");

                Assert.Equal("Analysis", host.Provider.ConnectionStateStore.CurrentTestConnectionState);
                Assert.Equal(ConnectionStatus.Connected, matrix.GetPath("A2").Status);
                Assert.Equal(ConnectionStatus.NotConnected, matrix.GetPath("A1").Status);
                Assert.False(host.Provider.ConnectionStateStore.IsPathConnected(matrix.GetPath("A1")));
                Assert.Equal(ConnectionStatus.Connected, fixture.GetPath("B1").Status);
            }
        }

        [Fact]
        public void APathPromptFragmentInAStateWithoutAPromptIsNoPrompt()
        {
            using (TestFolder folder = StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                string file = folder.File("Station.xml");
                // Adds a PromptFragmentText to A1 in the copied file before it is loaded; if the
                // text Name="A1" were absent, Replace would leave the file unchanged.
                File.WriteAllText(file, File.ReadAllText(file).Replace("Name=\"A1\"", "Name=\"A1\" PromptFragmentText=\"Plug Cable1\""));
                Test test = Initialized(host, "Station.xml");

                Module(host, test, "Matrix").Connect("A1");
                Module(host, test, "Fixture").Connect("B1");

                // Reaching Stimulus with no dialog answered shows that the fragment raised no
                // prompt.
                Assert.Equal("Stimulus", host.Provider.ConnectionStateStore.CurrentTestConnectionState);
            }
        }

        [Fact]
        public void EachModuleIsPairedWithItsOwnPathWhenAStateTakesAPathNoModuleConnected()
        {
            using (ConnectionHost host = new ConnectionHost())
            {
                // ConfigurationFile takes inline XML as well as a path. M1 owns P1 and M2 owns P2,
                // and the state Both lists both paths with NoPrompt.
                host.Provider.ConfigurationFile = "<Connections xmlns='urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection'>"
                    + "<ConnectionObject Name='M1'><ConnectionPath Name='P1' /></ConnectionObject><ConnectionObject Name='M2'><ConnectionPath Name='P2' /></ConnectionObject>"
                    + "<TestConnectionState Name='Idle' DirectTransition='ForceChange' /><TestConnectionState Name='Both' DirectTransition='ActionOnlyOverrideFile' NoPrompt='true'>"
                    + "<ConnectionPaths><ConnectionPath>P1</ConnectionPath><ConnectionPath>P2</ConnectionPath></ConnectionPaths></TestConnectionState></Connections>";
                Test test = host.Requestor<Test>();
                host.Service.Initialize(test, "Idle");
                ConnectionModule m1 = Module(host, test, "M1");
                ConnectionModule m2 = Module(host, test, "M2");
                m1.Locator = "TM:/M1";
                m2.Locator = "TM:/Rack/M2";

                // Only P1 is connected before the change to Both. P2 is expected to stay
                // NotConnected, and P1 is expected to stay Connected.
                m1.Connect("P1");
                host.Service.ChangeToState(test, "Both");

                Assert.Equal(ConnectionStatus.Connected, m1.GetPath("P1").Status);
                Assert.Equal(ConnectionStatus.NotConnected, m2.GetPath("P2").Status);
            }
        }

        [Fact]
        public void AnUnknownPathWithoutConnectionPointsNeedsAction()
        {
            using (StationFolder("Main.xml", "Fixture.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                Test test = Initialized(host, "Main.xml");

                // B1 comes from Fixture.xml, which is joined through Main.xml; the store is
                // expected to require an action for Calibration.
                Assert.True(host.Provider.ConnectionStateStore.IsActionRequired(test, "Calibration", new[] { Module(host, test, "Fixture").GetPath("B1") }));
            }
        }

        [Fact]
        public void ChangingToAnUnknownStateFails()
        {
            using (StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                Test test = Initialized(host, "Station.xml");

                // Calibration is not defined in Station.xml, so the change is expected to throw
                // ConnectionStateException.
                Assert.Throws<ConnectionStateException>(() => host.Service.ChangeToState(test, "Calibration"));
            }
        }

        [Fact]
        public void AConfigurationThatBreaksTheSchemaIsRefused()
        {
            using (ConnectionHost host = new ConnectionHost())
            {
                host.Provider.ConfigurationFile =
                    "<Connections xmlns='urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection'><Switch Name='M1' /></Connections>";
                Test test = host.Requestor<Test>();

                // Initialize is expected to check the XML against the schema, and its error names
                // the Switch element, which the schema does not allow.
                XmlSchemaException error = Assert.Throws<XmlSchemaException>(() => host.Service.Initialize(test, "Idle"));
                Assert.Contains("Switch", error.Message);
            }
        }

        [Fact]
        public void AdditionalFilesAndCodedMethodsJoinTheConfiguration()
        {
            using (StationFolder("Main.xml", "Fixture.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                Test test = Initialized(host, "Main.xml");

                // Fixture is expected to have exactly one path, B1, from the extra file, while
                // Calibration comes from CodedConfiguration.AddCalibration.
                Assert.Equal("B1", Module(host, test, "Fixture").GetPaths().Single().Name);
                host.Service.ChangeToState(test, "Calibration");
                Assert.Equal("Calibration", host.Provider.ConnectionStateStore.CurrentTestConnectionState);
            }
        }

        [Fact]
        public void TheModuleHandedOutIsTheOneWhoseFilterHolds()
        {
            using (StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                ((AssetDescriptor)host.Environment.UnitUnderTest).ManufacturerInformation = new ManufacturerInformation("Agilent", "E4440A", "US200");
                // The unit under test is changed to E4440A before initializing, so the Attenuator
                // module handed out is expected to be the one whose filter names E4440A.
                Test test = Initialized(host, "Station.xml");

                Assert.Contains("E4440A", Module(host, test, "Attenuator").Filter);
            }
        }

        /// <summary>
        /// The host's unit under test is an N9020A with options 1CORE and B25, and each expression
        /// is expected to match it. For example, "Model=E4440A Presence=not present" holds because
        /// no E4440A is present, and the "or" holds through N9020A. Matched therefore wins over
        /// Other, which shares the Attenuator acquisition name.
        /// </summary>
        [Theory]
        [InlineData("Model=N9020A Options=1CORE")]
        [InlineData("Model=N9020A Options=B25, Presence=present")]
        [InlineData("Model=E4440A Presence=not present")]
        [InlineData("((Model=E4440A) or (Model=N9020A))")]
        public void AModuleFilterMatchesTheEquipmentOfTheUnitUnderTest(string expression)
        {
            using (ConnectionHost host = new ConnectionHost())
            {
                ((AssetDescriptor)host.Environment.UnitUnderTest).ManufacturerInformation.Options.AddRange(new[] { "1CORE", "B25" });
                // The expression sits in double quotes inside a single-quoted attribute, so it
                // must contain no single quote.
                host.Provider.ConfigurationFile = "<Connections xmlns='urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection'>"
                    + "<ConnectionObject Name='Matched' AcquisitionName='Attenuator' Filter='MatchEquipment(\"" + expression + "\")' />"
                    + "<ConnectionObject Name='Other' AcquisitionName='Attenuator' /><TestConnectionState Name='Idle' /></Connections>";
                Test test = host.Requestor<Test>();
                host.Service.Initialize(test, "Idle");

                Assert.Contains("MatchEquipment", Module(host, test, "Attenuator").Filter);
            }
        }

        [Fact]
        public void PromptTextTakesTheModelAndSerialOfTheStationAsset()
        {
            using (StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                AssetDescriptor source = new AssetDescriptor();
                source.ManufacturerInformation = new ManufacturerInformation("Agilent", "E4438C", "MY123");
                host.Assets.Add("SIG1", source);
                Test test = Initialized(host, "Station.xml");

                // {Source:MS} is expected to expand to the model and then the serial in
                // parentheses, here E4438C(MY123), taken from the asset registered as SIG1.
                Assert.Equal("Set E4438C(MY123) on", host.Provider.GetFilterProvider(test).FormatAsset("Set {Source:MS} on"));
            }
        }

        [Fact]
        public void AFailedConnectionIsRetriedAndCounted()
        {
            using (StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                Test test = Initialized(host, "Station.xml");
                ConnectionModule matrix = Module(host, test, "Matrix");
                matrix.Connect("A1");
                Module(host, test, "Fixture").Connect("B1");
                List<ConnectionStatusChangeEventArgs> events = new List<ConnectionStatusChangeEventArgs>();
                host.Provider.StatusChanged += (sender, e) => events.Add(e);

                // With Stimulus reached, the failure is expected to raise a Failed event for the
                // state and then, as the last event, Connected with RetryCount 1.
                host.Service.ConnectionFailed(test, "Cable loose", false);

                Assert.Contains(events, e => !e.IsPath && e.ConnectionPathName == "Stimulus" && e.Status == ConnectionStatus.Failed);
                ConnectionStatusChangeEventArgs last = events.Last();
                // Comparing arrays checks the name, status and retry count in a single assertion.
                Assert.Equal(new object[] { "Stimulus", ConnectionStatus.Connected, 1 },
                    new object[] { last.ConnectionPathName, last.Status, last.RetryCount });
                Assert.Equal(ConnectionStatus.Connected, matrix.GetPath("A1").Status);
            }
        }

        [Fact]
        public void ADirectPromptWithoutAPromptIsRefused()
        {
            using (StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                Test test = Initialized(host, "Station.xml");

                // Prompting directly where no prompt is defined is expected to throw, and the
                // message names the requested prompt.
                Exception error = Assert.Throws<ConnectionResourceAcquisitionException>(() => host.Service.Prompt(test, "Operator"));
                Assert.Contains("Operator", error.Message);
            }
        }

        [Fact]
        public void ClearingForgetsTheConnectionsAndTheState()
        {
            using (StationFolder("Station.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                Test test = Initialized(host, "Station.xml");
                ConnectionModule matrix = Module(host, test, "Matrix");
                matrix.Connect("A1");
                Module(host, test, "Fixture").Connect("B1");

                // Both calls are needed: the first resets paths and ConnectedPath, the second sets
                // the current state back to an empty string.
                host.Provider.ClearAllConnections();
                host.Provider.ClearState();

                Assert.Equal(ConnectionStatus.NotConnected, matrix.GetPath("A1").Status);
                Assert.Null(matrix.ConnectedPath);
                Assert.Equal(string.Empty, host.Provider.ConnectionStateStore.CurrentTestConnectionState);
            }
        }

        [Fact]
        public void ARequestorNamesItsEmbeddedConfigurationForTheLocation()
        {
            using (ConnectionHost host = new ConnectionHost())
            {
                // No folder or ConfigurationFile is set, so Initialize must take the configuration
                // that BenchTest's ConnectionData attribute gives for the location Bench.
                host.Provider.ConfigurationLocation = "Bench";
                BenchTest test = host.Requestor<BenchTest>();

                host.Service.Initialize(test, "Idle");

                Assert.NotNull(host.Service.GetConnection(test, "Fixture", typeof(ConnectionModule)));
            }
        }

        [ConnectionData("Bench", "res://Station.xml")]
        public class BenchTest : Test
        {
        }
    }

    /// <summary>The coded configuration method named by Main.xml.</summary>
    public class CodedConfiguration
    {
        public void AddCalibration(BaseConnectionProvider provider)
        {
            // ForceChange lets the direct change to Calibration in the tests above go through;
            // AddStates registers the state under that name.
            State calibration = new State();
            calibration.DirectTransition = DirectTransitionEnum.ForceChange;
            provider.AddStates("Calibration", calibration);
        }
    }
}
