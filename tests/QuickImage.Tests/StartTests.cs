/*
 * Starts the real application in two ways. One test catalogues an image in a subfolder, starts the
 * main window with a slowed Load handler, and checks that the image appears in a group for its
 * folder, with its thumbnail in the large image list and its tag in the tag list. It also checks
 * that nothing set the status off the window's thread. The other test holds the instance lock file
 * itself, launches the executable under mono, and expects that process to exit within ten seconds.
 */
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Database;
using Shipwreck.Phash;
using Xunit;

namespace QuickImage.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task StartShowsTheCatalogueGroupedByFolderWithItsTags()
        {
            using var folder = new TestFolder();
            var file = folder.Image("sub/stored.png", Color.Red);
            var database = new QuickImageDatabase(CancellationToken.None);
            Assert.True(await database.AddImageAsync(file, new Digest { Coefficients = new byte[] { 1, 2, 3 } }, new[] { "start-tag" }, new Bitmap(8, 8), CancellationToken.None));

            // Mono raises Load while the window handle is being made; a slow Load must not let
            // the catalogue loader touch the window from its own thread meanwhile.
            using var window = await MainWindow.StartAsync(form => form.Load += (sender, e) => Thread.Sleep(300));

            // An empty OffThreadStatus shows that the catalogue loader stayed on the window's
            // thread despite the 300 ms pause in Load.
            Assert.Empty(window.OffThreadStatus);
            var item = window.Item(file);
            Assert.Equal("stored.png", item.Text);
            // Groups are named by the full directory path, so the image under sub/ is grouped
            // under that subfolder's path.
            Assert.Equal(System.IO.Path.GetDirectoryName(file), await Ui.Run(() => item.Group.Name));
            // The large image list is keyed by the image's full path.
            Assert.True(await Ui.Run(() => window.Get<ImageList>("largeImageList").Images.ContainsKey(file)));
            Assert.True(await Ui.Run(() => window.TagList.Items.ContainsKey("start-tag")));
        }

        [Fact]
        public void ASecondStartEndsAtOnceWhileTheFirstRuns()
        {
            // The lock file that the running first instance holds.
            System.IO.Directory.CreateDirectory(Constants.UserApplicationDirectory);
            using var first = new System.IO.FileStream(System.IO.Path.Combine(Constants.UserApplicationDirectory, "QuickImage.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            // Locking the first byte puts the lock file in the state that a running first instance
            // leaves it in.
            first.Lock(0, 1);

            using var second = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "QuickImage.exe")
            {
                WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            });
            // Waits up to 10000 ms; a second instance that has not ended is killed so it does not
            // outlive the test, and the test then fails.
            var ended = second.WaitForExit(10000);
            if (!ended)
            {
                second.Kill();
            }
            Assert.True(ended);
        }
    }
}
