/*
 * Extracts dropped virtual files from a Windows Forms data object. Names come from the file group
 * descriptor, with the Unicode format preferred, turned into bytes and parsed one descriptor at a
 * time. Contents are fetched per index, either from the source's COM data object with the index
 * passed as lindex, or from the managed FileContents data. Each content comes back as a
 * MemoryStream at position 0, and missing formats or COM failures give empty results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using Serilog;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using IDataObject = System.Windows.Forms.IDataObject;

namespace QuickImage.Utilities.Extensions
{
    /// <summary>
    /// Reads virtual files (no path on disk) dropped from e.g. mail programs: their names from the
    /// file group descriptor and their contents from the FileContents format.
    /// </summary>
    public static class DataObjectExtensions
    {
        private const string FileGroupDescriptorW = "FileGroupDescriptorW";
        private const string FileGroupDescriptor = "FileGroupDescriptor";
        private const string FileContents = "FileContents";
        /// <summary>
        /// Each descriptor's name field starts NameOffset bytes in and holds up to MaxPath
        /// characters.
        /// </summary>
        private const int NameOffset = 72;
        private const int MaxPath = 260;

        /// <summary>
        /// Read by reflection to see what a DataObject wraps; it is null when the field does not
        /// exist, a case IsComBacked handles.
        /// </summary>
        private static readonly FieldInfo InnerDataField =
            typeof(DataObject).GetField("innerData", BindingFlags.NonPublic | BindingFlags.Instance);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr handle);

        /// <summary>
        /// The names of the virtual files, from FILEDESCRIPTORW (592 bytes each) or else
        /// FILEDESCRIPTORA (332 bytes each); empty when neither format is present.
        /// </summary>
        public static string[] GetFileContentNames(this IDataObject data)
        {
            var unicode = ToBytes(GetData(data, FileGroupDescriptorW));
            if (unicode != null)
            {
                return ReadNames(unicode, 592, Encoding.Unicode, 2);
            }

            var ansi = ToBytes(GetData(data, FileGroupDescriptor));
            // Falls back to the ANSI descriptor only when the Unicode one is absent or unreadable.
            return ansi != null ? ReadNames(ansi, 332, Encoding.Default, 1) : new string[0];
        }

        /// <summary>
        /// The content of the virtual file at the index, positioned at 0. A COM-backed drop on
        /// Windows is asked for that index (lindex) directly; otherwise the managed FileContents
        /// data is used: one stream or byte array for index 0, or an array of them. Missing content
        /// gives an empty stream.
        /// </summary>
        public static MemoryStream GetFileContent(this IDataObject data, int index)
        {
            // A COM failure here is logged and yields an empty stream, without trying the managed
            // route below.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && IsComBacked(data))
            {
                try
                {
                    return GetComFileContent((ComDataObject)data, index);
                }
                catch (COMException exception)
                {
                    Log.Warning(exception, "Could not read dropped file content {Index}.", index);
                    return new MemoryStream();
                }
            }

            // Managed data cannot be asked for a single index, so an index past the array, or any
            // index but 0 for a single item, gives an empty stream.
            switch (GetData(data, FileContents))
            {
                case Stream[] streams:
                    return index >= 0 && index < streams.Length ? ToMemoryStream(streams[index]) : new MemoryStream();
                case byte[][] arrays:
                    return index >= 0 && index < arrays.Length ? new MemoryStream(arrays[index]) : new MemoryStream();
                case Stream stream when index == 0:
                    return ToMemoryStream(stream);
                case byte[] bytes when index == 0:
                    return new MemoryStream(bytes);
                default:
                    return new MemoryStream();
            }
        }

        private static object GetData(IDataObject data, string format)
        {
            try
            {
                // GetDataPresent is checked first, so an absent format returns null; an
                // ExternalException, the base of COMException, also becomes null.
                return data != null && data.GetDataPresent(format) ? data.GetData(format) : null;
            }
            catch (ExternalException)
            {
                return null;
            }
        }

        private static byte[] ToBytes(object value)
        {
            switch (value)
            {
                case byte[] bytes:
                    return bytes;
                case Stream stream:
                    return ToMemoryStream(stream).ToArray();
                default:
                    return null;
            }
        }

        private static MemoryStream ToMemoryStream(Stream stream)
        {
            var memoryStream = new MemoryStream();
            if (stream == null)
            {
                return memoryStream;
            }

            // Rewinding lets a stream that was already read elsewhere be copied from its start; a
            // stream that cannot seek is copied from wherever it is.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            stream.CopyTo(memoryStream);
            memoryStream.Position = 0;
            return memoryStream;
        }

        private static string[] ReadNames(byte[] descriptor, int descriptorSize, Encoding encoding, int charSize)
        {
            // Fewer than 4 bytes cannot hold the leading count.
            if (descriptor.Length < 4)
            {
                return new string[0];
            }

            // The count is an unsigned 32-bit value and the loop index is a long, so 4 + i *
            // descriptorSize is computed without int overflow even for a huge count.
            var count = BitConverter.ToUInt32(descriptor, 0);
            var names = new List<string>();
            for (long i = 0; i < count; i++)
            {
                var offset = 4 + i * descriptorSize + NameOffset;
                // Stops at the first name field that runs past the buffer, so a count larger than
                // the data yields only the names present: for ANSI, name 1 starts at 4 + 332 + 72
                // = 408 and needs 408 + 260 = 668 bytes.
                if (offset + MaxPath * charSize > descriptor.Length)
                {
                    break;
                }

                var length = 0;
                // Advances one character at a time until a zero character (both bytes zero when
                // charSize is 2) or until MaxPath characters, in which case the whole field
                // becomes the name.
                while (length < MaxPath * charSize && (descriptor[offset + length] != 0 || charSize == 2 && descriptor[offset + length + 1] != 0))
                {
                    length += charSize;
                }

                names.Add(encoding.GetString(descriptor, (int)offset, length));
            }

            return names.ToArray();
        }

        /// <summary>
        /// A DataObject handed to a drop event wraps the source's COM data object (an internal
        /// OleConverter); its COM GetData then passes lindex through to the source.
        /// </summary>
        private static bool IsComBacked(IDataObject data)
        {
            if (!(data is ComDataObject))
            {
                return false;
            }

            // A COM object that is not a managed DataObject, or a DataObject whose inner field
            // cannot be found, is treated as COM-backed; an in-process DataObject wraps something
            // else and takes the managed route.
            if (!(data is DataObject) || InnerDataField == null)
            {
                return true;
            }

            return InnerDataField.GetValue(data)?.GetType().Name == "OleConverter";
        }

        private static MemoryStream GetComFileContent(ComDataObject data, int index)
        {
            // Asks for FileContents at the given index and accepts either an IStream or a global
            // memory handle.
            var format = new FORMATETC
            {
                cfFormat = (short)DataFormats.GetFormat(FileContents).Id,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = index,
                ptd = IntPtr.Zero,
                tymed = TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL
            };

            // A failed GetData throws before any medium exists; once it returns, the medium is
            // released in the finally block whatever happens next.
            data.GetData(ref format, out var medium);
            try
            {
                var memoryStream = new MemoryStream();
                // Any other medium type leaves the stream empty.
                switch (medium.tymed)
                {
                    case TYMED.TYMED_ISTREAM:
                        var stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                        try
                        {
                            CopyComStream(stream, memoryStream);
                        }
                        finally
                        {
                            // This drops the runtime wrapper's reference; ReleaseStgMedium below
                            // releases the medium's own reference.
                            Marshal.ReleaseComObject(stream);
                        }

                        break;
                    case TYMED.TYMED_HGLOBAL:
                        // The handle is locked to get a readable pointer, and the whole block, at
                        // the size GlobalSize reports, is copied before unlocking.
                        var pointer = GlobalLock(medium.unionmember);
                        try
                        {
                            var bytes = new byte[(long)GlobalSize(medium.unionmember).ToUInt64()];
                            Marshal.Copy(pointer, bytes, 0, bytes.Length);
                            memoryStream.Write(bytes, 0, bytes.Length);
                        }
                        finally
                        {
                            GlobalUnlock(medium.unionmember);
                        }

                        break;
                }

                memoryStream.Position = 0;
                return memoryStream;
            }
            finally
            {
                ReleaseStgMedium(ref medium);
            }
        }

        private static void CopyComStream(IStream source, Stream destination)
        {
            var buffer = new byte[Miscellaneous.BufferSize];
            // IStream.Read reports its byte count through this unmanaged int instead of a return
            // value.
            var readPointer = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                while (true)
                {
                    source.Read(buffer, buffer.Length, readPointer);
                    var read = Marshal.ReadInt32(readPointer);
                    // A read of zero bytes marks the end of the stream.
                    if (read <= 0)
                    {
                        break;
                    }

                    destination.Write(buffer, 0, read);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(readPointer);
            }
        }
    }
}
