/*
 * Runs the image list's bulk operations, each working on list view items whose Name holds the file
 * path: deleting, searching and restoring the list, OCR tagging, format conversion, renaming,
 * moving, reading tags and writing tags. DeleteImages, BeginSearch and EndSearch each hold
 * _imageListViewLock while they change the list view, so they cannot interleave. BeginSearch
 * stashes every visible item in _searchStore and shows only matches, and EndSearch rebuilds the
 * list from that store. The other methods handle items one by one, stop when cancellation is
 * requested, and report each item's success or failure through the IProgress they are given
 * instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using ImageMagick;
using QuickImage.Database;
using QuickImage.Properties;
using QuickImage.Utilities;
using QuickImage.Utilities.Controls;
using QuickImage.Utilities.Serialization.Comma_Separated_Values;
using Serilog;
using Shipwreck.Phash;
using Shipwreck.Phash.Bitmaps;

namespace QuickImage
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns as soon as the background task is started, not when deletion ends. Each file is
        /// deleted on disk, its database record is removed, and only then is the item removed from
        /// the list view on the form's scheduler.
        /// </summary>
        private void DeleteImages(IEnumerable<ListViewItem> items, CancellationToken cancellationToken)
        {
            // Enumerates the input once, so the progress bar maximum and the loop use the same
            // items even if the caller passed a lazy sequence.
            var listViewItems = items as ListViewItem[] ?? items.ToArray();

            // Sets the bar to run from 0 to the item count; with 5 items it spans 0 to 5.
            this.toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            this.toolStripProgressBar1.Minimum = 0;
            this.toolStripProgressBar1.Maximum = listViewItems.Length;
            this.toolStripProgressBar1.Value = 0;

            // Hands items from the background loop to the UI-side action block; cancelling the
            // token ends it.
            var completeBufferBlock = new BufferBlock<ListViewItem>(new DataflowBlockOptions { CancellationToken = cancellationToken });

            // The action block runs on _formTaskScheduler, so the label change and Items.Remove
            // run where the form's controls can be touched. With the default parallelism of one,
            // items are removed one at a time in the order they were sent.
            var actionBlock = new ActionBlock<ListViewItem>(
                (listViewItem) =>
                {
                    this.toolStripStatusLabel1.Text = "Deleting image " + listViewItem.Name;

                    this.imageListView.Items.Remove(listViewItem);
                },
                new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken, TaskScheduler = this._formTaskScheduler });

            this.toolStripStatusLabel1.Text = "Deleting images...";

            // StartNew with an async lambda gives a Task<Task> that nothing awaits, so the caller
            // gets no completion or exception from this work.
            Task.Factory.StartNew(
                async () =>
                {
                    try
                    {
                        // A cancelled wait returns before the try/finally below, so Release is
                        // never called for a lock that was not taken.
                        await this._imageListViewLock.WaitAsync(cancellationToken);
                    }
                    catch
                    {
                        return;
                    }

                    try
                    {
                        // PropagateCompletion makes Complete on the buffer finish the action block
                        // once it has drained; disposing the link at the end of the using unlinks
                        // the two blocks.
                        using (completeBufferBlock.LinkTo(actionBlock, new DataflowLinkOptions { PropagateCompletion = true }))
                        {
                            foreach (var listViewItem in listViewItems)
                            {
                                // Returning here skips Complete, but the finally still releases
                                // the lock.
                                if (cancellationToken.IsCancellationRequested) return;

                                try
                                {
                                    // The file is gone before the record is touched. If
                                    // RemoveImageAsync returns false, the item is not sent, so it
                                    // stays visible in the list.
                                    File.Delete(listViewItem.Name);

                                    if (!await this._quickImageDatabase.RemoveImageAsync(listViewItem.Name, cancellationToken)) continue;

                                    await completeBufferBlock.SendAsync(listViewItem, cancellationToken);
                                }
                                catch (Exception exception)
                                {
                                    // An error on one file is logged and the loop moves on to the
                                    // next file.
                                    Log.Error(exception, "Could not delete image {File}.", listViewItem.Name);
                                }
                            }

                            // Completing the buffer and then awaiting the action block keeps the
                            // lock held until every queued removal has run in the list view.
                            completeBufferBlock.Complete();
                            await actionBlock.Completion;
                        }
                    }
                    finally
                    {
                        this._imageListViewLock.Release();
                    }
                });
        }

        /// <summary>
        /// Splits the text as comma-separated values, trims them and drops empty ones, so "cat, ,
        /// dog " gives ["cat", "dog"]. It then stashes every visible item, clears the view and adds
        /// back only the items whose files the database search returns.
        /// </summary>
        private async Task BeginSearch(string text)
        {
            var keywords = new Csv(text).Select(tag => tag.Trim()).Where(tag => !string.IsNullOrEmpty(tag)).ToArray();

            try
            {
                // A cancelled wait returns before the try/finally, so the lock is not released
                // without being held.
                await this._imageListViewLock.WaitAsync(this._cancellationToken);
            }
            catch
            {
                return;
            }

            // Cancels any running selection work before the list under it changes.
            if (this._selectionCancellationTokenSource != null) this._selectionCancellationTokenSource.Cancel();

            this.imageListView.InvokeIfRequired(view => { this.imageListView.BeginUpdate(); });

            try
            {
                // Lets the method wait until the stash and clear callback has run before it reads
                // any search results.
                var taskCompletionSource = new TaskCompletionSource<object>();
                this.imageListView.InvokeIfRequired(view =>
                {
                    // TryAdd keeps an entry that is already stored for a path, so items stashed
                    // earlier are not replaced.
                    foreach (var item in view.Items.OfType<ListViewItem>()) this._searchStore.TryAdd(item.Name, item);

                    view.Items.Clear();

                    // Only the completion matters; the empty object is never read.
                    taskCompletionSource.TrySetResult(new { });
                });

                await taskCompletionSource.Task;

                // Results are streamed and each one is added as it arrives. Cancelling the
                // combined token ends the loop with an exception, which the catch below logs.
                await foreach (var image in this._quickImageDatabase
                    .Search(keywords, this._quickImageSearchType, this._quickImageSearchParameters,
                        this._combinedSearchSelectionCancellationToken)
                    .WithCancellation(this._combinedSearchSelectionCancellationToken))
                {
                    // Results whose file has no stashed item are skipped, so a search can only
                    // show items that were in the list before it.
                    if (!this._searchStore.TryGetValue(image.File, out var item)) continue;

                    var filePath = Path.GetDirectoryName(item.Name);

                    // Puts the item in its directory's group when one is known; otherwise the item
                    // keeps the group it had.
                    if (this._imageListViewGroupDictionary.TryGetValue(filePath, out var group)) item.Group = group;

                    this.imageListView.InvokeIfRequired(view =>
                    {
                        view.Items.Add(item);
                    });
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error while searching.");
            }
            finally
            {
                this._imageListViewLock.Release();

                // Pairs with the BeginUpdate above and runs even when the search failed or was
                // cancelled.
                this.imageListView.InvokeIfRequired(view => { this.imageListView.EndUpdate(); });
            }
        }

        /// <summary>
        /// Rebuilds the full list from _searchStore after a search. It waits for the lock with the
        /// combined token, so it gives up if that token is cancelled.
        /// </summary>
        private async Task EndSearch()
        {
            try
            {
                await this._imageListViewLock.WaitAsync(this._combinedSearchSelectionCancellationToken);
            }
            catch
            {
                return;
            }

            // Stops selection work before the visible items are swapped out.
            if (this._selectionCancellationTokenSource != null) this._selectionCancellationTokenSource.Cancel();

            this.imageListView.InvokeIfRequired(view => { this.imageListView.BeginUpdate(); });

            try
            {
                this.toolStripStatusLabel1.Text = "Restoring items.";

                var taskCompletionSource = new TaskCompletionSource<object>();
                this.imageListView.InvokeIfRequired(view =>
                {
                    // This BeginUpdate/EndUpdate pair is nested inside the outer pair opened
                    // before the try.
                    view.BeginUpdate();
                    // Removes the search results; the store holds one item per path, so each
                    // stored item is added back once.
                    view.Items.Clear();

                    var list = new List<ListViewItem>();

                    foreach (var pair in this._searchStore)
                    {
                        var file = pair.Key;
                        var listViewItem = pair.Value;

                        var directory = Path.GetDirectoryName(file);

                        // Creates a group for a directory that has none yet, using the directory
                        // as both header and Name, and records it so later lookups find it. For
                        // example, "C:\pics\a.png" lands in group "C:\pics".
                        if (!this._imageListViewGroupDictionary.TryGetValue(directory, out var group))
                        {
                            group = new ListViewGroup(directory, HorizontalAlignment.Left) { Name = directory };
                            this._imageListViewGroupDictionary.TryAdd(directory, group);
                        }

                        listViewItem.Group = group;

                        list.Add(listViewItem);
                    }

                    // Adds the rebuilt items in a single call.
                    view.Items.AddRange(list.ToArray());
                    view.EndUpdate();

                    taskCompletionSource.TrySetResult(new { });
                });

                await taskCompletionSource.Task;
            }
            catch (Exception exception)
            {
                // A failure is logged and the finally still releases the lock and ends the outer
                // update.
                Log.Error(exception, "Unable to add back items after search.");
            }
            finally
            {
                this._imageListViewLock.Release();

                this.imageListView.InvokeIfRequired(view => { this.imageListView.EndUpdate(); });
            }
        }

        /// <summary>
        /// Builds one Tesseract engine for all items, using English data from the tessdata folder
        /// next to the application. Each image's recognised text is split into words that are added
        /// as database tags. The engine is disposed when the method returns.
        /// </summary>
        private async Task OcrImages(IEnumerable<ListViewItem> items, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            using var tesseractEngine = new Tesseract.TesseractEngine(
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata"), "eng",
                Tesseract.EngineMode.Default);

            foreach (var listViewItem in items)
            {
                if (cancellationToken.IsCancellationRequested) return;

                try
                {
                    using var img = Tesseract.Pix.LoadFromFile(listViewItem.Name);
                    using var page = tesseractEngine.Process(img);

                    var text = page.GetText();

                    var tags = new HashSet<string>();

                    // With no text there is nothing to tag, so the item is reported as a success
                    // with an empty set and the database is not called.
                    if (string.IsNullOrEmpty(text))
                    {
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(listViewItem, tags));

                        continue;
                    }

                    // Splits on runs of characters that are not word characters, so "Hello,
                    // world!" gives "Hello", "world" and a trailing empty piece that is skipped
                    // below. The HashSet drops repeated words, comparing them case-sensitively.
                    foreach (var keyword in System.Text.RegularExpressions.Regex.Split(text, @"[^\w]+", System.Text.RegularExpressions.RegexOptions.Compiled))
                    {
                        if (string.IsNullOrEmpty(keyword)) continue;

                        tags.Add(keyword);
                    }

                    // Covers text that contained only separators, where every piece was empty.
                    if (!tags.Any())
                    {
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(listViewItem, tags));

                        continue;
                    }

                    // A false result from the database is reported as a failure with an
                    // ArgumentException carrying the method name, not as a thrown error.
                    if (!await this._quickImageDatabase.AddTagsAsync(listViewItem.Name, tags, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(listViewItem, new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                        continue;
                    }

                    progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(listViewItem, tags));
                }
                catch (Exception exception)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(listViewItem, exception));
                }
            }
        }

        /// <summary>
        /// Writes a converted copy next to each original under the new extension, deletes the
        /// original, and replaces its database record with one for the new file.
        /// </summary>
        private async Task ConvertImages(IEnumerable<ListViewItem> items, string extension, IProgress<ImageListViewItemProgress<(ListViewItem listViewItem, Database.QuickImage image)>> progress, CancellationToken cancellationToken)
        {
            foreach (var listViewItem in items)
            {
                if (cancellationToken.IsCancellationRequested) return;

                try
                {
                    var image = await this._quickImageDatabase.GetImageAsync(listViewItem.Name, cancellationToken);

                    var directory = System.IO.Path.GetDirectoryName(listViewItem.Name);
                    var filename = System.IO.Path.GetFileNameWithoutExtension(listViewItem.Name);

                    // For example, "C:\p\cat.png" with "jpg" gives "C:\p\cat.jpg".
                    var file = System.IO.Path.Combine(directory, filename + "." + extension);

                    // A file that already has the extension stays as it is: the FileMode.Create
                    // below would empty it before it is read, and the delete would remove it.
                    if (string.Equals(file, listViewItem.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, Database.QuickImage image)>((listViewItem, image)));

                        continue;
                    }

                    // FileMode.Create empties an existing file at that path. The stream stays open
                    // until the end of this loop pass.
                    using var fileStream = new FileStream(file, FileMode.Create, FileAccess.Write);

                    // The extension is matched case-sensitively against these four lower-case
                    // values, each mapped to its Magick format.
                    switch (extension)
                    {
                        case "jpg":
                            using (var convertStream = await this._imageTool.ConvertTo(listViewItem.Name, MagickFormat.Jpeg, cancellationToken)) await convertStream.CopyToAsync(fileStream);
                            break;
                        case "png":
                            using (var convertStream = await this._imageTool.ConvertTo(listViewItem.Name, MagickFormat.Png, cancellationToken)) await convertStream.CopyToAsync(fileStream);
                            break;
                        case "bmp":
                            using (var convertStream = await this._imageTool.ConvertTo(listViewItem.Name, MagickFormat.Bmp, cancellationToken)) await convertStream.CopyToAsync(fileStream);
                            break;
                        case "gif":
                            using (var convertStream = await this._imageTool.ConvertTo(listViewItem.Name, MagickFormat.Gif, cancellationToken)) await convertStream.CopyToAsync(fileStream);
                            break;
                    }

                    // The old record is removed before the original file is deleted. If the
                    // removal returns false, the original file stays and a failure is reported.
                    if (!await this._quickImageDatabase.RemoveImageAsync(image, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((listViewItem, null), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                        continue;
                    }

                    File.Delete(listViewItem.Name);

                    // The new record reuses the old hash, tags and thumbnail, so nothing is
                    // recomputed for the converted file.
                    var newImage = new Database.QuickImage(file, image.Hash, image.Tags, image.Thumbnail);

                    if (!await this._quickImageDatabase.AddImageAsync(newImage, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((listViewItem, null), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                        continue;
                    }

                    progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, Database.QuickImage image)>((listViewItem, newImage)));
                }
                catch (Exception exception)
                {
                    // Failures carry a null image, so a receiver cannot rely on the tuple's image.
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((listViewItem, null), exception));
                }
            }
        }

        /// <summary>
        /// Moves one file by copying it and then deleting the source, then re-keys its database
        /// record to the new path. The old record is read by path after the source file is gone.
        /// </summary>
        private async Task RenameImage(ListViewItem item, string destinationFileName, IProgress<ImageListViewItemProgress<(ListViewItem listViewItem, Database.QuickImage image)>> progress, CancellationToken cancellationToken)
        {
            try
            {
                await Miscellaneous.CopyFileAsync(item.Name, destinationFileName, cancellationToken);
                File.Delete(item.Name);

                var image = await this._quickImageDatabase.GetImageAsync(item.Name, cancellationToken);

                if (!await this._quickImageDatabase.RemoveImageAsync(item.Name, cancellationToken))
                {
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((item, null), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                    return;
                }

                // The new record keeps the old hash, tags and thumbnail under the destination
                // path.
                var destinationImage = new Database.QuickImage(destinationFileName, image.Hash, image.Tags, image.Thumbnail);

                if (!await this._quickImageDatabase.AddImageAsync(destinationImage, cancellationToken))
                {
                    // Unlike the other failures, this one carries the destination record that
                    // could not be added.
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((item, destinationImage), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                    return;
                }

                progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, Database.QuickImage image)>((item, destinationImage)));
            }
            catch (Exception exception)
            {
                progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((item, null), exception));
            }
        }

        /// <summary>
        /// Does what RenameImage does for each item, keeping the file name, so "C:\a\x.png" moved
        /// to "D:\b" becomes "D:\b\x.png". Cancellation is checked only between items.
        /// </summary>
        private async Task MoveImages(IEnumerable<ListViewItem> items, string destinationDirectory, IProgress<ImageListViewItemProgress<(ListViewItem listViewItem, Database.QuickImage image)>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;

                try
                {
                    var filename = Path.GetFileName(item.Name);
                    var destinationFile = Path.Combine(destinationDirectory, filename);

                    await Miscellaneous.CopyFileAsync(item.Name, destinationFile, cancellationToken);
                    File.Delete(item.Name);

                    var image = await this._quickImageDatabase.GetImageAsync(item.Name, cancellationToken);

                    if (!await this._quickImageDatabase.RemoveImageAsync(item.Name, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((item, null), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                        continue;
                    }

                    var destinationImage = new Database.QuickImage(destinationFile, image.Hash, image.Tags, image.Thumbnail);

                    if (!await this._quickImageDatabase.AddImageAsync(destinationImage, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((item, destinationImage), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                        continue;
                    }

                    progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, Database.QuickImage image)>((item, destinationImage)));
                }
                catch (Exception exception)
                {
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, Database.QuickImage image)>((item, null), exception));
                }
            }
        }

        /// <summary>
        /// Only reads tags: each item's database tags are gathered into an array and reported with
        /// the item.
        /// </summary>
        private async Task GetTags(IReadOnlyList<ListViewItem> items, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;

                try
                {
                    var tags = await this._quickImageDatabase.GetTags(item.Name, cancellationToken).ToArrayAsync(cancellationToken);

                    progress.Report(
                        new ImageListViewItemProgressSuccess<ListViewItem>(item, tags));
                }
                catch (Exception exception)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, exception));
                }
            }
        }

        /// <summary>
        /// Brings each file's database tags and its embedded IPTC keywords together. Database tags
        /// are written into the file, the file's keywords are read back, and the union is stored in
        /// the database. Writing and reading use two different format checks.
        /// </summary>
        private async Task BalanceImageTags(IReadOnlyList<ListViewItem> items, MagicMime magicMime, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;

                try
                {
                    var tags = await this._quickImageDatabase.GetTags(item.Name, cancellationToken).ToArrayAsync(cancellationToken);

                    var mime = await magicMime.GetMimeType(item.Name, cancellationToken);

                    // A failed IPTC write reports a failure and leaves the database untouched for
                    // that item.
                    if (this.Configuration.SupportedFormats.IsSupportedImage(mime))
                    {
                        var iptc = await this._tagManager.AddIptcKeywords(item.Name, tags, cancellationToken);

                        if (!iptc)
                        {
                            progress.Report(
                                new ImageListViewItemProgressFailure<ListViewItem>(item,
                                    new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                            continue;
                        }
                    }

                    // Starts from the database tags, so database {cat} and IPTC {cat, pet} merge
                    // to {cat, pet}.
                    var merge = new HashSet<string>(tags);

                    if (this.Configuration.SupportedFormats.Images.Image.Contains(mime))
                    {
                        await foreach (var iptcTag in this._tagManager.GetIptcKeywords(item.Name, cancellationToken))
                        {
                            merge.Add(iptcTag);
                        }
                    }

                    // The whole merged set is passed to AddTagsAsync, and the merged set is what
                    // gets reported on success.
                    if (!await this._quickImageDatabase.AddTagsAsync(item.Name, merge, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                        continue;
                    }

                    progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, merge));
                }
                catch (Exception exception)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, exception));
                }
            }
        }

        /// <summary>
        /// Applies the same keywords to every item, first into the file's IPTC data when its MIME
        /// type is a supported image, then into the database. Files of other types get database
        /// tags only.
        /// </summary>
        private async Task AddTags(IEnumerable<ListViewItem> items, IReadOnlyList<string> keywords, MagicMime magicMime, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;

                try
                {
                    var mime = await magicMime.GetMimeType(item.Name, cancellationToken);

                    if (this.Configuration.SupportedFormats.IsSupportedImage(mime))
                    {
                        var iptc = await this._tagManager.AddIptcKeywords(item.Name, keywords, cancellationToken);

                        // If the IPTC write fails, the database is not updated, so the file and
                        // the database stay in agreement.
                        if (!iptc)
                        {
                            progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                            continue;
                        }
                    }

                    if (!await this._quickImageDatabase.AddTagsAsync(item.Name, keywords, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));

                        continue;
                    }
                    
                    // Reports the requested keywords, not the item's full tag set, with the extra
                    // flag set to true.
                    progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, keywords, true));
                }
                catch (Exception exception)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, exception));
                }
            }
        }
    }
}
