/*
 * Builds progress handlers that refresh the image list view as images are converted, renamed or
 * moved, and enumerates files dropped on the form or found at a path. On a success report a
 * handler replaces the list item with one under the group for the file's directory and a new
 * thumbnail. On every report it advances the status progress bar, and only when the bar reaches
 * its maximum does it unsubscribe from _quickImageListViewProgress and release _imageListViewLock.
 * GetDragDropFiles yields identified dropped files, and GetDirectoryFilesAsync searches on a
 * background task that hands paths to the async consumer through a BufferBlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using Serilog;
using QuickImage.Utilities;
using QuickImage.Utilities.Extensions;

namespace QuickImage
{
    public partial class Form1 : Form
    {
        private EventHandler<ImageListViewItemProgress<(ListViewItem, Database.QuickImage)>> ConvertingImagesProgressHandler(CancellationToken cancellationToken)
        {
            // Conversions pass false so the view does not scroll to each new item, while rename
            // and move scroll to it.
            return CreateImageListViewProgressHandler("Converting images...", false, cancellationToken);
        }

        private EventHandler<ImageListViewItemProgress<(ListViewItem, Database.QuickImage)>> RenamingImageProgressHandler(CancellationToken cancellationToken)
        {
            return CreateImageListViewProgressHandler("Renaming image...", true, cancellationToken);
        }

        private EventHandler<ImageListViewItemProgress<(ListViewItem, Database.QuickImage)>> MovingImagesProgressHandler(CancellationToken cancellationToken)
        {
            return CreateImageListViewProgressHandler("Moving images...", true, cancellationToken);
        }

        /// <summary>
        /// The returned handler closes over statusText and ensureVisible; the same delegate
        /// instance is later removed from the event, which is why it is a named local function.
        /// </summary>
        private EventHandler<ImageListViewItemProgress<(ListViewItem, Database.QuickImage)>> CreateImageListViewProgressHandler(string statusText, bool ensureVisible, CancellationToken cancellationToken)
        {
            void OnProgressChanged(object sender, ImageListViewItemProgress<(ListViewItem, Database.QuickImage)> e)
            {
                // Failure reports leave the list unchanged but still fall through to the progress
                // step below, so every report counts toward the maximum.
                switch (e)
                {
                    case ImageListViewItemProgressSuccess<(ListViewItem, Database.QuickImage)> progress:
                        var (listItem, image) = progress.Item;
                        // Drawing is suspended for the remove-and-add sequence, and EndUpdate sits
                        // in finally so the view resumes even if a step throws.
                        imageListView.BeginUpdate();
                        try
                        {
                            // The old item is removed and a new one is added because the path may
                            // have changed; the new item is keyed by image.File.
                            imageListView.Items.Remove(listItem);
                            var fileInfo = new FileInfo(image.File);
                            ListViewGroup? listViewGroup;
                            // Groups are keyed by directory, so moving x.png into C:\b places it
                            // in the "C:\b" group, and that group is created and cached only the
                            // first time C:\b appears.
                            if (!_imageListViewGroupDictionary.TryGetValue(fileInfo.DirectoryName, out listViewGroup))
                            {
                                listViewGroup = new ListViewGroup(fileInfo.DirectoryName, HorizontalAlignment.Left)
                                {
                                    Name = fileInfo.DirectoryName
                                };
                                // The running operation holds _imageListViewLock until its last
                                // report, so the group is added without waiting for it.
                                _imageListViewGroupDictionary.TryAdd(fileInfo.DirectoryName, listViewGroup);
                                imageListView.Groups.Add(listViewGroup);
                            }
                            // The old thumbnail is dropped by the old item's Name (its former
                            // path) and re-added under the new path, so ImageKey on the new item
                            // finds it.
                            largeImageList.Images.RemoveByKey(listItem.Name);
                            largeImageList.Images.Add(image.File, image.Thumbnail);
                            var listViewItem = imageListView.Items.Add(new ListViewItem(fileInfo.DirectoryName)
                            {
                                Name = image.File,
                                ImageKey = image.File,
                                Text = fileInfo.Name,
                                Group = listViewGroup
                            });
                            if (ensureVisible)
                            {
                                imageListView.EnsureVisible(listViewItem.Index);
                            }
                        }
                        finally
                        {
                            imageListView.EndUpdate();
                        }
                        break;
                    case ImageListViewItemProgressFailure<(ListViewItem, Database.QuickImage)> _:
                        break;
                }
                // Each report adds one step, so with a maximum of N, the Nth report runs the
                // cleanup below.
                toolStripStatusLabel1.Text = statusText;
                toolStripProgressBar1.Increment(1);
                if (toolStripProgressBar1.Value == toolStripProgressBar1.Maximum)
                {
                    // Unsubscribing first means no later report reaches this handler once the lock
                    // is handed on.
                    _quickImageListViewProgress.ProgressChanged -= OnProgressChanged;
                    _imageListViewLock.Release();
                }
            }

            return OnProgressChanged;
        }

        public static async IAsyncEnumerable<(string, Stream, MimeDetective.Storage.Definition)> GetDragDropFiles(IDataObject data, MagicMime magicMime, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // FileDrop data carries real paths; without it the drop is read as virtual file
            // contents further down.
            var droppedFiles = data.GetData(DataFormats.FileDrop) as string[];
            if (droppedFiles != null)
            {
                foreach (var entry in droppedFiles)
                {
                    var attributes = File.GetAttributes(entry);
                    // Folders in a drop are skipped rather than expanded.
                    if (attributes.HasFlag(System.IO.FileAttributes.Directory))
                    {
                        continue;
                    }

                    // The whole file is read into memory and the caller receives that stream;
                    // identification itself works from the path.
                    var file = File.ReadAllBytes(entry);
                    var fileStream = new MemoryStream(file);
                    fileStream.Position = 0;
                    MagicMimeFile? magicMimeFile = null;
                    try
                    {
                        magicMimeFile = await magicMime.Identify(entry, cancellationToken);
                    }
                    catch (Exception exception)
                    {
                        // A file that cannot be identified is logged and left out of the results
                        // instead of ending the enumeration.
                        Log.Error(exception, "Could not identify file.");
                    }
                    if (magicMimeFile != null)
                    {
                        yield return (entry, fileStream, magicMimeFile.Definition);
                    }
                }
                // Ends here so a path drop is never also read as file contents.
                yield break;
            }

            var fileContentNames = data.GetFileContentNames();
            // Names and contents are matched by index, so entry i of the names describes the
            // stream at index i.
            for (var fileContentIndex = 0; fileContentIndex < fileContentNames.Length; fileContentIndex++)
            {
                var fileContent = data.GetFileContent(fileContentIndex);
                // The stream is rewound so identification reads from its first byte.
                fileContent.Position = 0;
                var magicMimeFile = magicMime.Identify(fileContentNames[fileContentIndex], fileContent, cancellationToken);
                if (magicMimeFile != null)
                {
                    yield return (fileContentNames[fileContentIndex], fileContent, magicMimeFile.Definition);
                }
            }
        }

        public static async IAsyncEnumerable<string> GetDirectoryFilesAsync(string entry, Configuration.Configuration configuration, MagicMime magicMime, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var bufferBlock = new BufferBlock<string>(new DataflowBlockOptions() { CancellationToken = cancellationToken });
            // The task is not awaited; its errors are logged inside it, and the consumer loop
            // below learns it has finished only through the block being completed.
            _ = Task.Run(async () =>
            {
                try
                {
                    var attributes = File.GetAttributes(entry);
                    if (attributes.HasFlag(System.IO.FileAttributes.Directory))
                    {
                        // Directory.GetFiles with no search option lists only the folder's own
                        // files, so subfolders are not searched.
                        foreach (var directoryFile in Directory.GetFiles(entry))
                        {
                            // A file removed between listing and checking is skipped.
                            if (!File.Exists(directoryFile))
                            {
                                continue;
                            }
                            string? fileMimeType = null;
                            try
                            {
                                // A failed lookup leaves fileMimeType null, and that null is
                                // passed on to IsSupported.
                                fileMimeType = await magicMime.GetMimeType(directoryFile, cancellationToken);
                            }
                            catch (Exception exception)
                            {
                                Log.Error(exception, "Unable to identify file.");
                            }
                            if (configuration.SupportedFormats.IsSupported(fileMimeType))
                            {
                                await bufferBlock.SendAsync(directoryFile, cancellationToken);
                            }
                        }
                        return;
                    }

                    string? entryMimeType = null;
                    try
                    {
                        entryMimeType = await magicMime.GetMimeType(entry, cancellationToken);
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "Unable to identify file.");
                    }
                    if (!configuration.SupportedFormats.IsSupported(entryMimeType))
                    {
                        return;
                    }
                    // A single supported file yields just its own path.
                    await bufferBlock.SendAsync(entry, cancellationToken);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Unable to search {Entry}.", entry);
                }
                finally
                {
                    // Completing the block in finally ends the consumer loop, whether the task
                    // returns early, finishes the folder or fails, which is logged.
                    bufferBlock.Complete();
                }
            }, cancellationToken);

            // OutputAvailableAsync returns false only once the block is completed and empty, so
            // every queued path is yielded before the loop ends.
            while (await bufferBlock.OutputAvailableAsync(cancellationToken))
            {
                // TryReceiveAll takes every path queued so far in one batch, keeping their order.
                if (bufferBlock.TryReceiveAll(out var files))
                {
                    foreach (var file in files)
                    {
                        yield return file;
                    }
                }
            }
        }
    }
}
