using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace QuickImage.Utilities
{
    /// <summary>
    /// Off Windows, Magick.NET's native library carries its own glib, cairo and fontconfig, which
    /// clash with the system's copies that System.Drawing (libgdiplus) uses and abort the process.
    /// Loading it with RTLD_DEEPBIND, after System.Drawing, keeps each on its own copies.
    /// </summary>
    public static class MagickNativeLibrary
    {
        private const int RtldNow = 0x2;
        private const int RtldDeepBind = 0x8;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int flags);

        public static void Load()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return;
            }

            new Bitmap(1, 1).Dispose();
            var architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"libMagick.Native-Q8-{architecture}.dll.so"), RtldNow | RtldDeepBind);
        }
    }
}
