/*
 * Exercises TagManager's IPTC keyword operations on real image files made by TestFolder or
 * Magick.NET. Each change returns true on success and false when the file cannot be read as an
 * image. Keywords are read back through GetIptcKeywords, an asynchronous sequence that ReadAsync
 * gathers into an array. The tests check keyword order after adding and removing, that stripping
 * removes the whole profile while keeping the image, that rewriting an animated GIF keeps both
 * frames at full size, and that a text file keeps its content when every operation fails.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using QuickImage.Utilities;
using Xunit;

namespace QuickImage.Tests
{
    /// <summary>
    /// IPTC keywords kept in a real JPEG.
    /// </summary>
    public class TagManagerTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own TagManager and
        /// FileMutex.
        /// </summary>
        private readonly TagManager _tagManager = new TagManager(new FileMutex());

        static TagManagerTests()
        {
            // The static constructor loads the native Magick library once, before any test in the
            // class opens a MagickImage.
            MagickNativeLibrary.Load();
        }

        [Fact]
        public async Task KeywordsAreAddedMergedRemovedReadAndStripped()
        {
            using var folder = new TestFolder();
            var file = folder.Image("keywords.jpg", Color.Teal, ImageFormat.Jpeg);

            Assert.True(await _tagManager.AddIptcKeywords(file, new[] { "b", "a" }, CancellationToken.None));
            // Keywords come back in the order they were given, b then a, not sorted.
            Assert.Equal(new[] { "b", "a" }, await ReadAsync(file));

            // The new keywords come first, then the ones already there that are not repeated.
            Assert.True(await _tagManager.AddIptcKeywords(file, new[] { "c", "a" }, CancellationToken.None));
            Assert.Equal(new[] { "c", "a", "b" }, await ReadAsync(file));

            // A keyword that is not present is ignored, and the call still reports success.
            Assert.True(await _tagManager.RemoveIptcKeywords(file, new[] { "a", "absent" }, CancellationToken.None));
            Assert.Equal(new[] { "c", "b" }, await ReadAsync(file));

            Assert.True(await _tagManager.StripIptcProfile(file, CancellationToken.None));
            Assert.Empty(await ReadAsync(file));
            using (var image = new MagickImage(file))
            {
                Assert.Null(image.GetIptcProfile());
                // The width of 64 read back shows the rewrite kept the picture itself.
                Assert.Equal(64u, image.Width);
            }

            // Without a profile there is nothing to strip or remove.
            Assert.True(await _tagManager.StripIptcProfile(file, CancellationToken.None));
            // Removing from a file with no profile still succeeds.
            Assert.True(await _tagManager.RemoveIptcKeywords(file, new[] { "c" }, CancellationToken.None));
        }

        [Fact]
        public async Task RemovingAKeywordFromAnAnimationKeepsEveryFrameWhole()
        {
            using var folder = new TestFolder();
            var file = Path.Combine(folder.Path, "animation.gif");
            using (var frames = new MagickImageCollection())
            {
                frames.Add(new MagickImage(MagickColors.Red, 20, 20));
                var second = new MagickImage(MagickColors.Red, 20, 20);
                // The 3×3 blue square at (2,2) changes only a small area of the second frame; the
                // later 20×20 check on every frame shows that the rewrite kept full frames rather
                // than just the changed area.
                second.Composite(new MagickImage(MagickColors.Blue, 3, 3), 2, 2, CompositeOperator.Over);
                frames.Add(second);
                frames.Write(file);
            }
            Assert.True(await _tagManager.AddIptcKeywords(file, new[] { "a", "b" }, CancellationToken.None));

            Assert.True(await _tagManager.RemoveIptcKeywords(file, new[] { "a" }, CancellationToken.None));

            Assert.Equal(new[] { "b" }, await ReadAsync(file));
            using var read = new MagickImageCollection(file);
            // Both frames are still there after the rewrite.
            Assert.Equal(2, read.Count);
            Assert.All(read, frame => Assert.Equal(new[] { 20u, 20u }, new[] { frame.Width, frame.Height }));
        }

        [Fact]
        public async Task AFileThatIsNoImageFailsEveryChangeAndTheRead()
        {
            using var folder = new TestFolder();
            var file = Path.Combine(folder.Path, "notes.jpg");
            File.WriteAllText(file, "not an image");

            Assert.False(await _tagManager.AddIptcKeywords(file, new[] { "a" }, CancellationToken.None));
            Assert.False(await _tagManager.RemoveIptcKeywords(file, new[] { "a" }, CancellationToken.None));
            Assert.False(await _tagManager.StripIptcProfile(file, CancellationToken.None));
            // Reading a file that is not an image throws a MagickException instead of yielding no
            // keywords.
            await Assert.ThrowsAnyAsync<MagickException>(() => ReadAsync(file));
            // None of the failed changes wrote to the file.
            Assert.Equal("not an image", File.ReadAllText(file));
        }

        /// <summary>
        /// Gathers the asynchronous keyword sequence into an array; AsTask turns the ValueTask into
        /// the Task that Assert.ThrowsAnyAsync needs.
        /// </summary>
        private Task<string[]> ReadAsync(string file) => _tagManager.GetIptcKeywords(file, CancellationToken.None).ToArrayAsync().AsTask();
    }
}
