/*
 * Progress reports from background image operations (OCR, convert, rename, move, tag sync and tag
 * strip) are turned here into updates of the image list view, its thumbnail image list and the tag
 * list view. Each progress handler pattern-matches a report into success or failure, applies the
 * success changes, then advances toolStripProgressBar1 by one. When the bar's Value reaches its
 * Maximum, the handler unsubscribes itself from the shared progress object and, for most
 * operations, releases _imageListViewLock. SelectTags streams an image's tags from the database
 * through a dataflow buffer and checks them one per application idle pass. AddImageToListView adds
 * a single image record, and ImageExists queries the database.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using Serilog;
using QuickImage.Utilities;

// ReSharper disable InconsistentlySynchronizedField
// ReSharper disable SuggestVarOrType_Elsewhere
// ReSharper disable SuggestVarOrType_SimpleTypes

namespace QuickImage
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Each success report carries the tags OCR found for one image, and each tag is checked in
        /// the tag list, being added first when missing.
        /// </summary>
        private void OnOcrImagesProgress(object sender, ImageListViewItemProgress<ListViewItem> e)
        {
            // Failure reports change nothing on screen but still reach the progress increment
            // below, so a failed image counts toward completion just like a successful one.
            switch (e)
            {
                case ImageListViewItemProgressSuccess<ListViewItem> value:
                    toolStripStatusLabel1.Text = $"Added {value.Tags.Count()} to image {value.Item.Name} using OCR.";

                    foreach (var tag in value.Tags)
                    {
                        // Tag items are created with Name set to the tag text, so ContainsKey and
                        // the string indexer look them up by tag.
                        if (tagListView.Items.ContainsKey(tag))
                        {
                            tagListView.BeginUpdate();
                            tagListView.Items[tag].Checked = true;
                            tagListView.EndUpdate();
                        }
                        else
                        {
                            tagListView.BeginUpdate();
                            tagListView.Items.Add(new ListViewItem(tag) {Name = tag});
                            tagListView.Items[tag].Checked = true;
                            tagListView.EndUpdate();
                        }
                    }
                    break;
                case ImageListViewItemProgressFailure<ListViewItem> _:
                    break;
            }

            // Increment never moves Value past Maximum, so the equality test below is the
            // completion signal and the bar's Maximum must equal the number of reports expected.
            // For example, with Maximum 3, the third report, success or failure, ends the
            // operation.
            toolStripProgressBar1.Increment(1);

            if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
            {
                // Detaches once every item has reported, so a later operation that attaches its
                // own handler to the same progress object does not also run this one, and gives
                // back the list lock that OcrImagesAsync took.
                _listViewItemProgress.ProgressChanged -= OnOcrImagesProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// On success the report pairs the old list item with the converted image record, and the
        /// old item is replaced because the new file's path, used as Name and ImageKey, can differ
        /// from the old one.
        /// </summary>
        private void OnConvertImagesProgress(object sender,
            ImageListViewItemProgress<(ListViewItem Item, Database.QuickImage Image)> e)
        {
            switch (e)
            {
                case ImageListViewItemProgressSuccess<(ListViewItem Item, Database.QuickImage Image)> value:
                {
                    var (item, image) = value.Item;

                    // EndUpdate sits in finally so that an exception, such as one raised by
                    // FileInfo on a bad path, still re-enables drawing of the list.
                    imageListView.BeginUpdate();

                    try
                    {
                        imageListView.Items.Remove(item);
                        var file = new FileInfo(image.File);

                        // Groups are cached per directory in _imageListViewGroupDictionary, so
                        // items from the same folder share one group; a folder seen for the first
                        // time gets a group in both the dictionary and the list view.
                        if (!_imageListViewGroupDictionary.TryGetValue(file.DirectoryName, out var group))
                        {
                            group = new ListViewGroup(file.DirectoryName, HorizontalAlignment.Left)
                                {Name = file.DirectoryName};

                            _imageListViewGroupDictionary.TryAdd(file.DirectoryName, group);
                            imageListView.Groups.Add(group);
                        }

                        // The thumbnail is removed under the old key and added under the new path,
                        // keeping the image list key equal to the item's ImageKey. When both paths
                        // are the same, this simply replaces the thumbnail.
                        largeImageList.Images.RemoveByKey(item.Name);
                        largeImageList.Images.Add(image.File, image.Thumbnail);

                        // The constructor text is overwritten by Text, so the item shows the file
                        // name while Name and ImageKey hold the full path.
                        imageListView.Items.Add(new ListViewItem(file.DirectoryName)
                        {
                            Name = image.File,
                            ImageKey = image.File,
                            Text = file.Name,
                            Group = group
                        });
                    }
                    finally
                    {
                        imageListView.EndUpdate();
                    }

                    break;
                }
                case ImageListViewItemProgressFailure<(ListViewItem Item, Database.QuickImage Image)> _:
                    break;
            }

            // The status text is set on every report, whether it succeeded or failed.
            toolStripStatusLabel1.Text = "Converting images...";
            toolStripProgressBar1.Increment(1);

            if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
            {
                // The convert, rename and move handlers all listen on _quickImageListViewProgress,
                // so each must detach itself here before another of them is attached.
                _quickImageListViewProgress.ProgressChanged -= OnConvertImagesProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Performs the same replace-item steps as the convert handler, then scrolls the renamed
        /// item into view.
        /// </summary>
        private void OnRenameImageProgress(object sender,
            ImageListViewItemProgress<(ListViewItem Item, Database.QuickImage Image)> e)
        {
            switch (e)
            {
                case ImageListViewItemProgressSuccess<(ListViewItem Item, Database.QuickImage Image)> value:
                {
                    var (item, image) = value.Item;

                    imageListView.BeginUpdate();

                    try
                    {
                        imageListView.Items.Remove(item);
                        var file = new FileInfo(image.File);

                        if (!_imageListViewGroupDictionary.TryGetValue(file.DirectoryName, out var group))
                        {
                            group = new ListViewGroup(file.DirectoryName, HorizontalAlignment.Left)
                                {Name = file.DirectoryName};

                            _imageListViewGroupDictionary.TryAdd(file.DirectoryName, group);
                            imageListView.Groups.Add(group);
                        }

                        largeImageList.Images.RemoveByKey(item.Name);
                        largeImageList.Images.Add(image.File, image.Thumbnail);

                        var listViewItem = imageListView.Items.Add(new ListViewItem(file.DirectoryName)
                        {
                            Name = image.File,
                            ImageKey = image.File,
                            Text = file.Name,
                            Group = group
                        });

                        // The index comes from the item Items.Add returned, so the view scrolls to
                        // the item's new position, which can lie in a different group.
                        imageListView.EnsureVisible(listViewItem.Index);
                    }
                    finally
                    {
                        imageListView.EndUpdate();
                    }

                    break;
                }
                case ImageListViewItemProgressFailure<(ListViewItem Item, Database.QuickImage Image)> _:
                    break;
            }

            toolStripStatusLabel1.Text = "Renaming image...";
            toolStripProgressBar1.Increment(1);

            if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
            {
                _quickImageListViewProgress.ProgressChanged -= OnRenameImageProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Replaces each moved item like the rename handler; a moved file usually sits in another
        /// folder, so the group lookup selects or creates the destination folder's group.
        /// </summary>
        private void OnMoveImagesProgress(object sender,
            ImageListViewItemProgress<(ListViewItem Item, Database.QuickImage Image)> e)
        {
            switch (e)
            {
                case ImageListViewItemProgressSuccess<(ListViewItem Item, Database.QuickImage Image)> value:
                {
                    var (item, image) = value.Item;

                    imageListView.BeginUpdate();

                    try
                    {
                        imageListView.Items.Remove(item);
                        var file = new FileInfo(image.File);

                        if (!_imageListViewGroupDictionary.TryGetValue(file.DirectoryName, out var group))
                        {
                            group = new ListViewGroup(file.DirectoryName, HorizontalAlignment.Left)
                                {Name = file.DirectoryName};

                            _imageListViewGroupDictionary.TryAdd(file.DirectoryName, group);
                            imageListView.Groups.Add(group);
                        }

                        largeImageList.Images.RemoveByKey(item.Name);
                        largeImageList.Images.Add(image.File, image.Thumbnail);

                        var listViewItem = imageListView.Items.Add(new ListViewItem(file.DirectoryName)
                        {
                            Name = image.File,
                            ImageKey = image.File,
                            Text = file.Name,
                            Group = group
                        });

                        imageListView.EnsureVisible(listViewItem.Index);
                    }
                    finally
                    {
                        imageListView.EndUpdate();
                    }

                    break;
                }
                case ImageListViewItemProgressFailure<(ListViewItem Item, Database.QuickImage Image)> _:
                    break;
            }

            toolStripStatusLabel1.Text = "Moving images...";
            toolStripProgressBar1.Increment(1);

            if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
            {
                _quickImageListViewProgress.ProgressChanged -= OnMoveImagesProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Checks or unchecks every reported tag according to value.Check, adding tags the list
        /// lacks. At completion it only detaches itself and releases no lock.
        /// </summary>
        private void OnSyncTagListView(object sender, ImageListViewItemProgress<ListViewItem> e)
        {
            switch (e)
            {
                case ImageListViewItemProgressSuccess<ListViewItem> value:
                    foreach (var tag in value.Tags)
                    {
                        // BeginUpdate comes before the branch and both branches end with
                        // EndUpdate, so each tag gets exactly one begin/end pair.
                        tagListView.BeginUpdate();
                        if (tagListView.Items.ContainsKey(tag))
                        {
                            tagListView.Items[tag].Checked = value.Check;
                            tagListView.EndUpdate();
                        }
                        else
                        {
                            tagListView.Items.Add(new ListViewItem(tag) {Name = tag});
                            tagListView.Items[tag].Checked = value.Check;
                            tagListView.EndUpdate();
                        }
                    }

                    break;
                case ImageListViewItemProgressFailure<ListViewItem> _:
                    break;
            }

            toolStripProgressBar1.Increment(1);

            if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
            {
                _listViewItemProgress.ProgressChanged -= OnSyncTagListView;
            }
        }

        /// <summary>
        /// Only updates the status line per report; at completion it detaches and releases
        /// _imageListViewLock.
        /// </summary>
        private void OnSynchronizeTagsProgress(object sender, ImageListViewItemProgress<ListViewItem> e)
        {
            switch (e)
            {
                case ImageListViewItemProgressSuccess<ListViewItem> value:

                    // A success report may carry no item, so the status line changes only when one
                    // is present.
                    if (value.Item != null)
                    {
                        toolStripStatusLabel1.Text = "Synchronizing tags for " + value.Item.Name;
                    }

                    break;
                case ImageListViewItemProgressFailure<ListViewItem> _:
                    break;
            }

            toolStripProgressBar1.Increment(1);

            if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
            {
                _listViewItemProgress.ProgressChanged -= OnSynchronizeTagsProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Unchecks each stripped tag. A tag missing from the list is still added, unchecked, so it
        /// remains visible.
        /// </summary>
        private void OnStripTagsProgress(object sender, ImageListViewItemProgress<ListViewItem> e)
        {
            switch (e)
            {
                case ImageListViewItemProgressSuccess<ListViewItem> value:

                    if (value.Item != null)
                    {
                        foreach (var tag in value.Tags)
                        {
                            tagListView.BeginUpdate();

                            if (tagListView.Items.ContainsKey(tag))
                            {
                                tagListView.Items[tag].Checked = false;
                                tagListView.EndUpdate();
                            }
                            else
                            {
                                tagListView.Items.Add(new ListViewItem(tag) {Name = tag});
                                tagListView.Items[tag].Checked = false;
                                tagListView.EndUpdate();
                            }
                        }
                    }

                    break;
                case ImageListViewItemProgressFailure<ListViewItem> _:
                    break;
            }

            toolStripStatusLabel1.Text = "Stripping tags...";
            toolStripProgressBar1.Increment(1);

            if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
            {
                _listViewItemProgress.ProgressChanged -= OnStripTagsProgress;
            }
        }

        private void SelectTags(ListViewItem[] items)
        {
            // A new selection cancels the one still running.
            _selectionCancellationTokenSource?.Cancel();
            _selectionCancellationTokenSource = new CancellationTokenSource();
            // The linked token fires when either the form-wide _cancellationToken or this
            // selection's own source is cancelled, and every step below uses it.
            _combinedSelectionCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, _selectionCancellationTokenSource.Token).Token;

            // The buffer sits between the database reader SelectItems and the UI consumer
            // OnApplicationIdle; with the combined token in its options, cancellation completes
            // the block and drops whatever it still holds.
            BufferBlock<string> bufferBlock = new BufferBlock<string>(
                new DataflowBlockOptions {CancellationToken = _combinedSelectionCancellationToken});

            // Runs on each Application.Idle event and takes at most one tag per pass, keeping the
            // UI responsive; it removes itself on cancellation, once the buffer is drained, or on
            // error.
            async void OnApplicationIdle(object idleHandlerSender, EventArgs idleHandlerArgs)
            {
                try
                {
                    if (_combinedSelectionCancellationToken.IsCancellationRequested)
                    {
                        toolStripStatusLabel1.Text = "Selection cancelled.";
                        Application.Idle -= OnApplicationIdle;
                        return;
                    }

                    // Returns false once SelectItems has completed the block and every tag has
                    // been taken, which is the normal end of a selection; cancellation while
                    // waiting ends in the catch below.
                    if (!await bufferBlock.OutputAvailableAsync(_combinedSelectionCancellationToken))
                    {
                        toolStripStatusLabel1.Text = "Items selected.";
                        Application.Idle -= OnApplicationIdle;
                        return;
                    }

                    // If the buffer was emptied between the availability check and this receive,
                    // this idle pass does nothing.
                    if (!bufferBlock.TryReceive(out var tag))
                    {
                        return;
                    }

                    if (tagListView.Items.ContainsKey(tag))
                    {
                        tagListView.BeginUpdate();
                        tagListView.Items[tag].Checked = true;
                        tagListView.EndUpdate();
                        return;
                    }

                    tagListView.BeginUpdate();
                    tagListView.Items.Add(new ListViewItem(tag) {Name = tag});
                    tagListView.Items[tag].Checked = true;
                    tagListView.EndUpdate();
                }
                catch (OperationCanceledException)
                {
                    Application.Idle -= OnApplicationIdle;
                }
                catch (Exception exception)
                {
                    Application.Idle -= OnApplicationIdle;
                    Log.Warning(exception, "Failed selecting tags for image.");
                }
                finally
                {
                    // Runs after every pass, including the final and failed ones, so the tag list
                    // is sorted again 50 ms later on the form's scheduler. It uses the form-wide
                    // token, so cancelling only the selection does not stop the sort.
                    _sortScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(50), () =>
                    {
                        tagListView.BeginUpdate();
                        tagListView.Sort();
                        tagListView.EndUpdate();
                    }, _formTaskScheduler, _cancellationToken);
                }
            }

            // Producer half of the selection: it reads the tags of every given image from the
            // database and posts them into the buffer. It is async void, so its own catch is the
            // only place its errors are handled.
            async void SelectItems()
            {
                try
                {
                    // Clears every existing check first, so that afterwards only tags belonging to
                    // the given items are checked.
                    tagListView.InvokeIfRequired(view =>
                    {
                        view.BeginUpdate();

                        foreach (var checkedItem in view.CheckedItems.OfType<ListViewItem>())
                        {
                            checkedItem.Checked = false;
                        }

                        view.EndUpdate();
                    });

                    // The idle handler is attached through the form so it hooks the UI thread's
                    // message loop, which is where it consumes tags.
                    this.InvokeIfRequired(form =>
                    {
                        form.toolStripStatusLabel1.Text = "Selecting items...";
                        Application.Idle += OnApplicationIdle;
                    });

                    // Holds one SendAsync task per tag. A tag shared by several images is sent
                    // once for each image, and checking it again is harmless.
                    ConcurrentBag<Task> tasks = new ConcurrentBag<Task>();

                    foreach (var item in items)
                    {
                        await foreach (var tag in _quickImageDatabase
                            .GetTags(item.Name, _combinedSelectionCancellationToken)
                            .WithCancellation(_combinedSelectionCancellationToken))
                        {
                            tasks.Add(bufferBlock.SendAsync(tag, _combinedSelectionCancellationToken));
                        }
                    }

                    // The block is completed only after every send has finished, so no tag is
                    // declined; completion is what later makes OutputAvailableAsync return false.
                    await Task.WhenAll(tasks);

                    bufferBlock.Complete();
                }
                catch (Exception ex)
                {
                    // On failure, including cancellation during the database read, the status line
                    // reports it and the idle handler is detached.
                    this.InvokeIfRequired(form =>
                    {
                        form.toolStripStatusLabel1.Text = "Failed selecting items.";
                        Application.Idle -= OnApplicationIdle;
                    });

                    Log.Warning(ex, "Could not select items.");
                }
            }

            // Started without being awaited, so SelectTags returns at once while tags keep
            // arriving.
            SelectItems();
        }

        /// <summary>
        /// Adds one image record as a grouped list item with its thumbnail, then registers its tags
        /// in the autocomplete collection and the tag list, unchecked.
        /// </summary>
        private async Task AddImageToListView(Database.QuickImage image)
        {
            try
            {
                var file = image.File;
                var tags = image.Tags;
                var thumbnail = image.Thumbnail;

                // Items are keyed by full path, so the same file is never listed twice; a
                // duplicate only changes the status text.
                if (imageListView.Items.ContainsKey(file))
                {
                    toolStripStatusLabel1.Text = "File " + file + " already exits.";
                    return;
                }

                // A thumbnail already stored under this path is kept rather than added again.
                if (!largeImageList.Images.ContainsKey(file))
                {
                    largeImageList.Images.Add(file, thumbnail);
                }

                var fileInfo = new FileInfo(file);

                if (!_imageListViewGroupDictionary.TryGetValue(fileInfo.DirectoryName, out var group))
                {
                    group = new ListViewGroup(fileInfo.DirectoryName, HorizontalAlignment.Left)
                        {Name = fileInfo.DirectoryName};

                    _imageListViewGroupDictionary.TryAdd(fileInfo.DirectoryName, group);
                    imageListView.Groups.Add(group);
                }

                var listViewItem = new ListViewItem(file)
                {
                    Name = file,
                    ImageKey = file,
                    Text = fileInfo.Name,
                    Group = group
                };

                imageListView.Items.Add(listViewItem);
                imageListView.EnsureVisible(listViewItem.Index);

                toolStripStatusLabel1.Text = "Added file " + file + " to the list.";

                // Each tag is added to the autocomplete collection and the tag list only if it is
                // absent, so repeated tags across images stay single entries.
                foreach (var tag in tags)
                {
                    if (!_tagAutoCompleteStringCollection.Contains(tag))
                    {
                        _tagAutoCompleteStringCollection.Add(tag);
                    }

                    if (!tagListView.Items.ContainsKey(tag))
                    {
                        tagListView.BeginUpdate();
                        tagListView.Items.Add(new ListViewItem(tag) {Name = tag});
                        tagListView.EndUpdate();
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so the returned task completes normally even
                // when the item was not added.
                Log.Warning(exception, "Could not update image list view.");
            }
        }

        /// <summary>
        /// Any database error is logged and reported as false, so callers cannot tell an
        /// unreachable database from a file that is not stored.
        /// </summary>
        private bool ImageExists(string file, CancellationToken cancellationToken)
        {
            try
            {
                return _quickImageDatabase.Exists(file, cancellationToken);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Could not query database for file " + file);
                return false;
            }
        }
    }
}
