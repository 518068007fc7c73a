/*
 * Converts an image, read from a path or from a stream, into a chosen Magick format in memory,
 * then compresses the result losslessly. Both overloads return a stream rewound to its start. When
 * anything fails, including cancellation, they log the error and return Stream.Null.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;

namespace QuickImage
{
    public class ImageTool
    {
        /// <summary>
        /// Static, so every ImageTool shares one optimizer, and each construction replaces it with
        /// a new optimizer that has the same settings.
        /// </summary>
        private static ImageOptimizer _imageOptimizer;

        public ImageTool()
        {
            // IgnoreUnsupportedFormats makes the optimizer leave a format it cannot compress as
            // written, instead of throwing.
            _imageOptimizer = new ImageOptimizer { IgnoreUnsupportedFormats = true, OptimalCompression = true };
        }

        public async Task<Stream> ConvertTo(string fileName, MagickFormat format, CancellationToken cancellationToken)
        {
            try
            {
                using MagickImageCollection imageCollection = new(fileName);
                MemoryStream memoryStream = new();
                await imageCollection.WriteAsync(memoryStream, format, cancellationToken);
                // Rewinds after writing so the optimizer reads the image from its start; the
                // second rewind lets the caller read from the start.
                memoryStream.Position = 0;

                _imageOptimizer.LosslessCompress(memoryStream);
                memoryStream.Position = 0;

                return memoryStream;
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Could not convert image");
                return Stream.Null;
            }
        }

        public async Task<Stream> ConvertTo(Stream imageStream, MagickFormat format, CancellationToken cancellationToken)
        {
            try
            {
                using MagickImageCollection imageCollection = new(imageStream);
                MemoryStream memoryStream = new();
                await imageCollection.WriteAsync(memoryStream, format, cancellationToken);
                memoryStream.Position = 0;

                _imageOptimizer.LosslessCompress(memoryStream);
                memoryStream.Position = 0;

                return memoryStream;
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Could not convert image");
                return Stream.Null;
            }
        }
    }
}
