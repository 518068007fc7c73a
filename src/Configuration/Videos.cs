/*
 * Video MIME types the program catalogues, edited one per line in the property grid and shown
 * there comma-joined, with a null array shown as empty.
 */
using System.ComponentModel;
using System.Drawing.Design;

namespace QuickImage.Configuration
{
    public class Videos
    {
        [Editor(MimeTypes.ArrayEditor, typeof(UITypeEditor))]
        public string[] Video { get; set; } = { "video/mp4", "video/webm", "video/x-matroska", "video/quicktime", "video/x-msvideo" };

        public override string ToString()
        {
            return string.Join(", ", Video ?? new string[0]);
        }
    }
}
