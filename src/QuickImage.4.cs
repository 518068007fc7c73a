using Jot;
using Microsoft.WindowsAPICodePack.Dialogs;
using QuickImage.Configuration;
using QuickImage.ImageListViewSorters;
using QuickImage.Utilities;
using QuickImage.Utilities.Controls;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;

namespace QuickImage
{
    public partial class QuickImage : Form
    {
        private async void imageListView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Value = 0;
            toolStripProgressBar1.Maximum = 3;

            var prepareBlock = new BufferBlock<ListViewItem>(new DataflowBlockOptions
            { CancellationToken = _cancellationToken });

            var createPathsBlock = new TransformBlock<ListViewItem, (string, string, string, string, string)>(async transformInfo =>
            {
                var itemDescriptor = ImageListViewItem.GetDescriptor(transformInfo.Name, ImageListViewColumnPositionEnum.NAME);
                var errorItemDescriptor = ImageListViewSubItem.GetDescriptor(ImageListViewColumnPositionEnum.ERROR);
                var lastErrorSubItem = transformInfo.SubItems[errorItemDescriptor];
                var jpegSubItem = transformInfo.SubItems[ImageListViewSubItem.GetDescriptor(ImageListViewColumnPositionEnum.JPEGQUALITY)];
                var filenameWithExtension = transformInfo.SubItems[itemDescriptor];

                // The item's Tag holds the Image whose FilePath is sniffed and converted.
                var program = (Image)transformInfo.Tag;

                // The MIME type is taken from the file content, not from its name.
                MagicMime.Match sniffedMatch = await _magicMime.FileMatchAsync(program.FilePath, _cancellationToken);

                // The last argument tells the factory whether the sniffed extension is one of the
                // extra GIF extensions in the configuration.
                var converterTuple = ConverterFactory.Create(_formTaskScheduler, jpegSubItem.Text, filenameWithExtension.Text, _cancellationToken, sniffedMatch.Mime, this.Configuration.AdditionalSupportedGifExt.Contains(sniffedMatch.Extension));

                return converterTuple;
            },
            new ExecutionDataflowBlockOptions
            { CancellationToken = _cancellationToken });

            // Each inner exception overwrites the label, so only the last message stays visible.
            createPathsBlock.Completion.ContinueWith(task =>
            {
                if (task.Exception == null)
                {
                    return;
                }

                foreach (var exception in task.Exception.InnerExceptions)
                {
                    toolStripStatusLabel1.Text = exception.Message;
                }
            },
            _formTaskScheduler);

            BufferBlock<string> outputBlock;

            var noConvertTransformBlock = new TransformBlock<(string, string, string, string, string), string>(imageTuple =>
            {
                var (srcFile, _, _, _, outputTypeText) = imageTuple;

                // "--" means pass the source file on as it is. Any other type that reaches here
                // yields null, which is dropped at the NullTarget below.
                if (outputTypeText.Equals("--", StringComparison.Ordinal))
                {
                    return Task.FromResult(srcFile);
                }

                return Task.FromResult<string>(null);
            },
            new ExecutionDataflowBlockOptions
            { CancellationToken = _cancellationToken });

            // ContinueWith fires on fault and cancellation too, so this message appears whichever
            // way the block ended.
            noConvertTransformBlock.Completion.ContinueWith(_ => toolStripStatusLabel1.Text = "No convert transformation completed!", _formTaskScheduler);

            var jpegTransformBlock = new TransformBlock<(string, string, string, string, string), string>(async imageTuple =>
            {
                // Item2 is the directory the converter writes into, and Item1 is the source file.
                var dir = imageTuple.Item2;

                return await ImageFunctions.PerformConversionToFormatAsync(imageTuple.Item1,
                    dir, (directory) => new JpegConverter(directory, new MagicImage(imageTuple.Item1)), _cancellationToken);
            },
            new ExecutionDataflowBlockOptions
            { CancellationToken = _cancellationToken });

