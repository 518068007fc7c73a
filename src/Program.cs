using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace QuickImage
{
    static class Program
    {
        private static readonly Mutex Mutex = new Mutex(true, Constants.AssemblyGuid);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This must come before the PATH change, because the appended ffmpeg folder is
            // relative and resolves against the current directory.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";ffmpeg\\Windows\\x64");
            Utilities.MagickNativeLibrary.Load();
            // The mutex is named, so only the first running instance acquires it. A later instance
            // fails the zero-timeout wait and Main returns without showing a window.
            if (Mutex.WaitOne(TimeSpan.Zero, true) && LockInstance())
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1(Mutex));
                }
                finally
                {
                    Mutex.ReleaseMutex();
                }
            }
        }

        private static FileStream _instanceLock;

        /// <summary>
        /// Mono's named mutexes are local to one process, so off Windows a lock on a file in the
        /// user application directory also keeps a second instance from starting.
        /// </summary>
        private static bool LockInstance()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return true;
            }

            Directory.CreateDirectory(Constants.UserApplicationDirectory);
            _instanceLock = new FileStream(Path.Combine(Constants.UserApplicationDirectory, "QuickImage.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                _instanceLock.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
