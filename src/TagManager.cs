/*
 * Reads and edits the IPTC keywords of image files through Magick.NET, working on the first frame.
 * Each file operation waits on that path's semaphore from the shared FileMutex and releases it in
 * finally, so work on one path through that FileMutex runs one call at a time. The write methods
 * return true when they succeed or have nothing to do. They log any exception and return false.
 */
using ImageMagick;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using QuickImage.Utilities;

namespace QuickImage
{
    public class TagManager
    {
        /// <summary>
        /// Reads one frame starting at index 0 and is used only by the file-reading
        /// GetIptcKeywords.
        /// </summary>
        private readonly MagickReadSettings _magickReaderSettings;
        private readonly FileMutex _fileMutex;

        private TagManager()
        {
            _magickReaderSettings = new MagickReadSettings
            {
                FrameIndex = 0,
                FrameCount = 1
            };
        }

        public TagManager(FileMutex fileMutex) : this()
        {
            _fileMutex = fileMutex;
        }

        public async Task<bool> StripIptcProfile(string fileName, CancellationToken cancellationToken)
        {
            // This wait sits before try, so a cancellation here reaches the caller as an exception
            // and skips the Release of a semaphore that was never taken. A cancellation during the
            // write is caught and returns false.
            await _fileMutex[fileName].WaitAsync(cancellationToken);
            try
            {
                // Loads the collection without frame limits so that writing it back keeps every
                // frame.
                using var imageCollection = new MagickImageCollection(fileName);
                using var imageFrame = imageCollection[0];
                var iptcProfile = imageFrame.GetIptcProfile();
                if (iptcProfile == null)
                {
                    return true;
                }

                imageFrame.RemoveProfile(iptcProfile);
                await imageCollection.WriteAsync(fileName, cancellationToken);
                return true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not add keywords.");
            }
            finally
            {
                _fileMutex[fileName].Release();
            }

            return false;
        }

        public async Task<bool> AddIptcKeywords(string fileName, IEnumerable<string> keywords, CancellationToken cancellationToken)
        {
            await _fileMutex[fileName].WaitAsync(cancellationToken);
            try
            {
                using var imageCollection = new MagickImageCollection(fileName);
                using var imageFrame = imageCollection[0];
                var iptcProfile = imageFrame.GetIptcProfile();
                if (iptcProfile == null)
                {
                    // No profile exists yet, so the given keywords are stored as they come and
                    // written back over the same path.
                    iptcProfile = new IptcProfile();
                    foreach (var keyword in keywords)
                    {
                        iptcProfile.SetValue(IptcTag.Keyword, keyword);
                    }

                    imageFrame.SetProfile(iptcProfile);
                    await imageCollection.WriteAsync(fileName, cancellationToken);
                    return true;
                }

                // New keywords come first, then existing ones not already present, compared
                // ordinally. For example, new {"cat","Dog"} with existing {"dog","cat"} gives cat,
                // Dog, dog.
                var updatedKeywords = keywords.Union(iptcProfile.GetAllValues(IptcTag.Keyword).Select(iptcValue => iptcValue.Value), StringComparer.Ordinal).ToList();
                // Clears every keyword value before the merged list is written, so old values are
                // not kept beside their copies.
                iptcProfile.RemoveValue(IptcTag.Keyword);

                foreach (var keyword in updatedKeywords)
                {
                    iptcProfile.SetValue(IptcTag.Keyword, keyword);
                }

                imageFrame.SetProfile(iptcProfile);
                // FileMode.Create truncates the file before the in-memory image is written to it.
                using var writeStream = new FileStream(fileName, FileMode.Create);
                await imageCollection.WriteAsync(writeStream, cancellationToken);
                return true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not add keywords.");
            }
            finally
            {
                _fileMutex[fileName].Release();
            }

            return false;
        }

        public async Task<bool> RemoveIptcKeywords(string fileName, IEnumerable<string> keywords, CancellationToken cancellationToken)
        {
            await _fileMutex[fileName].WaitAsync(cancellationToken);
            try
            {
                using var imageCollection = new MagickImageCollection(fileName);
                using var imageFrame = imageCollection[0];
                var iptcProfile = imageFrame.GetIptcProfile();
                if (iptcProfile == null)
                {
                    return true;
                }

                foreach (var keyword in keywords)
                {
                    // Removes each listed keyword by value. Any other keywords stay in the
                    // profile.
                    iptcProfile.RemoveValue(IptcTag.Keyword, keyword);
                }
                imageFrame.SetProfile(iptcProfile);
                await imageCollection.WriteAsync(fileName, cancellationToken);
                return true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not remove keywords.");
            }
            finally
            {
                _fileMutex[fileName].Release();
            }

            return false;
        }

        /// <summary>
        /// The lock is taken on the first MoveNextAsync and held until the enumeration ends or the
        /// enumerator is disposed. Read errors are not caught here and reach the caller.
        /// </summary>
        public async IAsyncEnumerable<string> GetIptcKeywords(string fileName, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await _fileMutex[fileName].WaitAsync(cancellationToken);
            try
            {
                using var imageCollection = new MagickImageCollection(fileName, _magickReaderSettings);
                using var imageFrame = imageCollection[0];
                var iptcProfile = imageFrame.GetIptcProfile();
                if (iptcProfile == null)
                {
                    yield break;
                }

                foreach (var iptcValue in iptcProfile.GetAllValues(IptcTag.Keyword))
                {
                    yield return iptcValue.Value;
                }
            }
            finally
            {
                _fileMutex[fileName].Release();
            }
        }

        /// <summary>
        /// Works on a frame that is already loaded, so it takes no lock and does not open a file.
        /// </summary>
        public IEnumerable<string> GetIptcKeywords(IMagickImage<ushort> imageFrame)
        {
            var iptcProfile = imageFrame.GetIptcProfile();
            if (iptcProfile == null)
            {
                yield break;
            }

            foreach (var iptcValue in iptcProfile.GetAllValues(IptcTag.Keyword))
            {
                yield return iptcValue.Value;
            }
        }
    }
}
