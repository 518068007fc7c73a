/*
 * Image MIME types the program catalogues, edited one per line in the property grid and shown
 * there comma-joined.
 */
using System.ComponentModel;
using System.Drawing.Design;

namespace QuickImage.Configuration
{
    public class Images
    {
        [Editor(MimeTypes.ArrayEditor, typeof(UITypeEditor))]
        public string[] Image { get; set; } = { "image/jpeg", "image/png", "image/bmp", "image/gif" };

        public override string ToString()
        {
            return string.Join(", ", Image ?? new string[0]);
        }
    }
}