            jpegTransformBlock.Completion.ContinueWith(_ => toolStripStatusLabel1.Text = "Jpeg transformation block completed.", _formTaskScheduler);

            var pngTransformBlock = new TransformBlock<(string, string, string, string, string), string>(async imageTuple =>
            {
                var dir = imageTuple.Item2;

                return await ImageFunctions.PerformConversionToFormatAsync(imageTuple.Item1,
                    dir, (directory) => new PngConverter(directory, new MagicImage(imageTuple.Item1)), _cancellationToken);
            },
            new ExecutionDataflowBlockOptions
            { CancellationToken = _cancellationToken });

            pngTransformBlock.Completion.ContinueWith(_ => toolStripStatusLabel1.Text = "Png transformation block completed.", _formTaskScheduler);

            var bmpTransformBlock = new TransformBlock<(string, string, string, string, string), string>(async imageTuple =>
            {
                var dir = imageTuple.Item2;

                return await ImageFunctions.PerformConversionToFormatAsync(imageTuple.Item1,
                    dir, (directory) => new BmpConverter(directory, new MagicImage(imageTuple.Item1)), _cancellationToken);
            },
            new ExecutionDataflowBlockOptions
            { CancellationToken = _cancellationToken });

            bmpTransformBlock.Completion.ContinueWith(_ => toolStripStatusLabel1.Text = "Bmp transformation block completed.", _formTaskScheduler);

            var iptcStripTransformBlock = new TransformBlock<string, string>(file => ImageFunctions.TryStripImageObject(file, _cancellationToken),
                new ExecutionDataflowBlockOptions
                { CancellationToken = _cancellationToken });
            iptcStripTransformBlock.Completion.ContinueWith(_ => toolStripStatusLabel1.Text = "Iptc strip transformation block completed.", _formTaskScheduler);

            outputBlock = new BufferBlock<string>(new DataflowBlockOptions
            { CancellationToken = _cancellationToken });

            // Only this link propagates completion. The later blocks have several sources each, so
            // propagation from any one of them would close a block while the others were still
            // sending. They are completed by hand once the createPathsBlock finishes.
            using var linkUnlink1 = prepareBlock.LinkTo(createPathsBlock, new DataflowLinkOptions { PropagateCompletion = true });
            // A TransformBlock offers each output to its links in the order they were made, and
            // the first target that accepts it keeps it. The typed links must therefore come
            // before the unfiltered noConvert link. Item5 is the output type text, compared
            // ordinally, so "JPG" matches none of them.
            using var linkUnlink2 = createPathsBlock.LinkTo(jpegTransformBlock, tuple => tuple.Item5.Equals("jpg", StringComparison.Ordinal));
            // The strip link must come before the plain output link. When stripping is off or
            // conversion returned an empty path, the file falls through to outputBlock unchanged.
            using var linkUnlink3 = jpegTransformBlock.LinkTo(iptcStripTransformBlock, file => Settings.Default.Jpeg_StripIptcOnConvert && !string.IsNullOrEmpty(file));
            using var linkUnlink4 = jpegTransformBlock.LinkTo(outputBlock);

            using var linkUnlink5 = createPathsBlock.LinkTo(pngTransformBlock, tuple => tuple.Item5.Equals("png", StringComparison.Ordinal));
            using var linkUnlink6 = pngTransformBlock.LinkTo(iptcStripTransformBlock, file => Settings.Default.Png_StripIptcOnConvert && !string.IsNullOrEmpty(file));
            using var linkUnlink7 = pngTransformBlock.LinkTo(outputBlock);

            using var linkUnlink8 = createPathsBlock.LinkTo(bmpTransformBlock, tuple => tuple.Item5.Equals("bmp", StringComparison.Ordinal));
            using var linkUnlink9 = bmpTransformBlock.LinkTo(iptcStripTransformBlock, file => Settings.Default.Bmp_StripIptcOnConvert && !string.IsNullOrEmpty(file));
            using var linkUnlink10 = bmpTransformBlock.LinkTo(outputBlock);

