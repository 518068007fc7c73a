using System.ComponentModel;
using System.Drawing.Design;

namespace QuickImage.Configuration
{
    /// <summary>
    /// MIME types that are never converted on drag and drop.
    /// </summary>
    public class DragDropConvertExclude
    {
        [Editor(MimeTypes.ArrayEditor, typeof(UITypeEditor))]
        public string[] Image { get; set; } = new string[0];

        public bool IsExcludedImage(string mime)
        {
            return MimeTypes.Contains(Image, mime);
        }

        public override string ToString()
        {
            return string.Join(", ", Image ?? new string[0]);
        }
    }
}
