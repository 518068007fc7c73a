/*
 * Supplies NetSparkle's WinForms UI. When Windows reports a major version above 6, it returns the
 * custom update-available form; otherwise it keeps the library's own window. The version comes
 * from ntdll's RtlGetVersion, and Environment.OSVersion is used when that call fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WinForms;

namespace QuickImage
{
    internal sealed class UpdateUIFactory : UIFactory
    {
        public UpdateUIFactory(Icon applicationIcon) : base(applicationIcon)
        {
        }

        public override IUpdateAvailable CreateUpdateAvailableWindow(
            List<AppCastItem> updates,
            ISignatureVerifier signatureVerifier,
            string currentVersion = "",
            string appName = "the application",
            bool isUpdateAlreadyDownloaded = false)
        {
            // Windows 7, 8 and 8.1 report major version 6, so they get the base window; Windows 10
            // and 11 report 10 and get UpdateAvailableForm.
            if (GetWindowsMajorVersion() <= 6)
            {
                return base.CreateUpdateAvailableWindow(updates, signatureVerifier, currentVersion, appName, isUpdateAlreadyDownloaded);
            }

            UpdateAvailableForm form = new(updates, currentVersion, appName, isUpdateAlreadyDownloaded, _applicationIcon);
            // The factory's hide settings are applied after construction, so the form's layout
            // already exists when rows and buttons are hidden.
            if (HideReleaseNotes)
            {
                form.HideReleaseNotes();
            }
            if (HideSkipButton)
            {
                form.HideSkipButton();
            }
            if (HideRemindMeLaterButton)
            {
                form.HideRemindMeLaterButton();
            }

            return form;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInformation);

        private static int GetWindowsMajorVersion()
        {
            // The size field must be set before the call so the function knows which structure
            // layout it is filling.
            OSVERSIONINFOEX versionInformation = new()
            {
                dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            };
            // A return of 0 means success; any other status falls back to the managed version.
            return RtlGetVersion(ref versionInformation) == 0
                ? versionInformation.dwMajorVersion
                : Environment.OSVersion.Version.Major;
        }
    }
}
