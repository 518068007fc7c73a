using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using QuickImage.Database;
using QuickImage.Utilities;
using Shipwreck.Phash;
using Xunit;

namespace QuickImage.Tests
{
    /// <summary>
    /// The catalogue (QuickImageDatabase) on the run's SQLite file, and the import that fills it.
    /// </summary>
    public class CatalogueDatabaseTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        public CatalogueDatabaseTests()
        {
            // As Program.Main does before Magick.NET is used.
            Ui.Run(() => true).Wait();
        }

        [Fact]
        public async Task AnAddedImageReadsBackWithHashTagsAndThumbnail()
        {
            using var folder = new TestFolder();
            var file = Path.Combine(folder.Path, "added.png");
            var digest = new Digest { Coefficients = new byte[] { 9, 0, 255, 17 } };
            using var thumbnail = new Bitmap(8, 8);
            thumbnail.SetPixel(0, 0, Color.Red);
            thumbnail.SetPixel(7, 7, Color.Blue);
            var database = new QuickImageDatabase(None);

            Assert.True(await database.AddImageAsync(file, digest, new[] { "x", "y,z", "x", "" }, thumbnail, None));

            var image = await database.GetImageAsync(file, None);
            Assert.Equal(file, image.File);
            Assert.Equal(digest.Coefficients, image.Hash.Coefficients);
            Assert.Equal(new[] { "x", "y,z" }, image.Tags);
            var read = (Bitmap)image.Thumbnail;
            Assert.Equal(new Size(8, 8), read.Size);
            Assert.Equal(Color.Red.ToArgb(), read.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), read.GetPixel(7, 7).ToArgb());
            Assert.Equal(digest.Coefficients, (await database.GetHash(file, None)).Coefficients);
            Assert.True(database.Exists(file, None));
            Assert.True(await database.ExistsAsync(file, None));
            Assert.Contains(file, await Files(database));
        }

        [Fact]
        public async Task AMovedRecordFollowsItsFileAndARemovedOneIsGone()
        {
            using var folder = new TestFolder();
            var from = Path.Combine(folder.Path, "from.png");
            var to = Path.Combine(folder.Path, "to.png");
            var digest = new Digest { Coefficients = new byte[] { 4, 5, 6 } };
            var database = new QuickImageDatabase(None);
            Assert.True(await database.AddImageAsync(from, digest, new[] { "kept" }, new Bitmap(4, 4), None));

            Assert.True(await database.SetFile(from, to, None));

            Assert.False(database.Exists(from, None));
            Assert.False(await database.ExistsAsync(from, None));
            var moved = await database.GetImageAsync(to, None);
            Assert.Equal(new[] { "kept" }, moved.Tags);
            Assert.Equal(digest.Coefficients, moved.Hash.Coefficients);

            Assert.True(await database.RemoveImageAsync(to, None));

            Assert.False(database.Exists(to, None));
            Assert.False(await database.ExistsAsync(to, None));
            Assert.Null(await database.GetImageAsync(to, None));
            Assert.Null(await database.GetHash(to, None));
            Assert.DoesNotContain(to, await Files(database));
        }

        /// <summary>
        /// A PNG, a JPEG and an MP4 of one picture are catalogued with hash and a 128x128 thumbnail
        /// showing the picture; a text file is not catalogued.
        /// </summary>
        [Theory]
        [InlineData("picture.png")]
        [InlineData("picture.jpg")]
        [InlineData("picture.mp4")]
        [InlineData("notes.txt")]
        public async Task ImportCataloguesImagesAndVideosWithHashAndThumbnail(string name)
        {
            using var folder = new TestFolder();
            var png = folder.Image("source.png", Color.Red);
            var file = Path.Combine(folder.Path, name);
            switch (Path.GetExtension(name))
            {
                case ".png": File.Copy(png, file); break;
                case ".jpg": folder.Image(name, Color.Red, ImageFormat.Jpeg); break;
                case ".mp4": folder.Video(name, png); break;
                default: File.WriteAllText(file, "Some notes, not a picture.\n"); break;
            }
            var database = new QuickImageDatabase(None);

            var imported = await database.ImportImageAsync(file, None);

            if (name == "notes.txt")
            {
                Assert.Null(imported);
                Assert.False(await database.ExistsAsync(file, None));
                return;
            }
            var stored = await database.GetImageAsync(file, None);
            Assert.Empty(stored.Tags);
            Assert.Equal(40, stored.Hash.Coefficients.Length);
            Assert.Equal(imported.Hash.Coefficients, stored.Hash.Coefficients);
            var thumbnail = (Bitmap)stored.Thumbnail;
            Assert.Equal(new Size(128, 128), thumbnail.Size);
            // The 64x48 picture scaled by 2 and centred: thumbnail (64, 64) is picture (32, 24).
            using var source = new Bitmap(png);
            var expected = source.GetPixel(32, 24);
            var actual = thumbnail.GetPixel(64, 64);
            Assert.True(System.Math.Abs(expected.R - actual.R) < 40 && System.Math.Abs(expected.G - actual.G) < 40
                && System.Math.Abs(expected.B - actual.B) < 40, $"{expected} != {actual}");
        }

        /// <summary>
        /// The perception sort puts images together by the cross-correlation of the digests that
        /// the import stored: a slightly brightened copy scores higher than another picture.
        /// </summary>
        [Fact]
        public async Task ImportedDigestsOfAlikePicturesCorrelateHigherThanOfUnlikeOnes()
        {
            using var folder = new TestFolder();
            var picture = folder.Image("hello.png", Color.Black, null, "HELLO");
            var brighter = Path.Combine(folder.Path, "hello-brighter.png");
            using (var image = new MagickImage(picture))
            {
                image.Evaluate(Channels.RGB, EvaluateOperator.Add, new Percentage(8));
                await image.WriteAsync(brighter);
            }
            var other = folder.Image("other.png", Color.Green);
            var database = new QuickImageDatabase(None);
            foreach (var file in new[] { picture, brighter, other })
            {
                Assert.NotNull(await database.ImportImageAsync(file, None));
            }

            var digest = await database.GetHash(picture, None);
            var alike = ImagePhash.GetCrossCorrelation(digest, await database.GetHash(brighter, None));
            var unlike = ImagePhash.GetCrossCorrelation(digest, await database.GetHash(other, None));

            Assert.True(alike > unlike, $"alike {alike} <= unlike {unlike}");
        }

        private static async Task<List<string>> Files(QuickImageDatabase database)
        {
            var files = new List<string>();
            await foreach (var image in database.GetAll(None))
            {
                files.Add(image.File);
            }
            return files;
        }
    }
}