            // This link has no predicate, so every tuple the typed links reject goes here,
            // including "--" and any other type text.
            using var linkUnlink15 = createPathsBlock.LinkTo(noConvertTransformBlock);
            // This is a fallback sink. A message that no link accepts stays at the head of the
            // output queue and stalls the block.
            using var linkUnlink16 = createPathsBlock.LinkTo(DataflowBlock.NullTarget<(string, string, string, string, string)>());

            using var linkUnlink11 = noConvertTransformBlock.LinkTo(iptcStripTransformBlock, file => Settings.Default.Jpeg_StripIptcOnConvert && !string.IsNullOrEmpty(file));
            // An empty or null strip result is discarded rather than handed to the drop.
            using var linkUnlink12 = iptcStripTransformBlock.LinkTo(outputBlock, file => !string.IsNullOrEmpty(file));
            using var linkUnlink13 = iptcStripTransformBlock.LinkTo(DataflowBlock.NullTarget<string>());
            using var linkUnlinkTest = noConvertTransformBlock.LinkTo(outputBlock, file => !string.IsNullOrEmpty(file));
            using var linkUnlink14 = noConvertTransformBlock.LinkTo(DataflowBlock.NullTarget<string>());

            foreach (var item in imageListView.SelectedItems.OfType<ListViewItem>())
            {
                await prepareBlock.SendAsync(item, _cancellationToken);
            }

            prepareBlock.Complete();

            // The continuation runs whether createPathsBlock ends normally or faults. If the token
            // is cancelled first, it is skipped and the downstream blocks are never completed.
            await createPathsBlock.Completion.ContinueWith(_ =>
            {
                noConvertTransformBlock.Complete();
                jpegTransformBlock.Complete();
                pngTransformBlock.Complete();
                bmpTransformBlock.Complete();
                // The strip block is fed by all four blocks, so it is completed only after every
                // one of them has finished.
                Task.WhenAll(noConvertTransformBlock.Completion, jpegTransformBlock.Completion,
                    pngTransformBlock.Completion, bmpTransformBlock.Completion)
                    .ContinueWith(__ => iptcStripTransformBlock.Complete(), _cancellationToken);
            }, _cancellationToken);

            // outputBlock can be completed only after every block that posts to it has finished.
            // Completing it ends the receive loop below once its contents are drained.
            await Task.WhenAll(jpegTransformBlock.Completion, pngTransformBlock.Completion,
                bmpTransformBlock.Completion, iptcStripTransformBlock.Completion, noConvertTransformBlock.Completion)
                .ContinueWith(_ =>
                {
                    outputBlock.Complete();
                    // This continuation may run on a pool thread, so the label is updated through
                    // the form.
                    this.InvokeIfRequired(__ => toolStripStatusLabel1.Text = "Processing complete!");
                }, _cancellationToken);

            // A HashSet drops duplicate paths. The loop ends once outputBlock is completed and
            // empty.
            var files = new HashSet<string>();
            while (await outputBlock.OutputAvailableAsync(_cancellationToken))
            {
                if (outputBlock.TryReceiveAll(out var fileCol))
                {
                    files.UnionWith(fileCol);
                }
            }
            // Conversion blocks post their result to outputBlock even when it is empty.
            files.RemoveWhere(string.IsNullOrEmpty);
            this.InvokeIfRequired(_ => toolStripStatusLabel1.Text = "Preparing files to be dragged off to destination!");

            //Cannot drag and drop if there is no files
            if (files.Count == 0)
            {
                return;
            }

            var data = new DataObject(DataFormats.FileDrop, files.ToArray());

            this.InvokeIfRequired(_ =>
            {
                toolStripStatusLabel1.Text = "Files prepared for dragging to destination!";
                // DoDragDrop must run on the UI thread and returns only when the drop ends.
                imageListView.DoDragDrop(data, DragDropEffects.Copy);
            });
        }

        private void imageListView_DragOver(object sender, DragEventArgs e)
        {
        }

