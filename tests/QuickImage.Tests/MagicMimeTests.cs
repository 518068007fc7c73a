using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuickImage.Utilities;
using Xunit;

namespace QuickImage.Tests
{
    /// <summary>
    /// Content detection (MagicMime on the served Mime-Detective definitions) that decides what is
    /// imported, previewed and converted.
    /// </summary>
    public class MagicMimeTests
    {
        /// <summary>
        /// A file on disk (GetMimeType) and the same bytes as a dropped virtual file (the in-memory
        /// Identify) give the type by content; a text file gives none.
        /// </summary>
        [Theory]
        [InlineData("picture.png", "image/png")]
        [InlineData("picture.jpg", "image/jpeg")]
        [InlineData("picture.mp4", "video/mp4")]
        [InlineData("notes.txt", "")]
        public async Task TheTypeComesFromTheContent(string name, string mime)
        {
            using var folder = new TestFolder();
            var png = folder.Image("source.png", Color.Blue);
            // A misleading extension: only the content may count.
            var file = Path.Combine(folder.Path, "content.bin");
            switch (Path.GetExtension(name))
            {
                case ".png": File.Copy(png, file); break;
                case ".jpg": File.Copy(folder.Image("source.jpg", Color.Blue, ImageFormat.Jpeg), file); break;
                case ".mp4": File.Copy(folder.Video(name, png), file); break;
                default: File.WriteAllText(file, "Some notes, not a picture.\n"); break;
            }
            var magicMime = new MagicMime(new FileMutex());

            Assert.Equal(mime, await magicMime.GetMimeType(file, CancellationToken.None));

            var dropped = magicMime.Identify(name, new MemoryStream(File.ReadAllBytes(file)), CancellationToken.None);
            Assert.Equal(mime, dropped?.Definition.File.MimeType ?? "");
            Assert.True(dropped == null || dropped.FileName == name);
        }
    }
}
