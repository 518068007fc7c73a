/*
 * Gives out one SemaphoreSlim with a single slot per path string. Paths that are written
 * differently get different semaphores, even when they name the same file.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace QuickImage.Utilities
{
    public class FileMutex
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks;

        public FileMutex()
        {
            _locks = new ConcurrentDictionary<string, SemaphoreSlim>();
        }

        private bool Create(string fileName)
        {
            return _locks.TryAdd(fileName, new SemaphoreSlim(1, 1));
        }

        public SemaphoreSlim Lock(string fileName)
        {
            // TryAdd keeps the first semaphore stored for a path, so every caller for that path
            // gets the same one.
            Create(fileName);
            return _locks[fileName];
        }

        public SemaphoreSlim this[string fileName] => Lock(fileName);
    }
}
