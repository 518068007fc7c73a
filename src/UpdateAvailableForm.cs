/*
 * Shows NetSparkle's update prompt as a form built in code: a title, a version summary, release
 * notes and three answer buttons stacked in a one-column table. The update offered is the first
 * item of the list passed in. Each button, and closing the window, goes through Respond, which
 * records the answer once and raises UserResponded with that answer and the offered item. Release
 * notes are filled in after the form appears, either from the item's description or by downloading
 * its notes link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

// ReSharper disable VirtualMemberCallInConstructor

namespace QuickImage
{
    internal sealed class UpdateAvailableForm : Form, IUpdateAvailable
    {
        private const string NoReleaseNotesText = "No release notes were provided for this version.";
        /// <summary>
        /// Shared by all instances, so repeated prompts reuse one client; the 20 second timeout
        /// bounds how long the notes box can show its loading text.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

        private readonly List<AppCastItem> _updates;
        private readonly string _currentVersion;
        private readonly string _applicationName;
        private readonly bool _isUpdateAlreadyDownloaded;
        private readonly TableLayoutPanel _layout;
        private readonly Label _releaseNotesLabel;
        private readonly TextBox _releaseNotes;
        private readonly Button _installButton;
        private readonly Button _remindButton;
        private readonly Button _skipButton;
        /// <summary>
        /// Set by the first Respond call; later calls are ignored, so an answer is reported at most
        /// once.
        /// </summary>
        private bool _responded;

        public event UserRespondedToUpdate UserResponded;

        public UpdateAvailableResult Result { get; private set; }

        /// <summary>
        /// Evaluated on each access: an empty list yields a fresh blank item every time, and its
        /// blank version and notes link select the fallback texts below.
        /// </summary>
        public AppCastItem CurrentItem => _updates.FirstOrDefault() ?? new AppCastItem();

        public UpdateAvailableForm(
            List<AppCastItem> updates,
            string currentVersion,
            string applicationName,
            bool isUpdateAlreadyDownloaded,
            Icon applicationIcon)
        {
            _updates = updates ?? new List<AppCastItem>();
            _currentVersion = currentVersion ?? string.Empty;
            // A blank name is replaced so that the title and summary sentences still read
            // correctly.
            _applicationName = string.IsNullOrWhiteSpace(applicationName) ? "the application" : applicationName;
            _isUpdateAlreadyDownloaded = isUpdateAlreadyDownloaded;

            Text = "Software Update";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(680, 540);
            MinimumSize = new Size(460, 320);

            if (applicationIcon != null)
            {
                ShowIcon = true;
                Icon = applicationIcon;
            }

            // A zero maximum height with a fixed maximum width lets auto-sized labels wrap onto
            // extra lines instead of widening the form.
            Label title = new()
            {
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                Font = new Font(Font, FontStyle.Bold),
                Text = $"A new version of {_applicationName} is available."
            };

            // An update that is already downloaded is offered for install, otherwise for download;
            // the version clause is dropped when the item has no version.
            string action = _isUpdateAlreadyDownloaded ? "install" : "download";
            Label summary = new()
            {
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                Text = string.IsNullOrWhiteSpace(CurrentItem.Version)
                    ? $"Would you like to {action} it now?"
                    : $"{_applicationName} {CurrentItem.Version} is now available (you have {_currentVersion}). Would you like to {action} it now?"
            };

            _releaseNotesLabel = new Label
            {
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Text = "Release notes:"
            };

            _releaseNotes = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = SystemColors.Window,
                Font = new Font("Consolas", 9F),
                Text = "Loading release notes..."
            };

            _installButton = CreateButton("Install update");
            _remindButton = CreateButton("Remind me later");
            _skipButton = CreateButton("Skip this version");

            _installButton.Click += (sender, args) => Respond(UpdateAvailableResult.InstallUpdate);
            _remindButton.Click += (sender, args) => Respond(UpdateAvailableResult.RemindMeLater);
            _skipButton.Click += (sender, args) => Respond(UpdateAvailableResult.SkipUpdate);

            // Right-to-left flow puts the first control added at the right edge, so Install is
            // rightmost, then Remind, then Skip.
            FlowLayoutPanel buttonPanel = new()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            buttonPanel.Controls.Add(_installButton);
            buttonPanel.Controls.Add(_remindButton);
            buttonPanel.Controls.Add(_skipButton);

            _layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(12)
            };
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the notes row is sized by percentage, so it takes all the height left after the
            // auto-sized rows.
            _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layout.Controls.Add(title, 0, 0);
            _layout.Controls.Add(summary, 0, 1);
            _layout.Controls.Add(_releaseNotesLabel, 0, 2);
            _layout.Controls.Add(_releaseNotes, 0, 3);
            _layout.Controls.Add(buttonPanel, 0, 4);
            Controls.Add(_layout);
        }

        private static Button CreateButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(120, 32),
                Margin = new Padding(6, 3, 6, 3),
                UseVisualStyleBackColor = true
            };
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            // Clamps the form to the screen's working area less 32 pixels and centres it; on a
            // working area 500 pixels high, a taller form becomes 468 high and sits 16 pixels
            // below the area's top.
            int width = Math.Min(Width, workingArea.Width - 32);
            int height = Math.Min(Height, workingArea.Height - 32);
            Size = new Size(width, height);
            Location = new Point(
                workingArea.Left + ((workingArea.Width - width) / 2),
                workingArea.Top + ((workingArea.Height - height) / 2));

            Activate();
            // Setting TopMost and then clearing it raises the window above the others without
            // leaving it on top for good.
            TopMost = true;
            TopMost = false;
            _installButton.Focus();

            // Notes load only after the window is visible, so the prompt appears before any
            // download finishes.
            await LoadReleaseNotesAsync();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing reports None, but Respond acts only once, so a close that follows a button
            // click keeps that button's answer.
            Respond(UpdateAvailableResult.None);
            base.OnFormClosing(e);
        }

        private async Task LoadReleaseNotesAsync()
        {
            AppCastItem item = CurrentItem;
            string link = item.ReleaseNotesLink;
            // Without a link, the item's description is shown, or a fixed message if the
            // description is blank too.
            if (string.IsNullOrWhiteSpace(link))
            {
                _releaseNotes.Text = string.IsNullOrWhiteSpace(item.Description)
                    ? NoReleaseNotesText
                    : item.Description;
                return;
            }

            try
            {
                string notes = await HttpClient.GetStringAsync(link);
                _releaseNotes.Text = string.IsNullOrWhiteSpace(notes) ? NoReleaseNotesText : notes.Trim();
            }
            catch (Exception exception)
            {
                // Any failure, including the client timeout, replaces the loading text with the
                // link and the error message instead of propagating out of the async void OnShown.
                _releaseNotes.Text =
                    $"The release notes could not be downloaded from {link}." +
                    $"{Environment.NewLine}{Environment.NewLine}{exception.Message}";
            }

            // Places the caret at the start of the notes with nothing selected.
            _releaseNotes.SelectionStart = 0;
            _releaseNotes.SelectionLength = 0;
        }

        private void Respond(UpdateAvailableResult result)
        {
            if (_responded)
            {
                return;
            }

            _responded = true;
            Result = result;
            // Respond does not close the form; UserResponded listeners receive the answer together
            // with CurrentItem.
            UserResponded?.Invoke(this, new UpdateResponseEventArgs(Result, CurrentItem));
        }

        /// <summary>
        /// These explicit implementations send NetSparkle's interface calls to the Form members of
        /// the same names.
        /// </summary>
        void IUpdateAvailable.Show()
        {
            base.Show();
        }

        void IUpdateAvailable.BringToFront()
        {
            BringToFront();
        }

        void IUpdateAvailable.Close()
        {
            Close();
        }

        public void HideReleaseNotes()
        {
            _releaseNotes.Visible = false;
            _releaseNotesLabel.Visible = false;
            if (_layout.RowStyles.Count > 3)
            {
                // Collapses the notes row to zero height; the count check protects the index if
                // the row styles have changed.
                _layout.RowStyles[3] = new RowStyle(SizeType.Absolute, 0);
            }
        }

        public void HideRemindMeLaterButton()
        {
            _remindButton.Visible = false;
        }

        public void HideSkipButton()
        {
            _skipButton.Visible = false;
        }
    }
}
