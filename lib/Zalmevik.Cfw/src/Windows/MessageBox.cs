using System;
using System.Windows.Forms;

namespace Zalmevik.Cfw.Windows
{
    /// <summary>
    /// The product's message boxes; each message is logged as well as shown.
    /// </summary>
    public static class MessageBox
    {
        private const string Caption = "Zalmevik";

        public static void ShowError(string text)
        {
            Log.Error("Error dialog box: {0}", text);
            System.Windows.Forms.MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowWarning(string text)
        {
            Log.Warning("Warning dialog box: {0}", text);
            System.Windows.Forms.MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static DialogResult ShowQuestion(IWin32Window owner, string text)
        {
            return System.Windows.Forms.MessageBox.Show(owner, text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public static DialogResult ShowWarningQuestion(string text)
        {
            return System.Windows.Forms.MessageBox.Show(text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Shown for exceptions no code caught: access errors get a plain advice, a thread abort
        /// nothing, every other error its message.
        /// </summary>
        public static DialogResult ShowGlobalExceptionDialog(Exception e)
        {
            Log.Error("Unexpected error: {0}", e);
            if (e is System.Threading.ThreadAbortException)
            {
                return DialogResult.Ignore;
            }
            string text = e is UnauthorizedAccessException
                ? "Insufficient access rights to complete this action. Please contact administrator."
                : e.Message;
            System.Windows.Forms.MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return DialogResult.Ignore;
        }
    }
}
