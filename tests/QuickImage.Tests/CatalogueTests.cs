using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Database;
using QuickImage.Utilities;
using QuickImage.Utilities.Controls;
using Xunit;

namespace QuickImage.Tests
{
    public class CatalogueTests
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private static readonly QuickImageDatabase Database = new QuickImageDatabase(None);

        [Fact]
        public async Task ImportAddsEachSupportedFileOnceWithHashAndThumbnail()
        {
            using var folder = new TestFolder();
            var png = folder.Image("red.png", Color.Red);
            var jpeg = folder.Image("green.jpg", Color.Green, ImageFormat.Jpeg);
            var video = folder.Video("clip.mp4", folder.Image("frame.png", Color.Red));
            var text = Path.Combine(folder.Path, "notes.txt");
            File.WriteAllText(text, "just text");
            using var window = await MainWindow.StartAsync();

            await Import(window, png, jpeg, video, text);

            foreach (var file in new[] { png, jpeg, video })
            {
                Assert.Equal(folder.Path, await Ui.Run(() => window.Images.Items[file].Group.Name));
                Assert.True(await Ui.Run(() => window.Get<ImageList>("largeImageList").Images.ContainsKey(file)));
                var image = await Database.GetImageAsync(file, None);
                Assert.NotEmpty(image.Hash.Coefficients);
                Assert.True(Colourful((Bitmap)image.Thumbnail), file);
            }
            Assert.Null(window.Item(text));
            Assert.False(await Stored(text));

            // Imported again, the record would be replaced and lose its tags.
            Assert.True(await Database.AddTagsAsync(png, new[] { "kept" }, None));
            await Import(window, png);
            Assert.Single(await Names(window), name => name == png);
            Assert.Contains("kept", (await Database.GetImageAsync(png, None)).Tags);
        }

        [Fact]
        public async Task ImportOfCataloguedFilesNotInTheListAddsThemFromTheCatalogue()
        {
            using var folder = new TestFolder();
            var files = new[] { folder.Image("one.png", Color.Red), folder.Image("two.png", Color.Blue) };
            using var window = await MainWindow.StartAsync();
            foreach (var file in files)
            {
                Assert.NotNull(await Database.ImportImageAsync(file, None));
            }

            await Import(window, files);

            Assert.All(files, file => Assert.NotNull(window.Item(file)));
        }

        [Fact]
        public async Task ImportDirectoryTakesTheSupportedFilesOfTheTree()
        {
            using var folder = new TestFolder();
            var top = folder.Image("top.png", Color.Red);
            var deep = folder.Image("sub/deeper/deep.jpg", Color.Blue, ImageFormat.Jpeg);
            File.WriteAllText(Path.Combine(folder.Path, "sub", "notes.txt"), "just text");
            using var window = await MainWindow.StartAsync();

            await Import(window, folder.Path);

            Assert.NotNull(window.Item(top));
            Assert.Equal(Path.GetDirectoryName(deep), await Ui.Run(() => window.Images.Items[deep].Group.Name));
            Assert.Equal(2, (await Names(window)).Count(name => name.StartsWith(folder.Path)));
        }

        [Fact]
        public async Task AnImportWithAMissingPathEndsAndImportsTheRest()
        {
            using var folder = new TestFolder();
            var png = folder.Image("here.png", Color.Red);
            using var window = await MainWindow.StartAsync();

            await Import(window, Path.Combine(folder.Path, "gone"), png);

            Assert.NotNull(window.Item(png));
        }

        [Fact]
        public async Task DroppedFilesAreImportedInPlace()
        {
            using var folder = new TestFolder();
            var png = folder.Image("dropped.png", Color.Red);
            var text = Path.Combine(folder.Path, "notes.txt");
            File.WriteAllText(text, "just text");
            Directory.CreateDirectory(Path.Combine(folder.Path, "folder"));
            using var window = await MainWindow.StartAsync();

            await Drop(window, png, text, Path.Combine(folder.Path, "folder"));

            await Ui.Until(() => window.Images.Items.ContainsKey(png));
            await window.IdleAsync();
            Assert.True(await Stored(png));
            Assert.Null(window.Item(text));
        }

