/*
 * Handles the main window's events: on load it restores tracked control state, reads the
 * configuration and fills the image list, tag list and tag autocomplete from every database entry
 * on a background task. Tag clicks, search box and search option changes, editor saves and menu
 * commands act on the selected image items and report through the shared _listViewItemProgress and
 * the status strip. _imageListViewLock keeps the initial load, group insertion and tag
 * synchronization from changing the image list at the same time. Searches are delayed: each change
 * cancels the previous search token and schedules a new begin or end of search through
 * _searchScheduledContinuation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static QuickImage.JotFormTracker;
using QuickImage.Database;
using QuickImage.Utilities;
using Shipwreck.Phash.Bitmaps;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;

namespace QuickImage
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Links the form-wide token with the current search token, so
        /// _combinedSearchSelectionCancellationToken stops when the application quits or when a
        /// newer search replaces this one; it is disposed and rebuilt each time a search is
        /// scheduled.
        /// </summary>
        private CancellationTokenSource _linkedSearchCancellationTokenSource;

        private async void Form1_Load(object sender, EventArgs e)
        {
            // Each property set is registered before Track(this) is called, so the tracker knows
            // every property it should restore and store for this form; for the check boxes both
            // Checked and CheckState are included.
            Tracker.Configure<Form1>().Properties(form => new { form.tabControl1.SelectedIndex });
            Tracker.Configure<Form1>().Properties(form => new { form.splitContainer3.SplitterDistance });
            Tracker.Configure<Form1>().Properties(form => new { form.radioButton1.Checked });
            Tracker.Configure<Form1>().Properties(form => new { form.radioButton2.Checked });
            Tracker.Configure<Form1>().Properties(form => new { form.checkBox1.Checked, form.checkBox1.CheckState });
            Tracker.Configure<Form1>().Properties(form => new { form.checkBox2.Checked, form.checkBox2.CheckState });
            Tracker.Configure<Form1>().Properties(form => new { form.checkBox3.Checked, form.checkBox3.CheckState });
            Tracker.Track(this);
            Configuration = await LoadConfiguration();
            PerformUpgrade();
            // Mono raises Load while the window handle is still being made, when InvokeRequired
            // is false on every thread, so the loader below starts only once Show has returned.
            await Task.Yield();
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    // The loader holds the list lock for the whole load, so tag synchronization
                    // cannot run on a half-filled list; if the wait is cancelled, the load is
                    // skipped and the status strip is left untouched.
                    await _imageListViewLock.WaitAsync(_cancellationToken);
                }
                catch
                {
                    return;
                }

                this.InvokeIfRequired(form =>
                {
                    form.toolStripStatusLabel1.Text = "Loading images...";
                    form.toolStripProgressBar1.Style = ProgressBarStyle.Marquee;
                    form.toolStripProgressBar1.MarqueeAnimationSpeed = 30;
                });
                try
                {
                    // The whole database is read into an array first, and all list items are then
                    // built from that snapshot.
                    var images = await _quickImageDatabase.GetAll(_cancellationToken).ToArrayAsync(_cancellationToken);
                    var imageListViewItems = new System.Collections.Generic.List<ListViewItem>();
                    // Ordinal comparison keeps tags that differ only in letter case, such as "Cat"
                    // and "cat", as separate entries.
                    var tags = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                    foreach (var image in images)
                    {
                        // Thumbnails are keyed by full file path, and the check keeps a path that
                        // is already present from being added a second time.
                        if (!largeImageList.Images.ContainsKey(image.File))
                        {
                            largeImageList.Images.Add(image.File, image.Thumbnail);
                        }
                        var fileInfo = new FileInfo(image.File);
                        // One group is made per directory and reused through the dictionary, so
                        // every image from the same folder lands in the same group.
                        if (!_imageListViewGroupDictionary.TryGetValue(fileInfo.DirectoryName, out var group))
                        {
                            group = new ListViewGroup(fileInfo.DirectoryName, HorizontalAlignment.Left) {Name = fileInfo.DirectoryName};
                            _imageListViewGroupDictionary.TryAdd(fileInfo.DirectoryName, group);
                            // Only the group's insertion into the view is marshalled to the UI
                            // thread, and that insertion waits on the list lock before it touches
                            // Groups.
                            imageListView.InvokeIfRequired(async view =>
                            {
                                await _imageListViewLock.WaitAsync(_cancellationToken);
                                try
                                {
                                    view.Groups.Add(group);
                                }
                                finally
                                {
                                    _imageListViewLock.Release();
                                }
                            });
                        }
                        tags.UnionWith(image.Tags);
                        // Name and ImageKey hold the full path so the item can be found by path
                        // and matched to its thumbnail, while Text shows only the file name; for
                        // example, C:\pics\a.jpg shows as "a.jpg" in group "C:\pics".
                        imageListViewItems.Add(new ListViewItem(image.File) {Name = image.File, ImageKey = image.File, Text = fileInfo.Name, Group = group});
                    }
                    this.InvokeIfRequired(_ => { _tagAutoCompleteStringCollection.AddRange(tags.ToArray()); });
                    // Items are built off the UI thread and then added in one AddRange between
                    // BeginUpdate and EndUpdate, so the view redraws once rather than once per
                    // image.
                    imageListView.InvokeIfRequired(view =>
                    {
                        view.BeginUpdate();
                        view.Items.AddRange(imageListViewItems.ToArray());
                        view.EndUpdate();
                    });
                    tagListView.InvokeIfRequired(view =>
                    {
                        view.BeginUpdate();
                        // Each tag item uses the tag itself as its Name, so it can be looked up by
                        // key.
                        view.Items.AddRange(tags.Select(tag => new ListViewItem(tag) {Name = tag}).ToArray());
                        view.EndUpdate();
                    });
                }
                catch (Exception ex)
                {
                    // A failure is only logged, and the finally block still resets the status
                    // strip and releases the lock.
                    Serilog.Log.Error(ex, "Unable to load images.");
                }
                finally
                {
                    this.InvokeIfRequired(form =>
                    {
                        form.toolStripStatusLabel1.Text = "Done loading images.";
                        // Setting the marquee speed to zero stops the progress animation.
                        form.toolStripProgressBar1.MarqueeAnimationSpeed = 0;
                    });
                    // This release pairs with the wait at the top; it is only reached after that
                    // wait succeeded, because a failed wait returns early.
                    _imageListViewLock.Release();
                }
            }, _cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        /// <summary>
        /// A click on a tag's check box applies that one tag to every selected image: a tag that is
        /// currently checked is removed, and an unchecked one is added. The state is read on
        /// MouseDown, before the list view toggles the box, and the handler does nothing when check
        /// boxes are hidden or the click misses every item.
        /// </summary>
        private async void tagListView_MouseDown(object sender, MouseEventArgs e)
        {
            var listView = (ListView) sender;
            if (!listView.CheckBoxes)
            {
                return;
            }
            var hitTest = listView.HitTest(e.Location);
            if (hitTest.Item == null)
            {
                return;
            }
            var listViewItem = hitTest.Item;
            var tagListViewItemText = listViewItem.Text;
            string[] tags = {tagListViewItemText};
            // The selection is copied to an array, so selection changes made while tagging runs do
            // not change the set of images being tagged.
            var imageListViewItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            // The bar's range is the number of selected images, starting from zero.
            toolStripProgressBar1.Maximum = imageListViewItems.Length;
            toolStripProgressBar1.Value = 0;
            if (listViewItem.Checked)
            {
                toolStripStatusLabel1.Text = "Removing tags...";
                // OnSyncTagListView is subscribed only for this call and removed in finally, so
                // reports from other operations on the shared progress object do not reach it,
                // even if RemoveTags throws.
                _listViewItemProgress.ProgressChanged += OnSyncTagListView;
                try
                {
                    await RemoveTags(imageListViewItems, tags, _magicMime, _listViewItemProgress, _cancellationToken);
                }
                finally
                {
                    _listViewItemProgress.ProgressChanged -= OnSyncTagListView;
                }
                // A click on the label does not toggle the check box by itself, so it is set here
                // to match the tag change just applied; the progress reports may have set it already.
                if (hitTest.Location == ListViewHitTestLocations.Label)
                {
                    hitTest.Item.Checked = false;
                }
                return;
            }
            toolStripStatusLabel1.Text = "Adding tags...";
            _listViewItemProgress.ProgressChanged += OnSyncTagListView;
            try
            {
                // Same flow as the removal branch, but the tag is added to each selected image.
                await AddTags(imageListViewItems, tags, _magicMime, _listViewItemProgress, _cancellationToken);
            }
            finally
            {
                _listViewItemProgress.ProgressChanged -= OnSyncTagListView;
            }
            if (hitTest.Location == ListViewHitTestLocations.Label)
            {
                hitTest.Item.Checked = true;
            }
        }

        /// <summary>
        /// At most one about window exists: a click while it is open is ignored.
        /// </summary>
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_aboutForm != null)
            {
                return;
            }
            _aboutForm = new AboutForm();
            _aboutForm.Closing += AboutForm_Closing;
            _aboutForm.Show();
        }

        /// <summary>
        /// The handler unhooks itself, disposes the window and clears the field, so the next menu
        /// click can create a new one.
        /// </summary>
        private void AboutForm_Closing(object sender, CancelEventArgs e)
        {
            if (_aboutForm == null)
            {
                return;
            }
            _aboutForm.Closing -= AboutForm_Closing;
            _aboutForm.Dispose();
            _aboutForm = null;
        }

        private async void updateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await PerformUpgrade();
        }

        /// <summary>
        /// Same single-instance pattern as the about window; the log viewer receives this form, the
        /// in-memory log sink and the form-wide token.
        /// </summary>
        private void viewLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_viewLogsForm != null)
            {
                return;
            }
            _viewLogsForm = new ViewLogsForm(this, _memorySink, _cancellationToken);
            _viewLogsForm.Closing += ViewLogsForm_Closing;
            _viewLogsForm.Show();
        }

        private void ViewLogsForm_Closing(object sender, CancelEventArgs e)
        {
            if (_viewLogsForm == null)
            {
                return;
            }
            _viewLogsForm.Closing -= ViewLogsForm_Closing;
            // This closing handler calls Close rather than Dispose, then clears the field so the
            // menu can open a new viewer.
            _viewLogsForm.Close();
            _viewLogsForm = null;
        }

        private void quitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The form-wide token is cancelled before closing, which also cancels every linked
            // search token and stops work that observes _cancellationToken.
            _cancellationTokenSource.Cancel();
            Close();
        }

        private async void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var imageListViewItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();
            RemoveImages(imageListViewItems, _cancellationToken);
        }

        /// <summary>
        /// Every text change cancels the token given to the previous Schedule call and schedules a
        /// new call 250 ms out with a fresh linked token. An empty box schedules EndSearch instead
        /// of BeginSearch.
        /// </summary>
        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            var searchText = ((TextBox) sender).Text;
            // On the first change there is no previous source, so nothing is cancelled or
            // disposed.
            if (_searchCancellationTokenSource != null)
            {
                _searchCancellationTokenSource.Cancel();
                _linkedSearchCancellationTokenSource.Dispose();
            }
            _searchCancellationTokenSource = new CancellationTokenSource();
            _searchCancellationToken = _searchCancellationTokenSource.Token;
            _linkedSearchCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, _searchCancellationToken);
            _combinedSearchSelectionCancellationToken = _linkedSearchCancellationTokenSource.Token;
            if (string.IsNullOrEmpty(searchText))
            {
                _searchScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(250), async () => { await EndSearch(); }, _formTaskScheduler, _combinedSearchSelectionCancellationToken);
                return;
            }
            _searchScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(250), searchText, async text => { await BeginSearch(text); }, _formTaskScheduler, _combinedSearchSelectionCancellationToken);
        }

        private void imageListView_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A in the image list selects every item, not only those in the current group.
            if (e.Control && e.KeyCode == Keys.A)
            {
                foreach (var item in imageListView.Items.OfType<ListViewItem>())
                {
                    item.Selected = true;
                }
            }
        }

        private void imageListView_DragLeave(object sender, EventArgs e)
        {
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var imageListViewItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();
            DeleteImages(imageListViewItems, _cancellationToken);
        }

        /// <summary>
        /// Selects every item in the groups of the currently selected items, which are their
        /// directories; for example, one selected image in C:\pics selects all of C:\pics.
        /// </summary>
        private void selectAllToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            foreach (var imageListViewItem in imageListView.SelectedItems.OfType<ListViewItem>())
            {
                foreach (var imageListViewGroupItem in imageListViewItem.Group.Items.OfType<ListViewItem>())
                {
                    imageListViewGroupItem.Selected = true;
                }
            }
        }

        private void selectAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (var item in imageListView.Items.OfType<ListViewItem>())
            {
                item.Selected = true;
            }
        }

        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A in the search box selects all of its text.
            if (e.Control && e.KeyCode == Keys.A)
            {
                ((TextBox) sender).SelectAll();
            }
        }

        /// <summary>
        /// Switches the search to match any term and reruns the search with the same
        /// cancel-and-reschedule steps as the text box; with an empty box only the mode changes.
        /// </summary>
        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            _quickImageSearchType = QuickImageSearchType.Any;
            var searchText = textBox1.Text;
            if (string.IsNullOrEmpty(searchText))
            {
                return;
            }
            if (_searchCancellationTokenSource != null)
            {
                _searchCancellationTokenSource.Cancel();
                _linkedSearchCancellationTokenSource.Dispose();
            }
            _searchCancellationTokenSource = new CancellationTokenSource();
            _searchCancellationToken = _searchCancellationTokenSource.Token;
            _linkedSearchCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, _searchCancellationToken);
            _combinedSearchSelectionCancellationToken = _linkedSearchCancellationTokenSource.Token;
            _searchScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(250), searchText, async text => { await BeginSearch(text); }, _formTaskScheduler, _combinedSearchSelectionCancellationToken);
        }

        /// <summary>
        /// Same as the other radio button, but the search switches to match all terms.
        /// </summary>
        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            _quickImageSearchType = QuickImageSearchType.All;
            var searchText = textBox1.Text;
            if (string.IsNullOrEmpty(searchText))
            {
                return;
            }
            if (_searchCancellationTokenSource != null)
            {
                _searchCancellationTokenSource.Cancel();
                _linkedSearchCancellationTokenSource.Dispose();
            }
            _searchCancellationTokenSource = new CancellationTokenSource();
            _searchCancellationToken = _searchCancellationTokenSource.Token;
            _linkedSearchCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, _searchCancellationToken);
            _combinedSearchSelectionCancellationToken = _linkedSearchCancellationTokenSource.Token;
            _searchScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(250), searchText, async text => { await BeginSearch(text); }, _formTaskScheduler, _combinedSearchSelectionCancellationToken);
        }

        /// <summary>
        /// Opens the editor for the first selected image, only when no editor is open and the
        /// file's content is identified as JPEG, PNG or BMP; other types only get a status message.
        /// </summary>
        private async void editToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            var item = imageListView.SelectedItems.OfType<ListViewItem>().FirstOrDefault();
            if (item == null)
            {
                return;
            }
            if (_editorForm != null)
            {
                return;
            }
            string mimeType;
            try
            {
                // The MIME type comes from _magicMime reading the file itself, so a file whose
                // extension does not match its content is judged by the content; a failure is
                // logged and no editor opens.
                mimeType = await _magicMime.GetMimeType(item.Name, _cancellationToken);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unable to identify file.");
                return;
            }
            if (mimeType != "image/jpeg" && mimeType != "image/png" && mimeType != "image/bmp")
            {
                toolStripStatusLabel1.Text = $"Image format not supported for file {item.Name}";
                return;
            }
            _editorForm = new EditorForm(item.Name, Configuration, _magicMime, _cancellationToken);
            _editorForm.ImageSave += _editorForm_ImageSave;
            _editorForm.ImageSaveAs += _editorForm_ImageSaveAs;
            _editorForm.Closing += _editorForm_Closing;
            _editorForm.Show();
        }

        /// <summary>
        /// Save As writes the edited bytes to the chosen path, replacing any existing file because
        /// FileMode.Create truncates it, then loads that path into the list and database like any
        /// newly added file.
        /// </summary>
        private async void _editorForm_ImageSaveAs(object sender, EditorForm.ImageChangedEventArgs e)
        {
            using (var imageMemoryStream = new MemoryStream(e.ImageBytes))
            {
                using (var fileStream = new FileStream(e.FileName, FileMode.Create, FileAccess.Write))
                {
                    await imageMemoryStream.CopyToAsync(fileStream);
                }
                await LoadFilesAsync(new[] {e.FileName}, _magicMime, _cancellationToken);
            }
        }

        /// <summary>
        /// Save overwrites the existing file, then recomputes its perceptual hash and thumbnail and
        /// replaces the database record under the same path, keeping its tags.
        /// </summary>
        private async void _editorForm_ImageSave(object sender, EditorForm.ImageChangedEventArgs e)
        {
            using (var bitmapMemoryStream = new MemoryStream())
            {
                using (var imageMemoryStream = new MemoryStream(e.ImageBytes))
                {
                    using (var fileStream = new FileStream(e.FileName, FileMode.Create, FileAccess.Write))
                    {
                        await imageMemoryStream.CopyToAsync(fileStream);
                    }
                    // CopyToAsync left the stream at its end, so it is rewound before the image is
                    // decoded from the same bytes.
                    imageMemoryStream.Position = 0;
                    using (var image = Image.FromStream(imageMemoryStream))
                    {
                        // The image is re-encoded as BMP in memory, so the hash and the thumbnail
                        // are both made from the same bitmap bytes whatever the source format was.
                        image.Save(bitmapMemoryStream, ImageFormat.Bmp);
                        bitmapMemoryStream.Position = 0;
                        using (var hashBitmap = Image.FromStream(bitmapMemoryStream))
                        {
                            // The digest parameters are fixed values passed to the library as they
                            // stand.
                            var hash = Shipwreck.Phash.ImagePhash.ComputeDigest(hashBitmap.ToBitmap(PixelFormat.Undefined).ToLuminanceImage(), 3.5f, 1f, 180);
                            // The BMP stream was read to its end when the hash bitmap was decoded,
                            // so it is rewound before the thumbnail is made from it.
                            bitmapMemoryStream.Position = 0;
                            using (var thumbnailBitmap = await CreateThumbnail(bitmapMemoryStream, 128, 128, _cancellationToken))
                            {
                                // The thumbnail is copied into a new Bitmap, so the copy stays
                                // usable after the bitmap returned by CreateThumbnail is disposed.
                                var thumbnail = new Bitmap(thumbnailBitmap);
                                thumbnailBitmap.Dispose();
                                try
                                {
                                    // Tags are read before the record is removed, because the new
                                    // record is added with the same tags; a false result from
                                    // removal or addition throws and is logged, and the add is not
                                    // attempted after a failed removal.
                                    var keywords = await _quickImageDatabase.GetTags(e.FileName, _cancellationToken).ToArrayAsync(_cancellationToken);
                                    if (!await _quickImageDatabase.RemoveImageAsync(e.FileName, _cancellationToken))
                                    {
                                        throw new ArgumentException($"Could not remove image {e.FileName} from database.");
                                    }
                                    if (!await _quickImageDatabase.AddImageAsync(e.FileName, hash, keywords, thumbnail, _cancellationToken))
                                    {
                                        throw new ArgumentException($"Could not add image {e.FileName} to database.");
                                    }
                                    this.InvokeIfRequired(form =>
                                    {
                                        // The image list entry is removed and added again under
                                        // the same key on the UI thread, so the item shows the new
                                        // thumbnail.
                                        form.largeImageList.Images.RemoveByKey(e.FileName);
                                        form.largeImageList.Images.Add(e.FileName, thumbnail);
                                    });
                                }
                                catch (Exception ex)
                                {
                                    Serilog.Log.Error(ex, "Could not update image in database");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The handler unhooks all three editor events before disposing, so a new editor can be
        /// opened and the old one no longer calls into this form.
        /// </summary>
        private void _editorForm_Closing(object sender, CancelEventArgs e)
        {
            if (_editorForm == null)
            {
                return;
            }
            _editorForm.ImageSave -= _editorForm_ImageSave;
            _editorForm.ImageSaveAs -= _editorForm_ImageSaveAs;
            _editorForm.Closing -= _editorForm_Closing;
            _editorForm.Dispose();
            _editorForm = null;
        }

        /// <summary>
        /// Synchronizes the tags stored in each selected image with the database tags. The list
        /// lock keeps it from overlapping the initial load; if the wait is cancelled, it returns
        /// with the progress bar and status already set.
        /// </summary>
        private async void synchronizeTagsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var items = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = items.Length;
            toolStripProgressBar1.Value = 0;
            toolStripStatusLabel1.Text = "Synchronizing image tags with database tags...";
            try
            {
                await _imageListViewLock.WaitAsync(_cancellationToken);
            }
            catch
            {
                return;
            }
            // The progress handler is attached only while BalanceImageTags runs, and the finally
            // block detaches it and releases the lock even when synchronization throws.
            _listViewItemProgress.ProgressChanged += OnSynchronizeTagsProgress;
            try
            {
                await BalanceImageTags(items, _magicMime, _listViewItemProgress, _cancellationToken);
            }
            finally
            {
                _listViewItemProgress.ProgressChanged -= OnSynchronizeTagsProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Copies the check box state into the case-sensitive search flag when its visibility
        /// changes, without scheduling a search.
        /// </summary>
        private void checkBox1_VisibleChanged(object sender, EventArgs e)
        {
            if (((CheckBox) sender).Checked)
            {
                _quickImageSearchParameters |= QuickImageSearchParameters.CaseSensitive;
                return;
            }
            _quickImageSearchParameters &= ~QuickImageSearchParameters.CaseSensitive;
        }

        /// <summary>
        /// Sets or clears the case-sensitive flag, then reruns a non-empty search using the same
        /// cancel-and-reschedule steps as the search box.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox) sender).Checked)
            {
                _quickImageSearchParameters |= QuickImageSearchParameters.CaseSensitive;
            }
            else
            {
                _quickImageSearchParameters &= ~QuickImageSearchParameters.CaseSensitive;
            }
            var searchText = textBox1.Text;
            if (string.IsNullOrEmpty(searchText))
            {
                return;
            }
            if (_searchCancellationTokenSource != null)
            {
                _searchCancellationTokenSource.Cancel();
                _linkedSearchCancellationTokenSource.Dispose();
            }
            _searchCancellationTokenSource = new CancellationTokenSource();
            _searchCancellationToken = _searchCancellationTokenSource.Token;
            _linkedSearchCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, _searchCancellationToken);
            _combinedSearchSelectionCancellationToken = _linkedSearchCancellationTokenSource.Token;
            _searchScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(250), searchText, async text => { await BeginSearch(text); }, _formTaskScheduler, _combinedSearchSelectionCancellationToken);
        }

        /// <summary>
        /// Same closing pattern as the about window: unhook, dispose and clear, so a new preview
        /// can be created.
        /// </summary>
        private void PreviewFormClosing(object sender, CancelEventArgs e)
        {
            if (_previewForm == null)
            {
                return;
            }
            _previewForm.Closing -= PreviewFormClosing;
            _previewForm.Dispose();
            _previewForm = null;
        }

        private async void perceptionToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // The sorter receives a list copy of every item in the image list along with the
            // database and form token, and SortImageListView applies it.
            await SortImageListView(new ImageListViewSorters.PerceptionImageListViewItemSorter(imageListView.Items.OfType<ListViewItem>().ToList(), _quickImageDatabase, _cancellationToken));
        }

        private void openDirectoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var imageListViewItem = imageListView.SelectedItems.OfType<ListViewItem>().ToArray().FirstOrDefault();
            if (imageListViewItem == null)
            {
                return;
            }
            // Explorer's /select switch opens the folder with the file highlighted; the path is
            // quoted so that spaces in it do not split the argument.
            Process.Start("explorer.exe", "/select, \"" + imageListViewItem.Name + "\"");
        }

        private void aboutToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // Same single-instance about window as the other about menu entry, sharing the same
            // field and closing handler.
            if (_aboutForm != null)
            {
                return;
            }
            _aboutForm = new AboutForm();
            _aboutForm.Closing += AboutForm_Closing;
            _aboutForm.Show();
        }
    }
}
