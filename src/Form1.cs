/*
 * Three operations on the image list view are handled here: moving images to another directory,
 * unloading images from the database and the view, and dropping entries whose files no longer
 * exist on disk. Each one builds a TPL Dataflow pipeline. Database calls run off the blocks that
 * touch the controls, and those blocks run on `_formTaskScheduler`. All three hold
 * `_imageListViewLock` from just after it is acquired until the pipeline completes, and release it
 * in a finally block, so they do not overlap on the list. Progress is reported through
 * `toolStripProgressBar1` and `toolStripStatusLabel1`.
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

namespace QuickImage;

public partial class Form1 : Form
{
    /// <summary>
    /// Returns as soon as the background work is started, so the caller cannot await the
    /// relocation. Each item's database record is repointed to the destination directory, and its
    /// list entry is replaced by one grouped under that directory.
    /// </summary>
    private void RelocateTo(
        IEnumerable<ListViewItem> items,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        // Materialized once so that the count can size the progress bar and the sequence is not
        // enumerated twice.
        var listViewItems = items as ListViewItem[] ?? items.ToArray();

        // The progress range is the item count; the UI block adds one for each item it updates or
        // fails on.
        this.toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
        this.toolStripProgressBar1.Minimum = 0;
        this.toolStripProgressBar1.Maximum = listViewItems.Length;
        this.toolStripProgressBar1.Value = 0;

        // Runs one item at a time, since the options leave the default parallelism. A failed
        // SetFile or any exception yields a (null, null) pair, which the UI block skips.
        var getFileInformation = new TransformBlock<(ListViewItem Item, string DestinationPath), (ListViewItem Item, QuickImage.Database.QuickImage QImage)>(
            async tuple =>
            {
                try
                {
                    var (item, path) = tuple;

                    // Read before SetFile so the old record's hash, tags and thumbnail can be
                    // carried over to the new path.
                    var quickImage = await this._quickImageDatabase.GetImageAsync(item.Name, cancellationToken);

                    var fileName = Path.GetFileName(item.Name);
                    // For example, item "C:\a\cat.png" and destination "D:\b" give "D:\b\cat.png".
                    var newFile = Path.Combine(path, fileName ?? "");

                    var setFileResult = await this._quickImageDatabase.SetFile(item.Name, newFile, cancellationToken);

                    if (setFileResult == false)
                    {
                        return (Item: null!, QImage: null!);
                    }

                    var qImage = new QuickImage.Database.QuickImage(newFile, quickImage.Hash, quickImage.Tags, quickImage.Thumbnail);

                    return (Item: item, QImage: qImage);
                }
                catch
                {
                    return (Item: null!, QImage: null!);
                }
            },
            new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken }
        );

        // Runs on `_formTaskScheduler` like the other blocks here that touch controls, so the
        // list, image list and status bar are changed only through that scheduler.
        var updateListView = new ActionBlock<(ListViewItem, QuickImage.Database.QuickImage)>(
            async tuple =>
            {
                // Called before the try so the finally's EndUpdate is always paired with it, even
                // on the early return for skipped items.
                this.imageListView.BeginUpdate();

                try
                {
                    var (item, db) = tuple;

                    if (item == null || db == null)
                    {
                        return;
                    }

                    this.imageListView.Items.Remove(item);

                    var fileInformation = new FileInfo(db.File);

                    // Groups are cached by directory name. A new directory gets a group in both
                    // the dictionary and the ListView, so later items reuse it.
                    if (!this._imageListViewGroupDictionary.TryGetValue(fileInformation.DirectoryName, out var listViewGroup))
                    {
                        listViewGroup = new ListViewGroup(
                            fileInformation.DirectoryName,
                            HorizontalAlignment.Left
                        )
                        {
                            Name = fileInformation.DirectoryName
                        };

                        this._imageListViewGroupDictionary.TryAdd(fileInformation.DirectoryName, listViewGroup);
                        this.imageListView.Groups.Add(listViewGroup);
                    }

                    // The thumbnail is re-keyed to the new path because the new item's ImageKey
                    // and Name are both the new file path.
                    this.largeImageList.Images.RemoveByKey(item.Name);
                    this.largeImageList.Images.Add(db.File, db.Thumbnail);

                    var newItem = this.imageListView.Items.Add(new ListViewItem(fileInformation.DirectoryName)
                    {
                        Name = db.File,
                        ImageKey = db.File,
                        Text = fileInformation.Name,
                        Group = listViewGroup
                    });

                    this.imageListView.EnsureVisible(newItem.Index);

                    this.toolStripStatusLabel1.Text = "Relocating image directory...";
                    this.toolStripProgressBar1.Increment(1);
                }
                catch
                {
                    this.toolStripStatusLabel1.Text = "Failed to relocate image to directory...";
                    this.toolStripProgressBar1.Increment(1);
                }
                finally
                {
                    this.imageListView.EndUpdate();
                }
            },
            new ExecutionDataflowBlockOptions
            {
                CancellationToken = cancellationToken,
                TaskScheduler = this._formTaskScheduler
            }
        );

        this.toolStripStatusLabel1.Text = "Relocating images...";
        // StartNew with an async lambda returns a Task<Task> that nobody awaits, so the outer task
        // ends at the first await; LongRunning applies only up to that point.
        Task.Factory.StartNew(
            async () =>
            {
                try
                {
                    // If waiting is cancelled, the lock was never taken, so this returns without
                    // releasing it.
                    await this._imageListViewLock.WaitAsync(cancellationToken);
                }
                catch
                {
                    return;
                }

                try
                {
                    // PropagateCompletion lets Complete on the transform block flow through to
                    // updateListView; disposing the link unlinks the blocks afterward.
                    using (getFileInformation.LinkTo(updateListView, new DataflowLinkOptions { PropagateCompletion = true }))
                    {
                        var tasks = new ConcurrentBag<Task>();

                        foreach (var item in listViewItems)
                        {
                            // Leaving here skips Complete, so the blocks end only through their
                            // cancellation token; the finally still releases the lock.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            var sendTask = getFileInformation.SendAsync((item, destinationDirectory), cancellationToken);
                            tasks.Add(sendTask);
                        }

                        // Every send must be accepted before Complete, because messages offered
                        // after it are declined. Awaiting updateListView keeps the lock held until
                        // the last list change is done.
                        await Task.WhenAll(tasks);

                        getFileInformation.Complete();
                        await updateListView.Completion;
                    }
                }
                finally
                {
                    this._imageListViewLock.Release();
                }
            },
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Current
        );
    }

    /// <summary>
    /// Like RelocateTo, starts background work and returns at once. Database removals run one after
    /// another in the loop; only successfully removed items are passed to the UI block.
    /// </summary>
    private void RemoveImages(IEnumerable<ListViewItem> items, CancellationToken cancellationToken)
    {
        var listViewItems = items as ListViewItem[] ?? items.ToArray();

        this.toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
        this.toolStripProgressBar1.Minimum = 0;
        this.toolStripProgressBar1.Maximum = listViewItems.Length;
        this.toolStripProgressBar1.Value = 0;

        // Buffers removed items between the database loop and the form-scheduled block that edits
        // the list.
        var removedImageBuffer = new BufferBlock<ListViewItem>(
            new DataflowBlockOptions() { CancellationToken = cancellationToken }
        );

        // Advances progress only for items that reach it, so skipped items leave the bar short of
        // Maximum.
        var removedImageAction = new ActionBlock<ListViewItem>(
            listViewItem =>
            {
                this.toolStripStatusLabel1.Text = $"Unloading image {listViewItem.Name}";
                this.imageListView.Items.Remove(listViewItem);
                this.toolStripProgressBar1.Increment(1);
            },
            new ExecutionDataflowBlockOptions
            {
                CancellationToken = cancellationToken,
                TaskScheduler = this._formTaskScheduler
            }
        );

        this.toolStripStatusLabel1.Text = "Unloading images...";

        Task.Factory.StartNew(
            async () =>
            {
                try
                {
                    await this._imageListViewLock.WaitAsync(cancellationToken);
                }
                catch
                {
                    return;
                }

                try
                {
                    using (removedImageBuffer.LinkTo(removedImageAction, new DataflowLinkOptions { PropagateCompletion = true }))
                    {
                        foreach (var listViewItem in listViewItems)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            try
                            {
                                // A false result or an exception leaves the item in the list and
                                // uncounted, and the loop moves on.
                                var removed = await this._quickImageDatabase.RemoveImageAsync(listViewItem.Name, cancellationToken);

                                if (removed == false)
                                {
                                    continue;
                                }

                                await removedImageBuffer.SendAsync(listViewItem, cancellationToken);
                            }
                            catch
                            {
                                continue;
                            }
                        }

                        // Completion propagates to removedImageAction, and awaiting it holds the
                        // lock until every queued removal has reached the list.
                        removedImageBuffer.Complete();
                        await removedImageAction.Completion;
                    }
                }
                finally
                {
                    this._imageListViewLock.Release();
                }
            },
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Current
        );
    }

    /// <summary>
    /// Unlike the other two operations, this one is awaitable. Items in the named groups flow from
    /// imageBuffer to checkFile, which runs on `_formTaskScheduler` and removes missing files from
    /// the list, and then to removeFile, which deletes their database records.
    /// </summary>
    public async Task RemoveMissingAsync(IEnumerable<string> groups, CancellationToken cancellationToken)
    {
        var listViewGroupNames = groups as string[] ?? groups.ToArray();

        var imageBuffer = new BufferBlock<ListViewItem>(
            new DataflowBlockOptions() { CancellationToken = cancellationToken }
        );

        // Emits null for files that still exist, so only missing ones go on to database removal.
        var checkFile = new TransformBlock<ListViewItem, ListViewItem?>(
            listViewItem =>
            {
                if (File.Exists(listViewItem.Name))
                {
                    this.toolStripStatusLabel1.Text = $"Image {listViewItem.Name} exists.";
                    return null;
                }

                this.toolStripStatusLabel1.Text = $"Deleting image {listViewItem.Name}";
                this.imageListView.Items.Remove(listViewItem);

                return listViewItem;
            },
            new ExecutionDataflowBlockOptions
            {
                CancellationToken = cancellationToken,
                TaskScheduler = this._formTaskScheduler
            }
        );

        // Uses the default scheduler and no cancellation option. Failures are swallowed so one bad
        // record does not fault the block.
        var removeFile = new ActionBlock<ListViewItem?>(
            async (item) =>
            {
                if (item == null)
                {
                    return;
                }

                try
                {
                    await this._quickImageDatabase.RemoveImageAsync(item.Name, cancellationToken);
                }
                catch
                {
                    // ignored
                }
            }
        );

        // The NullTarget link, made after removeFile, takes any output that removeFile declines,
        // so checkFile's output queue cannot hold it back.
        using (imageBuffer.LinkTo(checkFile, new DataflowLinkOptions { PropagateCompletion = true }))
        using (checkFile.LinkTo(removeFile, new DataflowLinkOptions { PropagateCompletion = true }))
        using (checkFile.LinkTo(DataflowBlock.NullTarget<ListViewItem?>()))
        {
            this.toolStripStatusLabel1.Text = "Removing missing images...";

            try
            {
                // If cancelled while waiting, the method returns unlocked, and the using
                // statements dispose the links.
                await this._imageListViewLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            // Marquee style is used because no item total is computed for this operation.
            this.toolStripProgressBar1.Style = ProgressBarStyle.Marquee;
            this.toolStripProgressBar1.MarqueeAnimationSpeed = 30;

            try
            {
                var tasks = new ConcurrentBag<Task>();
                // For each group name, every item is scanned, and its group name is compared
                // ignoring case; an item therefore matches at most once unless names repeat.
                foreach (var listViewGroupName in listViewGroupNames)
                {
                    var items = this.imageListView.Items.OfType<ListViewItem>();
                    foreach (var item in items)
                    {
                        if (string.Equals(item.Group.Name, listViewGroupName, StringComparison.OrdinalIgnoreCase))
                        {
                            tasks.Add(imageBuffer.SendAsync(item, cancellationToken));
                        }
                    }
                }

                imageBuffer.Complete();

                await Task.WhenAll(tasks);

                // removeFile is completed only after checkFile finishes; awaiting its completion
                // then waits for any database removals still in progress.
                await checkFile.Completion.ContinueWith((_) => removeFile.Complete(), cancellationToken);

                await removeFile.Completion;
            }
            finally
            {
                // Runs on success, failure or cancellation: it stops the marquee, frees the lock
                // and resets the status text.
                this.toolStripProgressBar1.MarqueeAnimationSpeed = 0;
                this._imageListViewLock.Release();
                this.toolStripStatusLabel1.Text = "Done removing images.";
            }
        }
    }
}