        /// <summary>
        /// With copy on, a temporary copy is imported; with convert on, a converted copy; a type
        /// excluded from conversion is not converted and is imported as it is.
        /// </summary>
        [Theory]
        [InlineData(true, false, null, ".png")]
        [InlineData(false, true, null, ".jpg")]
        [InlineData(false, true, "image/png", null)]
        public async Task DroppedFilesFollowTheInboundConfiguration(bool copy, bool convert, string exclude, string extension)
        {
            using var folder = new TestFolder();
            var png = folder.Image("dropped.png", Color.Red);
            using var window = await MainWindow.StartAsync();
            var inbound = window.Form.Configuration.InboundDragDrop;
            inbound.CopyOnDragDrop = copy;
            inbound.ConvertOnDragDrop = convert;
            inbound.DragDropConvertExclude.Image = exclude == null ? new string[0] : new[] { exclude };
            var before = await Names(window);

            await Drop(window, png);

            string added = null;
            await Ui.Until(() => (added = window.Images.Items.Cast<ListViewItem>().Select(item => item.Name).Except(before).FirstOrDefault()) != null);
            await window.IdleAsync();
            Assert.True(await Stored(added));
            if (extension == null)
            {
                Assert.Equal(png, added);
                return;
            }
            var mime = await window.Get<MagicMime>("_magicMime").GetMimeType(added, None);
            File.Delete(added);
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(added) + "/");
            Assert.Equal(extension, Path.GetExtension(added));
            Assert.Equal(convert ? "image/jpeg" : "image/png", mime);
        }

        [Fact]
        public async Task LoadMissingImportsTheOtherFilesOfTheSelectedFolders()
        {
            using var folder = new TestFolder();
            var known = folder.Image("known.png", Color.Red);
            var missing = folder.Image("missing.jpg", Color.Blue, ImageFormat.Jpeg);
            using var window = await MainWindow.StartAsync();
            await Import(window, known);
            await window.Select(known);

            await window.Call("loadMissingToolStripMenuItem_Click", null, EventArgs.Empty);

            await Ui.Until(() => window.Images.Items.ContainsKey(missing));
            Assert.True(await Stored(missing));
        }

        [Fact]
        public async Task RemoveByMenuAndDeleteKeyTakesItemsOutButKeepsTheFiles()
        {
            using var folder = new TestFolder();
            var byMenu = folder.Image("menu.png", Color.Red);
            var byKey = folder.Image("key.png", Color.Blue);
            using var window = await MainWindow.StartAsync();
            await Import(window, byMenu, byKey);

            await window.Select(byMenu);
            await window.Call("removeToolStripMenuItem_Click", null, EventArgs.Empty);
            await Ui.Until(() => !window.Images.Items.ContainsKey(byMenu));
            await window.IdleAsync();
            await window.Select(byKey);
            await window.Call("imageListView_KeyUp", window.Images, new KeyEventArgs(Keys.Delete));
            await Ui.Until(() => !window.Images.Items.ContainsKey(byKey));
            await window.IdleAsync();

            foreach (var file in new[] { byMenu, byKey })
            {
                Assert.False(await Stored(file));
                Assert.True(File.Exists(file));
            }
        }

        [Fact]
        public async Task DeleteDeletesTheFilesAndTheirItems()
        {
            using var folder = new TestFolder();
            var doomed = folder.Image("doomed.png", Color.Red);
            var kept = folder.Image("kept.png", Color.Blue);
            using var window = await MainWindow.StartAsync();
            await Import(window, doomed, kept);
            await window.Select(doomed);

            await window.Call("deleteToolStripMenuItem_Click", null, EventArgs.Empty);

            await Ui.Until(() => !window.Images.Items.ContainsKey(doomed));
            await window.IdleAsync();
            Assert.False(File.Exists(doomed));
            Assert.False(await Stored(doomed));
            Assert.True(File.Exists(kept));
            Assert.NotNull(window.Item(kept));
        }

        [Fact]
        public async Task RelocatePointsTheSelectedRecordsAtTheSameNamesInTheChosenFolder()
        {
            using var folder = new TestFolder();
            var old = folder.Image("old/photo.png", Color.Red);
            var moved = Path.Combine(folder.Path, "new", "photo.png");
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            File.Copy(old, moved);
            using var window = await MainWindow.StartAsync();
            await Import(window, old);
            Assert.True(await Database.AddTagsAsync(old, new[] { "travels" }, None));
            await window.Select(old);

            await window.Call("RelocateTo", window.Images.SelectedItems.Cast<ListViewItem>().ToArray(), Path.GetDirectoryName(moved), None);

            await Ui.Until(() => window.Images.Items.ContainsKey(moved));
            await window.IdleAsync();
            Assert.Null(window.Item(old));
            Assert.Equal(Path.GetDirectoryName(moved), await Ui.Run(() => window.Images.Items[moved].Group.Name));
            Assert.False(await Stored(old));
            Assert.Contains("travels", (await Database.GetImageAsync(moved, None)).Tags);
        }

        [Fact]
        public async Task RemoveMissingTakesOutTheRecordsWhoseFilesAreGone()
        {
            using var folder = new TestFolder();
            var gone = folder.Image("gone.png", Color.Red);
            var there = folder.Image("there.png", Color.Blue);
            using var window = await MainWindow.StartAsync();
            await Import(window, gone, there);
            File.Delete(gone);
            await window.Select(there);

            await window.Call("removeMissingToolStripMenuItem_Click", null, EventArgs.Empty);

            await Ui.Until(() => !window.Images.Items.ContainsKey(gone));
            await window.IdleAsync();
            Assert.False(await Stored(gone));
            Assert.True(await Stored(there));
            Assert.NotNull(window.Item(there));
        }

        [Fact]
        public async Task OpenDirectoryHandsTheFolderToExplorer()
        {
            using var folder = new TestFolder();
            var png = folder.Image("in a folder.png", Color.Red);
            var log = Path.Combine(folder.Path, "explorer.log");
            var stubs = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/explorer.exe")));
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
            using var window = await MainWindow.StartAsync();
            await Import(window, png);
            await window.Select(png);

            await window.Call("openDirectoryToolStripMenuItem_Click", null, EventArgs.Empty);

            await Ui.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("\n"));
            Assert.Equal("explorer.exe: " + folder.Path, File.ReadAllText(log).Trim());
        }

        [Fact]
        public async Task SelectAllInDirectoryThenSelectAllAndControlA()
        {
            using var folder = new TestFolder();
            var first = folder.Image("one/first.png", Color.Red);
            var second = folder.Image("one/second.png", Color.Blue);
            var other = folder.Image("two/other.png", Color.Green);
            using var window = await MainWindow.StartAsync();
            await Import(window, first, second, other);
            await window.Select(first);

            await window.Call("selectAllToolStripMenuItem1_Click", null, EventArgs.Empty);
            Assert.Equal(new[] { first, second }, await Selected(window));

            await window.Call("selectAllToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.True(await Ui.Run(() => window.Images.SelectedItems.Count == window.Images.Items.Count));

            await window.Select(first);
            await window.Call("imageListView_KeyDown", window.Images, new KeyEventArgs(Keys.Control | Keys.A));
            Assert.True(await Ui.Run(() => window.Images.SelectedItems.Count == window.Images.Items.Count));
        }

        /// <summary>
        /// a.png and c.jpg are the same picture, b.bmp another: sorted by perception the two
        /// alike ones end up side by side.
        /// </summary>
        [Theory]
        [InlineData("nameToolStripMenuItem_Click", "a.png b.bmp c.jpg")]
        [InlineData("typeToolStripMenuItem_Click", "b.bmp c.jpg a.png")]
        [InlineData("ascendingToolStripMenuItem_Click", "")]
        [InlineData("descendingToolStripMenuItem_Click", "")]
        [InlineData("perceptionToolStripMenuItem1_Click", "")]
        public async Task SortOrdersTheItemsOfAFolder(string handler, string expected)
        {
            using var folder = new TestFolder();
            var files = new[] { folder.Image("c.jpg", Color.Red, ImageFormat.Jpeg), folder.Image("b.bmp", Color.Blue, ImageFormat.Bmp, "HELLO"), folder.Image("a.png", Color.Red) };
            using var window = await MainWindow.StartAsync();
            await Import(window, files);
            await window.Call("nameToolStripMenuItem_Click", null, EventArgs.Empty);

            await window.Call(handler, null, EventArgs.Empty);

            await Ui.Until(() => window.Status == "Images sorted.");
            var order = await Ui.Run(() => window.Images.Items.Cast<ListViewItem>().Where(item => item.Group.Name == folder.Path).Select(item => item.Text).ToList());
            var bySize = files.OrderBy(file => new FileInfo(file).Length).Select(Path.GetFileName).ToList();
            switch (handler)
            {
                case "ascendingToolStripMenuItem_Click":
                    Assert.Equal(bySize, order);
                    break;
                case "descendingToolStripMenuItem_Click":
                    bySize.Reverse();
                    Assert.Equal(bySize, order);
                    break;
                case "perceptionToolStripMenuItem1_Click":
                    Assert.Equal(1, Math.Abs(order.IndexOf("a.png") - order.IndexOf("c.jpg")));
                    break;
                default:
                    Assert.Equal(expected, string.Join(" ", order));
                    break;
            }
        }

        /// <summary>
        /// Under Mono nothing raises GroupHeaderClick (no native group header), so the handler is
        /// called as the control calls it on Windows.
        /// </summary>
        [Fact]
        public async Task AGroupHeaderClickCollapsesAndASecondExpands()
        {
            using var folder = new TestFolder();
            var png = folder.Image("grouped.png", Color.Red);
            using var window = await MainWindow.StartAsync();
            await Import(window, png);
            var group = await Ui.Run(() => window.Images.Items[png].Group);
            var list = (ListViewCollapsible)window.Images;

            await window.Call("imageListView_GroupHeaderClick", list, group);
            Assert.True(await Ui.Run(() => list.GetCollapsed(group)));
            await window.Call("imageListView_GroupHeaderClick", list, group);
            Assert.False(await Ui.Run(() => list.GetCollapsed(group)));
        }

        [Fact]
        public async Task DoubleClickPreviewsAnImageAndKeepsPlayingAVideo()
        {
            using var folder = new TestFolder();
            var png = folder.Image("shown.png", Color.Red);
            var video = folder.Video("played.mp4", folder.Image("still.png", Color.Blue));
            using var window = await MainWindow.StartAsync();
            await Import(window, png, video);

            var preview = await DoubleClick(window, png);
            await Ui.Until(() => Ui.Field<PictureBox>(preview, "pictureBox1").ImageLocation == png);
            await Close(window, preview);

            preview = await DoubleClick(window, video);
            var player = Ui.Field<LibVLCSharp.WinForms.VideoView>(preview, "videoView1");
            await Ui.Until(() => player.MediaPlayer?.IsPlaying == true);
            var media = Ui.Field<object>(preview, "_media");
            // The one-second clip ends and is played again, and the preview still answers.
            await Ui.Until(() => Ui.Field<object>(preview, "_media") != media && player.MediaPlayer.IsPlaying);
            Assert.True(preview.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(10000));
            // Closing stops the player before the window it draws into goes away.
            bool? playingWhenDestroyed = null;
            player.HandleDestroyed += (sender, e) => playingWhenDestroyed = player.MediaPlayer?.IsPlaying == true;
            await Close(window, preview);
            Assert.False(playingWhenDestroyed);
        }

        [Fact]
        public async Task TheContextMenuEnablesItsSubmenusOnlyOverAnItem()
        {
            using var folder = new TestFolder();
            var png = folder.Image("menu.png", Color.Red);
            using var window = await MainWindow.StartAsync();
            await Import(window, png);
            var submenus = new[] { "directoryToolStripMenuItem", "fileToolStripMenuItem1", "imageToolStripMenuItem", "taggingToolStripMenuItem" }
                .Select(window.Get<ToolStripMenuItem>).ToArray();

            foreach (var overItem in new[] { true, false })
            {
                await Ui.Run(() =>
                {
                    var bounds = window.Images.Items[png].Bounds;
                    var point = overItem ? new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2) : new Point(window.Images.ClientSize.Width - 5, window.Images.ClientSize.Height - 5);
                    Cursor.Position = window.Images.PointToScreen(point);
                });
                await window.Call("contextMenuStrip1_Opening", window.Get<ContextMenuStrip>("contextMenuStrip1"), new CancelEventArgs());

                Assert.All(submenus, menu => Assert.Equal(overItem, menu.Enabled));
                Assert.All(submenus.SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>()).Where(item => item.HasDropDownItems), item => Assert.Equal(overItem, item.Enabled));
            }
        }

        private static async Task Import(MainWindow window, params string[] files)
        {
            var import = window.Call("LoadFilesAsync", files, window.Get<MagicMime>("_magicMime"), None);
            Assert.Same(import, await Task.WhenAny(import, Task.Delay(60000)));
            await import;
        }

        private static Task Drop(MainWindow window, params string[] files) =>
            window.Call("imageListView_DragDrop", window.Images, new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

        private static Task<bool> Stored(string file) => Database.ExistsAsync(file, None);

        private static Task<string[]> Names(MainWindow window) =>
            Ui.Run(() => window.Images.Items.Cast<ListViewItem>().Select(item => item.Name).ToArray());

        private static Task<string[]> Selected(MainWindow window) =>
            Ui.Run(() => window.Images.SelectedItems.Cast<ListViewItem>().Select(item => item.Name).OrderBy(name => name).ToArray());

        private static async Task<PreviewForm> DoubleClick(MainWindow window, string file)
        {
            await Ui.Run(() =>
            {
                var item = window.Images.Items[file];
                item.EnsureVisible();
                var bounds = item.Bounds;
                window.Form.GetType().GetMethod("imageListView_MouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(window.Form, new object[] { window.Images, new MouseEventArgs(MouseButtons.Left, 2, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2, 0) });
            });
            PreviewForm preview = null;
            await Ui.Until(() => (preview = window.Get<PreviewForm>("_previewForm")) != null && preview.IsHandleCreated);
            return preview;
        }

        private static async Task Close(MainWindow window, PreviewForm preview)
        {
            preview.Invoke(new Action(preview.Close));
            await Ui.Until(() => window.Get<PreviewForm>("_previewForm") == null);
        }

        private static bool Colourful(Bitmap bitmap) => Enumerable.Range(0, bitmap.Width * bitmap.Height)
            .Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width)).Any(pixel => pixel.GetSaturation() > 0.5f && pixel.GetBrightness() > 0.2f);
    }
}
