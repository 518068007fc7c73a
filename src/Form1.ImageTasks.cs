/*
 * Filters the image list by a database search and runs batch file and tag jobs against the
 * QuickImage database and the files' embedded IPTC keywords. BeginSearch parks every list item in
 * _searchStore and re-adds only the ones the search yields. EndSearch puts every parked item back,
 * grouped by directory. Both hold _imageListViewLock while they rebuild the list, cancel any
 * running selection first, and send each list change through InvokeIfRequired. The batch methods
 * handle their items one at a time, return early once the token is cancelled, and report a success
 * or failure for each item through the given IProgress, catching each item's exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using ImageMagick;
using LibVLCSharp.Shared;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Serilog;
using Shipwreck.Phash;
using Shipwreck.Phash.Bitmaps;
using Tesseract;
using Jot.Storage;
using QuickImage.Utilities;
using QuickImage.Utilities.Controls;
using QuickImage.Utilities.Serialization.Comma_Separated_Values;
using Timer = System.Threading.Timer;
using QuickImage.Database;
using QuickImage.Properties;
using File = System.IO.File;
using Thread = System.Threading.Thread;

namespace QuickImage
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shows only the images that the database search matches for the keywords in text. Items
        /// are not destroyed. They are parked in _searchStore, keyed by file path, so that search
        /// hits can be mapped back to their existing ListViewItem and EndSearch can restore the
        /// whole set.
        /// </summary>
        private async Task BeginSearch(string text)
        {
            // Each field from Csv is trimmed and blank ones are dropped, so the fields " cat", " "
            // and "dog" give the two keywords cat and dog.
            var keywords = new Csv(text).Select(tag => tag.Trim()).Where(tag => !string.IsNullOrEmpty(tag)).ToArray();
            try
            {
                // Only one rebuild of the list runs at a time. If this wait is cancelled, the
                // search does nothing and returns before the try, so the lock it never took is not
                // released.
                await _imageListViewLock.WaitAsync(_cancellationToken);
            }
            catch
            {
                return;
            }

            // Cancels any running selection work before the set of items in the list changes under
            // it.
            _selectionCancellationTokenSource?.Cancel();

            // Suspends repainting for the whole rebuild. The matching EndUpdate is in finally, so
            // the view redraws even when the search throws or is cancelled.
            imageListView.InvokeIfRequired(view => { imageListView.BeginUpdate(); });
            try
            {
                // The source is completed at the end of the delegate, so the await below continues
                // only after the items are stored and the list is cleared, whether
                // InvokeIfRequired runs the delegate inline or on the UI thread.
                var taskCompletionSource = new TaskCompletionSource<object>();
                imageListView.InvokeIfRequired(view =>
                {
                    // TryAdd keeps the first item stored under a path. Starting a new search while
                    // one is shown therefore does not replace the full parked set with the smaller
                    // subset now on screen.
                    foreach (var listViewItem in view.Items.OfType<ListViewItem>())
                        _searchStore.TryAdd(listViewItem.Name, listViewItem);
                    view.Items.Clear();
                    taskCompletionSource.TrySetResult(new { });
                });
                await taskCompletionSource.Task;

                // Matches arrive as the database yields them. Cancelling the combined token ends
                // the loop, and the resulting exception reaches the catch below, where it is only
                // logged.
                await foreach (var image in _quickImageDatabase
                    .Search(keywords, _quickImageSearchType, _quickImageSearchParameters,
                        _combinedSearchSelectionCancellationToken)
                    .WithCancellation(_combinedSearchSelectionCancellationToken))
                    if (_searchStore.TryGetValue(image.File, out var listViewItem))
                    {
                        // Results whose file is not in _searchStore are skipped, so a search shows
                        // only items that were already in the list. The group is looked up by
                        // directory, the same key EndSearch uses.
                        var directoryName = Path.GetDirectoryName(listViewItem.Name);
                        if (_imageListViewGroupDictionary.TryGetValue(directoryName, out var group))
                            listViewItem.Group = group;
                        // Each match is added separately on the UI thread, inside the BeginUpdate
                        // batch opened above.
                        imageListView.InvokeIfRequired(view => { view.Items.Add(listViewItem); });
                    }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while searching.");
            }
            finally
            {
                // Runs whether the search completed, was cancelled or failed, so the next
                // BeginSearch or EndSearch can take the lock.
                _imageListViewLock.Release();
                imageListView.InvokeIfRequired(view => { imageListView.EndUpdate(); });
            }
        }

        /// <summary>
        /// Rebuilds the list from every item in _searchStore after a search, putting each item into
        /// the group for its directory. _searchStore is not cleared here, so a later search starts
        /// from the same full set.
        /// </summary>
        private async Task EndSearch()
        {
            try
            {
                // Uses the combined search and selection token. If the wait is cancelled, the
                // method returns without touching the list or the lock.
                await _imageListViewLock.WaitAsync(_combinedSearchSelectionCancellationToken);
            }
            catch
            {
                return;
            }

            _selectionCancellationTokenSource?.Cancel();

            imageListView.InvokeIfRequired(view => { imageListView.BeginUpdate(); });
            try
            {
                this.toolStripStatusLabel1.Text = @"Restoring items.";
                var taskCompletionSource = new TaskCompletionSource<object>();
                imageListView.InvokeIfRequired(view =>
                {
                    // Paired with the EndUpdate at the end of this delegate, inside the outer
                    // BeginUpdate opened before the try.
                    view.BeginUpdate();
                    view.Items.Clear();
                    // Items are gathered first and added with a single AddRange call after the
                    // clear.
                    var items = new List<ListViewItem>();
                    foreach (var pair in _searchStore)
                    {
                        var fileName = pair.Key;
                        var item = pair.Value;
                        var directory = Path.GetDirectoryName(fileName);
                        // A group is created the first time its directory is seen, with the
                        // directory path as both header and name. For example, C:\pics\a.jpg goes
                        // into group "C:\pics", and TryAdd stores it for later lookups.
                        if (!_imageListViewGroupDictionary.TryGetValue(directory, out var group))
                        {
                            group = new ListViewGroup(directory, HorizontalAlignment.Left)
                            {
                                Name = directory
                            };
                            _imageListViewGroupDictionary.TryAdd(directory, group);
                        }

                        item.Group = group;
                        items.Add(item);
                    }

                    view.Items.AddRange(items.ToArray());
                    view.EndUpdate();
                    taskCompletionSource.TrySetResult(new { });
                });
                await taskCompletionSource.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Unable to add back items after search.");
            }
            finally
            {
                _imageListViewLock.Release();
                imageListView.InvokeIfRequired(view => { imageListView.EndUpdate(); });
            }
        }

        /// <summary>
        /// Runs OCR on each item's file and adds the recognised words to the item's database tags.
        /// A single Tesseract engine is used, loading English data from the tessdata folder in the
        /// application's base directory.
        /// </summary>
        private async Task OcrImages(IEnumerable<ListViewItem> items, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            // The engine is built once and reused for every image, and it is disposed when the
            // method ends. A failure here is outside the per-item try, so it ends the method
            // before any item is reported.
            using var engine = new TesseractEngine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"tessdata"), @"eng");
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    using var img = Pix.LoadFromFile(item.Name);
                    using var page = engine.Process(img);
                    var text = page.GetText();
                    // An image with empty text is reported as a success with an empty tag set, and
                    // the database is not touched.
                    var tags = new HashSet<string>();
                    if (string.IsNullOrEmpty(text))
                    {
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, tags));
                        continue;
                    }
                    // Splits on runs of non-word characters. "Hello, world 42!" gives Hello,
                    // world, 42 and a trailing empty string, which the check drops. The HashSet
                    // keeps one copy of each repeated word.
                    foreach (var tag in Regex.Split(text, "[^\\w]+", RegexOptions.Compiled))
                        if (!string.IsNullOrEmpty(tag))
                            tags.Add(tag);
                    if (!tags.Any())
                    {
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, tags));
                        continue;
                    }
                    // A false result from AddTagsAsync becomes a failure carrying an
                    // ArgumentException whose message comes from MethodBase.GetCurrentMethod. The
                    // same pattern marks every false result from a database or tag call in this
                    // file.
                    if (!await _quickImageDatabase.AddTagsAsync(item.Name, tags, cancellationToken))
                        progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                            new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                    else
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, tags));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, e));
                }
            }
        }

        /// <summary>
        /// Converts each item's file to the format named by extension, writes it beside the
        /// original, then moves the database record to the new path with the old hash, tags and
        /// thumbnail. A success reports the item with the new record, and failures report a null
        /// record.
        /// </summary>
        private async Task ConvertImages(IEnumerable<ListViewItem> items, string extension, IProgress<ImageListViewItemProgress<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>> progress,
            CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    // The record is read before anything changes on disk, so its hash, tags and
                    // thumbnail can be copied to the new entry.
                    QuickImage.Database.QuickImage quickImage = await _quickImageDatabase.GetImageAsync(item.Name, cancellationToken);

                    var directory = Path.GetDirectoryName(item.Name);
                    var withoutExtension = Path.GetFileNameWithoutExtension(item.Name);
                    // For C:\pics\a.png and extension "jpg", the target is C:\pics\a.jpg.
                    var file = Path.Combine(directory, withoutExtension + @"." + extension);

                    // A file that already has the extension stays as it is: the FileMode.Create
                    // below would empty it before it is read, and the delete would remove it.
                    if (string.Equals(file, item.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, quickImage)));
                        continue;
                    }

                    using FileStream fileStream = new FileStream(file, FileMode.Create, FileAccess.Write);

                    // Only the exact lowercase values jpg, png, bmp and gif select a MagickFormat.
                    // In each case the converted stream from _imageTool is copied into the target
                    // file and then disposed.
                    switch (extension)
                    {
                        case @"jpg":
                        {
                            Stream convertStream = await _imageTool.ConvertTo(item.Name, MagickFormat.Jpg, cancellationToken);
                            using (convertStream)
                            {
                                await convertStream.CopyToAsync(fileStream);
                            }
                            break;
                        } case @"png":
                        {
                            Stream convertStream = await _imageTool.ConvertTo(item.Name, MagickFormat.Png, cancellationToken);
                            using (convertStream)
                            {
                                await convertStream.CopyToAsync(fileStream);
                            }
                            break;
                        } case @"bmp":
                        {
                            Stream convertStream = await _imageTool.ConvertTo(item.Name, MagickFormat.Bmp, cancellationToken);
                            using (convertStream)
                            {
                                await convertStream.CopyToAsync(fileStream);
                            }
                            break;
                        } case @"gif":
                        {
                            Stream convertStream = await _imageTool.ConvertTo(item.Name, MagickFormat.Gif, cancellationToken);
                            using (convertStream)
                            {
                                await convertStream.CopyToAsync(fileStream);
                            }
                            break;
                        }
                    }

                    // The old record is removed only after the converted file has been written. If
                    // removal fails, the item is reported as failed before the original file is
                    // deleted.
                    if (!await _quickImageDatabase.RemoveImageAsync(quickImage, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, null), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                        continue;
                    }

                    // The original is deleted only once its record is gone. The new record reuses
                    // the old hash, tags and thumbnail under the new path.
                    File.Delete(item.Name);
                    QuickImage.Database.QuickImage newImage = new QuickImage.Database.QuickImage(file, quickImage.Hash, quickImage.Tags, quickImage.Thumbnail);

                    if (!await _quickImageDatabase.AddImageAsync(newImage, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, null), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                        continue;
                    }

                    progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, newImage)));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, null), e));
                }
            }
        }

        /// <summary>
        /// Renames one item by copying its file to destinationFileName, deleting the source, and
        /// then replacing the database record with one at the new path that keeps the hash, tags
        /// and thumbnail. It has no cancellation check of its own; the token reaches only the copy
        /// and database calls.
        /// </summary>
        private async Task RenameImage(ListViewItem item, string destinationFileName, IProgress<ImageListViewItemProgress<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>> progress,
            CancellationToken cancellationToken)
        {
            try
            {
                // The file is copied and then the source is deleted, instead of a single move. The
                // record is read only after both steps.
                await Utilities.Miscellaneous.CopyFileAsync(item.Name, destinationFileName, cancellationToken);
                File.Delete(item.Name);

                QuickImage.Database.QuickImage quickImage = await _quickImageDatabase.GetImageAsync(item.Name, cancellationToken);

                if (!await _quickImageDatabase.RemoveImageAsync(item.Name, cancellationToken))
                {
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, null), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                    return;
                }

                QuickImage.Database.QuickImage destinationImage = new QuickImage.Database.QuickImage(destinationFileName, quickImage.Hash, quickImage.Tags, quickImage.Thumbnail);

                if (!await _quickImageDatabase.AddImageAsync(destinationImage, cancellationToken))
                {
                    // This failure carries destinationImage, while the other failures here carry a
                    // null record.
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, destinationImage), new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                    return;
                }

                progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, destinationImage)));
            }
            catch (Exception e)
            {
                progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, null), e));
            }
        }

        /// <summary>
        /// Moves each item into destinationDirectory under its own file name. The steps follow the
        /// same order as RenameImage: copy, delete the source, remove the old record, add a record
        /// for the new path.
        /// </summary>
        private async Task MoveImages(IEnumerable<ListViewItem> items, string destinationDirectory, IProgress<ImageListViewItemProgress<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    var fileName = Path.GetFileName(item.Name);
                    // For C:\pics\a.jpg and D:\archive, the destination is D:\archive\a.jpg.
                    var destinationFile = Path.Combine(destinationDirectory, fileName);
                    await Utilities.Miscellaneous.CopyFileAsync(item.Name, destinationFile, cancellationToken);
                    File.Delete(item.Name);

                    QuickImage.Database.QuickImage quickImage =
                        await _quickImageDatabase.GetImageAsync(item.Name, cancellationToken);
                    if (!await _quickImageDatabase.RemoveImageAsync(item.Name, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, null),
                            new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                        continue;
                    }

                    QuickImage.Database.QuickImage destinationImage = new QuickImage.Database.QuickImage(destinationFile, quickImage.Hash, quickImage.Tags, quickImage.Thumbnail);

                    if (!await _quickImageDatabase.AddImageAsync(destinationImage, cancellationToken))
                    {
                        progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, destinationImage),
                            new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                        continue;
                    }

                    progress.Report(new ImageListViewItemProgressSuccess<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, destinationImage)));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<(ListViewItem listViewItem, QuickImage.Database.QuickImage quickImage)>((item, null), e));
                }
            }
        }

        /// <summary>
        /// Reads each item's database tags and reports them as a success. Nothing is written.
        /// </summary>
        private async Task GetTags(IReadOnlyList<ListViewItem> items, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    var tags = await _quickImageDatabase.GetTags(item.Name, cancellationToken).ToArrayAsync(cancellationToken);
                    progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, tags));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, e));
                }
            }
        }

        /// <summary>
        /// Brings database tags and embedded IPTC keywords together for each item. Database tags
        /// are first written into the file, then the file's keywords are merged back into the
        /// database. Writing is gated by IsSupportedImage, while reading back checks
        /// SupportedFormats.Images.Image, so the two steps are decided by separate checks.
        /// </summary>
        private async Task BalanceImageTags(IReadOnlyList<ListViewItem> items, MagicMime magicMime, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    var tags = await _quickImageDatabase.GetTags(item.Name, cancellationToken).ToArrayAsync(cancellationToken);
                    // The MIME type decides whether the file's IPTC keywords are touched. For
                    // other types, only database tags are handled.
                    var mime = await magicMime.GetMimeType(item.Name, cancellationToken);
                    if (Configuration.SupportedFormats.IsSupportedImage(mime))
                    {
                        // A failed write into the file skips the merge for this item, so the
                        // database is left unchanged.
                        if (!await _tagManager.AddIptcKeywords(item.Name, tags, cancellationToken))
                        {
                            progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                                new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                            continue;
                        }
                    }
                    // The merge starts from the database tags. Database tags {cat} and file
                    // keywords {cat, dog} give {cat, dog}, which AddTagsAsync stores and the
                    // success reports.
                    var merge = new HashSet<string>(tags);
                    if (Configuration.SupportedFormats.Images.Image.Contains(mime))
                    {
                        await foreach (var keyword in _tagManager
                            .GetIptcKeywords(item.Name, cancellationToken))
                            merge.Add(keyword);
                    }
                    if (!await _quickImageDatabase.AddTagsAsync(item.Name, merge, cancellationToken))
                        progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                            new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                    else
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, merge));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, e));
                }
            }
        }

        /// <summary>
        /// Adds the same keywords to every item. They go into the file's IPTC keywords first when
        /// the type is supported, then into the database. A failed file write skips the database
        /// step for that item.
        /// </summary>
        private async Task AddTags(IEnumerable<ListViewItem> items, IEnumerable<string> keywords, MagicMime magicMime, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    var mime = await magicMime.GetMimeType(item.Name, cancellationToken);
                    if (Configuration.SupportedFormats.IsSupportedImage(mime))
                    {
                        if (!await _tagManager.AddIptcKeywords(item.Name, keywords, cancellationToken))
                        {
                            progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                                new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                            continue;
                        }
                    }
                    if (!await _quickImageDatabase.AddTagsAsync(item.Name, keywords, cancellationToken))
                        progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                            new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                    else
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, keywords, true));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, e));
                }
            }
        }

        /// <summary>
        /// Removes all tags from each item. The IPTC profile is stripped from supported files, then
        /// the database tags are cleared. The success reports the tags read before clearing, so an
        /// item that had {cat, dog} reports those two.
        /// </summary>
        private async Task StripTags(IEnumerable<ListViewItem> items, MagicMime magicMime, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    var mime = await magicMime.GetMimeType(item.Name, cancellationToken);
                    if (Configuration.SupportedFormats.IsSupportedImage(mime))
                    {
                        if (!await _tagManager.StripIptcProfile(item.Name, cancellationToken))
                        {
                            progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                                new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                            continue;
                        }
                    }
                    var tags = await _quickImageDatabase.GetTags(item.Name, cancellationToken).ToArrayAsync(cancellationToken);
                    // StripTagsAsync is called only when the item has tags. An untagged item
                    // reports success with an empty array and no database write.
                    if (tags.Length != 0)
                    {
                        if (!await _quickImageDatabase.StripTagsAsync(item.Name, cancellationToken))
                        {
                            progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                                new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                            continue;
                        }
                    }
                    progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, tags, false));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, e));
                }
            }
        }

        /// <summary>
        /// Removes the given keywords from each item, first from the file's IPTC keywords for
        /// supported types and then from the database. A false result from either step reports a
        /// failure, and a failed file step skips the database step.
        /// </summary>
        private async Task RemoveTags(IEnumerable<ListViewItem> items, IReadOnlyList<string> keywords, MagicMime magicMime, IProgress<ImageListViewItemProgress<ListViewItem>> progress, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    var mime = await magicMime.GetMimeType(item.Name, cancellationToken);
                    if (Configuration.SupportedFormats.IsSupportedImage(mime))
                    {
                        if (!await _tagManager.RemoveIptcKeywords(item.Name, keywords, cancellationToken))
                        {
                            progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                                new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                            continue;
                        }
                    }
                    if (!await _quickImageDatabase.RemoveTagsAsync(item.Name, keywords, cancellationToken))
                        progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item,
                            new ArgumentException(MethodBase.GetCurrentMethod()?.Name)));
                    else
                        progress.Report(new ImageListViewItemProgressSuccess<ListViewItem>(item, keywords, false));
                }
                catch (Exception e)
                {
                    progress.Report(new ImageListViewItemProgressFailure<ListViewItem>(item, e));
                }
            }
        }
    }
}
