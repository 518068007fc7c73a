using System;
using System.Linq;

namespace QuickImage.Configuration
{
    /// <summary>
    /// Helpers for the MIME type arrays of the configuration.
    /// </summary>
    internal static class MimeTypes
    {
        /// <summary>
        /// The framework's one-line-per-string editor for string arrays (as on TextBox.Lines); the
        /// default array editor cannot create strings.
        /// </summary>
        public const string ArrayEditor = "System.Windows.Forms.Design.StringArrayEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        /// <summary>
        /// Case-insensitive membership; a null or empty MIME type is never contained.
        /// </summary>
        public static bool Contains(string[] mimes, string mime)
        {
            return !string.IsNullOrEmpty(mime) && mimes != null && mimes.Contains(mime, StringComparer.OrdinalIgnoreCase);
        }
    }
}
