/*
 * Each Show method reports a message into the document's diagnostics list when a document is
 * given. Without a document, it shows a modal message box whose caption and icon match the
 * severity. ShowQuestion never uses a document and always asks through a Yes/No box with the
 * warning caption and icon.
 */
using System.Windows.Forms;
using WelbeTor.Model;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    internal class AlertUtils
    {
        /// <summary>
        /// The private constructor stops callers from creating instances, so the class is used only
        /// through its static methods.
        /// </summary>
        private AlertUtils() { }

        public static void ShowError(Document document, string text)
        {
            if (document != null)
                document.Diagnostics.Add(new DiagnosticsMessage(DiagnosticsMessageType.Error, text));
            else
                MessageBox.Show(text, Resources.IDS_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowWarning(Document document, string text)
        {
            if (document != null)
                document.Diagnostics.Add(new DiagnosticsMessage(DiagnosticsMessageType.Warning, text));
            else
                MessageBox.Show(text, Resources.IDS_Warning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowInfo(Document document, string text)
        {
            if (document != null)
                document.Diagnostics.Add(new DiagnosticsMessage(DiagnosticsMessageType.Info, text));
            else
                MessageBox.Show(text, Resources.IDS_Info, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool ShowQuestion(string text)
        {
            DialogResult result = MessageBox.Show(text, Resources.IDS_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Any answer other than Yes, including closing the box, returns false.
            return (result == DialogResult.Yes);
        }
    }
}
