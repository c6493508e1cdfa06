/*
 * Drives the connection prompt dialog through the provider with the Manual.xml configuration, and
 * answers each dialog from code. Operator.Answer must be called before the call that opens the
 * dialog. It starts a WinForms timer that ticks every 50 ms, but only while a message loop runs,
 * such as the dialog's own. On a tick it finds the visible ConnectionPromptDialog, records its
 * controls and sets its DialogResult to close it. Check runs after the blocking call returns,
 * fails if no dialog was seen and rethrows any error caught while reading the controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Agilent.TMAdapters.Services.Station.Design;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Xunit;

namespace Agilent.TMAdapters.Standard.Tests
{
    public class ConnectionPromptDialogTests
    {
        [Fact]
        public void TheOperatorConfirmsOrIgnoresTheManualConnectionInTheDialog()
        {
            using (TestFolder folder = ConnectionProviderTests.StationFolder("Manual.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                // The 8 by 6 bitmap written as Cable.png is the graphic the dialog is expected to
                // load; its path and size are compared with the PictureBox below.
                using (Bitmap graphic = new Bitmap(8, 6))
                    graphic.Save(folder.File("Cable.png"));
                ConnectionModule fixture = Fixture(host);
                Path p1 = fixture.GetPath("P1");

                // Moving the first dialog to (40, 30) and later comparing second.Bounds with
                // first.Bounds checks that the next dialog opens where the operator left the
                // first.
                Operator first = Operator.Answer(DialogResult.OK, new Point(40, 30));
                fixture.Connect("P1");

                first.Check();
                Assert.Equal("Connect the cable to the DUT", first.Text);
                Assert.Equal(folder.File("Cable.png"), first.GraphicFile);
                Assert.Equal(new Size(8, 6), first.GraphicSize);
                Assert.False(first.FailShown);
                Assert.False(host.Provider.ConnectionPromptDialogController.ConnectionIgnored);
                Assert.Equal(ConnectionStatus.Connected, p1.Status);

                // Answering Ignore to a failure that may be ignored (false) is expected to set
                // ConnectionIgnored and leave P1 as NotConnectedIgnored.
                Operator second = Operator.Answer(DialogResult.Ignore, null);
                host.Service.ConnectionFailed(fixture, "Cable loose", false);

                second.Check();
                Assert.True(second.FailShown);
                Assert.Equal("Cable loose", second.FailMessage);
                Assert.Equal(first.Bounds, second.Bounds);
                Assert.True(host.Provider.ConnectionPromptDialogController.ConnectionIgnored);
                Assert.Equal(ConnectionStatus.NotConnectedIgnored, p1.Status);
            }
        }

        [Fact]
        public void AFailureThatMayNotBeIgnoredDisablesIgnore()
        {
            using (TestFolder folder = ConnectionProviderTests.StationFolder("Manual.xml"))
            using (ConnectionHost host = new ConnectionHost())
            {
                using (Bitmap graphic = new Bitmap(8, 6))
                    graphic.Save(folder.File("Cable.png"));
                ConnectionModule fixture = Fixture(host);
                // This answer is never checked; it only clears the connect prompt so that the
                // failure below can be tested.
                Operator.Answer(DialogResult.OK, null);
                fixture.Connect("P1");

                Operator answer = Operator.Answer(DialogResult.OK, null);
                // With true the ignore button is expected to be disabled, and OK leaves P1
                // Connected.
                host.Service.ConnectionFailed(fixture, "Fixture open", true);

                answer.Check();
                Assert.False(answer.IgnoreEnabled);
                Assert.Equal(ConnectionStatus.Connected, fixture.GetPath("P1").Status);
            }
        }

        private static ConnectionModule Fixture(ConnectionHost host)
        {
            // The {TmDeveloperData} prefix resolves to the folder that StationFolder set, so the
            // test must create that folder first.
            host.Provider.ConfigurationFile = @"{TmDeveloperData}\Manual.xml";
            Test test = host.Requestor<Test>();
            host.Service.Initialize(test, "Idle");
            return (ConnectionModule)host.Service.GetConnection(test, "Fixture", typeof(ConnectionModule));
        }

        /// <summary>Answers the next connection prompt dialog from code once it is open (found among the
        /// application's open forms), after recording what it shows.</summary>
        private sealed class Operator
        {
            public string Text, GraphicFile, FailMessage;
            public Size GraphicSize;
            public bool FailShown, IgnoreEnabled;
            public Rectangle Bounds;
            private Exception m_error;
            private bool m_answered;

            /// <summary>
            /// Each call makes its own timer, and the returned Operator is filled in later, from
            /// inside the tick.
            /// </summary>
            public static Operator Answer(DialogResult answer, Point? moveTo)
            {
                Operator op = new Operator();
                Timer timer = new Timer();
                timer.Interval = 50;
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // Only a visible dialog is read, so its controls are inspected once it is
                        // shown.
                        if (form is ConnectionPromptDialog && form.Visible)
                        {
                            // Disposing the timer first stops further ticks, so any later dialog
                            // is left for the next Operator.
                            timer.Dispose();
                            op.Read(form, moveTo);
                            // m_answered is set even when Read caught an error, so Check reports
                            // that error rather than a missing dialog.
                            op.m_answered = true;
                            form.DialogResult = answer;
                            return;
                        }
                    }
                };
                timer.Start();
                return op;
            }

            public void Check()
            {
                Assert.True(m_answered, "No connection prompt dialog was shown.");
                if (m_error != null)
                    throw m_error;
            }

            /// <summary>
            /// Errors are caught because an exception thrown in a timer tick would reach the
            /// message loop, not the test; Check rethrows them on the test's side.
            /// </summary>
            private void Read(Form form, Point? moveTo)
            {
                try
                {
                    // The move comes before Bounds is read, so Bounds holds the new location.
                    if (moveTo.HasValue)
                        form.Location = moveTo.Value;
                    Bounds = form.Bounds;
                    Text = Find(form, "promptText").Text;
                    PictureBox graphic = (PictureBox)Find(form, "graphic");
                    GraphicFile = graphic.ImageLocation;
                    // Size.Empty stands for a dialog that loaded no image.
                    GraphicSize = graphic.Image == null ? Size.Empty : graphic.Image.Size;
                    FailShown = Find(form, "failMessage").Visible;
                    FailMessage = Find(form, "failMessage").Text;
                    IgnoreEnabled = Find(form, "ignoreButton").Enabled;
                }
                catch (Exception e)
                {
                    m_error = e;
                }
            }

            private static Control Find(Form form, string name)
            {
                // The true argument searches nested controls too; if no control has the name,
                // indexing [0] throws, and Read catches that.
                return form.Controls.Find(name, true)[0];
            }
        }
    }
}
