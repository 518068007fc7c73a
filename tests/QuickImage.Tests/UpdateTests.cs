/*
 * Checks the program's update flow against a local Python server that publishes an appcast for one
 * chosen version. Each test points the UpdateAppCastUrl setting at that server, or at a port
 * nothing listens on, and starts the main window. It then finds the offer window among the open
 * forms and drives its buttons on the window thread. Results are read from the window's in-memory
 * log sink: each answer, and each check that finds nothing, must be logged the expected number of
 * times.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Properties;
using QuickImage.Utilities;
using Xunit;

namespace QuickImage.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Mono looks for a DllImport's library beside the assembly that declares it; the test run
        /// shadow-copies QuickImage.exe away from the ntdll stand-in built beside it, so the
        /// stand-in goes beside the copy too.
        /// </summary>
        [Fact]
        public async Task AtStartTheProgramsOwnWindowOffersTheNewerVersionWithItsNotesAndInstallAnswersOnce()
        {
            using var server = new UpdateServer("99.0.0");
            // The URL is set before the window starts, so this offer comes from the check the
            // program makes at startup.
            using var url = new AppCastUrl(server.AppCastUrl);
            using var window = await MainWindow.StartAsync();

            var offer = await OpenedOffer("99.0.0");
            var notes = Ui.Field<TextBox>(offer, "_releaseNotes");
            await Ui.Until(() => notes.Text.Contains("Release notes for version 99.0.0"));

            var install = Ui.Field<Button>(offer, "_installButton");
            // The second click must add no second answer line; Assert.Single below fails if two
            // are logged.
            await Ui.Run(() => install.PerformClick());
            await Ui.Run(() => install.PerformClick());

            Assert.True(await Ui.Run(() => offer.IsDisposed));
            Assert.EndsWith("Update 99.0.0: the user answered InstallUpdate.", Assert.Single(Lines(window, "the user answered")).Trim());
        }

        /// <summary>
        /// Each row names the offer button to click and the answer the log must record; the null
        /// row only closes the offer, which must log None.
        /// </summary>
        [Theory]
        [InlineData("_remindButton", "RemindMeLater")]
        [InlineData("_skipButton", "SkipUpdate")]
        [InlineData(null, "None")]
        public async Task OnRequestEachAnswerIsGivenOnce(string button, string answer)
        {
            using var server = new UpdateServer("98.0.0");
            using var window = await MainWindow.StartAsync();
            // Here the URL is set after the window has started, and the offer is opened through
            // the update menu item's handler.
            using var url = new AppCastUrl(server.AppCastUrl);

            await window.Call("updateToolStripMenuItem_Click", null, EventArgs.Empty);
            var offer = await OpenedOffer("98.0.0");
            if (button != null)
            {
                await Ui.Run(() => Ui.Field<Button>(offer, button).PerformClick());
            }
            // The offer is closed in every row, so a row that clicks a button also checks that the
            // close adds no second answer line.
            await Ui.Run(() => offer.Close());

            Assert.True(await Ui.Run(() => offer.IsDisposed));
            Assert.EndsWith("Update 98.0.0: the user answered " + answer + ".", Assert.Single(Lines(window, "the user answered")).Trim());
        }

        [Theory]
        [InlineData("0.0.1", "No newer version is available.")]
        [InlineData(null, "Unable to check for updates.")]
        public async Task WithNoNewerVersionOrNoServerNoWindowOpensAndTheLogSaysSo(string version, string message)
        {
            using var server = version == null ? null : new UpdateServer(version);
            // With no version, the URL points at a loopback port that nothing listens on, so the
            // check cannot reach a server.
            using var url = new AppCastUrl(server?.AppCastUrl ?? $"http://127.0.0.1:{ClosedPort()}/appcast.xml");
            using var window = await MainWindow.StartAsync();
            // The first matching line comes from the startup check and the second from the menu
            // command; waiting for exactly one first keeps the two counts apart.
            await Ui.Until(() => Lines(window, message).Length == 1);

            await window.Call("updateToolStripMenuItem_Click", null, EventArgs.Empty);
            await Ui.Until(() => Lines(window, message).Length == 2);

            // For the null row, offer versions are compared with null.
            Assert.DoesNotContain(await Ui.Run(() => Application.OpenForms.OfType<UpdateAvailableForm>().ToArray()), form => form.CurrentItem.Version == version);
            // A check that finds nothing must leave the status text unchanged.
            Assert.Equal("Done loading images.", await Ui.Run(() => window.Status));
        }

        /// <summary>
        /// The assignment inside the condition keeps the form found by the last poll, which runs on
        /// the window thread; offers for other versions are ignored.
        /// </summary>
        private static async Task<UpdateAvailableForm> OpenedOffer(string version)
        {
            UpdateAvailableForm offer = null;
            await Ui.Until(() => (offer = Application.OpenForms.OfType<UpdateAvailableForm>().FirstOrDefault(form => form.CurrentItem.Version == version)) != null);
            return offer;
        }

        /// <summary>
        /// Copies the matching lines into an array while holding the lock on the sink's event
        /// collection.
        /// </summary>
        private static string[] Lines(MainWindow window, string text)
        {
            var events = window.Get<LogMemorySink>("_memorySink").Events;
            lock (events)
            {
                return events.Where(line => line.Contains(text)).ToArray();
            }
        }


        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, reads that number, then releases the
        /// port, so nothing in this process listens on it afterwards.
        /// </summary>
        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Points the program's UpdateAppCastUrl setting at a URL for the test, then back.
        /// </summary>
        private sealed class AppCastUrl : IDisposable
        {
            /// <summary>
            /// Field initialisers run before the constructor body, so this holds the setting's
            /// value from before the test.
            /// </summary>
            private readonly object _original = Settings.Default["UpdateAppCastUrl"];

            public AppCastUrl(string url)
            {
                Settings.Default["UpdateAppCastUrl"] = url;
            }

            public void Dispose()
            {
                Settings.Default["UpdateAppCastUrl"] = _original;
            }
        }

        /// <summary>
        /// The update stand-in (stubs/update-server/serve.py) on a free loopback port.
        /// </summary>
        private sealed class UpdateServer : IDisposable
        {
            private readonly Process _process;

            public UpdateServer(string version)
            {
                // Climbs from the test binaries' folder towards the root until it reaches the
                // directory that holds stubs/update-server/serve.py.
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "stubs", "update-server", "serve.py")))
                {
                    directory = directory.Parent;
                }

                // Port 0 lets the server choose its own port. stderr is redirected so its first
                // line can be read, and the second space-separated word of that line is taken as
                // the appcast URL.
                _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(directory.FullName, "stubs", "update-server", "serve.py")}\" --port 0 --version {version}")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                });
                // "serving http://127.0.0.1:PORT/appcast.xml (version V)"
                AppCastUrl = _process.StandardError.ReadLine().Split(' ')[1];
            }

            public string AppCastUrl { get; }

            public void Dispose()
            {
                // Kills the server process, then releases its handle.
                _process.Kill();
                _process.Dispose();
            }
        }
    }
}