        private async void nameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await SortImageListView(new NameImageListViewItemSorter()).ConfigureAwait(true);
        }

        private async void ascendingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await SortImageListView(new SizeImageListViewItemSorter(SortOrder.Ascending)).ConfigureAwait(true);
        }

        private async void descendingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await SortImageListView(new SizeImageListViewItemSorter(SortOrder.Descending)).ConfigureAwait(true);
        }

        private async void typeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await SortImageListView(new TypeImageListViewItemSorter()).ConfigureAwait(true);
        }

        private async void importToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using var selector = new CommonOpenFileDialog()
            {
                AddToMostRecentlyUsedList = true,
                Multiselect = true,
                IsFolderPicker = false
            };

            if (selector.ShowDialog() == CommonFileDialogResult.Ok)
            {
                await LoadFilesAsync(selector.FileNames, this._magicMime, _cancellationToken);
            }
        }

        private async void importDirectoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using var selector = new CommonOpenFileDialog()
            {
                AddToMostRecentlyUsedList = true,
                Multiselect = true,
                IsFolderPicker = true
            };

            if (selector.ShowDialog() == CommonFileDialogResult.Ok)
            {
                await LoadFilesAsync(selector.FileNames, this._magicMime, _cancellationToken);
            }
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only one settings form is open at a time. Another click while it is open does
            // nothing.
            if (_settingsForm != null)
            {
                return;
            }

            _settingsForm = new SettingsForm(this.Configuration, _cancellationToken);
            _settingsForm.Closing += SettingsForm_Closing;
            _settingsForm.Show();
        }

        private void SettingsForm_Closing(object sender, CancelEventArgs e)
        {
            if (_settingsForm == null)
            {
                return;
            }

            if (_settingsForm.SaveOnClose)
            {
                // The save runs one second later instead of inside the Closing handler.
                this._changedConfigurationContinuation.Schedule(
                    TimeSpan.FromSeconds(1),
                    async () => await SaveConfiguration(this.Configuration),
                    _cancellationToken
                );
            }

            // Unhooking and clearing the field lets the settings menu open a fresh form next time.
            _settingsForm.Closing -= SettingsForm_Closing;
            _settingsForm.Dispose();
            _settingsForm = null;
        }

        private async void removeTagsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var selectedImageItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();
            var selectedImageItemCount = selectedImageItems.Length;

            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = selectedImageItemCount;
            toolStripProgressBar1.Value = 0;

            toolStripStatusLabel1.Text = $"Stripping tags...";

            this._listViewItemProgress.ProgressChanged += ListViewItemProgress_ProgressChanged;
            try
            {
                await StripTags(selectedImageItems, this._magicMime, _listViewItemProgress, _cancellationToken);
            }
            catch
            {
                this._listViewItemProgress.ProgressChanged -= ListViewItemProgress_ProgressChanged;
            }
        }

        private async void balanceTagsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var listViewItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();

            // Balancing compares items, so fewer than two selected does nothing.
            if (listViewItems.Length < 2)
            {
                return;
            }

            await BalanceTags(listViewItems);
        }

        private async void loadMissingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var overlaps = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();

            // Each selected item's group name is passed to the loader as a path.
            await LoadFilesAsync(overlaps.Select(item => item.Group.Name), this._magicMime, _cancellationToken);
        }

        private void moveToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            var parentItem = (ToolStripMenuItem)sender;

            // Only keys without a button yet are added, so reopening the menu does not create
            // duplicates.
            foreach (var key in _imageListViewGroupDictionary.Keys)
            {
                if (!parentItem.DropDownItems.ContainsKey(key))
                {
                    var button = new ToolStripButton(key) { Name = key };
                    button.Click += moveTargetToolStripMenuItem_Click;

                    parentItem.DropDownItems.Add(button);
                }
            }
        }

        private async void moveTargetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var button = (ToolStripButton)sender;
            var overlaps = imageListView.SelectedItems.OfType<ListViewItem>();

            // The button's Name is the group key chosen in the move menu.
            await MoveImagesAsync(overlaps, button.Name, _cancellationToken);

        }

        private void imageListView_GroupHeaderClick(object sender, ListViewGroup e)
        {
            var listView = (ListViewCollapsible)sender;

            if (listView.GetCollapsed(e))
            {
                listView.SetCollapsed(e, false);
            }
            else
            {
                listView.SetCollapsed(e, true);
            }
        }

        private async void convertToTypeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var item = (ToolStripMenuItem)sender;
            var text = item.Text;
            var typeDict = new Dictionary<string, string>
                {
                    {"jpg", "image/jpeg" },
                    {"png", "image/png"},
                    {"bmp", "image/bmp" },
                    { "gif", "image/gif" }
            };

            // The menu text must be one of the four keys, or the lookup throws. The conversion is
            // skipped when the configuration does not list the matching MIME type.
            if (!this.Configuration.SupportedFormats.Images.Image.Contains(typeDict[text]))
            {
                return;
            }

            var overlaps = imageListView.SelectedItems.OfType<ListViewItem>();

            await ConvertImagesAsync(overlaps, text, _cancellationToken);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The sort is scheduled 50 ms ahead on the form's scheduler. BeginUpdate and EndUpdate
            // stop the list repainting during the sort.
            this._sortScheduledContinuation.Schedule(TimeSpan.FromMilliseconds(50),
                () =>
                {
                    this.tagListView.BeginUpdate();
                    this.tagListView.Sort();
                    this.tagListView.EndUpdate();
                },
                _formTaskScheduler,
                _cancellationToken);

        }

        private void ToggleMenuItemsRecursive(ToolStripMenuItem item, MenuItemsToggleOperation menuItemsToggleOperation)
        {
            // Items without a drop-down are left as they are, so only menu items that have
            // submenus get toggled.
            if (!item.HasDropDown)
                return;

            switch (menuItemsToggleOperation)
            {
                case MenuItemsToggleOperation.NONE:
                    // NONE is not a valid request and throws.
                    throw new ArgumentException("Unknown menu toggle operation.");
                case MenuItemsToggleOperation.ENABLE:
                    item.Enabled = true;
                    break;
                case MenuItemsToggleOperation.DISABLE:
                    item.Enabled = false;
                    break;
            }

            foreach (var subMenu in item.DropDownItems.OfType<ToolStripMenuItem>())
            {
                ToggleMenuItemsRecursive(subMenu, menuItemsToggleOperation);
            }
        }

        private void contextMenuStrip1_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // Menus are re-enabled on close so that a state disabled at opening does not carry
            // over.
            ToggleMenuItemsRecursive(directoryToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
            ToggleMenuItemsRecursive(fileToolStripMenuItem1, MenuItemsToggleOperation.ENABLE);
            ToggleMenuItemsRecursive(imageToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
            ToggleMenuItemsRecursive(taggingToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // The cursor is converted to list coordinates. Item menus are enabled only when the
            // menu opens over an item.
            var point = imageListView.PointToClient(Cursor.Position);

            if (imageListView.HitTest(point).Item != null)
            {
                ToggleMenuItemsRecursive(directoryToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
                ToggleMenuItemsRecursive(fileToolStripMenuItem1, MenuItemsToggleOperation.ENABLE);
                ToggleMenuItemsRecursive(imageToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
                ToggleMenuItemsRecursive(taggingToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
            }
            else
            {
                ToggleMenuItemsRecursive(directoryToolStripMenuItem, MenuItemsToggleOperation.DISABLE);
                ToggleMenuItemsRecursive(fileToolStripMenuItem1, MenuItemsToggleOperation.DISABLE);
                ToggleMenuItemsRecursive(imageToolStripMenuItem, MenuItemsToggleOperation.DISABLE);
                ToggleMenuItemsRecursive(taggingToolStripMenuItem, MenuItemsToggleOperation.DISABLE);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
