using System;
using System.Threading;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using QuickImage.Utilities;
using Serilog;

namespace QuickImage
{
    public partial class PreviewForm : Form
    {
        #region Properties

        private readonly string _fileName;
        private LibVLC _libVLC;
        private Media _media;
        private readonly Configuration.Configuration _configuration;
        private readonly CancellationToken _cancellationToken;
        private readonly MagicMime _magicMime;

        #endregion

        #region Constructor

        private PreviewForm()
        {
            InitializeComponent();
        }

        public PreviewForm(string fileName, Configuration.Configuration configuration, MagicMime magicMime, CancellationToken cancellationToken) : this()
        {
            _magicMime = magicMime;
            _fileName = fileName;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
        }

        #endregion

        #region Events

        protected override void Dispose(bool disposing)
        {
            // The player is released, which stops it, before base disposal destroys the window it
            // draws into. The media is disposed before the LibVLC instance that created it.
            if (disposing)
            {
                videoView1.MediaPlayer?.Dispose();
                videoView1.MediaPlayer = null;
                _media?.Dispose();
                _media = null;
                _libVLC?.Dispose();

                components?.Dispose();
            }

            // An InvalidOperationException from base disposal is ignored.
            try
            {
                base.Dispose(disposing);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Loops playback by rebuilding the media and replaying it. The replay is posted to the
        /// view's thread without waiting: LibVLC raises this event on its own thread, and a player
        /// call that this thread waits for never returns.
        /// </summary>
        private void MediaPlayer_EndReached(object sender, EventArgs e)
        {
            _media?.Dispose();
            _media = new Media(_libVLC, _fileName);
            videoView1.BeginInvoke(new Action(() => { videoView1.MediaPlayer?.Play(_media); }));
        }

        private async void PreviewForm_Load(object sender, EventArgs e)
        {
            JotFormTracker.Tracker.Track(this);
            try
            {
                // If the native VLC libraries fail to load, the form closes before any player is
                // created.
                Core.Initialize();
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not initialize libVLC.");
                Close();
                return;
            }

            _libVLC = new LibVLC();
            videoView1.MediaPlayer = new MediaPlayer(_libVLC);
            videoView1.MediaPlayer.EndReached += MediaPlayer_EndReached;
            videoView1.MediaPlayer.EnableHardwareDecoding = true;

            try
            {
                string fileMimeType = await _magicMime.GetMimeType(_fileName, _cancellationToken);
                // Both views fill the form, so whichever is brought to front is visible. A file
                // that is neither a supported image nor a supported video leaves the form blank.
                if (_configuration.SupportedFormats.IsSupportedImage(fileMimeType))
                {
                    pictureBox1.ImageLocation = _fileName;
                    pictureBox1.BringToFront();
                }
                else if (_configuration.SupportedFormats.IsSupportedVideo(fileMimeType))
                {
                    _media = new Media(_libVLC, _fileName);
                    videoView1.MediaPlayer.Play(_media);
                    videoView1.BringToFront();
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not identify file");
                Close();
            }
        }

        private void PreviewForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The player may be null if loading closed the form before creating it, or if the form
            // was disposed in a Closing handler, which releases it.
            videoView1.MediaPlayer?.Stop();
        }

        #endregion
    }
}
