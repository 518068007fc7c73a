/*
 * Drives the tag jobs through a running main window the way a user does: selecting images,
 * clicking a tag, pressing Enter in the tag box, and picking context-menu entries. Images are
 * first stored in the shared catalogue with Catalogue, which SearchTests also uses. A window is
 * then started, and private handlers are invoked by name through window.Call. The jobs run in the
 * background, so each test polls with Ui.Until until the catalogue tags (TagsAsync), the file's
 * IPTC keywords (Keywords) or the tag list's check marks reach the expected state. Each test's tag
 * names carry their own prefix, so they stay apart in the shared catalogue.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImageMagick;
using QuickImage.Database;
using Shipwreck.Phash;
using Xunit;

namespace QuickImage.Tests
{
    /// <summary>
    /// The tag jobs as a user starts them in the main window, read back from the window, the
    /// catalogue and the files' IPTC keywords.
    /// </summary>
    public class TaggingTests
    {
        /// <summary>
        /// One catalogue handle for the whole class, used to seed images before a window starts and
        /// to read their tags back afterwards.
        /// </summary>
        private static readonly QuickImageDatabase Database = new QuickImageDatabase(CancellationToken.None);

        static TaggingTests()
        {
            // Loads the native Magick library before Keywords or any test opens a MagickImage.
            Utilities.MagickNativeLibrary.Load();
        }

        [Fact]
        public async Task SelectingImagesChecksExactlyTheirTags()
        {
            using var folder = new TestFolder();
            var first = await Catalogue(folder.Image("first.png", Color.Red), "select-a", "select-shared");
            var second = await Catalogue(folder.Image("second.png", Color.Blue), "select-b", "select-shared");
            using var window = await MainWindow.StartAsync();

            await SelectAsync(window, first);
            // Only first is selected, so exactly its two tags are checked.
            Assert.Equal(new[] { "select-a", "select-shared" }, await CheckedAsync(window));

            await SelectAsync(window, first, second);
            // With both selected, the checked tags are the union of their tags, and the shared tag
            // appears once.
            Assert.Equal(new[] { "select-a", "select-b", "select-shared" }, await CheckedAsync(window));

            // A new selection replaces the old one.
            await SelectAsync(window, second);
            Assert.Equal(new[] { "select-b", "select-shared" }, await CheckedAsync(window));
        }

        [Fact]
        public async Task ClickingATagAddsItToTheSelectedImagesAndClickingItAgainRemovesIt()
        {
            using var folder = new TestFolder();
            var tagged = await Catalogue(folder.Image("tagged.jpg", Color.Red, ImageFormat.Jpeg), "click-tag");
            var target = await Catalogue(folder.Image("target.jpg", Color.Green, ImageFormat.Jpeg));
            var second = await Catalogue(folder.Image("second.jpg", Color.Blue, ImageFormat.Jpeg));
            using var window = await MainWindow.StartAsync();
            // Two images are selected so that one tag click applies to both; tagged.jpg carries
            // click-tag but is not selected.
            await SelectAsync(window, target, second);

            await ClickTagAsync(window, "click-tag");
            // The catalogue is polled until both targets hold exactly one tag; the keywords in
            // their files are checked next.
            await Ui.Until(async () => (await TagsAsync(target)).Length == 1 && (await TagsAsync(second)).Length == 1);
            Assert.Equal(new[] { "click-tag" }, Keywords(target));
            Assert.Equal(new[] { "click-tag" }, Keywords(second));
            // Lets the handler's last reports and its own setting of the mark run.
            await Task.Delay(500);
            Assert.True(await Ui.Run(() => window.TagList.Items["click-tag"].Checked));

            // A second click on a tag that is checked for the whole selection removes it from each
            // selected image.
            await ClickTagAsync(window, "click-tag");
            await Ui.Until(async () => (await TagsAsync(target)).Length == 0 && (await TagsAsync(second)).Length == 0);
            Assert.Empty(Keywords(target));
            await Task.Delay(500);
            Assert.False(await Ui.Run(() => window.TagList.Items["click-tag"].Checked));
            // tagged.jpg was not selected, so the removal left its tag in place.
            Assert.Equal(new[] { "click-tag" }, await TagsAsync(tagged));
        }

        [Fact]
        public async Task EnterInTheTagBoxAddsItsTagsToTheSelectedImagesAndChecksThem()
        {
            using var folder = new TestFolder();
            var file = await Catalogue(folder.Image("boxed.jpg", Color.Yellow, ImageFormat.Jpeg));
            using var window = await MainWindow.StartAsync();
            await SelectAsync(window, file);

            // A box of blanks and commas adds nothing.
            await TypeTagsAsync(window, " , ");
            // The quoted part is one tag that contains a comma; splitting on the other comma and
            // trimming the blank gives box-one and box-two,three.
            await TypeTagsAsync(window, "box-one, \"box-two,three\"");

            // Waiting for exactly two tags also shows that the earlier " , " box added none.
            await Ui.Until(async () => (await TagsAsync(file)).Length == 2);
            Assert.Equal(new[] { "box-one", "box-two,three" }, await TagsAsync(file));
            // The order of keywords in the file is not fixed, so they are sorted before they are
            // compared.
            Assert.Equal(new[] { "box-one", "box-two,three" }, Keywords(file).OrderBy(keyword => keyword, StringComparer.Ordinal));
            await Ui.Until(() => window.TagList.Items["box-one"]?.Checked == true && window.TagList.Items["box-two,three"]?.Checked == true);
            // A newly added tag is also offered by the box's autocompletion.
            Assert.True(await Ui.Run(() => window.Get<AutoCompleteStringCollection>("_tagAutoCompleteStringCollection").Contains("box-two,three")));
            // The box is cleared once its tags have been added.
            Assert.Equal(string.Empty, await Ui.Run(() => window.Get<TextBox>("tagTextBox").Text));
        }

        [Fact]
        public async Task TheSortButtonPutsCheckedTagsFirstThenOrdersByOrdinalText()
        {
            using var folder = new TestFolder();
            // In ordinal order uppercase S (0x53) comes before lowercase s (0x73), and ~ (0x7E)
            // comes after all letters, so these names show whether the sort is ordinal.
            await Catalogue(folder.Image("sorted.png", Color.Gray), "~sort-last", "sort-a", "Sort-B", "sort-c");
            using var window = await MainWindow.StartAsync();

            // Each entry is prefixed with + when the tag is checked and - when it is not.
            string[] Order() => window.TagList.Items.OfType<ListViewItem>().Select(item => (item.Checked ? "+" : "-") + item.Text).ToArray();
            // The expected order puts checked tags first, since false sorts before true for a
            // leading '-', and then orders them by their text without the prefix, compared
            // ordinally.
            string[] Sorted() => Order().OrderBy(text => text[0] == '-').ThenBy(text => text.Substring(1), StringComparer.Ordinal).ToArray();
            await Ui.Run(() =>
            {
                window.TagList.Items["~sort-last"].Checked = true;
                window.TagList.Items["sort-a"].Checked = true;
                window.TagList.Items["Sort-B"].Checked = true;
            });
            // Makes sure the list does not start out sorted, so the button has something to
            // change.
            Assert.NotEqual(await Ui.Run(Sorted), await Ui.Run(Order));

            await window.Call("button1_Click", window.Get<Button>("button1"), EventArgs.Empty);

            await Ui.Until(() => Order().SequenceEqual(Sorted()));
            // The three checked tags in ordinal order are Sort-B (S, 0x53), sort-a (s, 0x73) and
            // ~sort-last (~, 0x7E).
            Assert.Equal(new[] { "+Sort-B", "+sort-a", "+~sort-last" }, await Ui.Run(() => Order().Take(3).ToArray()));
        }

        [Fact]
        public async Task StripTagsEmptiesTheCatalogueTagsAndRemovesTheIptcProfile()
        {
            using var folder = new TestFolder();
            var file = await Catalogue(folder.Image("strip.jpg", Color.Orange, ImageFormat.Jpeg), "strip-a", "strip-b");
            // The same keywords are written into the file, so there is an IPTC profile for the
            // strip to remove.
            TestFolder.WriteKeywords(file, "strip-a", "strip-b");
            using var window = await MainWindow.StartAsync();
            await SelectAsync(window, file);

            await ClickMenuAsync(window, file, "removeTagsToolStripMenuItem");

            await Ui.Until(async () => (await TagsAsync(file)).Length == 0);
            using var image = new MagickImage(file);
            Assert.Null(image.GetIptcProfile());
            // The stripped tags stay in the tag list but lose their check marks.
            await Ui.Until(() => !window.TagList.Items["strip-a"].Checked && !window.TagList.Items["strip-b"].Checked);
        }

        [Fact]
        public async Task SynchronizeTagsWritesCatalogueTagsIntoTheFileAndReadsItsKeywordsBack()
        {
            using var folder = new TestFolder();
            var file = await Catalogue(folder.Image("sync.jpg", Color.Purple, ImageFormat.Jpeg), "sync-catalogue");
            // The catalogue holds only sync-catalogue and the file holds only sync-file; after
            // synchronizing, each side must hold both.
            TestFolder.WriteKeywords(file, "sync-file");
            using var window = await MainWindow.StartAsync();
            await SelectAsync(window, file);

            await ClickMenuAsync(window, file, "synchronizeTagsToolStripMenuItem");

            await Ui.Until(async () => (await TagsAsync(file)).Length == 2);
            Assert.Equal(new[] { "sync-catalogue", "sync-file" }, await TagsAsync(file));
            Assert.Equal(new[] { "sync-catalogue", "sync-file" }, Keywords(file));
            // Waits until the window can run its next operation before it is disposed.
            await window.IdleAsync();
        }

        [Fact]
        public async Task BalanceTagsGivesEverySelectedImageTheUnionOfTheirTags()
        {
            using var folder = new TestFolder();
            var first = await Catalogue(folder.Image("balance1.jpg", Color.Red, ImageFormat.Jpeg), "balance-a", "balance-both");
            var second = await Catalogue(folder.Image("balance2.jpg", Color.Blue, ImageFormat.Jpeg), "balance-b", "balance-both");
            var alone = await Catalogue(folder.Image("alone.jpg", Color.Green, ImageFormat.Jpeg), "balance-alone");
            using var window = await MainWindow.StartAsync();

            // With one image selected nothing is balanced, not even into its own file.
            await SelectAsync(window, alone);
            // With one image selected, balancing changes nothing; the checks for alone follow the
            // two-image balance.
            await ClickMenuAsync(window, alone, "balanceTagsToolStripMenuItem");

            await SelectAsync(window, first, second);
            // Both images are selected, and the menu is opened over first.
            await ClickMenuAsync(window, first, "balanceTagsToolStripMenuItem");

            var union = new[] { "balance-a", "balance-b", "balance-both" };
            await Ui.Until(async () => (await TagsAsync(first)).Length == 3 && (await TagsAsync(second)).Length == 3);
            Assert.Equal(union, await TagsAsync(first));
            Assert.Equal(union, await TagsAsync(second));
            // The union is also written into the file's keywords, in no fixed order.
            Assert.Equal(union, Keywords(second).OrderBy(keyword => keyword, StringComparer.Ordinal));
            // The earlier single-image click wrote nothing into alone's file, and its catalogue
            // tags are unchanged.
            Assert.Empty(Keywords(alone));
            Assert.Equal(new[] { "balance-alone" }, await TagsAsync(alone));
        }

        [Fact]
        public async Task OcrMakesTheWordsInAnImageItsTagsAndGivesTheListBack()
        {
            using var folder = new TestFolder();
            var file = await Catalogue(folder.Image("words.png", Color.Black, text: "HELLO"));
            using var window = await MainWindow.StartAsync();
            await SelectAsync(window, file);

            await ClickMenuAsync(window, file, "ocrToolStripMenuItem");

            // Only the presence of HELLO is required, not an exact tag list, and this wait is
            // given a larger limit than the default.
            await Ui.Until(async () => (await TagsAsync(file)).Contains("HELLO"), 120);
            await Ui.Until(() => window.TagList.Items["HELLO"]?.Checked == true);
            // The list lock is given back, so the next operation runs.
            await window.IdleAsync();
        }

        /// <summary>
        /// Stores the file in the shared catalogue with a fixed three-byte digest, the given tags
        /// and an 8×8 bitmap, asserts that the store succeeded, and returns the path, so a call can
        /// wrap folder.Image directly.
        /// </summary>
        internal static async Task<string> Catalogue(string file, params string[] tags)
        {
            Assert.True(await Database.AddImageAsync(file, new Digest { Coefficients = new byte[] { 1, 2, 3 } }, tags, new Bitmap(8, 8), CancellationToken.None));
            return file;
        }

        /// <summary>
        /// Catalogue tags are sorted ordinally, so comparisons do not depend on the order in which
        /// they are stored.
        /// </summary>
        private static async Task<string[]> TagsAsync(string file) =>
            (await Database.GetTags(file, CancellationToken.None).ToArrayAsync()).OrderBy(tag => tag, StringComparer.Ordinal).ToArray();

        private static string[] Keywords(string file)
        {
            using var image = new MagickImage(file);
            // A file without an IPTC profile gives an empty array, so untagged and stripped files
            // compare as empty.
            return image.GetIptcProfile()?.GetAllValues(IptcTag.Keyword).Select(value => value.Value).ToArray() ?? new string[0];
        }

        /// <summary>
        /// Selects the images and lets the mouse button go, as a click or ctrl+click does, then
        /// waits until their tags are checked.
        /// </summary>
        private static async Task SelectAsync(MainWindow window, params string[] files)
        {
            await window.Select(files);
            // The left-button MouseUp handler finishes the selection, and its work ends with the
            // status "Items selected.", which is awaited next.
            await window.Call("imageListView_MouseUp", window.Images, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            await Ui.Until(() => window.Status == "Items selected.");
        }

        /// <summary>
        /// Names of the checked tags, sorted ordinally so the expected arrays can be written in a
        /// fixed order.
        /// </summary>
        private static Task<string[]> CheckedAsync(MainWindow window) =>
            Ui.Run(() => window.TagList.CheckedItems.OfType<ListViewItem>().Select(item => item.Text).OrderBy(text => text, StringComparer.Ordinal).ToArray());

        /// <summary>
        /// Presses the mouse on the tag's text, which the handler toggles like its check box.
        /// </summary>
        private static async Task ClickTagAsync(MainWindow window, string tag)
        {
            var point = await Ui.Run(() =>
            {
                var item = window.TagList.Items[tag];
                window.TagList.EnsureVisible(item.Index);
                var bounds = window.TagList.GetItemRect(item.Index, ItemBoundsPortion.Label);
                // A point 4 pixels inside the label's left edge and at half its height lands on
                // the tag's text rather than on the check box.
                return new Point(bounds.X + 4, bounds.Y + bounds.Height / 2);
            });
            await window.Call("tagListView_MouseDown", window.TagList, new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
        }

        private static async Task TypeTagsAsync(MainWindow window, string text)
        {
            var box = window.Get<TextBox>("tagTextBox");
            await Ui.Run(() => box.Text = text);
            // Enter is delivered through the KeyDown handler, as a key press in the box would
            // deliver it.
            await window.Call("tagTextBox_KeyDown", box, new KeyEventArgs(Keys.Enter));
        }

        /// <summary>
        /// Opens the context menu over the image with the pointer on it, as a right-click does,
        /// and clicks the menu item.
        /// </summary>
        internal static Task ClickMenuAsync(MainWindow window, string file, string menuItem) => Ui.Run(() =>
        {
            var item = window.Images.Items[file];
            window.Images.EnsureVisible(item.Index);
            var center = new Point(item.Bounds.X + item.Bounds.Width / 2, item.Bounds.Y + item.Bounds.Height / 2);
            // The pointer is moved to the item's center in screen coordinates, the same point
            // where the menu opens.
            Cursor.Position = window.Images.PointToScreen(center);
            var menu = window.Get<ContextMenuStrip>("contextMenuStrip1");
            menu.Show(window.Images, center);
            // The Tagging entry must be enabled while images are selected; the assert makes a
            // disabled menu fail the test.
            Assert.True(window.Get<ToolStripMenuItem>("taggingToolStripMenuItem").Enabled);
            window.Get<ToolStripMenuItem>(menuItem).PerformClick();
            // The menu is closed after the click, so the next call opens it afresh.
            menu.Close();
        });
    }
}
