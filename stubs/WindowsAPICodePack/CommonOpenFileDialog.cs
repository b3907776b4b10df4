// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (not served here and Windows-only): the folder
// picker the plug-in uses, on WinForms' FolderBrowserDialog. See the README.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }

        public string Title { get; set; }

        public string InitialDirectory { get; set; }

        public string FileName { get; private set; }

        /// <summary>
        /// Always picks a folder and ignores IsFolderPicker, unlike the library, which picks files
        /// when IsFolderPicker is false.
        /// </summary>
        public CommonFileDialogResult ShowDialog()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = Title;
                dialog.SelectedPath = InitialDirectory ?? string.Empty;
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return CommonFileDialogResult.Cancel;
                }

                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose()
        {
        }
    }
}
