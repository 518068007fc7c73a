/*
 * Handles the form's drag, menu, context-menu and list-view events: dragging the selected images
 * out through a dataflow pipeline, sorting, importing files or folders, settings, tag stripping
 * and balancing, moving, converting and collapsing groups. The drag handler builds a DragDropState
 * whose blocks scan each selected item, route it to a JPEG, PNG, BMP or plain-copy step,
 * optionally strip tags, and gather the resulting paths into a set that becomes a file-drop data
 * object. Most other handlers snapshot the current selection of imageListView and pass it, with
 * the shared _cancellationToken, to async helpers of the form. Saving the configuration and
 * sorting the tag list are deferred through scheduled continuations. The context menu enables or
 * disables its submenus depending on whether the cursor is over an item.
 */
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
    public partial class Form1 : Form
    {
        /// <summary>
        /// Turns the selection into files on disk and starts a drag with them. Each completion
        /// continuation advances one progress step, which is why the bar's maximum is six.
        /// </summary>
        private async void imageListView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            // One step for the scan, the copy, the three conversions and the strip.
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Value = 0;
            toolStripProgressBar1.Maximum = 6;

            // The state object owns the blocks, the result set and the data object, so the block
            // delegates and continuations can reach each other through it.
            var state = new DragDropState { mainForm = this, files = new HashSet<string>() };
            // Every block shares the form's token, so cancelling it faults the whole pipeline.
            var options = new ExecutionDataflowBlockOptions { CancellationToken = _cancellationToken };

            // The scan emits a five-string tuple per item, which the predicates below inspect to
            // choose the conversion.
            var scanTransformBlock = new TransformBlock<ListViewItem, (string, string, string, string, string)>(state.ScanItemAsync, options);
            state.jpegTransformBlock = new TransformBlock<(string, string, string, string, string), string>(state.ConvertToJpegAsync, options);
            state.pngTransformBlock = new TransformBlock<(string, string, string, string, string), string>(state.ConvertToPngAsync, options);
            state.bmpTransformBlock = new TransformBlock<(string, string, string, string, string), string>(state.ConvertToBmpAsync, options);
            state.noConvertTransformBlock = new TransformBlock<(string, string, string, string, string), string>(state.CopyWithoutConversionAsync, options);
            state.iptcStripTransformBlock = new TransformBlock<string, string>(state.StripTagsAsync, options);
            // The output buffer has no delegate; it only collects the final paths for the loop
            // below.
            state.outputBlock = new BufferBlock<string>(new DataflowBlockOptions { CancellationToken = _cancellationToken });

            // Links are offered in order: an item that no conversion takes falls to the plain
            // copy, and a file that is not to be stripped falls to the output.
            var propagate = new DataflowLinkOptions { PropagateCompletion = true };
            // These four links propagate completion, so completing the scan block ends the three
            // conversion blocks and the plain copy.
            using var scanJpegLink = scanTransformBlock.LinkTo(state.jpegTransformBlock, propagate, state.ShouldConvertToJpeg);
            using var scanPngLink = scanTransformBlock.LinkTo(state.pngTransformBlock, propagate, state.ShouldConvertToPng);
            using var scanBmpLink = scanTransformBlock.LinkTo(state.bmpTransformBlock, propagate, state.ShouldConvertToBmp);
            using var scanCopyLink = scanTransformBlock.LinkTo(state.noConvertTransformBlock, propagate);
            // Links out of the conversions carry no completion propagation, because the strip and
            // output blocks have several sources and would otherwise end when the first source
            // ends.
            using var jpegStripLink = state.jpegTransformBlock.LinkTo(state.iptcStripTransformBlock, state.ShouldStripTagsAfterJpeg);
            using var jpegOutputLink = state.jpegTransformBlock.LinkTo(state.outputBlock);
            using var pngStripLink = state.pngTransformBlock.LinkTo(state.iptcStripTransformBlock, state.ShouldStripTagsAfterPng);
            using var pngOutputLink = state.pngTransformBlock.LinkTo(state.outputBlock);
            using var bmpStripLink = state.bmpTransformBlock.LinkTo(state.iptcStripTransformBlock, state.ShouldStripTagsAfterBmp);
            using var bmpOutputLink = state.bmpTransformBlock.LinkTo(state.outputBlock);
            using var copyStripLink = state.noConvertTransformBlock.LinkTo(state.iptcStripTransformBlock, state.ShouldStripTagsAfterCopy);
            using var copyOutputLink = state.noConvertTransformBlock.LinkTo(state.outputBlock);
            // The `using` declarations dispose every link at the end of the method, after all
            // output has been received.
            using var stripOutputLink = state.iptcStripTransformBlock.LinkTo(state.outputBlock);

            // Each continuation is queued on _formTaskScheduler whether its block ran to
            // completion, faulted or was cancelled, so each stage reports through its handler.
            _ = scanTransformBlock.Completion.ContinueWith(state.OnScanCompleted, _formTaskScheduler);
            _ = state.noConvertTransformBlock.Completion.ContinueWith(state.OnCopyCompleted, _formTaskScheduler);
            _ = state.jpegTransformBlock.Completion.ContinueWith(state.OnJpegConversionCompleted, _formTaskScheduler);
            _ = state.pngTransformBlock.Completion.ContinueWith(state.OnPngConversionCompleted, _formTaskScheduler);
            _ = state.bmpTransformBlock.Completion.ContinueWith(state.OnBmpConversionCompleted, _formTaskScheduler);
            _ = state.iptcStripTransformBlock.Completion.ContinueWith(state.OnStripCompleted, _formTaskScheduler);

            // The strip block has four sources, so it is ended only once all of them have ended;
            // the output is ended after the strip block.
            var conversions = Task.WhenAll(state.jpegTransformBlock.Completion, state.pngTransformBlock.Completion,
                state.bmpTransformBlock.Completion, state.noConvertTransformBlock.Completion);
            // This continuation takes the token, so cancelling it before the conversions end also
            // stops the strip block from being ended here.
            _ = conversions.ContinueWith(state.CompleteTransformBlocks, _cancellationToken);
            _ = Task.WhenAll(conversions, state.iptcStripTransformBlock.Completion).ContinueWith(state.CompleteOutputBlock, _cancellationToken);

            // ToArray takes a snapshot of the selection, so selection changes while the awaits run
            // do not alter what is sent.
            foreach (var item in imageListView.SelectedItems.OfType<ListViewItem>().ToArray())
            {
                await scanTransformBlock.SendAsync(item, _cancellationToken);
            }

            // No more items are sent after this, and through propagation the four conversion
            // blocks end once they have drained.
            scanTransformBlock.Complete();

            // OutputAvailableAsync returns false only when the output block is completed and
            // empty, so the loop drains every batch until CompleteOutputBlock has run.
            while (await state.outputBlock.OutputAvailableAsync(_cancellationToken))
            {
                if (state.outputBlock.TryReceiveAll(out var files))
                {
                    // A HashSet is used, so a path reported twice appears only once in the drag.
                    state.files.UnionWith(files);
                }
            }

            // A failed strip gives an empty name.
            state.files.RemoveWhere(string.IsNullOrEmpty);
            // The FileDrop format carries the paths as a string array, the form Explorer and other
            // drop targets accept.
            state.data = new DataObject(DataFormats.FileDrop, state.files.ToArray());
            this.InvokeIfRequired(state.ShowReadyCount);

            // If nothing survived, for example every strip failed, no drag is started, though the
            // count is still shown.
            if (state.files.Count == 0)
            {
                return;
            }

            this.InvokeIfRequired(state.StartDragDrop);
        }

        private void imageListView_DragOver(object sender, DragEventArgs e)
        {
        }

        private async void nameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // ConfigureAwait(true) resumes on the UI context, so any code after the sort may touch
            // controls.
            await SortImageListView(new NameImageListViewItemSorter()).ConfigureAwait(true);
        }

        private async void ascendingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Size sorting takes the order as an argument; the descending handler differs only in
            // SortOrder.Descending.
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
            // A multi-select file picker; the directory handler below uses the same dialog with
            // IsFolderPicker set, so FileNames then holds folder paths.
            using var selector = new CommonOpenFileDialog()
            {
                AddToMostRecentlyUsedList = true,
                Multiselect = true,
                IsFolderPicker = false
            };

            if (selector.ShowDialog() == CommonFileDialogResult.Ok)
            {
                // Loading runs only on OK, and every chosen path goes in a single call along with
                // the MIME detector _magicMime.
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
            // Only one settings window may exist; while _settingsForm is set, further clicks do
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

            // The save is scheduled one second later through _changedConfigurationContinuation
            // instead of running while the window closes.
            if (_settingsForm.SaveOnClose)
            {
                this._changedConfigurationContinuation.Schedule(
                    TimeSpan.FromSeconds(1),
                    async () => await SaveConfiguration(this.Configuration),
                    _cancellationToken
                );
            }

            // The handler is detached and the field cleared so the menu can open a fresh settings
            // window next time.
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
            // The bar's maximum is the number of selected items, so each item reported through
            // _listViewItemProgress moves it one step.
            toolStripProgressBar1.Maximum = selectedImageItemCount;
            toolStripProgressBar1.Value = 0;

            toolStripStatusLabel1.Text = "Stripping tags...";

            // OnStripTagsProgress is subscribed before the call so that no report is missed; on an
            // exception the error is logged and the handler is detached in the catch block.
            this._listViewItemProgress.ProgressChanged += OnStripTagsProgress;
            try
            {
                await StripTags(selectedImageItems, this._magicMime, _listViewItemProgress, _cancellationToken);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error while stripping tags.");
                this._listViewItemProgress.ProgressChanged -= OnStripTagsProgress;
            }
        }

        private async void balanceTagsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var listViewItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();

            // Balancing needs at least two items; with zero or one selected nothing happens.
            if (listViewItems.Length < 2)
            {
                return;
            }

            await BalanceTags(listViewItems);
        }

        private async void loadMissingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var selectedItems = imageListView.SelectedItems.OfType<ListViewItem>().ToArray();

            // Each selected item's group name is passed as a path to LoadFilesAsync, so items
            // sharing a group produce the same path.
            await LoadFilesAsync(selectedItems.Select(item => item.Group.Name), this._magicMime, _cancellationToken);
        }

        private void moveToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            var parentItem = (ToolStripMenuItem)sender;

            // A button is added only for keys not yet present; buttons are named by their key so
            // ContainsKey finds them on later openings, and existing buttons are kept.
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
            var selectedItems = imageListView.SelectedItems.OfType<ListViewItem>();

            // The clicked button's Name, which is the group key, is the move target.
            await MoveImagesAsync(selectedItems, button.Name, _cancellationToken);

        }

        private void imageListView_GroupHeaderClick(object sender, ListViewGroup e)
        {
            var listView = (ListViewCollapsible)sender;

            // Each header click flips the group between collapsed and expanded.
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
            // Maps the clicked item's text to a MIME type; text other than the four keys throws
            // KeyNotFoundException from the indexer.
            var typeDict = new Dictionary<string, string>
                {
                    {"jpg", "image/jpeg" },
                    {"png", "image/png"},
                    {"bmp", "image/bmp" },
                    { "gif", "image/gif" }
            };

            // Conversion happens only if the configuration lists the target MIME type; for example
            // "gif" proceeds only when "image/gif" is among the supported image formats.
            if (!this.Configuration.SupportedFormats.Images.Image.Contains(typeDict[text]))
            {
                return;
            }

            var selectedItems = imageListView.SelectedItems.OfType<ListViewItem>();

            // The extension text, not the MIME type, is what ConvertImagesAsync receives.
            await ConvertImagesAsync(selectedItems, text, _cancellationToken);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The tag list is sorted 50 ms later on _formTaskScheduler; BeginUpdate and EndUpdate
            // suspend redrawing while Sort reorders the items.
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

        /// <summary>
        /// Sets Enabled on a menu item and on all its nested ToolStripMenuItem children; other
        /// drop-down entries such as separators are skipped.
        /// </summary>
        private void ToggleMenuItemsRecursive(ToolStripMenuItem item, MenuItemsToggleOperation menuItemsToggleOperation)
        {
            // Items without drop-down children are returned from unchanged, so only submenu items
            // are toggled and leaf items keep their state.
            if (!item.HasDropDownItems)
                return;

            switch (menuItemsToggleOperation)
            {
                case MenuItemsToggleOperation.NONE:
                    // NONE is rejected before any item changes; it throws at the first item that
                    // has children.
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
            // On closing, the four submenus are enabled again, whatever the opening handler chose.
            ToggleMenuItemsRecursive(directoryToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
            ToggleMenuItemsRecursive(fileToolStripMenuItem1, MenuItemsToggleOperation.ENABLE);
            ToggleMenuItemsRecursive(imageToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
            ToggleMenuItemsRecursive(taggingToolStripMenuItem, MenuItemsToggleOperation.ENABLE);
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // The cursor's screen position is converted to list-view client coordinates, which
            // HitTest expects.
            var point = imageListView.PointToClient(Cursor.Position);

            // Over an item the four submenus are enabled; over empty space they are disabled, so
            // item actions cannot run without an item under the cursor.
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
            // Frees the designer's component container when disposing explicitly, then lets the
            // base Form release its own resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
