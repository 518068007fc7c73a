/*
 * Identifies file types from their content with Mime-Detective's exhaustive definitions. Each
 * result is cached per path together with a value from Hashes.MD5Hash. The path-based Identify
 * holds the FileMutex semaphore for that path, picks the highest-scoring match and returns null
 * when nothing matches. GetMimeType maps that result to a MIME string, or to an empty string. The
 * stream overload inspects bytes already in memory and takes no lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MimeDetective;
using MimeDetective.Definitions;
using MimeDetective.Definitions.Licensing;
using MimeDetective.Engine;
using MimeDetective.Storage;
using QuickImage.Utilities.Cryptography;

namespace QuickImage.Utilities
{
    public class MagicMime
    {
        /// <summary>
        /// These fields are static but assigned by the constructor, so every instance shares the
        /// lock, cache and inspector of the instance built last.
        /// </summary>
        private static FileMutex _fileMutex;
        private static ConcurrentDictionary<string, MagicMimeFile> _fileMime;
        private static IContentInspector _mimeInspector;

        private MagicMime()
        {
            _fileMime = new ConcurrentDictionary<string, MagicMimeFile>();
            var definitions = new ExhaustiveBuilder
            {
                UsageType = UsageType.PersonalNonCommercial
            }.Build();

            _mimeInspector = new ContentInspectorBuilder
            {
                Definitions = definitions
            }.Build();
        }

        public MagicMime(FileMutex fileMutex) : this()
        {
            _fileMutex = fileMutex;
        }

        public async Task<MagicMimeFile> Identify(string fileName, CancellationToken cancellationToken)
        {
            await _fileMutex[fileName].WaitAsync(cancellationToken);
            try
            {
                // Can't use the generic inspect because it misidentifies RAF as NEF.
                var results = new List<DefinitionMatch>(_mimeInspector.Inspect(fileName));
                // Sorts by Points in descending order, so points 10, 40 and 25 become 40, 25, 10
                // and the match with 40 is taken.
                results.Sort(MimeInspectorDefinitionMatchComparer);
                var result = results.FirstOrDefault();
                if (result == null)
                {
                    return null;
                }

                var magicMimeFile = new MagicMimeFile
                {
                    FileName = fileName,
                    Definition = result.Definition,
                    FileHash = Hashes.MD5Hash(fileName)
                };

                // A later identification of the same path replaces the cached entry.
                _fileMime.AddOrUpdate(fileName, magicMimeFile, (key, oldValue) => magicMimeFile);
                return magicMimeFile;
            }
            finally
            {
                _fileMutex[fileName].Release();
            }
        }

        private int MimeInspectorDefinitionMatchComparer(DefinitionMatch x, DefinitionMatch y)
        {
            return y.Points.CompareTo(x.Points);
        }

        public async Task<string> GetMimeType(string fileName, CancellationToken cancellationToken)
        {
            var magicMimeFile = await Identify(fileName, cancellationToken);
            return magicMimeFile == null ? string.Empty : magicMimeFile.Definition.File.MimeType;
        }

        public MagicMimeFile Identify(string fileName, MemoryStream memoryStream, CancellationToken cancellationToken)
        {
            // Takes the first result in the order Inspect returns it, without the points sort used
            // by the path overload. The hash still comes from the path.
            var result = _mimeInspector.Inspect(memoryStream).FirstOrDefault();
            if (result == null)
            {
                return null;
            }

            var magicMimeFile = new MagicMimeFile
            {
                FileName = fileName,
                Definition = result.Definition,
                FileHash = Hashes.MD5Hash(fileName)
            };

            _fileMime.AddOrUpdate(fileName, magicMimeFile, (key, oldValue) => magicMimeFile);
            
            return magicMimeFile;
        }
    }
}
