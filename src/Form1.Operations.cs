/*
 * Loads dropped data and files into the image list, and runs the list's bulk operations: OCR,
 * convert, rename, move and delete. Drops flow through a dataflow pipeline that converts or copies
 * each item to a temporary file, or keeps its own path. The unique resulting paths go to
 * LoadFilesAsync, which looks each path up in the database or imports it, then adds it to
 * imageListView on the form's scheduler. Each list operation awaits _imageListViewLock before
 * touching the list; DeleteImages takes it on a background task. The status label and progress bar
 * are set as each operation starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using ImageMagick;
using MimeDetective.Storage;
using QuickImage.Database;
using QuickImage.Utilities;
using QuickImage.Utilities.Controls;
using Serilog;

namespace QuickImage
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sends each dropped item of a supported MIME type into the pipeline and waits for all
        /// branches to drain, then loads the set of resulting paths. Items whose type is not
        /// supported are never sent, so they are skipped without a message.
        /// </summary>
        async Task LoadDataObjectAsync(IDataObject dataObject)
        {
            // Every dropped file enters here and goes to exactly one branch: convert, copy or
            // import as is. Links are offered in the order they are made, so the convert link is
            // tried first. An item is copied only if its type is not chosen for conversion, and
            // imported in place when neither converting nor copying takes it.
            var inputBlock = new BufferBlock<(string Name, Stream Stream, Definition Definition)>(new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });
            // Convert branch: re-encodes the stream to the configured target format and writes it
            // to a new temp file with the matching extension. Any failure is logged and yields
            // null, which the output links route away from the list.
            var transformBlock = new TransformBlock<(string Name, Stream Stream, Definition Definition), string>(async tuple =>
            {
                try
                {
                    var stream = tuple.Stream;
                    // Rewinding lets the conversion read from the start, whatever the stream's
                    // current position.
                    stream.Position = 0;
                    var path = Path.GetTempPath();
                    // GetTempFileName creates an empty file with a unique name. That name is
                    // reused with a new extension, and the empty original is deleted once the real
                    // file is written.
                    var name = Path.GetTempFileName();
                    var temporaryFile = name;

                    using var memoryStream = new MemoryStream();
                    // The configured target MIME type picks the Magick format and extension. For
                    // example, "image/png" converts to MagickFormat.Png and turns tmpAB12.tmp into
                    // tmpAB12.png. Any other value throws, which the catch turns into a null
                    // result.
                    switch (Configuration.InboundDragDrop.DragDropConvertType)
                    {
                        case "image/jpeg":
                            using (var convertStream = await _imageTool.ConvertTo(stream, MagickFormat.Jpg, _cancellationToken))
                                await convertStream.CopyToAsync(memoryStream);
                            name = Path.ChangeExtension(name, "jpg");
                            break;
                        case "image/png":
                            using (var convertStream = await _imageTool.ConvertTo(stream, MagickFormat.Png, _cancellationToken))
                                await convertStream.CopyToAsync(memoryStream);
                            name = Path.ChangeExtension(name, "png");
                            break;
                        case "image/bmp":
                            using (var convertStream = await _imageTool.ConvertTo(stream, MagickFormat.Bmp, _cancellationToken))
                                await convertStream.CopyToAsync(memoryStream);
                            name = Path.ChangeExtension(name, "bmp");
                            break;
                        case "image/gif":
                            using (var convertStream = await _imageTool.ConvertTo(stream, MagickFormat.Gif, _cancellationToken))
                                await convertStream.CopyToAsync(memoryStream);
                            name = Path.ChangeExtension(name, "gif");
                            break;

                        default: throw new ArgumentException("Unsupported conversion type for image.");
                    }

                    // name is already a full path from GetTempFileName, so Combine returns it
                    // unchanged.
                    var destinationFile = Path.Combine(path, name);

                    // After CopyToAsync the buffer's position is at its end, so it must be rewound
                    // before it is written out.
                    memoryStream.Position = 0;
                    await Miscellaneous.CopyFileAsync(memoryStream, destinationFile, _cancellationToken);
                    File.Delete(temporaryFile);

                    return destinationFile;
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "Unable to convert input file.");
                    return null;
                }
            }, new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });
            // Copy branch: writes the dropped stream unchanged to a temp file named with the first
            // extension of its detected definition. Errors are logged and give null.
            var copyTransformBlock = new TransformBlock<(string Name, Stream Stream, Definition Definition), string>(async tuple =>
            {
                try
                {
                    var (_, stream, definition) = tuple;
                    stream.Position = 0;
                    var path = Path.GetTempPath();
                    var name = Path.GetTempFileName();
                    var temporaryFile = name;
                    // With no known extension this is null, and ChangeExtension then strips the
                    // extension, leaving a temp name without one.
                    var extension = definition.File.Extensions.FirstOrDefault();
                    name = Path.ChangeExtension(name, extension);

                    var destinationFile = Path.Combine(path, name);

                    await Miscellaneous.CopyFileAsync(stream, destinationFile, _cancellationToken);
                    File.Delete(temporaryFile);

                    return destinationFile;
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "Unable to create a copy of the file.");
                    return null;
                }
            }, new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });
            // Import branch: passes the dropped item's own name through, so the file is loaded
            // from where it already is.
            var importTransformBlock = new TransformBlock<(string Name, Stream Stream, Definition Definition), string>(tuple => Task.FromResult(tuple.Name), new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });
            var outputBlock = new BufferBlock<string>(new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });

            // The convert predicate needs three things: conversion turned on, a MIME type
            // supported as an image, and a type not in the exclude list.
            using var convertLink = inputBlock.LinkTo(transformBlock, tuple => Configuration.InboundDragDrop.ConvertOnDragDrop && Configuration.SupportedFormats.IsSupportedImage(tuple.Definition.File.MimeType) && !Configuration.InboundDragDrop.DragDropConvertExclude.IsExcludedImage(tuple.Definition.File.MimeType));
            // Only non-empty paths reach the output. A failed item's null is taken by the null
            // target linked next, so it doesn't sit at the head of the block and hold back later
            // results.
            using var convertOutputLink = transformBlock.LinkTo(outputBlock, file => !string.IsNullOrEmpty(file));
            using var convertNullLink = transformBlock.LinkTo(DataflowBlock.NullTarget<string>());
            using var copyLink = inputBlock.LinkTo(copyTransformBlock, tuple => Configuration.InboundDragDrop.CopyOnDragDrop);
            using var copyOutputLink = copyTransformBlock.LinkTo(outputBlock, file => !string.IsNullOrEmpty(file));
            using var copyNullLink = copyTransformBlock.LinkTo(DataflowBlock.NullTarget<string>());
            using var importLink = inputBlock.LinkTo(importTransformBlock);
            using var importOutputLink = importTransformBlock.LinkTo(outputBlock);
            using var importNullLink = importTransformBlock.LinkTo(DataflowBlock.NullTarget<string>());

            // One SendAsync per supported item. All sends are awaited before inputBlock is
            // completed, since a message offered after completion would be declined.
            var tasks = new List<Task>();
            await foreach (var (fileName, stream, definition) in GetDragDropFiles(dataObject, _magicMime, _cancellationToken))
                if (Configuration.SupportedFormats.IsSupported(definition.File.MimeType))
                    tasks.Add(inputBlock.SendAsync((fileName, stream, definition), _cancellationToken));

            await Task.WhenAll(tasks);
            inputBlock.Complete();

            // The links were made without PropagateCompletion, so each branch is completed by hand
            // once inputBlock has handed out all its items.
            await inputBlock.Completion.ContinueWith(_ =>
            {
                transformBlock.Complete();
                copyTransformBlock.Complete();
                importTransformBlock.Complete();
            }, _cancellationToken);
            // outputBlock is completed only after all three branches finish, so every produced
            // path is in it before the drain loop below ends.
            await Task.WhenAll(transformBlock.Completion, copyTransformBlock.Completion, importTransformBlock.Completion).ContinueWith(_ => outputBlock.Complete(), _cancellationToken);

            var files = new HashSet<string>();
            // OutputAvailableAsync turns false once outputBlock is completed and empty, and each
            // wake-up drains whatever is queued. The HashSet drops repeats, e.g. the same file
            // dropped twice through the import branch.
            while (await outputBlock.OutputAvailableAsync(_cancellationToken))
                if (outputBlock.TryReceiveAll(out var outputFiles))
                    files.UnionWith(outputFiles);

            await LoadFilesAsync(files, _magicMime, _cancellationToken);
        }

        /// <summary>
        /// Expands each input through GetFilesAsync into paths and resolves each path to a database
        /// record, importing any path not yet known. It then adds the records to imageListView,
        /// holding _imageListViewLock until the list block has finished.
        /// </summary>
        async Task LoadFilesAsync(IEnumerable<string> files, MagicMime magicMime, CancellationToken cancellationToken)
        {
            // Runs on _formTaskScheduler so AddImageToListView touches the control on the UI
            // thread. A failure for one image is logged and the block keeps taking the rest.
            var updateImageListViewActionBlock = new ActionBlock<Database.QuickImage>(async image =>
            {
                try
                {
                    await AddImageToListView(image);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Unable to add image to ListView.");
                }
            }, new() { CancellationToken = cancellationToken, TaskScheduler = _formTaskScheduler });

            var entries = files as string[] ?? files.ToArray();

            var fileInputBlock = new BufferBlock<string>(new DataflowBlockOptions { CancellationToken = cancellationToken });
            var databaseTransformBlock = new TransformBlock<string, Database.QuickImage>(async file => await _quickImageDatabase.GetImageAsync(file, cancellationToken), new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken });
            var importTransformBlock = new TransformBlock<string, Database.QuickImage>(async path => await _quickImageDatabase.ImportImageAsync(path, cancellationToken));

            // Paths already in the catalogue are looked up in the database. Any other item falls
            // through to the import block. Completing fileInputBlock ends both, and the UI block
            // is ended once both have ended, so no lookup or import is turned away.
            using var databaseLink = fileInputBlock.LinkTo(databaseTransformBlock, new DataflowLinkOptions { PropagateCompletion = true }, file => ImageExists(file, cancellationToken));
            using var databaseOutputLink = databaseTransformBlock.LinkTo(updateImageListViewActionBlock);
            using var databaseNullLink = databaseTransformBlock.LinkTo(DataflowBlock.NullTarget<Database.QuickImage>(), image => image is null);
            using var importLink = fileInputBlock.LinkTo(importTransformBlock, new DataflowLinkOptions { PropagateCompletion = true });
            using var importOutputLink = importTransformBlock.LinkTo(updateImageListViewActionBlock);
            using var importNullLink = importTransformBlock.LinkTo(DataflowBlock.NullTarget<Database.QuickImage>(), image => image is null);
            // This continuation is not awaited. It completes the UI block when both branches
            // finish, which lets the await on its Completion below return.
            _ = Task.WhenAll(databaseTransformBlock.Completion, importTransformBlock.Completion).ContinueWith(_ => updateImageListViewActionBlock.Complete());

            toolStripStatusLabel1.Text = "Loading images...";
            // If the wait is cancelled, the method returns before the try, so the finally never
            // releases a lock that was not taken. The status text then stays as set above.
            try { await _imageListViewLock.WaitAsync(cancellationToken); } catch { return; }
            try
            {
                toolStripProgressBar1.Style = ProgressBarStyle.Marquee;
                toolStripProgressBar1.MarqueeAnimationSpeed = 30;

                var tasks = new ConcurrentBag<Task>();

                // One input may expand to many paths. Every send is collected and awaited before
                // fileInputBlock is completed.
                foreach (var file in entries)
                    await foreach (var path in GetFilesAsync(file, Configuration, magicMime, cancellationToken).WithCancellation(cancellationToken))
                        tasks.Add(fileInputBlock.SendAsync(path, cancellationToken));
                await Task.WhenAll(tasks);

                // Completing the input ends both transform blocks through their
                // PropagateCompletion links.
                fileInputBlock.Complete();

                await updateImageListViewActionBlock.Completion;
            }
            finally
            {
                // Runs on success, cancellation or failure after the lock was taken, so the
                // marquee is stopped and the lock released.
                toolStripProgressBar1.MarqueeAnimationSpeed = 0;
                _imageListViewLock.Release();
                toolStripStatusLabel1.Text = "Done loading images.";
            }
        }

        /// <summary>
        /// Tags the given items with text read by OCR, reporting progress per item through
        /// _listViewItemProgress to OnOcrImagesProgress. The bar's maximum is the item count, e.g.
        /// 5 items give a 0 to 5 bar.
        /// </summary>
        async Task OcrImagesAsync(IEnumerable<ListViewItem> items, CancellationToken cancellationToken)
        {
            var listViewItems = items as ListViewItem[] ?? items.ToArray();
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = listViewItems.Length;
            toolStripProgressBar1.Value = 0;
            toolStripStatusLabel1.Text = "Settings text in images to tags using OCR...";
            // The bar and label are set before the lock is awaited, so they show even while
            // another operation still holds it.
            try { await _imageListViewLock.WaitAsync(cancellationToken); } catch { return; }
            _listViewItemProgress.ProgressChanged += OnOcrImagesProgress;

            try
            {
                await OcrImages(listViewItems, _listViewItemProgress, cancellationToken);
            }
            catch (Exception exception)
            {
                // On failure the handler is unsubscribed and the lock released here. A failed run
                // therefore doesn't keep the list locked or leave a handler that the next run
                // would add a second time.
                Log.Error(exception, "Error while scanning text in images.");
                _listViewItemProgress.ProgressChanged -= OnOcrImagesProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Follows the OcrImagesAsync pattern, converting to the given extension and reporting
        /// through _quickImageListViewProgress to OnConvertImagesProgress.
        /// </summary>
        async Task ConvertImagesAsync(IEnumerable<ListViewItem> items, string extension, CancellationToken cancellationToken)
        {
            var listViewItems = items as ListViewItem[] ?? items.ToArray();
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = listViewItems.Length;
            toolStripProgressBar1.Value = 0;
            toolStripStatusLabel1.Text = "Converting images...";
            try { await _imageListViewLock.WaitAsync(cancellationToken); } catch { return; }
            _quickImageListViewProgress.ProgressChanged += OnConvertImagesProgress;

            try
            {
                await ConvertImages(listViewItems, extension, _quickImageListViewProgress, cancellationToken);
            }
            catch (Exception exception)
            {
                // Undoes the subscription and the lock taken above, as in the other operations.
                Log.Error(exception, "Error while converting images.");
                _quickImageListViewProgress.ProgressChanged -= OnConvertImagesProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Renames one item within its own folder. item.Name holds the full path, so
        /// "C:\pics\a.png" with "b.png" becomes "C:\pics\b.png". The bar runs from 0 to 1.
        /// </summary>
        async Task RenameImageAsync(ListViewItem item, string destinationFileName, CancellationToken cancellationToken)
        {
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = 1;
            toolStripProgressBar1.Value = 0;
            toolStripStatusLabel1.Text = "Renaming image...";
            try { await _imageListViewLock.WaitAsync(cancellationToken); } catch { return; }
            _quickImageListViewProgress.ProgressChanged += OnRenameImageProgress;

            try
            {
                // GetDirectoryName gives null for a root path. Combine then throws
                // ArgumentNullException, which the catch logs.
                var directoryName = Path.GetDirectoryName(item.Name);
                var destinationPath = Path.Combine(directoryName!, destinationFileName);
                await RenameImage(item, destinationPath, _quickImageListViewProgress, cancellationToken);
            }
            catch (Exception exception)
            {
                // Undoes the subscription and releases the lock, as in the other operations.
                Log.Error(exception, "Error while renaming image.");
                _quickImageListViewProgress.ProgressChanged -= OnRenameImageProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Moves the items into destinationDirectory with the same lock, progress and failure
        /// handling as the other list operations.
        /// </summary>
        async Task MoveImagesAsync(IEnumerable<ListViewItem> items, string destinationDirectory, CancellationToken cancellationToken)
        {
            var listViewItems = items as ListViewItem[] ?? items.ToArray();
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = listViewItems.Length;
            toolStripProgressBar1.Value = 0;
            toolStripStatusLabel1.Text = "Moving images...";
            try { await _imageListViewLock.WaitAsync(cancellationToken); } catch { return; }
            _quickImageListViewProgress.ProgressChanged += OnMoveImagesProgress;

            try
            {
                await MoveImages(listViewItems, destinationDirectory, _quickImageListViewProgress, cancellationToken);
            }
            catch (Exception exception)
            {
                // Undoes the subscription and releases the lock, as in the other operations.
                Log.Error(exception, "Error while moving images.");
                _quickImageListViewProgress.ProgressChanged -= OnMoveImagesProgress;
                _imageListViewLock.Release();
            }
        }

        /// <summary>
        /// Deletes each file from disk, then its database record, then its list entry. It returns
        /// at once; the work runs on a started task that is not awaited here.
        /// </summary>
        void DeleteImages(IEnumerable<ListViewItem> items, CancellationToken cancellationToken)
        {
            var listViewItems = items as ListViewItem[] ?? items.ToArray();
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = listViewItems.Length;
            toolStripProgressBar1.Value = 0;

            var databaseRemoveBlock = new BufferBlock<ListViewItem>(new DataflowBlockOptions { CancellationToken = cancellationToken });
            // Runs on the form scheduler, so removal from imageListView and the status text happen
            // on the UI thread.
            var removelistViewItemsActionBlock = new ActionBlock<ListViewItem>(listViewItem =>
            {
                toolStripStatusLabel1.Text = $"Deleting image {listViewItem.Name}";
                imageListView.Items.Remove(listViewItem);
            }, new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken, TaskScheduler = _formTaskScheduler });
            toolStripStatusLabel1.Text = "Deleting images...";
            // The lock is awaited inside the started task, so the calling UI thread never waits
            // for it.
            _ = Task.Factory.StartNew(async () =>
            {
                try { await _imageListViewLock.WaitAsync(cancellationToken); } catch { return; }

                try
                {
                    // PropagateCompletion lets completing databaseRemoveBlock end the action
                    // block, which the await below waits for.
                    using var _ = databaseRemoveBlock.LinkTo(removelistViewItemsActionBlock, new DataflowLinkOptions { PropagateCompletion = true });

                    foreach (var item in listViewItems)
                    {
                        // Cancellation stops the loop before the next item, and the finally still
                        // releases the lock.
                        if (cancellationToken.IsCancellationRequested) return;

                        try
                        {
                            // The file is deleted before its record. If deletion throws, the
                            // record and the list entry are both kept.
                            File.Delete(item.Name);

                            // An item is taken off the list only when its database record was
                            // removed. An exception for one file is logged so the others still
                            // get processed.
                            if (!await _quickImageDatabase.RemoveImageAsync(item.Name, cancellationToken)) continue;

                            await databaseRemoveBlock.SendAsync(item, cancellationToken);
                        }
                        catch (Exception exception)
                        {
                            Log.Error(exception, "Could not delete image {File}.", item.Name);
                        }
                    }

                    // No more items will be sent. Completing the block lets the removal block
                    // finish once the queued items are handled.
                    databaseRemoveBlock.Complete();

                    await removelistViewItemsActionBlock.Completion;
                }
                finally
                {
                    _imageListViewLock.Release();
                }
            });
        }
    }
}
