/*
 * Checks the XML report that ConnectionQAComponent builds from a provider's configuration, reading
 * it with XPath. Report registers four assets and makes the host's services the default ones,
 * because the component is created outside the container and has no site. It then sets the copied
 * file by full path and generates the report with the chosen switch. The folder and host are
 * disposed once the document has been built.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Agilent.TMAdapters.Services.Station;
using Agilent.TMDeveloper.ComponentModel;
using Xunit;

namespace Agilent.TMAdapters.Standard.Tests
{
    public class ConnectionQAComponentTests
    {
        /// <summary>The report of the configuration file, for a station that has all assets but the power meter.</summary>
        private static XmlDocument Report(string configurationFile, ReportSwitch reportSwitch)
        {
            using (TestFolder folder = ConnectionProviderTests.StationFolder(configurationFile))
            using (ConnectionHost host = new ConnectionHost())
            {
                // Each asset gets the model name plus "1", so Source becomes Source1, which
                // appears in the expected prompt text "Connect the Source1 to the DUT".
                foreach (string asset in new[] { "Matrix", "Source", "Analyzer", "Dut" })
                    host.Assets.Add(asset, new AssetDescriptor { ManufacturerInformation = new ManufacturerInformation("Agilent", asset + "1", "1") });
                // The default services are cleared again when the host is disposed.
                host.MakeDefault();
                host.Provider.ConfigurationFile = folder.File(configurationFile);
                ConnectionQAComponent qa = new ConnectionQAComponent();
                qa.ReportSwitch = reportSwitch;

                return qa.GenerateReport(host.Provider);
            }
        }

        private static string[] Names(XmlDocument report, string xpath)
        {
            // Attribute nodes carry a Value; element nodes have a null Value, so their InnerText
            // is used.
            return report.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value ?? n.InnerText).ToArray();
        }

        [Fact]
        public void ACleanConfigurationReportsItsStatesAndPathsWithoutIssues()
        {
            XmlDocument report = Report("QaClean.xml", ReportSwitch.All);

            Assert.Equal(new[] { "Stimulus", "Analysis" }, Names(report, "/ConnectionReport/TestConnectionState/@Name"));
            Assert.Equal(new[] { "A1", "A2" }, Names(report, "/ConnectionReport/ConnectionPath/@Name"));
            Assert.Equal("Connect the Source1 to the DUT", Names(report, "/ConnectionReport/Prompt/Text").Single());
            // Only issues with a Count other than '0' are kept, so an empty result means that none
            // of the checked kinds occurred.
            Assert.Empty(Names(report, "/ConnectionReport/Issues/Issue[@Count != '0']/@Kind"));
        }

        [Fact]
        public void AnUndefinedPathAMissingAssetAndAMissingHtmlFileAreReportedByKind()
        {
            XmlDocument report = Report("QaBroken.xml", ReportSwitch.All);

            // The kinds are compared in document order.
            Assert.Equal(new[] { "HtmlFileNotFound", "PathNotFound", "PathAssetNotDefined" },
                Names(report, "/ConnectionReport/Issues/Issue[@Count != '0']/@Kind"));
            Assert.Contains("A9", Names(report, "/ConnectionReport/Issues/Issue[@Kind='PathNotFound']/Text").Single());
            Assert.Contains("PowerMeter", Names(report, "/ConnectionReport/Issues/Issue[@Kind='PathAssetNotDefined']/Text").Single());
        }

        [Fact]
        public void TheHtmlPromptFileIsClosedAfterTheReport()
        {
            using (TestFolder folder = ConnectionProviderTests.StationFolder("QaBroken.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                // The HTML prompt file is written before the report is generated, so it exists
                // when the report reads it.
                File.WriteAllText(folder.File("Calibration.htm"), "<p>Calibrate</p>");
                host.MakeDefault();
                host.Provider.ConfigurationFile = folder.File("QaBroken.xml");
                new ConnectionQAComponent().GenerateReport(host.Provider);

                // This second write throws an IOException if the report still holds the file open.
                File.WriteAllText(folder.File("Calibration.htm"), "<p>Calibrate again</p>");
            }
        }

        [Fact]
        public void TheReportSwitchChoosesTheIssuesChecked()
        {
            // The State switch is expected to narrow the checks, so PathNotFound is the only kind
            // reported with a nonzero count.
            XmlDocument report = Report("QaBroken.xml", ReportSwitch.State);

            Assert.Equal(new[] { "PathNotFound" }, Names(report, "/ConnectionReport/Issues/Issue[@Count != '0']/@Kind"));
        }
    }
}
