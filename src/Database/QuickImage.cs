using System.Collections.Generic;
using System.Drawing;
using Shipwreck.Phash;

namespace QuickImage.Database
{
    /// <summary>
    /// One catalogued image: its path, perceptual hash, tags and thumbnail.
    /// </summary>
    public class QuickImage
    {
        public QuickImage(string file, Digest hash, IEnumerable<string> tags, Image thumbnail)
        {
            File = file;
            Hash = hash;
            Tags = tags;
            Thumbnail = thumbnail;
        }

        public string File { get; }

        public Digest Hash { get; }

        public IEnumerable<string> Tags { get; }

        public Image Thumbnail { get; }
    }
}
