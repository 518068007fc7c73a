/*
 * Holds the state objects behind two form operations: adding typed tags to the selected images,
 * and preparing files for an outbound drag and drop. AddTagsState attaches its handler to the
 * form's shared item progress and sends the queued tags to AddTags. It mirrors every reported tag
 * into the autocomplete list and the tag list view, then detaches once the progress bar is full,
 * no tags are queued, or the run fails. DragDropState keeps the dataflow blocks of one drag, the
 * methods its stages run, and the callbacks that advance the progress bar and complete blocks.
 * Every stage reads the form's current Configuration when it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using ImageMagick;
using QuickImage.Utilities;
using Serilog;
using DragDropRenameMethod = QuickImage.Configuration.DragDropRenameMethod;

namespace QuickImage
{
    public partial class Form1
    {
        public enum MenuItemsToggleOperation
        {
            NONE = 0,
            ENABLE = 1,
            DISABLE = 2
        }

        /// <summary>
        /// State of one tag-adding run: the form, and the items that were selected when Enter was
        /// pressed.
        /// </summary>
        private sealed class AddTagsState
        {
            public Form1 mainForm;
            public ListViewItem[] items;

            /// <summary>
            /// Runs on the form's thread for each item AddTags reports. Every tag in a success
            /// report goes into the autocomplete list and is checked in the tag list view, which
            /// gets a new item when the tag is new.
            /// </summary>
            internal void ProgressChanged(object sender, ImageListViewItemProgress<ListViewItem> e)
            {
                if (e is ImageListViewItemProgressSuccess<ListViewItem> success)
                {
                    foreach (var tag in success.Tags)
                    {
                        // The Contains check keeps the autocomplete list free of duplicates.
                        if (!this.mainForm._tagAutoCompleteStringCollection.Contains(tag))
                        {
                            this.mainForm._tagAutoCompleteStringCollection.Add(tag);
                        }

                        this.mainForm.tagListView.BeginUpdate();

                        if (this.mainForm.tagListView.Items.ContainsKey(tag))
                        {
                            this.mainForm.tagListView.Items[tag].Checked = true;
                            this.mainForm.tagListView.EndUpdate();

                            // The sort is scheduled through the shared continuation with a
                            // one-second delay instead of running right away for each tag.
                            this.mainForm._sortScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(1000), () =>
                            {
                                this.mainForm.tagListView.BeginUpdate();
                                this.mainForm.tagListView.Sort();
                                this.mainForm.tagListView.EndUpdate();
                            }, this.mainForm._formTaskScheduler, this.mainForm._cancellationToken);

                            continue;
                        }

                        // Name = tag is what ContainsKey and Items[tag] look up; without it, a new
                        // tag would not be found on its next report.
                        this.mainForm.tagListView.Items.Add(new ListViewItem(tag) { Name = tag });
                        this.mainForm.tagListView.Items[tag].Checked = true;
                        this.mainForm.tagListView.EndUpdate();

                        this.mainForm._sortScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(1000), () =>
                        {
                            this.mainForm.tagListView.BeginUpdate();
                            this.mainForm.tagListView.Sort();
                            this.mainForm.tagListView.EndUpdate();
                        }, this.mainForm._formTaskScheduler, this.mainForm._cancellationToken);
                    }
                }

                this.mainForm.toolStripStatusLabel1.Text = "Adding tags...";
                // Every report advances the bar, whether it succeeded or not.
                this.mainForm.toolStripProgressBar1.Increment(1);

                // Once the bar is full, the handler detaches. Example: three selected items set
                // Maximum to 3, and the third report removes the handler, so it does not handle
                // reports from later runs.
                if (this.mainForm.toolStripProgressBar1.Value == this.mainForm.toolStripProgressBar1.Maximum)
                {
                    this.mainForm._listViewItemProgress.ProgressChanged -= this.ProgressChanged;
                }
            }

            internal async void Run()
            {
                // The handler is attached before AddTags starts, so the first report is not
                // missed.
                this.mainForm._listViewItemProgress.ProgressChanged += this.ProgressChanged;

                try
                {
                    // Takes every tag queued so far in one batch; with none queued, no tags are
                    // added and the handler is detached, as no report will come.
                    if (this.mainForm._tagInput.TryReceiveAll(out var tags))
                    {
                        await this.mainForm.AddTags(this.items, tags, this.mainForm._magicMime, this.mainForm._listViewItemProgress, this.mainForm._cancellationToken);
                    }
                    else
                    {
                        this.mainForm._listViewItemProgress.ProgressChanged -= this.ProgressChanged;
                    }
                }
                catch
                {
                    // Any exception, cancellation included, detaches the handler so a failed run
                    // leaves nothing attached; the exception is not rethrown.
                    this.mainForm._listViewItemProgress.ProgressChanged -= this.ProgressChanged;
                }
            }
        }

        /// <summary>
        /// State shared by the stages of one outbound drag: the blocks to complete, the set of
        /// prepared files, the data object to drag, and the last timestamp used for naming.
        /// </summary>
        private sealed class DragDropState
        {
            public Form1 mainForm;
            public TransformBlock<(string, string, string, string, string), string> jpegTransformBlock;
            public TransformBlock<(string, string, string, string, string), string> pngTransformBlock;
            public TransformBlock<(string, string, string, string, string), string> bmpTransformBlock;
            public TransformBlock<(string, string, string, string, string), string> noConvertTransformBlock;
            public TransformBlock<string, string> iptcStripTransformBlock;
            public BufferBlock<string> outputBlock;
            public HashSet<string> files;
            public DataObject data;
            /// <summary>
            /// Last Unix second given out as a name. Since it starts at 0, the first timestamp name
            /// is the current second.
            /// </summary>
            public long timestamp;

            /// <summary>
            /// Returns the source path, the temp directory, the new base name, the MIME type and the
            /// original extension for the later stages.
            /// </summary>
            internal async Task<(string Source, string Directory, string Name, string MimeType, string Extension)> ScanItemAsync(ListViewItem item)
            {
                // An unidentified file keeps an empty type, which the Should predicates then test.
                var mimeType = string.Empty;

                try
                {
                    mimeType = await this.mainForm._magicMime.GetMimeType(item.Name, this.mainForm._cancellationToken);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, $"Could not determine image type for file  {item.Name}");
                }

                // For /pictures/photo.png, the extension is .png with its dot and the name is
                // photo; the directory is always the temp path.
                var extension = Path.GetExtension(item.Name);
                var path = Path.GetTempPath();
                var name = Path.GetFileNameWithoutExtension(item.Name);

                // With renaming on, copies get a new base name in the temp directory; copies of one
                // drag renamed by timestamp take successive seconds, e.g. 1700000000.jpg and
                // 1700000001.jpg, so none is written over.
                if (this.mainForm.Configuration.OutboundDragDrop.RenameOnDragDrop)
                {
                    switch (this.mainForm.Configuration.OutboundDragDrop.DragDropRenameMethod)
                    {
                        case DragDropRenameMethod.Random:
                            // Five letters from NextRandomLetter, such as qkzra; the repeated
                            // zeros only set the count.
                            name = string.Join(string.Empty, Enumerable.Repeat(0, 5).Select(this.NextRandomLetter));
                            break;
                        case DragDropRenameMethod.Timestamp:
                            this.timestamp = Math.Max(DateTimeOffset.Now.ToUnixTimeSeconds(), this.timestamp + 1);
                            name = $"{this.timestamp}";
                            break;
                    }
                }

                this.mainForm.InvokeIfRequired(form =>
                {
                    form.toolStripStatusLabel1.Text = $"File {item.Name} scanned for drag and drop...";
                });

                // Source stays the original path; the later stages write their output into
                // Directory.
                return (item.Name, path, name, mimeType, extension);
            }

            internal char NextRandomLetter(int n)
            {
                // The upper bound of Random.Next is exclusive, so codes run from 97 to 122, the
                // letters a to z. The argument is ignored and only lets the method serve as a
                // Select projection.
                return (char)this.mainForm._random.Next(97, 123);
            }

            /// <summary>
            /// Each completion callback ignores its task argument and advances the bar one step per
            /// finished stage, not per file.
            /// </summary>
            internal void OnScanCompleted(Task task)
            {
                this.mainForm.toolStripStatusLabel1.Text = "All files scanned for drag and drop.";
                this.mainForm.toolStripProgressBar1.Increment(1);
            }

            internal async Task<string> CopyWithoutConversionAsync(
                (string Source, string Directory, string Name, string MimeType, string Extension) item)
            {
                // The copy keeps the original extension under the chosen base name. Example: Name
                // 1700000000 and Extension .webp give 1700000000.webp in the temp directory; with
                // renaming off, it is the original file name there.
                var destination = Path.Combine(item.Directory, item.Name + item.Extension);

                await Miscellaneous.CopyFileAsync(item.Source, destination, this.mainForm._cancellationToken);

                this.mainForm.InvokeIfRequired(form =>
                {
                    form.toolStripStatusLabel1.Text = $"File {item.Source} does not need conversion for drag and drop...";
                });

                return destination;
            }

            internal void OnCopyCompleted(Task task)
            {
                this.mainForm.toolStripStatusLabel1.Text = "Conversion complete for drag and drop.";
                this.mainForm.toolStripProgressBar1.Increment(1);
            }

            internal async Task<string> ConvertToJpegAsync(
                (string Source, string Directory, string Name, string MimeType, string Extension) file)
            {
                // The converted image comes back as a stream, which is disposed once it has been
                // copied to the temp file.
                using var imageStream = await this.mainForm._imageTool.ConvertTo(file.Source, MagickFormat.Jpeg, this.mainForm._cancellationToken);

                // The extension is always .jpg, whatever the source had; the PNG and BMP stages
                // likewise fix .png and .bmp.
                var jpegDestination = Path.Combine(file.Directory, file.Name + ".jpg");

                await Miscellaneous.CopyFileAsync(imageStream, jpegDestination, this.mainForm._cancellationToken);

                this.mainForm.InvokeIfRequired(form =>
                {
                    form.toolStripStatusLabel1.Text = $"File {file.Source} converted to JPEG for drag and drop...";
                });

                return jpegDestination;
            }

            internal void OnJpegConversionCompleted(Task task)
            {
                this.mainForm.toolStripStatusLabel1.Text = "Conversion complete for drag and drop.";
                this.mainForm.toolStripProgressBar1.Increment(1);
            }

            internal async Task<string> ConvertToPngAsync(
                (string Source, string Directory, string Name, string MimeType, string Extension) file)
            {
                using var imageStream = await this.mainForm._imageTool.ConvertTo(file.Source, MagickFormat.Png, this.mainForm._cancellationToken);

                var pngDestination = Path.Combine(file.Directory, file.Name + ".png");

                await Miscellaneous.CopyFileAsync(imageStream, pngDestination, this.mainForm._cancellationToken);

                this.mainForm.InvokeIfRequired(form =>
                {
                    form.toolStripStatusLabel1.Text = $"File {file.Source} converted to PNG for drag and drop...";
                });

                return pngDestination;
            }

            internal void OnPngConversionCompleted(Task task)
            {
                this.mainForm.toolStripStatusLabel1.Text = "Conversion complete for drag and drop.";
                this.mainForm.toolStripProgressBar1.Increment(1);
            }

            internal async Task<string> ConvertToBmpAsync(
                (string Source, string Directory, string Name, string MimeType, string Extension) file)
            {
                using var imageStream = await this.mainForm._imageTool.ConvertTo(file.Source, MagickFormat.Bmp, this.mainForm._cancellationToken);

                var bmpDestination = Path.Combine(file.Directory, file.Name + ".bmp");

                await Miscellaneous.CopyFileAsync(imageStream, bmpDestination, this.mainForm._cancellationToken);

                this.mainForm.InvokeIfRequired(form =>
                {
                    form.toolStripStatusLabel1.Text = $"File {file.Source} converted to BMP for drag and drop...";
                });

                return bmpDestination;
            }

            internal void OnBmpConversionCompleted(Task task)
            {
                this.mainForm.toolStripStatusLabel1.Text = "Conversion complete for drag and drop.";
                this.mainForm.toolStripProgressBar1.Increment(1);
            }

            /// <summary>
            /// Works on the temp file that a previous stage produced, so the IPTC profile is
            /// stripped from that path. Videos pass through unchanged.
            /// </summary>
            internal async Task<string> StripTagsAsync(string file)
            {
                try
                {
                    var mimeType = await this.mainForm._magicMime.GetMimeType(file, this.mainForm._cancellationToken);

                    if (this.mainForm.Configuration.SupportedFormats.IsSupportedVideo(mimeType))
                    {
                        return file;
                    }

                    if (!this.mainForm.Configuration.SupportedFormats.IsSupportedImage(mimeType))
                    {
                        // An unsupported image type, or a false result from StripIptcProfile
                        // below, is thrown into the catch so it shares the failure path.
                        throw new ArgumentException();
                    }

                    if (!await this.mainForm._tagManager.StripIptcProfile(file, this.mainForm._cancellationToken))
                    {
                        throw new ArgumentException();
                    }
                }
                catch
                {
                    // Any failure, including identification errors and cancellation, names the
                    // file in the status label and yields an empty string instead of a path.
                    this.mainForm.InvokeIfRequired(form =>
                    {
                        form.toolStripStatusLabel1.Text = $"Failed to strip IPTC tags for file {file} for drag and drop...";
                    });

                    return string.Empty;
                }

                this.mainForm.InvokeIfRequired(form =>
                {
                    form.toolStripStatusLabel1.Text = $"Stripped IPTC tags from file {file} for drag and drop...";
                });

                return file;
            }

            internal void OnStripCompleted(Task task)
            {
                this.mainForm.toolStripStatusLabel1.Text = "All tags stripped for drag and drop.";
                this.mainForm.toolStripProgressBar1.Increment(1);
            }

            /// <summary>
            /// The three convert predicates differ only in target type, so at most one holds for an
            /// item. Example: a target of image/jpeg with a supported, non-excluded image/png item
            /// makes this true; an image/jpeg item fails the last test and gets no conversion here.
            /// </summary>
            internal bool ShouldConvertToJpeg((string Source, string Directory, string Name, string MimeType, string Extension) item)
            {
                return this.mainForm.Configuration.OutboundDragDrop.ConvertOnDragDrop
                    && !this.mainForm.Configuration.SupportedFormats.IsSupportedVideo(item.MimeType)
                    && !this.mainForm.Configuration.OutboundDragDrop.DragDropConvertExclude.IsExcludedImage(item.MimeType)
                    && this.mainForm.Configuration.SupportedFormats.IsSupported(item.MimeType)
                    && this.mainForm.Configuration.OutboundDragDrop.DragDropConvertType == "image/jpeg"
                    && item.MimeType != "image/jpeg";
            }

            /// <summary>
            /// The file argument is not read: stripping after any stage depends only on
            /// StripTagsOnDragDrop, here and in the three predicates like it.
            /// </summary>
            internal bool ShouldStripTagsAfterJpeg(string file)
            {
                return this.mainForm.Configuration.OutboundDragDrop.StripTagsOnDragDrop;
            }

            internal bool ShouldConvertToPng((string Source, string Directory, string Name, string MimeType, string Extension) item)
            {
                return this.mainForm.Configuration.OutboundDragDrop.ConvertOnDragDrop
                    && !this.mainForm.Configuration.SupportedFormats.IsSupportedVideo(item.MimeType)
                    && !this.mainForm.Configuration.OutboundDragDrop.DragDropConvertExclude.IsExcludedImage(item.MimeType)
                    && this.mainForm.Configuration.SupportedFormats.IsSupported(item.MimeType)
                    && this.mainForm.Configuration.OutboundDragDrop.DragDropConvertType == "image/png"
                    && item.MimeType != "image/png";
            }

            internal bool ShouldStripTagsAfterPng(string file)
            {
                return this.mainForm.Configuration.OutboundDragDrop.StripTagsOnDragDrop;
            }

            internal bool ShouldConvertToBmp((string Source, string Directory, string Name, string MimeType, string Extension) item)
            {
                return this.mainForm.Configuration.OutboundDragDrop.ConvertOnDragDrop
                    && !this.mainForm.Configuration.SupportedFormats.IsSupportedVideo(item.MimeType)
                    && !this.mainForm.Configuration.OutboundDragDrop.DragDropConvertExclude.IsExcludedImage(item.MimeType)
                    && this.mainForm.Configuration.SupportedFormats.IsSupported(item.MimeType)
                    && this.mainForm.Configuration.OutboundDragDrop.DragDropConvertType == "image/bmp"
                    && item.MimeType != "image/bmp";
            }

            internal bool ShouldStripTagsAfterBmp(string file)
            {
                return this.mainForm.Configuration.OutboundDragDrop.StripTagsOnDragDrop;
            }

            internal bool ShouldStripTagsAfterCopy(string file)
            {
                return this.mainForm.Configuration.OutboundDragDrop.StripTagsOnDragDrop;
            }

            /// <summary>
            /// All stage blocks are completed together once the four blocks that feed the strip
            /// block have ended; items still queued are still processed.
            /// </summary>
            internal void CompleteTransformBlocks(Task task)
            {
                this.jpegTransformBlock.Complete();
                this.pngTransformBlock.Complete();
                this.bmpTransformBlock.Complete();
                this.noConvertTransformBlock.Complete();
                this.iptcStripTransformBlock.Complete();
            }

            internal void CompleteOutputBlock(Task task)
            {
                // Completing the output block lets whatever receives from it see the end once the
                // files in it have been taken.
                this.outputBlock.Complete();
            }

            internal void ShowReadyCount(Form1 form)
            {
                // files.Count is the number of prepared files collected in the set.
                form.toolStripStatusLabel1.Text = $"{this.files.Count} ready for drag and drop...";
            }

            internal void StartDragDrop(Form1 form)
            {
                // DoDragDrop offers copying only and does not return until the drop ends or is
                // cancelled; the effect it returns is discarded.
                _ = this.mainForm.DoDragDrop(this.data, DragDropEffects.Copy);
            }
        }
    }
}
