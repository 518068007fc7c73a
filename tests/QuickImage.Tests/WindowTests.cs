/*
 * Drives the main window through whole features: saving and loading the configuration, the log
 * viewer, the about box, restoring the layout through the form tracker, and quitting during an
 * import. Tests that touch files in the user application directory wrap themselves in KeptFiles,
 * which snapshots the matching files first and restores them on dispose. Values in windows are
 * read and set through Ui.Run, and private handlers are invoked through MainWindow.Call, as the
 * menu would invoke them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Database;
using QuickImage.Utilities;
using Xunit;

namespace QuickImage.Tests
{
    public class WindowTests
    {
        [Fact]
        public async Task SettingsChangedInTheGridAreSavedASecondAfterClosingAndLoadedAtTheNextStart()
        {
            // The configuration file is deleted so the first start sees defaults; KeptFiles
            // restores any earlier file afterwards.
            using var keep = new KeptFiles("QuickImage.xml", "SettingsForm*.json");
            File.Delete(Constants.ConfigurationFile);
            using (var window = await MainWindow.StartAsync())
            {
                Assert.False(await Ui.Run(() => window.Form.Configuration.InboundDragDrop.CopyOnDragDrop));
                await window.Call("settingsToolStripMenuItem_Click", null, EventArgs.Empty);
                var settings = window.Get<SettingsForm>("_settingsForm");
                // SetInGrid edits through the grid entry itself, so whatever the grid does after a
                // user edit also runs here.
                await Ui.Run(() => SetInGrid(settings, "InboundDragDrop", "CopyOnDragDrop", true));

                // Closing and checking in one Run shows the file is still absent the moment the
                // window closes; the save comes later.
                Assert.False(await Ui.Run(() =>
                {
                    settings.Close();
                    return File.Exists(Constants.ConfigurationFile);
                }));
                // Closing also clears the main window's reference to the settings window.
                Assert.Null(window.Get<SettingsForm>("_settingsForm"));
                // Until's 30-second limit bounds how long the later save may take.
                await Ui.Until(() => File.Exists(Constants.ConfigurationFile));
            }

            // The second start must read the saved value back from the file.
            using (var window = await MainWindow.StartAsync())
            {
                Assert.True(await Ui.Run(() => window.Form.Configuration.InboundDragDrop.CopyOnDragDrop));
            }
        }

        [Fact]
        public async Task AnUnchangedSettingsWindowSavesNothing()
        {
            using var keep = new KeptFiles("QuickImage.xml", "SettingsForm*.json");
            File.Delete(Constants.ConfigurationFile);
            using var window = await MainWindow.StartAsync();

            await window.Call("settingsToolStripMenuItem_Click", null, EventArgs.Empty);
            await Ui.Run(() => window.Get<SettingsForm>("_settingsForm").Close());
            // Waiting 2.5 seconds leaves time for any save that follows the close to write the
            // file before the check.
            await Task.Delay(2500);

            Assert.False(File.Exists(Constants.ConfigurationFile));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<Configuration><InboundDragDrop>")]
        public async Task AMissingOrUnreadableConfigurationGivesTheDefaults(string content)
        {
            using var keep = new KeptFiles("QuickImage.xml");
            File.Delete(Constants.ConfigurationFile);
            // The null row leaves no file; the other row writes XML cut off mid-element, which
            // cannot be parsed.
            if (content != null)
            {
                File.WriteAllText(Constants.ConfigurationFile, content);
            }

            // LoadConfiguration is private and static, so it is invoked by reflection without a
            // window; the result is cast to its task type and awaited.
            var load = (Task<Configuration.Configuration>)typeof(Form1).GetMethod("LoadConfiguration", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var configuration = await load;

            // Defaults are judged against a freshly built Configuration, whose image format list
            // must equal the loaded one.
            Assert.Equal(new Configuration.Configuration().SupportedFormats.Images.Image, configuration.SupportedFormats.Images.Image);
            Assert.False(configuration.InboundDragDrop.CopyOnDragDrop);
        }

        [Fact]
        public async Task ViewLogsShowsTheLinesSoFarAndNewOnesInOneWindow()
        {
            using var keep = new KeptFiles("ViewLogsForm*.json");
            using var window = await MainWindow.StartAsync();
            // Logged before the log window exists, so it can only appear as an earlier line.
            Serilog.Log.Information("before the window {Mark}", "log-mark-1");

            await window.Call("viewLogsToolStripMenuItem_Click", null, EventArgs.Empty);
            var logs = window.Get<ViewLogsForm>("_viewLogsForm");
            var text = Ui.Field<TextBox>(logs, "textBox1");
            await Ui.Until(() => text.Text.Contains("[INF] before the window log-mark-1"));

            // Logged from a thread-pool thread while the window is open, so it must reach the text
            // box from outside the window thread.
            await Task.Run(() => Serilog.Log.Warning("from another thread {Mark}", "log-mark-2"));
            await Ui.Until(() => text.Text.Contains("[WRN] from another thread log-mark-2"));

            // A second menu click must reuse the open window, and only one log window may be open.
            await window.Call("viewLogsToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.Same(logs, window.Get<ViewLogsForm>("_viewLogsForm"));
            Assert.Single(await Ui.Run(() => Application.OpenForms.OfType<ViewLogsForm>().ToArray()));

            // After the window closes, its field is cleared and the next click builds a new
            // window, which again shows earlier lines, including the one logged from another
            // thread.
            await Ui.Run(() => logs.Close());
            Assert.Null(window.Get<ViewLogsForm>("_viewLogsForm"));
            await window.Call("viewLogsToolStripMenuItem_Click", null, EventArgs.Empty);
            var again = window.Get<ViewLogsForm>("_viewLogsForm");
            Assert.NotSame(logs, again);
            Assert.Contains("log-mark-2", await Ui.Run(() => Ui.Field<TextBox>(again, "textBox1").Text));
            await Ui.Run(() => again.Close());
        }

        [Fact]
        public async Task ViewLogsOpenedWhileAnotherThreadLogsShowsEachLineOnce()
        {
            using var keep = new KeptFiles("ViewLogsForm*.json");
            using var window = await MainWindow.StartAsync();
            // 2000 lines are logged first, so opening the window has a backlog to load while new
            // lines keep arriving.
            for (var i = 0; i < 2000; i++)
            {
                Serilog.Log.Debug("before the window {Number}", i);
            }
            using var opened = new CancellationTokenSource();
            var logging = Task.Run(() =>
            {
                var count = 0;
                for (; !opened.IsCancellationRequested; count++)
                {
                    Serilog.Log.Debug("while the window opens {Number}", count);
                    Thread.Sleep(1);
                }
                return count;
            });

            // Cancelling in finally stops the logging task even if opening the window throws.
            try
            {
                await window.Call("viewLogsToolStripMenuItem_Click", null, EventArgs.Empty);
            }
            finally
            {
                opened.Cancel();
            }
            var expected = 2000 + await logging;

            // Mono may run lines posted from another thread in another order than they came.
            var text = Ui.Field<TextBox>(window.Get<ViewLogsForm>("_viewLogsForm"), "textBox1");
            string[] lines = null;
            // Both messages contain " the window ", so backlog and live lines are counted
            // together. The assertions then require exactly the expected count with no repeats.
            // Because every line carries its own number, a line shown twice or a line lost each
            // fails the test.
            await Ui.Until(() => (lines = text.Text.Split('\n').Where(line => line.Contains(" the window ")).ToArray()).Length >= expected);
            Assert.Equal(expected, lines.Length);
            Assert.Equal(expected, lines.Distinct().Count());
            await Ui.Run(() => window.Get<ViewLogsForm>("_viewLogsForm").Close());
        }

        [Fact]
        public async Task LinesLoggedFromSeveralThreadsAtOnceAreAllKept()
        {
            // Uses a logger of its own rather than the program's, so only the 4 x 5000 = 20000
            // lines written here reach the sink.
            var sink = new LogMemorySink();
            var logger = new Serilog.LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();

            await Task.WhenAll(Enumerable.Range(0, 4).Select(thread => Task.Run(() =>
            {
                for (var i = 0; i < 5000; i++)
                {
                    logger.Information("{Thread} {Number}", thread, i);
                }
            })));

            Assert.Equal(20000, sink.Events.Count);
        }

        [Fact]
        public async Task AboutShowsNameAndVersionInOneWindow()
        {
            using var window = await MainWindow.StartAsync();

            await window.Call("aboutToolStripMenuItem_Click", null, EventArgs.Empty);
            var about = window.Get<AboutForm>("_aboutForm");
            Assert.True(await Ui.Run(() => about.Visible));
            Assert.Equal("QuickImage", await Ui.Run(() => Ui.Field<Label>(about, "productLabel").Text));
            Assert.Equal("Version " + typeof(Form1).Assembly.GetName().Version, await Ui.Run(() => Ui.Field<Label>(about, "versionLabel").Text));

            // A second click reuses the open window; the OK button closes it and clears the field,
            // and the next click creates a new one.
            await window.Call("aboutToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.Same(about, window.Get<AboutForm>("_aboutForm"));

            await Ui.Run(() => Ui.Field<Button>(about, "okButton").PerformClick());
            Assert.Null(window.Get<AboutForm>("_aboutForm"));
            await window.Call("aboutToolStripMenuItem_Click", null, EventArgs.Empty);
            var again = window.Get<AboutForm>("_aboutForm");
            Assert.NotSame(about, again);
            await Ui.Run(() => again.Close());
        }

        [Fact]
        public async Task TheLayoutIsRestoredAtTheNextStart()
        {
            using var keep = new KeptFiles("Form1*.json");
            var bounds = new Rectangle(70, 50, 900, 640);
            // Dispose closes the window at the end of the block, and the second start must bring
            // back each changed value.
            using (var window = await MainWindow.StartAsync())
            {
                await Ui.Run(() =>
                {
                    var form = window.Form;
                    form.WindowState = FormWindowState.Normal;
                    form.Bounds = bounds;
                    window.Get<TabControl>("tabControl1").SelectedIndex = 1;
                    window.Get<SplitContainer>("splitContainer3").SplitterDistance = 400;
                    window.Get<RadioButton>("radioButton2").Checked = true;
                    window.Get<CheckBox>("checkBox1").Checked = true;
                    window.Get<CheckBox>("checkBox3").Checked = true;
                });
            }

            using (var window = await MainWindow.StartAsync())
            {
                Assert.Equal(bounds, await Ui.Run(() => window.Form.Bounds));
                Assert.Equal(1, await Ui.Run(() => window.Get<TabControl>("tabControl1").SelectedIndex));
                Assert.Equal(400, await Ui.Run(() => window.Get<SplitContainer>("splitContainer3").SplitterDistance));
                Assert.True(await Ui.Run(() => window.Get<RadioButton>("radioButton2").Checked));
                // Restoring radioButton2 must also restore the form's search type field to Any.
                Assert.Equal(QuickImageSearchType.Any, await Ui.Run(() => window.Get<QuickImageSearchType>("_quickImageSearchType")));
                // checkBox2 was never touched and must stay unchecked.
                Assert.Equal(new[] { true, false, true }, await Ui.Run(() => new[] { "checkBox1", "checkBox2", "checkBox3" }.Select(name => window.Get<CheckBox>(name).Checked).ToArray()));
            }
        }

        [Fact]
        public async Task AMaximisedWindowKeepsItsLastNormalBounds()
        {
            // Without a window manager Mono cannot maximise a shown window, so the window here is
            // one that is not shown yet; the rule is the one every tracked form has.
            using var keep = new KeptFiles("MaximisedProbe*.json");
            await Ui.Run(() =>
            {
                using var form = new Form { Name = "MaximisedProbe", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(80, 60, 880, 620) };
                // The first Persist stores the normal bounds. The second runs after the bounds
                // change and the maximise, and the tracker is expected to keep the earlier normal
                // bounds along with the maximised state.
                JotFormTracker.Tracker.Persist(form);
                form.Bounds = new Rectangle(0, 0, 1280, 800);
                form.WindowState = FormWindowState.Maximized;
                JotFormTracker.Tracker.Persist(form);
            });

            using var restored = await Ui.Run(() =>
            {
                // A new form with the same name reads, when tracked, what was stored under that
                // name.
                var form = new Form { Name = "MaximisedProbe", StartPosition = FormStartPosition.Manual };
                JotFormTracker.Tracker.Track(form);
                return form;
            });
            Assert.Equal(FormWindowState.Maximized, await Ui.Run(() => restored.WindowState));
            // The 0,0,1280,800 bounds set before maximising must not be the ones restored.
            Assert.Equal(new Rectangle(80, 60, 880, 620), await Ui.Run(() => restored.Bounds));
        }

        [Fact]
        public async Task QuitCancelsTheRunningImportAndClosesTheWindow()
        {
            using var keep = new KeptFiles("Form1*.json");
            using var folder = new TestFolder();
            // Makes 120 JPEG files, each a different colour: i = 0 gives RGB 0,255,90 and i = 119
            // gives 238,17,90, all within 0 to 255.
            var files = Enumerable.Range(0, 120).Select(i => folder.Image($"quit{i}.jpg", Color.FromArgb(i * 2, 255 - i * 2, 90), System.Drawing.Imaging.ImageFormat.Jpeg)).ToArray();
            // Not in a using block, because quitting closes the form itself.
            var window = await MainWindow.StartAsync();
            // Read before quitting; as a copy of the source's token, it still reports the later
            // cancellation.
            var cancellation = window.Get<CancellationToken>("_cancellationToken");

            // The import starts without being awaited, so the quit can happen while it runs.
            var load = window.Call("LoadFilesAsync", new[] { folder.Path }, window.Get<MagicMime>("_magicMime"), cancellation);
            // Waits until at least one file is in the list, so the import is known to be under
            // way.
            await Ui.Until(() => files.Any(window.Images.Items.ContainsKey));
            await window.Call("quitToolStripMenuItem_Click", null, EventArgs.Empty);

            Assert.True(cancellation.IsCancellationRequested);
            Assert.True(await Ui.Run(() => window.Form.IsDisposed));
            // The import must end within 30 seconds of quitting; otherwise WhenAny returns the
            // delay task and the assertion fails.
            Assert.Same(load, await Task.WhenAny(load, Task.Delay(30000)));
            var imported = 0;
            var database = new QuickImageDatabase(CancellationToken.None);
            foreach (var file in files)
            {
                imported += await database.ExistsAsync(file, CancellationToken.None) ? 1 : 0;
            }
            // Between 1 and 119 imported files means the import had started and was stopped before
            // the last file.
            Assert.InRange(imported, 1, files.Length - 1);
        }

        /// <summary>
        /// Edits one value the way the grid does when the user picks or types it.
        /// </summary>
        private static void SetInGrid(SettingsForm settings, string group, string property, object value)
        {
            // Climbs from the selected item to the grid's root, then searches the whole tree for
            // the property under the named group.
            var grid = Ui.Field<PropertyGrid>(settings, "propertyGrid1");
            var root = grid.SelectedGridItem;
            while (root.Parent != null)
            {
                root = root.Parent;
            }

            var entry = Flatten(root).First(item => item.Label == property && item.Parent.Label == group);
            var arguments = new object[] { value, null };
            // SetValue is found on the entry's runtime type by its (object, out string) signature.
            // The out value comes back in arguments[1] and becomes the failure message when the
            // call returns false. Callers run this on the window thread through Ui.Run.
            Assert.True((bool)entry.GetType().GetMethod("SetValue", new[] { typeof(object), typeof(string).MakeByRefType() }).Invoke(entry, arguments), (string)arguments[1]);
        }

        /// <summary>
        /// Lists an item and then all its descendants, depth first.
        /// </summary>
        private static IEnumerable<GridItem> Flatten(GridItem item) => new[] { item }.Concat(item.GridItems.Cast<GridItem>().SelectMany(Flatten));


        /// <summary>
        /// Puts the user application directory's matching files back as they were, since the test
        /// run shares that directory.
        /// </summary>
        private sealed class KeptFiles : IDisposable
        {
            private readonly string[] _patterns;
            private readonly Dictionary<string, byte[]> _files;

            /// <summary>
            /// Creates the directory if needed so GetFiles works, then keeps each matching file's
            /// bytes by path. Patterns that match the same file would make ToDictionary throw on
            /// the duplicate key.
            /// </summary>
            public KeptFiles(params string[] patterns)
            {
                Directory.CreateDirectory(Constants.UserApplicationDirectory);
                _patterns = patterns;
                _files = Matching().ToDictionary(file => file, File.ReadAllBytes);
            }

            private IEnumerable<string> Matching() => _patterns.SelectMany(pattern => Directory.GetFiles(Constants.UserApplicationDirectory, pattern));

            public void Dispose()
            {
                // Files that match now but were absent at the snapshot are deleted; then every
                // kept file is rewritten, which also restores any the test changed or deleted.
                foreach (var file in Matching().Where(file => !_files.ContainsKey(file)))
                {
                    File.Delete(file);
                }

                foreach (var file in _files)
                {
                    File.WriteAllBytes(file.Key, file.Value);
                }
            }
        }
    }
}
