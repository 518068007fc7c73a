// Stand-in for the Windows API Code Pack shell dialogs (not served by the package registry):
// an open-file / folder-picker dialog built on WinForms' own OpenFileDialog and FolderBrowserDialog.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private string[] _fileNames = new string[0];

        /// <summary>Accepted for compatibility; not used.</summary>
        public bool AddToMostRecentlyUsedList { get; set; }
        public bool Multiselect { get; set; }
        public bool IsFolderPicker { get; set; }

        /// <summary>The chosen files, or the one chosen folder when IsFolderPicker is set.</summary>
        public IEnumerable<string> FileNames => _fileNames;

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return CommonFileDialogResult.Cancel;
                    }
                    _fileNames = new[] { dialog.SelectedPath };
                    return CommonFileDialogResult.Ok;
                }
            }

            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = Multiselect })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return CommonFileDialogResult.Cancel;
                }
                _fileNames = dialog.FileNames;
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose()
        {
        }
    }
}
