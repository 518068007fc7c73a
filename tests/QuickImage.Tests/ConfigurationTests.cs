using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using QuickImage.Configuration;
using Xunit;

namespace QuickImage.Tests
{
    /// <summary>
    /// The settings file and the MIME rules that import, preview and drag and drop go by.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// SaveConfiguration then LoadConfiguration (as the settings window and the start do) gives
        /// the saved values back, and the MIME lists hold what was saved, not the defaults as well.
        /// </summary>
        [Fact]
        public async Task SavedSettingsLoadBackWithoutDuplicatedListEntries()
        {
            var file = Constants.ConfigurationFile;
            var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                var saved = new Configuration.Configuration();
                saved.SupportedFormats.Images.Image = new[] { "image/png" };
                saved.InboundDragDrop.CopyOnDragDrop = true;
                saved.OutboundDragDrop.DragDropRenameMethod = DragDropRenameMethod.Timestamp;
                saved.OutboundDragDrop.DragDropConvertExclude.Image = new[] { "image/gif" };
                await (Task)Form1Method("SaveConfiguration").Invoke(null, new object[] { saved });

                var loaded = await (Task<Configuration.Configuration>)Form1Method("LoadConfiguration").Invoke(null, null);

                Assert.Equal(new[] { "image/png" }, loaded.SupportedFormats.Images.Image);
                Assert.Equal(new Videos().Video, loaded.SupportedFormats.Videos.Video);
                Assert.Empty(loaded.InboundDragDrop.DragDropConvertExclude.Image);
                Assert.Equal(new[] { "image/gif" }, loaded.OutboundDragDrop.DragDropConvertExclude.Image);
                Assert.True(loaded.InboundDragDrop.CopyOnDragDrop);
                Assert.False(loaded.InboundDragDrop.ConvertOnDragDrop);
                Assert.Equal(DragDropRenameMethod.Timestamp, loaded.OutboundDragDrop.DragDropRenameMethod);
            }
            finally
            {
                if (before == null)
                {
                    File.Delete(file);
                }
                else
                {
                    File.WriteAllBytes(file, before);
                }
            }
        }

        /// <summary>
        /// With the default lists (and "image/gif" kept from conversion): which detected types are
        /// catalogued as image or video; no type (a file MagicMime cannot identify) is neither.
        /// </summary>
        [Theory]
        [InlineData("image/png", true, false, false)]
        [InlineData("image/jpeg", true, false, false)]
        [InlineData("image/gif", true, false, true)]
        [InlineData("video/mp4", false, true, false)]
        [InlineData("text/plain", false, false, false)]
        [InlineData("", false, false, false)]
        [InlineData(null, false, false, false)]
        public void SupportedAndExcludedTypes(string mime, bool image, bool video, bool excluded)
        {
            var configuration = new Configuration.Configuration();
            configuration.OutboundDragDrop.DragDropConvertExclude.Image = new[] { "image/gif" };

            Assert.Equal(image, configuration.SupportedFormats.IsSupportedImage(mime));
            Assert.Equal(video, configuration.SupportedFormats.IsSupportedVideo(mime));
            Assert.Equal(image || video, configuration.SupportedFormats.IsSupported(mime));
            Assert.Equal(excluded, configuration.OutboundDragDrop.DragDropConvertExclude.IsExcludedImage(mime));
            Assert.False(configuration.InboundDragDrop.DragDropConvertExclude.IsExcludedImage(mime));
        }

        private static MethodInfo Form1Method(string name) => typeof(Form1).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
    }
}
