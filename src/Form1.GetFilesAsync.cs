/*
 * Streams the paths of supported files under an entry as an async sequence. A background task runs
 * SearchDirectory, which posts matching paths into a buffer block and completes it at the end. The
 * loop waits for output and drains everything queued in batches, so the sequence ends once the
 * block is completed and empty; the token cancels both the wait and the search.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using QuickImage.Utilities;

namespace QuickImage
{
    public partial class Form1
    {
        public static async IAsyncEnumerable<string> GetFilesAsync(
            string entry,
            Configuration.Configuration configuration,
            MagicMime magicMime,
            [EnumeratorCancellation]CancellationToken cancellationToken = default)
        {
            var bufferBlock = new BufferBlock<string>(
                new DataflowBlockOptions { CancellationToken = cancellationToken });

            _ = Task.Run(() => SearchDirectory(entry, configuration, magicMime, bufferBlock, cancellationToken), cancellationToken);

            while (
                await bufferBlock
                    .OutputAvailableAsync(cancellationToken)
                    .ConfigureAwait(true))
            {
                // TryReceiveAll returns false when the block is empty at that moment, and the loop
                // then waits for output again instead of ending.
                if (bufferBlock.TryReceiveAll(out var items) == false)
                {
                    continue;
                }

                foreach (var item in items)
                {
                    yield return item;
                }
            }
        }
    }
}
