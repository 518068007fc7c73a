/*
 * Groups the image and video MIME lists and tells whether a detected MIME type belongs to either,
 * comparing case-insensitively through MimeTypes.Contains.
 */
using System.ComponentModel;

namespace QuickImage.Configuration
{
    /// <summary>
    /// The MIME types (as Mime-Detective reports them) the program catalogues.
    /// </summary>
    public class SupportedFormats
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Images Images { get; set; } = new Images();

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Videos Videos { get; set; } = new Videos();

        public bool IsSupported(string mime)
        {
            // A null, empty or unlisted type matches neither list and is unsupported.
            return IsSupportedImage(mime) || IsSupportedVideo(mime);
        }

        public bool IsSupportedImage(string mime)
        {
            // A null Images object or array gives false instead of throwing.
            return MimeTypes.Contains(Images?.Image, mime);
        }

        public bool IsSupportedVideo(string mime)
        {
            return MimeTypes.Contains(Videos?.Video, mime);
        }

        public override string ToString()
        {
            // Leaves this object's row blank in the property grid.
            return string.Empty;
        }
    }
}
