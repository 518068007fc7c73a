/*
 * Pairs a file name with its detected MimeDetective definition and a hash.
 */
using MimeDetective.Storage;

namespace QuickImage
{
    public class MagicMimeFile
    {
        public string FileName { get; set; }

        public Definition Definition { get; set; }

        public string FileHash { get; set; }
    }
}
