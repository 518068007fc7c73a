/*
 * Drives the main window's search box and its mode controls end to end and checks which of this
 * test's images the image list shows. Images are first stored in the shared catalogue with tags
 * through TaggingTests.Catalogue, then a window is started. Each change to the text box, the All
 * and Any radio buttons or the case check box is made on the window's thread through Ui.Run, and
 * Ui.Until polls until the shown set matches. The second test closes one window and opens another
 * to check that the chosen mode is kept across a restart.
 */
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Database;
using Xunit;

namespace QuickImage.Tests
{
    public class SearchTests
    {
        [Fact]
        public async Task TheSearchBoxShowsOnlyMatchingImagesAndModesRerunTheSearch()
        {
            using var folder = new TestFolder();
            var both = await TaggingTests.Catalogue(folder.Image("both.png", Color.Red), "search-red", "search-big");
            var other = await TaggingTests.Catalogue(folder.Image("other.png", Color.Blue), "Search-Red");
            var rest = await TaggingTests.Catalogue(folder.Image("rest.png", Color.Green), "search-blue");
            var mine = new[] { both, other, rest };
            using var window = await MainWindow.StartAsync();
            // The catalogue is shared, so other tests' images may be listed as well; Shown keeps
            // only this test's three paths and sorts them, so the comparison does not depend on
            // list order.
            string[] Shown() => window.Images.Items.OfType<ListViewItem>().Select(item => item.Name).Where(mine.Contains).OrderBy(name => name).ToArray();
            var textBox = window.Get<TextBox>("textBox1");
            try
            {
                // All needs every word; case is ignored.
                await Ui.Run(() => textBox.Text = "search-red, search-big");
                // Only both.png has both tags; other.png has Search-Red but not search-big, so it
                // fails All even with case ignored.
                await Ui.Until(() => Shown().SequenceEqual(new[] { both }));

                // Any needs one of them; the radio buttons' order of events leaves Any in force.
                await Ui.Run(() => window.Get<RadioButton>("radioButton2").Checked = true);
                // Under Any, other.png matches through Search-Red with case ignored, while
                // rest.png has only search-blue and stays hidden.
                await Ui.Until(() => Shown().SequenceEqual(new[] { both, other }));
                // Reading the private field checks the mode the search actually uses, not just the
                // radio button's state.
                Assert.Equal(QuickImageSearchType.Any, await Ui.Run(() => window.Get<QuickImageSearchType>("_quickImageSearchType")));

                // Case sensitive drops the tag that differs in case.
                await Ui.Run(() => window.Get<CheckBox>("checkBox1").Checked = true);
                // Any is still in force, but Search-Red no longer equals search-red, so other.png
                // drops out and only both.png is left.
                await Ui.Until(() => Shown().SequenceEqual(new[] { both }));

                await Ui.Run(() => window.Get<RadioButton>("radioButton1").Checked = true);
                Assert.Equal(QuickImageSearchType.All, await Ui.Run(() => window.Get<QuickImageSearchType>("_quickImageSearchType")));

                // Clearing the box brings every image back.
                await Ui.Run(() => textBox.Text = string.Empty);
                // With the box empty, all three of this test's images are listed again.
                await Ui.Until(() => Shown().SequenceEqual(mine.OrderBy(name => name)));
                // The search and its end run on the window's thread.
                Assert.Empty(window.OffThreadStatus);
            }
            finally
            {
                // The window saves these on closing; later windows start from the defaults.
                await Ui.Run(() =>
                {
                    window.Get<CheckBox>("checkBox1").Checked = false;
                    window.Get<RadioButton>("radioButton1").Checked = true;
                });
            }
        }

        [Fact]
        public async Task TheSearchModeComesBackAfterARestart()
        {
            // Leaving the using block disposes the first window, which closes it and so saves the
            // Any choice.
            using (var first = await MainWindow.StartAsync())
            {
                await Ui.Run(() => first.Get<RadioButton>("radioButton2").Checked = true);
            }

            using var window = await MainWindow.StartAsync();
            try
            {
                // The new window starts from the saved mode, so the Any button is already checked.
                Assert.True(await Ui.Run(() => window.Get<RadioButton>("radioButton2").Checked));
                Assert.Equal(QuickImageSearchType.Any, await Ui.Run(() => window.Get<QuickImageSearchType>("_quickImageSearchType")));
            }
            finally
            {
                // Puts All back, so windows in later tests do not start in Any mode.
                await Ui.Run(() => window.Get<RadioButton>("radioButton1").Checked = true);
            }
        }
    }
}
