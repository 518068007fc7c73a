/*
 * Sets up one shared Jot tracker that saves form size, position and window state as JSON in the
 * user application directory when a form closes. Records are keyed by form name plus virtual
 * screen size, so each screen layout keeps its own values.
 */
using System.Windows.Forms;
using Jot;
using Jot.Storage;
using QuickImage.Utilities;
using Action = System.Action;

namespace QuickImage
{
    public static class JotFormTracker
    {
        public static Tracker Tracker;

        static JotFormTracker()
        {
            Tracker = new Tracker(new JsonFileStore(Constants.UserApplicationDirectory));

            Tracker.Configure<Form>()
                .Id(f => f.Name, SystemInformation.VirtualScreen.Size)
                .Properties(f => new { f.Height, f.Width, f.Left, f.Top, f.WindowState })
                .PersistOn(nameof(Form.Closing))
                .StopTrackingOn(nameof(Form.Closed))
                .WhenPersistingProperty((f, p) =>
                {
                    // When the form is maximized or minimized, only WindowState is saved, so the
                    // last normal bounds are not overwritten.
                    p.Cancel = f.WindowState != FormWindowState.Normal && p.Property != nameof(f.WindowState);
                });
        }
    }
}
