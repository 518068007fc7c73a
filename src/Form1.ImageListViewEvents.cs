/*
 * Handles the main form's image list events: drag and drop, double-click, mouse-up and key-up. A
 * drop is read as (file name, stream, MIME definition) tuples. A dataflow pipeline routes each
 * tuple to one of three transforms: conversion to a configured image format, a copy into the temp
 * folder, or import under its original name. The paths that come out are gathered and given to
 * LoadFilesAsync in one batch. Double-click opens a preview window on its own thread, closing any
 * earlier preview first. Mouse-up and key-up keep tag selection in line with the selected items,
 * and Delete removes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows;
using System.Windows.Forms;
using ImageMagick;
using QuickImage.Utilities;
using QuickImage.Utilities.Controls;
using Serilog;
using Serilog.Events;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ListView = System.Windows.Forms.ListView;
using ListViewItem = System.Windows.Forms.ListViewItem;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using ToolStripItem = System.Windows.Forms.ToolStripItem;

namespace QuickImage
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds the pipeline and feeds it each supported dropped item. It then completes the
        /// blocks in order, from input to transforms to output, and drains the output into one set
        /// of paths to load.
        /// </summary>
        private async void imageListView_DragDrop(object sender, DragEventArgs e)
        {
            // Each tuple goes to the first linked target whose predicate accepts it.
            BufferBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition)> inputBlock =
            new BufferBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition)>(new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });

            // Converts the stream to the configured DragDropConvertType and writes it into the
            // temp folder. It returns the new path, or null on any failure, and a null result then
            // goes to the null target.
            TransformBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition), string> transformBlock =
                new TransformBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition), string>(async tuple =>
            {
                try
                {
                    Stream stream = tuple.stream;

                    // Rewinds so conversion reads the stream from its start, whatever position
                    // earlier reading left it at.
                    stream.Position = 0;
                    string path = Path.GetTempPath();
                    // GetTempFileName creates an empty file with a unique full path. The
                    // destination is that path with its extension changed, for example tmp1A2B.tmp
                    // to tmp1A2B.jpg, and the empty placeholder is deleted afterwards.
                    string name = Path.GetTempFileName();
                    string temporaryFile = name;

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // Only four MIME types are handled. Any other configured value throws
                        // here, the catch turns it into null, and the dropped item is discarded
                        // rather than passed on to copy or import.
                        switch (Configuration.InboundDragDrop.DragDropConvertType)
                        {
                            case "image/jpeg":
                                using (Stream convertStream =
                                    await _imageTool.ConvertTo(stream, MagickFormat.Jpeg, _cancellationToken))
                                {
                                    await convertStream.CopyToAsync(memoryStream);
                                }
                                name = Path.ChangeExtension(name, "jpg");
                                break;

                            case "image/png":
                                using (Stream convertStream = await _imageTool.ConvertTo(stream, MagickFormat.Png, _cancellationToken))
                                {
                                    await convertStream.CopyToAsync(memoryStream);
                                }
                                name = Path.ChangeExtension(name, "png");
                                break;

                            case "image/bmp":
                                using (Stream convertStream = await _imageTool.ConvertTo(stream, MagickFormat.Bmp, _cancellationToken))
                                {
                                    await convertStream.CopyToAsync(memoryStream);
                                }
                                name = Path.ChangeExtension(name, "bmp");
                                break;

                            case "image/gif":
                                using (Stream convertStream = await _imageTool.ConvertTo(stream, MagickFormat.Gif, _cancellationToken))
                                {
                                    await convertStream.CopyToAsync(memoryStream);
                                }
                                name = Path.ChangeExtension(name, "gif");
                                break;

                            default:
                                throw new ArgumentException("Unsupported conversion type for inbound drag and drop image.");
                        }

                        // Because name is already a rooted path, Path.Combine returns it
                        // unchanged.
                        string destinationFile = Path.Combine(path, name);
                        // CopyToAsync leaves the memory stream at its end, so without this rewind
                        // nothing would be written.
                        memoryStream.Position = 0;
                        await Utilities.Miscellaneous.CopyFileAsync(
                            memoryStream,
                            destinationFile,
                            _cancellationToken);
                        // Removes the empty placeholder. The written file keeps the same unique
                        // stem with a different extension.
                        File.Delete(temporaryFile);

                        return destinationFile;
                    }
                }
                catch (Exception ex)
                {
                    // The null is caught by the link predicate to the output, so a failed item is
                    // skipped instead of ending the pipeline.
                    Log.Warning(ex, "Unable to convert drag drop input file.");
                    return null;
                }
            }, new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });

            // Writes the stream unchanged to a temp file, using the first extension listed in the
            // MIME definition.
            TransformBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition), string> copyTransformBlock =
            new TransformBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition), string>(async tuple =>
            {
                try
                {
                    (string _, Stream stream, MimeDetective.Storage.Definition definition) = tuple;
                    stream.Position = 0;
                    string path = Path.GetTempPath();
                    string name = Path.GetTempFileName();
                    string temporaryFile = name;

                    // With no extension listed, this is null. ChangeExtension then strips the
                    // extension, so tmp1A2B.tmp becomes tmp1A2B.
                    string extension = definition.File.Extensions.FirstOrDefault();

                    name = Path.ChangeExtension(name, extension);

                    string destinationFile = Path.Combine(path, name);
                    await Utilities.Miscellaneous.CopyFileAsync(
                        stream,
                        destinationFile,
                        _cancellationToken);
                    // Deletes the empty placeholder made by GetTempFileName.
                    File.Delete(temporaryFile);

                    return destinationFile;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Unable to create a copy of file.");
                    return null;
                }
            }, new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });

            // Passes the tuple's file name through unchanged, so the item is loaded under that
            // name without a temp copy.
            TransformBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition), string> importTransformBlock =
                new TransformBlock<(string fileName, Stream stream, MimeDetective.Storage.Definition definition), string>(
                    tuple => Task.FromResult(tuple.fileName),
                    new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });

            // Gathers the paths from all three transforms for the final load.
            BufferBlock<string> outputBlock = new BufferBlock<string>(new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken });

            // Links are tried in the order made here: conversion wins over copying, and copying
            // wins over plain import, which takes whatever the others decline (such as a type
            // excluded from conversion), so no drop is left waiting in the buffer. Each
            // transform's second link, to a null target, takes whatever the output block
            // declines, so no result is left waiting in a transform.
            using (inputBlock.LinkTo(
                       transformBlock,
                       tuple => Configuration.InboundDragDrop.ConvertOnDragDrop
                                && Configuration.SupportedFormats.IsSupportedImage(tuple.definition.File.MimeType)
                                && !Configuration.InboundDragDrop.DragDropConvertExclude.IsExcludedImage(tuple.definition.File.MimeType)))
            using (transformBlock.LinkTo(outputBlock, file => !string.IsNullOrEmpty(file)))
            using (transformBlock.LinkTo(DataflowBlock.NullTarget<string>()))
            using (inputBlock.LinkTo(copyTransformBlock, tuple => Configuration.InboundDragDrop.CopyOnDragDrop))
            using (copyTransformBlock.LinkTo(outputBlock, file => !string.IsNullOrEmpty(file)))
            using (copyTransformBlock.LinkTo(DataflowBlock.NullTarget<string>()))
            using (inputBlock.LinkTo(importTransformBlock))
            using (importTransformBlock.LinkTo(outputBlock))
            using (importTransformBlock.LinkTo(DataflowBlock.NullTarget<string>()))
            {
                // One SendAsync per item, awaited together, so every item is offered before the
                // input is completed.
                List<Task> tasks = new List<Task>();
                await foreach ((string fileName, Stream stream, MimeDetective.Storage.Definition definition) in GetDragDropFiles(e.Data, _magicMime, _cancellationToken))
                {
                    // Items whose MIME type is not supported never enter the pipeline.
                    if (Configuration.SupportedFormats.IsSupported(definition.File.MimeType))
                        tasks.Add(inputBlock.SendAsync((fileName, stream, definition), _cancellationToken));
                }

                await Task.WhenAll(tasks);

                // The input's completion finishes only after its buffer drains. Only then are the
                // transforms told to complete, so no queued tuple is lost.
                inputBlock.Complete();
                await inputBlock.Completion.ContinueWith(_ =>
                {
                    transformBlock.Complete();
                    copyTransformBlock.Complete();
                    importTransformBlock.Complete();
                }, _cancellationToken);

                // Each transform finishes its queued work before its Completion ends. Only then
                // does the output complete, which lets the receive loop below terminate.
                await Task.WhenAll(
                    transformBlock.Completion,
                    copyTransformBlock.Completion,
                    importTransformBlock.Completion).ContinueWith(_ => outputBlock.Complete(), _cancellationToken);

                // A set drops repeated paths, such as the same file dropped twice and imported
                // under its own name.
                HashSet<string> filesToLoad = new HashSet<string>();
                // Returns false once the output block has completed and emptied, which ends the
                // loop.
                while (await outputBlock.OutputAvailableAsync(_cancellationToken))
                {
                    if (outputBlock.TryReceiveAll(out IList<string> files))
                        filesToLoad.UnionWith(files);
                }

                // All gathered files are loaded in one call.
                await LoadFilesAsync(filesToLoad, _magicMime, _cancellationToken);
            }

        }

        /// <summary>
        /// Accepts any effect the source permits. Filtering by MIME type happens only on drop.
        /// </summary>
        private void imageListView_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e.AllowedEffect;
        }

        private void imageListView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ListView listView = (ListView)sender;
            ListViewHitTestInfo hitTest = listView.HitTest(e.X, e.Y);
            // Clicks outside the client area are ignored. A click on empty space inside it still
            // yields a null Item, handled below.
            switch (hitTest.Location)
            {
                case ListViewHitTestLocations.None:
                case ListViewHitTestLocations.BelowClientArea:
                case ListViewHitTestLocations.RightOfClientArea:
                case ListViewHitTestLocations.LeftOfClientArea:
                case ListViewHitTestLocations.AboveClientArea:
                    return;
            }


            ListViewItem item = hitTest.Item;

            if (item == null)
                return;

            // An earlier preview lives on its own thread, so it is closed through InvokeIfRequired
            // instead of being closed directly.
            if (_previewForm != null)
            {
                _previewForm.InvokeIfRequired(form =>
                {
                    form.Close();
                });
            }

            // The preview runs on its own thread. ShowDialog blocks that thread with its own
            // message loop, so the list stays responsive. A failure there is caught on that
            // thread, where it is thrown.
            Thread displayThread =
                new Thread(() =>
                {
                    try
                    {
                        // The field is written from the display thread, not the UI thread, and
                        // replaces whichever preview it referred to before.
                        _previewForm = new PreviewForm(
                            item.Name,
                            Configuration,
                            _magicMime,
                            _cancellationToken);

                        _previewForm.Closing += PreviewFormClosing;

                        _previewForm.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building or showing the preview is logged with the
                        // item's name, and the list is unaffected.
                        Log.Error(ex, "File " + item.Name + " could not be displayed due to the path not being accessible.");
                    }
                });
            // The thread is not marked as a background thread, so an open preview keeps running
            // until it is closed.
            displayThread.Start();
        }

        /// <summary>
        /// Runs after the selection has changed, so the tags reflect the items now selected.
        /// </summary>
        private void imageListView_MouseUp(object sender, MouseEventArgs e)
        {
            IEnumerable<ListViewItem> selectedItems = imageListView.SelectedItems.OfType<ListViewItem>();
            SelectTags(selectedItems.ToArray());
        }

        private async void imageListView_KeyUp(object sender, KeyEventArgs e)
        {
            // Copied to an array so the set stays fixed while the items are removed or tags are
            // selected.
            ListViewItem[] selectedItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();

            // Delete removes the selected items. Any other key, such as an arrow that moves the
            // selection, refreshes the tags instead.
            if (e.KeyCode == Keys.Delete)
            {
                RemoveImages(selectedItems, _cancellationToken);
            }
            else
            {
                SelectTags(selectedItems);
            }
        }
    }
}
