// Stand-in for the NetSparkleUpdater library (not served by the package registry): the appcast
// item, result enums, response event and the interfaces the update window implements.
using System.Collections.Generic;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;

namespace NetSparkleUpdater
{
    /// <summary>One release listed in the appcast.</summary>
    public class AppCastItem
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string ReleaseNotesLink { get; set; }
        public string DownloadLink { get; set; }
    }

    /// <summary>The outcome of an update check; Updates is newest first.</summary>
    public class UpdateInfo
    {
        public UpdateStatus Status { get; set; }
        public List<AppCastItem> Updates { get; set; } = new List<AppCastItem>();
    }
}

namespace NetSparkleUpdater.Enums
{
    public enum UpdateAvailableResult
    {
        None,
        InstallUpdate,
        SkipUpdate,
        RemindMeLater
    }

    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        UserSkipped,
        CouldNotDetermine
    }
}

namespace NetSparkleUpdater.Events
{
    public delegate void UserRespondedToUpdate(object sender, UpdateResponseEventArgs e);

    public class UpdateResponseEventArgs : System.EventArgs
    {
        public UpdateResponseEventArgs(UpdateAvailableResult result, AppCastItem item)
        {
            Result = result;
            UpdateItem = item;
        }

        public UpdateAvailableResult Result { get; }
        public AppCastItem UpdateItem { get; }
    }
}

namespace NetSparkleUpdater.Interfaces
{
    /// <summary>Marker for a signature checker; this stand-in verifies nothing.</summary>
    public interface ISignatureVerifier
    {
    }

    /// <summary>A window that offers an update and reports the user's choice once.</summary>
    public interface IUpdateAvailable
    {
        event UserRespondedToUpdate UserResponded;
        UpdateAvailableResult Result { get; }
        AppCastItem CurrentItem { get; }
        void Show();
        void BringToFront();
        void Close();
        void HideReleaseNotes();
        void HideRemindMeLaterButton();
        void HideSkipButton();
    }
}
