/*
 * Drives the main window through its own handlers, reached by reflection, as its menus, label edit
 * and mouse would. Each test writes images into a TestFolder, catalogues them with tags, starts a
 * MainWindow, selects files and calls a handler on the window thread through Ui.Run. It then
 * checks the files on disk, the list view items and groups, and the catalogue records with their
 * tags. The drag test reads Mono's X11 drag state while the drag loop runs and ends the drag by
 * posting Escape. The DragDropState tests build a Form1 that is not shown and call the state's
 * private methods directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImageMagick;
using ImageMagick.Drawing;
using QuickImage.Configuration;
using QuickImage.Database;
using Shipwreck.Phash;
using Xunit;

namespace QuickImage.Tests
{
    /// <summary>
    /// Convert, rename, move, edit and drag out, started as the menus, the label edit and the
    /// mouse start them.
    /// </summary>
    public class ImageOperationTests
    {
        /// <summary>
        /// Shorthand for the token passed to every catalogue call here.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// One catalogue object shared by every test in the class; records are looked up by file
        /// path.
        /// </summary>
        private static readonly QuickImageDatabase Database = new QuickImageDatabase(None);

        [Fact]
        public async Task ConvertReplacesTheFileByOneOfTheNewTypeAndTheRecordFollowsWithItsTags()
        {
            using var folder = new TestFolder();
            // The record is catalogued with a tag before the window starts, so the test can check
            // that the converted file takes the tag over.
            var png = await CatalogueAsync(folder.Image("convert.png", Color.Green), "convert-tag");
            var jpg = Path.ChangeExtension(png, ".jpg");
            using var window = await MainWindow.StartAsync();
            await window.Select(png);

            // The clicked item is passed as sender, which tells the handler which type to convert
            // to.
            await window.Call("convertToTypeToolStripMenuItem_Click", window.Get<ToolStripMenuItem>("jpgToolStripMenuItem"), EventArgs.Empty);
            // The new item shows up before all the work is done; IdleAsync waits a while longer
            // before the checks.
            await Ui.Until(() => window.Images.Items.ContainsKey(jpg));
            await window.IdleAsync();

            Assert.False(File.Exists(png));
            Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(jpg).Format);
            Assert.False(await Ui.Run(() => window.Images.Items.ContainsKey(png)));
            // The converted item stays grouped under its folder, whose group name is the folder
            // path.
            Assert.Equal(folder.Path, await Ui.Run(() => window.Images.Items[jpg].Group.Name));
            Assert.Null(await Database.GetImageAsync(png, None));
            Assert.Equal(new[] { "convert-tag" }, (await Database.GetImageAsync(jpg, None)).Tags);
        }

        [Fact]
        public async Task ConvertRefusesATypeTheConfigurationDoesNotListAndLeavesAFileOfTheTypeAsItIs()
        {
            using var folder = new TestFolder();
            var jpg = await CatalogueAsync(folder.Image("stay.jpg", Color.Olive, ImageFormat.Jpeg), "stay-tag");
            var bytes = File.ReadAllBytes(jpg);
            using var window = await MainWindow.StartAsync();
            // GIF is left out of the supported list, so the gif menu item must be refused.
            window.Form.Configuration.SupportedFormats.Images.Image = new[] { "image/jpeg", "image/png", "image/bmp" };
            await window.Select(jpg);

            await window.Call("convertToTypeToolStripMenuItem_Click", window.Get<ToolStripMenuItem>("gifToolStripMenuItem"), EventArgs.Empty);
            await window.IdleAsync();
            Assert.False(File.Exists(Path.ChangeExtension(jpg, ".gif")));

            // Converting to its own type once emptied the file and then deleted it.
            await window.Call("convertToTypeToolStripMenuItem_Click", window.Get<ToolStripMenuItem>("jpgToolStripMenuItem"), EventArgs.Empty);
            await window.IdleAsync();
            // Byte for byte the same, so converting to the file's own type rewrote nothing.
            Assert.Equal(bytes, File.ReadAllBytes(jpg));
            Assert.Equal(new[] { "stay-tag" }, (await Database.GetImageAsync(jpg, None)).Tags);
            Assert.True(await Ui.Run(() => window.Images.Items.ContainsKey(jpg)));
        }

        [Fact]
        public async Task RenameGivesTheFileTheEditedLabelInItsFolderAndTheRecordFollowsWithItsTags()
        {
            using var folder = new TestFolder();
            var file = await CatalogueAsync(folder.Image("before.png", Color.Teal), "rename-tag");
            var renamed = Path.Combine(folder.Path, "after.png");
            using var window = await MainWindow.StartAsync();
            // The item's index is read on the window thread, where the list view lives.
            var index = await Ui.Run(() => window.Images.Items[file].Index);

            // Mono's edit box hands on the label with the Enter that ended the edit.
            await Ui.Run(() => Raise(window.Images, "OnAfterLabelEdit", new LabelEditEventArgs(index, "after.png\n")));
            await Ui.Until(() => window.Images.Items.ContainsKey(renamed));
            await window.IdleAsync();

            Assert.False(File.Exists(file));
            Assert.True(File.Exists(renamed));
            // The label holds the name without the newline that came with the edit.
            Assert.Equal("after.png", await Ui.Run(() => window.Images.Items[renamed].Text));
            Assert.Null(await Database.GetImageAsync(file, None));
            Assert.Equal(new[] { "rename-tag" }, (await Database.GetImageAsync(renamed, None)).Tags);
        }

        [Theory]
        [InlineData("same.png\n")]
        [InlineData("\n")]
        public async Task AnUnchangedOrEmptyLabelRenamesNothing(string label)
        {
            using var folder = new TestFolder();
            var file = await CatalogueAsync(folder.Image("same.png", Color.Tan), "same-tag");
            var bytes = File.ReadAllBytes(file);
            using var window = await MainWindow.StartAsync();
            // The arguments are kept so CancelEdit can be read after the handler has run.
            var edit = new LabelEditEventArgs(await Ui.Run(() => window.Images.Items[file].Index), label);

            await Ui.Run(() => Raise(window.Images, "OnAfterLabelEdit", edit));
            await window.IdleAsync();

            // A cancelled edit tells the list view to keep the old label.
            Assert.True(edit.CancelEdit);
            Assert.Equal(bytes, File.ReadAllBytes(file));
            Assert.Equal(new[] { "same-tag" }, (await Database.GetImageAsync(file, None)).Tags);
        }

        [Fact]
        public async Task MoveTakesTheFilesToTheChosenFolderWhereTheyRegroupAndTheRecordsFollow()
        {
            using var folder = new TestFolder();
            var file = await CatalogueAsync(folder.Image("from/move.png", Color.Navy), "move-tag");
            // A catalogued image in the target folder gives that folder a group, so it appears in
            // the Move submenu.
            var target = Path.GetDirectoryName(await CatalogueAsync(folder.Image("to/there.png", Color.Gold)));
            var moved = Path.Combine(target, "move.png");
            using var window = await MainWindow.StartAsync();
            await window.Select(file);

            await MoveAsync(window, target);
            await Ui.Until(() => window.Images.Items.ContainsKey(moved));
            await window.IdleAsync();

            Assert.False(File.Exists(file));
            Assert.True(File.Exists(moved));
            Assert.Equal(target, await Ui.Run(() => window.Images.Items[moved].Group.Name));
            Assert.Null(await Database.GetImageAsync(file, None));
            Assert.Equal(new[] { "move-tag" }, (await Database.GetImageAsync(moved, None)).Tags);
        }

        [Fact]
        public async Task MoveIntoItsOwnFolderLeavesTheFileWhole()
        {
            using var folder = new TestFolder();
            var file = await CatalogueAsync(folder.Image("home.png", Color.Maroon), "home-tag");
            var bytes = File.ReadAllBytes(file);
            using var window = await MainWindow.StartAsync();
            await window.Select(file);

            // The copy onto itself fails; under Mono it once emptied the file first.
            await MoveAsync(window, folder.Path);
            await window.IdleAsync();

            Assert.Equal(bytes, File.ReadAllBytes(file));
            Assert.Equal(new[] { "home-tag" }, (await Database.GetImageAsync(file, None)).Tags);
        }

        [Fact]
        public async Task EditShowsTheTurnedImageAndSaveWritesItOverTheFileRenewingHashAndThumbnail()
        {
            using var folder = new TestFolder();
            // A gradient of some hundred colours, which ImageMagick keeps in a palette, and, turned,
            // a width that is no multiple of four; the tail makes the old file longer than the
            // saved one.
            var file = Path.Combine(folder.Path, "edit.png");
            // Three points inside the turned 102 by 150 image, where the editor's picture is
            // compared with ImageMagick's own rotation.
            var spots = new[] { new Point(5, 75), new Point(50, 20), new Point(96, 140) };
            var turned = await Ui.Run(() =>
            {
                // The gradient is written as PNG before turning, so the file stays unturned while
                // the copy in memory gives the expected colours.
                using var picture = new MagickImage("gradient:red-blue", new MagickReadSettings { Width = 150, Height = 102 });
                picture.Write(file, MagickFormat.Png);
                picture.Rotate(90);
                using var pixels = picture.GetPixels();
                // Each colour is rebuilt from R, G and B, so it is opaque, like the Bitmap pixels
                // it is compared with.
                return spots.Select(spot => pixels.GetPixel(spot.X, spot.Y).ToColor()).Select(color => Color.FromArgb(color.R, color.G, color.B).ToArgb()).ToArray();
            });
            // Spaces after the IEND chunk; PngLength later shows whether any of them survived the
            // save.
            File.AppendAllText(file, new string(' ', 20000));
            // The record as first catalogued, kept to compare its hash and thumbnail with the
            // renewed one.
            var before = await Database.GetImageAsync(await CatalogueAsync(file, "edit-tag"), None);
            using var window = await MainWindow.StartAsync();
            await window.Select(file);

            var editor = await OpenEditorAsync(window);
            await Ui.Run(() => editor.Get<ToolStripButton>("rotateRightToolStripButton").PerformClick());
            var shown = await Ui.Run(() =>
            {
                var picture = (Bitmap)editor.Get<PictureBox>("pictureBox1").Image;
                return (picture.Size, Colors: spots.Select(spot => picture.GetPixel(spot.X, spot.Y).ToArgb()).ToArray());
            });
            // Turned right, 150 by 102 becomes 102 by 150.
            Assert.Equal(new Size(102, 150), shown.Size);
            Assert.Equal(turned, shown.Colors);

            await Ui.Run(() => editor.Get<ToolStripButton>("saveToolStripButton").PerformClick());
            // Polls until the catalogued hash differs from the fixed bytes CatalogueAsync gave,
            // which shows the save renewed the record.
            var after = await PollAsync(async () => await Database.GetImageAsync(file, None) is { } image && !image.Hash.Coefficients.SequenceEqual(before.Hash.Coefficients) ? image : null);
            await Ui.Run(() => editor.Form.Close());

            var saved = File.ReadAllBytes(file);
            // The file ends exactly at IEND and its CRC, so none of the 20000 spaces is left after
            // the new image.
            Assert.Equal(saved.Length, PngLength(saved));
            using (var image = new MagickImage(file))
            {
                // Width and height are unsigned in Magick.NET, hence 102u and 150u.
                Assert.Equal((MagickFormat.Png, 102u, 150u), (image.Format, image.Width, image.Height));
            }
            Assert.Equal(new[] { "edit-tag" }, after.Tags);
            // The thumbnail was renewed from the saved image, so its sampled pixels differ from
            // the blank bitmap first catalogued.
            Assert.NotEqual(Pixels(before.Thumbnail), Pixels(after.Thumbnail));
        }

        [Fact]
        public async Task EditSaveAsWritesANewFileThatIsImported()
        {
            using var folder = new TestFolder();
            var file = await CatalogueAsync(folder.Image("source.png", Color.Coral));
            var copy = Path.Combine(folder.Path, "copy.jpg");
            // An older, larger file of that name is written over whole.
            File.WriteAllBytes(copy, new byte[200000]);
            using var window = await MainWindow.StartAsync();
            await window.Select(file);
            var editor = await OpenEditorAsync(window);

            // What the Save As dialog runs with the chosen name.
            await Ui.Run(() => editor.Form.GetType().GetMethod("SaveAs", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(editor.Form, new object[] { copy }));
            await Ui.Until(() => window.Images.Items.ContainsKey(copy));
            await Ui.Run(() => editor.Form.Close());

            // The file is JPEG because of the .jpg name, although the source is PNG.
            Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(copy).Format);
            var bytes = File.ReadAllBytes(copy);
            // A JPEG ends with the FF D9 end marker, so finding it as the last two bytes shows
            // none of the 200000 zero bytes follow the new image.
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, bytes.Skip(bytes.Length - 2));
            Assert.NotNull(await Database.GetImageAsync(copy, None));
            // The source file is left as PNG.
            Assert.Equal(MagickFormat.Png, new MagickImageInfo(file).Format);
        }

        [Fact]
        public async Task EditTurnsAwayAGifWithTheStatusMessage()
        {
            using var folder = new TestFolder();
            var file = await CatalogueAsync(folder.Image("still.gif", Color.Plum, ImageFormat.Gif));
            using var window = await MainWindow.StartAsync();
            await window.Select(file);

            await window.Call("editToolStripMenuItem1_Click", null, EventArgs.Empty);
            // The status text names the file that was turned away.
            await Ui.Until(() => window.Status == $"Image format not supported for file {file}");

            // No editor form was created.
            Assert.Null(window.Get<EditorForm>("_editorForm"));
        }

        [Fact]
        public async Task TheItemMenuOpensEnabledOnlyOverAnItemAndClosesEnabled()
        {
            using var window = await MainWindow.StartAsync();
            var menu = window.Get<ContextMenuStrip>("contextMenuStrip1");
            var image = window.Get<ToolStripMenuItem>("imageToolStripMenuItem");
            // Whether the pointer is over an item depends on where the cursor happens to be, so
            // the expected state is worked out rather than fixed.
            var overItem = await Ui.Run(() => window.Images.HitTest(window.Images.PointToClient(Cursor.Position)).Item != null);

            // Mono has no ToolStripDropDownItem.HasDropDown: the opening once threw.
            await window.Call("contextMenuStrip1_Opening", menu, new CancelEventArgs());
            // The image submenu is enabled only when the menu opens over an item.
            Assert.Equal(overItem, await Ui.Run(() => image.Enabled));
            await window.Call("contextMenuStrip1_Closing", menu, new ToolStripDropDownClosingEventArgs(ToolStripDropDownCloseReason.CloseCalled));
            // Closing enables it again whatever it was while open.
            Assert.True(await Ui.Run(() => image.Enabled));
        }

        [Fact]
        public async Task DragOutOffersRenamedConvertedAndStrippedCopiesAndLeavesTheOriginals()
        {
            using var folder = new TestFolder();
            // Keywords are written into each file so the stripped copies can be told apart from
            // them.
            var png = await CatalogueAsync(TestFolder.WriteKeywords(folder.Image("drag.png", Color.Red), "out-a"));
            var jpeg = await CatalogueAsync(TestFolder.WriteKeywords(folder.Image("drag.jpg", Color.Blue, ImageFormat.Jpeg), "out-b"));
            var originals = new[] { File.ReadAllBytes(png), File.ReadAllBytes(jpeg) };
            using var window = await MainWindow.StartAsync();
            window.Form.Configuration.OutboundDragDrop = new OutboundDragDrop
            {
                RenameOnDragDrop = true, DragDropRenameMethod = DragDropRenameMethod.Random,
                ConvertOnDragDrop = true, DragDropConvertType = "image/jpeg", StripTagsOnDragDrop = true
            };
            // The names the drag draws: five letters for each item.
            window.Set("_random", new Random(5));
            // A second Random with the same seed draws the same letters in the same order. Each
            // item gets five letters from 97 to 122, 'a' to 'z', and the copy is named with .jpg
            // in the temporary folder.
            var random = new Random(5);
            var copies = new[] { png, jpeg }.Select(_ => Path.Combine(Path.GetTempPath(), new string(Enumerable.Range(0, 5).Select(i => (char)random.Next(97, 123)).ToArray()) + ".jpg")).ToArray();
            await window.Select(png, jpeg);
            // The item the drag starts from; both selected items are dragged.
            var item = window.Item(png);
            try
            {
                // Raises the list view's ItemDrag as a left-button drag would.
                await Ui.Run(() => Raise(window.Images, "OnItemDrag", new ItemDragEventArgs(MouseButtons.Left, item)));
                await Ui.Until(InDrag);

                // Read while the drag loop runs: what the drop target would get.
                var offered = await Ui.Run(() => (string[])((IDataObject)Ui.Field<object>(Ui.Field<object>(Dnd, "drag_data"), "Data")).GetData(DataFormats.FileDrop));
                // Compared unordered, since only the set of offered paths matters.
                Assert.Equal(copies.OrderBy(copy => copy), offered.OrderBy(copy => copy));
                foreach (var copy in copies)
                {
                    using var image = new MagickImage(copy);
                    Assert.Equal(MagickFormat.Jpeg, image.Format);
                    // No IPTC profile is left on a copy, so its tags were stripped.
                    Assert.Null(image.GetIptcProfile());
                }
            }
            finally
            {
                // Escape cancels the drag; the wait for the loop to end comes before the copies
                // are deleted and the originals are compared.
                await Ui.Run(() => PressEscape(window.Form));
                await Ui.Until(() => !InDrag());
                Array.ForEach(copies, File.Delete);
            }
            // The originals keep their bytes: only copies were converted, renamed and stripped.
            Assert.Equal(originals[0], File.ReadAllBytes(png));
            Assert.Equal(originals[1], File.ReadAllBytes(jpeg));
        }

        [Theory]
        [InlineData(false, "image/jpeg", "image/png", null, false, null)]
        [InlineData(true, "image/jpeg", "image/png", null, true, "jpeg")]
        [InlineData(true, "image/jpeg", "image/jpeg", null, false, null)]
        [InlineData(true, "image/png", "image/bmp", null, false, "png")]
        [InlineData(true, "image/bmp", "image/jpeg", null, true, "bmp")]
        [InlineData(true, "image/jpeg", "video/mp4", null, false, null)]
        [InlineData(true, "image/jpeg", "image/png", "image/png", false, null)]
        [InlineData(true, "image/jpeg", "image/webp", null, false, null)]
        [InlineData(true, "image/jpeg", "", null, false, null)]
        public async Task DragDropStateConvertsAndStripsAsTheOutboundSettingsSay(bool convert, string type, string mime, string excluded, bool strip, string expected)
        {
            await WithDragDropStateAsync(async (form, state) =>
            {
                form.Configuration.OutboundDragDrop = new OutboundDragDrop
                {
                    ConvertOnDragDrop = convert, DragDropConvertType = type, StripTagsOnDragDrop = strip,
                    DragDropConvertExclude = new DragDropConvertExclude { Image = excluded == null ? new string[0] : new[] { excluded } }
                };
                // Made in the (source, path, name, mime, extension) shape that ScanItemAsync
                // returns; only the mime varies between cases.
                var item = ("a" + mime, Path.GetTempPath(), "a", mime, ".x");
                // Builds ShouldConvertToJpeg, ShouldConvertToPng and ShouldConvertToBmp and keeps
                // the routes that say yes. With type image/bmp and mime image/jpeg only the bmp
                // route holds. A file already of the target type, an excluded, video, unknown or
                // empty mime, or conversion switched off gives no route.
                var routes = new[] { "jpeg", "png", "bmp" }.Where(to => (bool)Invoke(state, "ShouldConvertTo" + char.ToUpper(to[0]) + to.Substring(1), item));
                Assert.Equal(expected == null ? new string[0] : new[] { expected }, routes);
                foreach (var after in new[] { "Jpeg", "Png", "Bmp", "Copy" })
                {
                    // After every route, and after a plain copy, stripping follows
                    // StripTagsOnDragDrop alone.
                    Assert.Equal(strip, (bool)Invoke(state, "ShouldStripTagsAfter" + after, "a.x"));
                }
            });
        }

        [Theory]
        [InlineData(false, DragDropRenameMethod.Random)]
        [InlineData(true, DragDropRenameMethod.Random)]
        [InlineData(true, DragDropRenameMethod.Timestamp)]
        public async Task DragDropStateScansAnItemIntoTheTemporaryFolderUnderItsNewName(bool rename, DragDropRenameMethod method)
        {
            using var folder = new TestFolder();
            var file = folder.Image("scan.png", Color.Lime);
            await WithDragDropStateAsync(async (form, state) =>
            {
                form.Configuration.OutboundDragDrop = new OutboundDragDrop { RenameOnDragDrop = rename, DragDropRenameMethod = method };
                // Taken before scanning, as the lower bound for a timestamp name.
                var start = DateTimeOffset.Now.ToUnixTimeSeconds();
                var names = new List<string>();
                // Three items of one drag, scanned within the same second.
                for (var i = 0; i < 3; i++)
                {
                    // ScanItemAsync takes a list item whose Name is the file path.
                    var task = (Task)Invoke(state, "ScanItemAsync", new ListViewItem("scan.png") { Name = file });
                    await task;
                    // The task is only known as Task here, so its Result is read by reflection and
                    // cast to the five-string tuple.
                    var (source, path, name, mime, extension) = ((string, string, string, string, string))task.GetType().GetProperty("Result").GetValue(task);
                    // The mime and extension come from the PNG file, and the copy goes to the
                    // temporary folder.
                    Assert.Equal((file, Path.GetTempPath(), "image/png", ".png"), (source, path, mime, extension));
                    names.Add(name);
                }

                if (!rename)
                {
                    // Without renaming, the name is the file name without its extension.
                    Assert.All(names, name => Assert.Equal("scan", name));
                }
                else if (method == DragDropRenameMethod.Random)
                {
                    Assert.All(names, name => Assert.Matches("^[a-z]{5}$", name));
                }
                else
                {
                    // The first name is a Unix time in seconds between the start and now.
                    Assert.InRange(long.Parse(names[0]), start, DateTimeOffset.Now.ToUnixTimeSeconds());
                    // Three names made within one second still differ, as the test requires.
                    Assert.Equal(3, names.Distinct().Count());
                }
            });
        }

        /// <summary>
        /// Puts the file in the catalogue with the tags (and a stand-in hash and thumbnail).
        /// </summary>
        private static async Task<string> CatalogueAsync(string file, params string[] tags)
        {
            // Fails the test unless the record is reported as added; the fixed hash and blank 128
            // by 128 bitmap are what later tests compare against.
            Assert.True(await Database.AddImageAsync(file, new Digest { Coefficients = new byte[] { 1, 2, 3 } }, tags, new Bitmap(128, 128), None));
            return file;
        }

        /// <summary>
        /// Opens the Move submenu, which lists the groups' folders, and clicks the target.
        /// </summary>
        private static async Task MoveAsync(MainWindow window, string target)
        {
            var move = window.Get<ToolStripMenuItem>("moveToolStripMenuItem");
            // Showing the drop-down fills the Move submenu from the groups.
            await Ui.Run(() => Raise(move, "OnDropDownShow", EventArgs.Empty));
            // The items are looked up by name, which equals the target folder path.
            await Ui.Run(() => move.DropDownItems[target].PerformClick());
        }

        private static async Task<Editor> OpenEditorAsync(MainWindow window)
        {
            // The handler creates and shows the editor; the wait lasts until the form is visible.
            await window.Call("editToolStripMenuItem1_Click", null, EventArgs.Empty);
            await Ui.Until(() => window.Get<EditorForm>("_editorForm")?.Visible == true);
            return new Editor(window.Get<EditorForm>("_editorForm"));
        }

        /// <summary>
        /// Wraps the editor form so its private controls can be read by field name.
        /// </summary>
        private sealed class Editor
        {
            public Editor(EditorForm form) => Form = form;

            public EditorForm Form { get; }

            /// <summary>
            /// Ui.Field reads the form's private field of that name.
            /// </summary>
            public T Get<T>(string name) => Ui.Field<T>(Form, name);
        }

        /// <summary>
        /// A DragDropState (private to Form1) for a window that is built but not shown.
        /// </summary>
        private static Task WithDragDropStateAsync(Func<Form1, object, Task> test) => Ui.Run(async () =>
        {
            // Form1's constructor takes a mutex; a new one is passed.
            using var form = new Form1(new Mutex());
            // Reading Handle creates the window without showing the form.
            _ = form.Handle;
            // DragDropState is private and nested in Form1, so it is made by reflection and given
            // the form through its mainForm field.
            var state = Activator.CreateInstance(typeof(Form1).GetNestedType("DragDropState", BindingFlags.NonPublic));
            state.GetType().GetField("mainForm").SetValue(state, form);
            // Runs inside Ui.Run, on the window thread.
            await test(form, state);
        });

        /// <summary>
        /// Looks the method up by name alone, public or not, and calls it with the arguments.
        /// </summary>
        private static object Invoke(object target, string method, params object[] arguments) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, arguments);

        /// <summary>
        /// Picks the overload whose one parameter is exactly the type of the event arguments, such
        /// as OnAfterLabelEdit(LabelEditEventArgs), and calls it.
        /// </summary>
        private static void Raise(object target, string method, EventArgs e) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { e.GetType() }, null).Invoke(target, new object[] { e });

        /// <summary>
        /// Mono's X11 drag and drop, which runs the drag loop of DoDragDrop.
        /// </summary>
        private static object Dnd => typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Dnd", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>
        /// True while the drag loop runs; used to wait for the drag to start and to end.
        /// </summary>
        private static bool InDrag() => (bool)Invoke(Dnd, "InDrag");

        /// <summary>
        /// Puts a press of Escape into the window thread's queue, as the keyboard does.
        /// </summary>
        private static void PressEscape(Control control)
        {
            // Msg is internal, so the number is turned into that enum with Enum.ToObject to fit
            // PostMessage's signature.
            var msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
            typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")
                .GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
                .Invoke(null, new object[] { control.Handle, Enum.ToObject(msg, 0x100), (IntPtr)(int)Keys.Escape, IntPtr.Zero });
        }

        private static async Task<T> PollAsync<T>(Func<Task<T>> value) where T : class
        {
            // Polls every 100 ms for up to 30 seconds and returns the first non-null value.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            T result;
            while ((result = await value()) == null)
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the catalogue.");
                await Task.Delay(100);
            }
            return result;
        }

        /// <summary>
        /// The length of the PNG in the bytes: up to the end of its IEND chunk.
        /// </summary>
        private static int PngLength(byte[] bytes)
        {
            // Scans backwards from the last place "IEND" could start. With 1000 bytes of PNG
            // ending in IEND and its CRC, 'I' sits at 992 and the result is 992 + 8 = 1000,
            // whatever follows. If no IEND is found, end stops at -1 and 7 is returned.
            var end = bytes.Length - 4;
            while (end >= 0 && !(bytes[end] == 'I' && bytes[end + 1] == 'E' && bytes[end + 2] == 'N' && bytes[end + 3] == 'D'))
            {
                end--;
            }
            // Adds the four type bytes and the four CRC bytes that follow.
            return end + 8;
        }

        private static int[] Pixels(Image image)
        {
            using var bitmap = new Bitmap(image);
            // Samples 16 pixels along the diagonal, at (0,0), (8,8) up to (120,120).
            return Enumerable.Range(0, 16).Select(i => bitmap.GetPixel(i * 8, i * 8).ToArgb()).ToArray();
        }
    }
}
