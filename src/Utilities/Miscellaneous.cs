using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuickImage.Utilities
{
    public static class Miscellaneous
    {
        internal const int BufferSize = 81920;

        /// <summary>
        /// Runs the action on the control's thread: synchronously through Invoke when called from
        /// another thread, inline otherwise.
        /// </summary>
        public static void InvokeIfRequired<T>(this T control, Action<T> action) where T : Control
        {
            if (control.InvokeRequired)
            {
                control.Invoke(action, control);
                return;
            }

            action(control);
        }

        /// <summary>
        /// Copies a file, creating or overwriting the destination.
        /// </summary>
        public static async Task CopyFileAsync(string source, string destination, CancellationToken cancellationToken)
        {
            using (var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
            {
                await CopyFileAsync(sourceStream, destination, cancellationToken);
            }
        }

        /// <summary>
        /// Copies the stream from its current position into the destination file, creating or
        /// overwriting it.
        /// </summary>
        public static async Task CopyFileAsync(Stream source, string destination, CancellationToken cancellationToken)
        {
            // Emptied only once open: Mono's FileMode.Create empties a file before it finds it in
            // use (say, as the source of this very copy), where Windows refuses it untouched.
            using (var destinationStream = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, BufferSize, true))
            {
                destinationStream.SetLength(0);
                await source.CopyToAsync(destinationStream, BufferSize, cancellationToken);
            }
        }
    }
}
