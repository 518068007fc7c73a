// Stand-in for the LibVLCSharp.WinForms package (not served by the package registry): a control
// whose native window a LibVLCSharp MediaPlayer draws video into.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms
{
    public class VideoView : Control, ISupportInitialize
    {
        private MediaPlayer _mediaPlayer;

        /// <summary>The player to show; it is pointed at this control's window once the handle exists.</summary>
        public MediaPlayer MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                if (_mediaPlayer == value)
                {
                    return;
                }
                _mediaPlayer = value;
                Attach();
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Attach();
        }

        private void Attach()
        {
            if (_mediaPlayer == null || !IsHandleCreated)
            {
                return;
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                _mediaPlayer.Hwnd = Handle;
            }
            else
            {
                _mediaPlayer.XWindow = (uint)Handle.ToInt64();
            }
        }
    }
}
