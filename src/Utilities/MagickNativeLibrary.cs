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
            // The library also carries its own C++ runtime, whose locale facet ids are process-wide
            // (GNU unique) symbols; when that copy numbers them first, the system C++ runtime under
            // Tesseract fails to read its language data and aborts the process (unicharset.cpp).
            // Loading Tesseract's library first lets the system runtime number them.
            dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64", "libtesseract50.so"), RtldNow);
            var architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"libMagick.Native-Q8-{architecture}.dll.so"), RtldNow | RtldDeepBind);
        }
    }
}
