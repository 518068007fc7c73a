/*
 * Sets up the main window's shared state and holds helpers for configuration, updates, thumbnails,
 * sorting, tags and file search. The constructor creates one form-wide cancellation token and
 * points the global logger at an in-memory sink. It also creates a task scheduler and progress
 * objects on the form's thread, so work finishing elsewhere reports back there. Configuration is
 * read and written as XML, with errors logged rather than thrown. SearchDirectory feeds a buffer
 * block that GetFilesAsync drains, and typed tags pass through the _tagInput buffer to
 * AddTagsState.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.WindowsAPICodePack.Dialogs;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using QuickImage.Database;
using QuickImage.ImageListViewSorters;
using QuickImage.Properties;
using QuickImage.Utilities;
using QuickImage.Utilities.Serialization.Comma_Separated_Values;
using Serilog;

namespace QuickImage
{
    /// <summary>
    /// Main window.
    /// </summary>
    public partial class Form1 : Form
    {
        private readonly Mutex _mutex;
        /// <summary>
        /// Source of the form-wide token. The database, tag operations, searches and drag and drop
        /// stages shown here all take this token, so cancelling it stops them together.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly CancellationToken _cancellationToken;
        private readonly SemaphoreSlim _imageListViewLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keeps log events in memory; the constructor makes it the only sink of the global logger.
        /// </summary>
        private readonly LogMemorySink _memorySink = new LogMemorySink();
        private readonly QuickImageDatabase _quickImageDatabase;
        private readonly MagicMime _magicMime;
        private readonly TagManager _tagManager;
        private readonly ImageTool _imageTool = new ImageTool();
        private readonly TaskScheduler _formTaskScheduler;
        private readonly Progress<ImageListViewItemProgress<ListViewItem>> _listViewItemProgress;
        private readonly Progress<ImageListViewItemProgress<(ListViewItem, Database.QuickImage)>> _quickImageListViewProgress;
        private readonly ConcurrentDictionary<string, ListViewGroup> _imageListViewGroupDictionary = new ConcurrentDictionary<string, ListViewGroup>();
        private readonly ConcurrentDictionary<string, ListViewItem> _searchStore = new ConcurrentDictionary<string, ListViewItem>();
        private readonly AutoCompleteStringCollection _tagAutoCompleteStringCollection = new AutoCompleteStringCollection();
        /// <summary>
        /// Hand-off between the tag text box and AddTagsState: Enter posts each parsed tag here,
        /// and Run takes everything queued at that moment in one batch.
        /// </summary>
        private readonly BufferBlock<string> _tagInput = new BufferBlock<string>();
        private readonly ScheduledContinuation _searchScheduledContinuation = new ScheduledContinuation();
        /// <summary>
        /// AddTagsState schedules tag list sorts through it with a one-second delay after each
        /// checked or added tag.
        /// </summary>
        private readonly ScheduledContinuation _sortScheduledContinuation = new ScheduledContinuation();
        private readonly ScheduledContinuation _changedConfigurationContinuation = new ScheduledContinuation();
        private readonly Random _random = new Random();
        private QuickImageSearchType _quickImageSearchType = QuickImageSearchType.All;
        private QuickImageSearchParameters _quickImageSearchParameters = QuickImageSearchParameters.None;
        private CancellationTokenSource _searchCancellationTokenSource;
        private CancellationToken _searchCancellationToken;
        private CancellationToken _combinedSearchSelectionCancellationToken;
        private CancellationTokenSource _selectionCancellationTokenSource;
        private CancellationToken _combinedSelectionCancellationToken;
        private AboutForm _aboutForm;
        private EditorForm _editorForm;
        private SettingsForm _settingsForm;
        private PreviewForm _previewForm;
        private ViewLogsForm _viewLogsForm;

        public Form1(Mutex mutex)
        {
            _mutex = mutex;
            _cancellationToken = _cancellationTokenSource.Token;
            // The combined tokens start as the form-wide token, so code that reads them before any
            // search or selection source exists still gets a token that the form's cancellation
            // reaches.
            _combinedSearchSelectionCancellationToken = _cancellationToken;
            _combinedSelectionCancellationToken = _cancellationToken;

            // Replaces the process-wide Serilog logger: from Debug level up, every Log call in
            // this class, static helpers included, lands in the memory sink.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(_memorySink).CreateLogger();

            InitializeComponent();

            // The form's controls exist now, so the current synchronization context is the form's
            // and progress reports and form-scheduled blocks run on its thread.
            _formTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // ProgressChanged handlers are attached per operation rather than here, for example by
            // BalanceTags and AddTagsState.Run.
            _listViewItemProgress = new Progress<ImageListViewItemProgress<ListViewItem>>();
            _quickImageListViewProgress = new Progress<ImageListViewItemProgress<(ListViewItem, Database.QuickImage)>>();

            var fileMutex = new FileMutex();
            _magicMime = new MagicMime(fileMutex);
            _tagManager = new TagManager(fileMutex);
            _quickImageDatabase = new QuickImageDatabase(_cancellationToken);
        }

        /// <summary>
        /// Starts as the defaults. The drag and drop helpers read this property on every call, so
        /// assigning a new instance affects items processed afterwards.
        /// </summary>
        public Configuration.Configuration Configuration { get; set; } = new Configuration.Configuration();

        /// <summary>
        /// Reads the configuration file in the user application directory; the defaults when there
        /// is none or it cannot be read.
        /// </summary>
        private static async Task<Configuration.Configuration> LoadConfiguration()
        {
            try
            {
                // A missing file is not treated as an error: defaults come back and nothing is
                // logged.
                if (!File.Exists(Constants.ConfigurationFile))
                {
                    return new Configuration.Configuration();
                }

                using var fileStream = new FileStream(Constants.ConfigurationFile, FileMode.Open, FileAccess.Read);
                using var memoryStream = new MemoryStream();
                await fileStream.CopyToAsync(memoryStream);
                // The copy leaves the memory stream at its end; resetting Position to 0 lets the
                // serializer read the XML from the start.
                memoryStream.Position = 0;
                return (Configuration.Configuration)new XmlSerializer(typeof(Configuration.Configuration)).Deserialize(memoryStream);
            }
            catch (Exception exception)
            {
                // Any failure is logged and answered with defaults, whether it is an unreadable
                // file, malformed XML or a root of another type failing the cast, so the caller
                // always gets a configuration.
                Log.Error(exception, "Unable to load configuration.");
                return new Configuration.Configuration();
            }
        }

        private static async Task SaveConfiguration(Configuration.Configuration configuration)
        {
            try
            {
                Directory.CreateDirectory(Constants.UserApplicationDirectory);
                using var memoryStream = new MemoryStream();
                // Serializing into memory first means an XML error ends the save before
                // CopyFileAsync runs.
                new XmlSerializer(typeof(Configuration.Configuration)).Serialize(memoryStream, configuration);
                memoryStream.Position = 0;
                // With CancellationToken.None, cancelling the form does not interrupt a save once
                // the copy has started.
                await Miscellaneous.CopyFileAsync(memoryStream, Constants.ConfigurationFile, CancellationToken.None);
            }
            catch (Exception exception)
            {
                // Errors are only logged; the caller cannot tell a failed save from a successful
                // one.
                Log.Error(exception, "Unable to save configuration.");
            }
        }

        /// <summary>
        /// Reads the appcast named in the settings and offers the newer versions in the program's
        /// own update window; the user's answer is logged.
        /// </summary>
        private async Task PerformUpgrade()
        {
            try
            {
                var sparkle = new SparkleUpdater(Settings.Default.UpdateAppCastUrl, null)
                {
                    UIFactory = new UpdateUIFactory(Icon)
                };
                // The null-conditional keeps a missing UpdateItem from throwing; the handler only
                // writes to the log.
                sparkle.UserRespondedToUpdate += (sender, e) => Log.Information("Update {Version}: the user answered {Result}.", e.UpdateItem?.Version, e.Result);

                // The quiet check shows no window itself. Only an UpdateAvailable status leads to
                // the update window below; any other status just logs.
                var updateInfo = await sparkle.CheckForUpdatesQuietly();
                if (updateInfo.Status != UpdateStatus.UpdateAvailable)
                {
                    Log.Information("No newer version is available.");
                    return;
                }

                sparkle.ShowUpdateNeededUI(updateInfo.Updates);
            }
            catch (Exception exception)
            {
                // Appcast, network and window errors are all logged and swallowed, so a failed
                // check never reaches the caller.
                Log.Error(exception, "Unable to check for updates.");
            }
        }

        /// <summary>
        /// Draws the image centred and scaled to fit into a bitmap of the given size.
        /// </summary>
        internal static Task<Bitmap> CreateThumbnail(Stream stream, int width, int height, CancellationToken cancellationToken)
        {
            // The decoding and drawing run on the thread pool, and the token only stops the work
            // if it is cancelled before the task starts. The stream is left open, and the caller
            // owns the returned bitmap.
            return Task.Run(() =>
            {
                using var image = Image.FromStream(stream);
                // One scale for both sides keeps the aspect ratio. Example: a 400x200 image in
                // 100x100 gives scale min(0.25, 0.5) = 0.25, a 100x50 picture drawn at (0, 25).
                // Smaller images are enlarged: 50x50 in 100x100 gives scale 2.
                var scale = Math.Min((float)width / image.Width, (float)height / image.Height);
                // Math.Max keeps very thin images at least one pixel wide and tall. Example:
                // 1000x1 in 100x100 gives a height of (int)0.1 = 0, which is raised to 1.
                var thumbnailWidth = Math.Max(1, (int)(image.Width * scale));
                var thumbnailHeight = Math.Max(1, (int)(image.Height * scale));
                // The bitmap always has the full requested size; the Clear below fills the margins
                // left around the centred picture.
                var thumbnail = new Bitmap(width, height);
                using var graphics = Graphics.FromImage(thumbnail);
                // The catalogue keeps thumbnails as BMP, which has no transparency.
                graphics.Clear(SystemColors.Window);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, (width - thumbnailWidth) / 2, (height - thumbnailHeight) / 2, thumbnailWidth, thumbnailHeight);
                return thumbnail;
            }, cancellationToken);
        }

        private async Task SortImageListView(IComparer comparer)
        {
            // The perception sorter's hashes are awaited before the sorter is installed and Sort
            // runs, and the status label shows the wait.
            if (comparer is PerceptionImageListViewItemSorter perceptionSorter)
            {
                toolStripStatusLabel1.Text = "Reading image hashes...";
                await perceptionSorter.LoadAsync();
            }

            imageListView.BeginUpdate();
            imageListView.ListViewItemSorter = comparer;
            imageListView.Sort();
            imageListView.EndUpdate();
            toolStripStatusLabel1.Text = "Images sorted.";
        }

        /// <summary>
        /// Gives every item the union of the items' tags.
        /// </summary>
        private async Task BalanceTags(IReadOnlyList<ListViewItem> items)
        {
            // Pass one: GetTags reports each item's tags to the collector, which unions them. Pass
            // two: AddTags gives that union to every item. Example: items tagged {a, b} and {b, c}
            // both end with {a, b, c}.
            var tagCollector = new TagCollector();
            await GetTags(items, tagCollector, _cancellationToken);

            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            // The bar has one step per item for the AddTags pass, whose reports reach
            // OnSyncTagListView through _listViewItemProgress.
            toolStripProgressBar1.Maximum = items.Count;
            toolStripProgressBar1.Value = 0;
            toolStripStatusLabel1.Text = "Balancing tags...";
            _listViewItemProgress.ProgressChanged += OnSyncTagListView;
            await AddTags(items, tagCollector.Tags, _magicMime, _listViewItemProgress, _cancellationToken);
        }

        /// <summary>
        /// Report runs directly in the reporting code rather than being posted to a synchronization
        /// context as Progress&lt;T&gt; does. Only success reports add tags, and the set drops
        /// duplicates.
        /// </summary>
        private sealed class TagCollector : IProgress<ImageListViewItemProgress<ListViewItem>>
        {
            public readonly HashSet<string> Tags = new HashSet<string>();

            public void Report(ImageListViewItemProgress<ListViewItem> value)
            {
                if (value is ImageListViewItemProgressSuccess<ListViewItem> success)
                {
                    Tags.UnionWith(success.Tags);
                }
            }
        }

        /// <summary>
        /// Sends the entry, or every file in the folder tree below it, when its type is supported.
        /// </summary>
        private static async Task SearchDirectory(string entry, Configuration.Configuration configuration, MagicMime magicMime, BufferBlock<string> bufferBlock, CancellationToken cancellationToken)
        {
            try
            {
                // A directory is walked lazily through all its subdirectories, while a file entry
                // is checked alone. A missing entry makes GetAttributes throw into the outer
                // catch, leaving the sequence empty.
                var files = File.GetAttributes(entry).HasFlag(FileAttributes.Directory)
                    ? Directory.EnumerateFiles(entry, "*", SearchOption.AllDirectories)
                    : new[] { entry };

                foreach (var file in files)
                {
                    string mimeType = null;
                    try
                    {
                        // A failure to identify one file is logged and leaves its type null for
                        // the support check, so the walk goes on with the next file.
                        mimeType = await magicMime.GetMimeType(file, cancellationToken);
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "Unable to identify file.");
                    }

                    if (configuration.SupportedFormats.IsSupported(mimeType))
                    {
                        // With the default unbounded block, SendAsync accepts at once; the token
                        // can still cancel it.
                        await bufferBlock.SendAsync(file, cancellationToken);
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors raised by the enumeration itself, and cancellation, end the whole walk
                // here and are logged.
                Log.Error(exception, "Unable to search {Entry}.", entry);
            }
            finally
            {
                // Completing in finally is what ends GetFilesAsync. OutputAvailableAsync returns
                // false only once the block is completed and empty, so without this the consumer
                // would wait indefinitely.
                bufferBlock.Complete();
            }
        }

        private void tagTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            e.SuppressKeyPress = true;
            // Each parsed value is trimmed and blank values are dropped, so stray spaces or empty
            // entries between separators add no tags.
            var tags = new Csv(tagTextBox.Text).Select(tag => tag.Trim()).Where(tag => !string.IsNullOrEmpty(tag)).ToArray();
            var items = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();
            // With no tags or no selection, nothing is queued and the text stays in the box.
            if (tags.Length == 0 || items.Length == 0)
            {
                return;
            }

            foreach (var tag in tags)
            {
                _tagInput.Post(tag);
            }

            tagTextBox.Clear();
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            // There is one step per selected item; AddTagsState.ProgressChanged advances the bar
            // and detaches itself once the bar is full.
            toolStripProgressBar1.Maximum = items.Length;
            toolStripProgressBar1.Value = 0;
            // Run is async void: it returns at its first await, and the rest continues on the
            // form's thread after this key handler has finished.
            new AddTagsState { mainForm = this, items = items }.Run();
        }

        private async void ocrToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await OcrImagesAsync(imageListView.SelectedItems.OfType<ListViewItem>().ToArray(), _cancellationToken);
        }

        private async void imageListView_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Mono's label edit box is multiline: the Enter that ends the edit comes in the label.
            // An unchanged name is no rename: copying a file onto itself empties it under Mono.
            var label = e.Label?.TrimEnd('\r', '\n');
            if (string.IsNullOrWhiteSpace(label) || label == imageListView.Items[e.Item].Text)
            {
                e.CancelEdit = true;
                return;
            }

            await RenameImageAsync(imageListView.Items[e.Item], label, _cancellationToken);
        }

        private void relocateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using var selector = new CommonOpenFileDialog { IsFolderPicker = true };
            if (selector.ShowDialog() == CommonFileDialogResult.Ok)
            {
                RelocateTo(imageListView.SelectedItems.OfType<ListViewItem>().ToArray(), selector.FileNames.First(), _cancellationToken);
            }
        }

        private async void removeMissingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Group names of the selected items are deduplicated, so each group is passed once
            // however many of its items are selected.
            await RemoveMissingAsync(imageListView.SelectedItems.OfType<ListViewItem>().Select(item => item.Group.Name).Distinct(), _cancellationToken);
        }

        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            // Only the Metadata bit changes. Example: Split alone becomes Split | Metadata when
            // checked, and Split again when cleared. checkBox1's handler then runs with the
            // updated flags.
            _quickImageSearchParameters = checkBox2.Checked
                ? _quickImageSearchParameters | QuickImageSearchParameters.Metadata
                : _quickImageSearchParameters & ~QuickImageSearchParameters.Metadata;
            checkBox1_CheckedChanged(checkBox1, e);
        }

        private void checkBox3_CheckedChanged(object sender, EventArgs e)
        {
            // The Split bit follows the same pattern: other flags are kept, and checkBox1's
            // handler runs afterwards.
            _quickImageSearchParameters = checkBox3.Checked
                ? _quickImageSearchParameters | QuickImageSearchParameters.Split
                : _quickImageSearchParameters & ~QuickImageSearchParameters.Split;
            checkBox1_CheckedChanged(checkBox1, e);
        }
    }
}
