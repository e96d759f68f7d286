/*
 * Shows error, warning, information and question dialogs under a shared caption, and logs each one
 * through Trace. The static constructor sets the caption to Resources.CompanyName, then lets
 * GetCaption replace it with the executing assembly's product name. Each Show method first calls
 * IsWorkerThread. On a thread whose name has the worker prefix, no dialog appears, the message is
 * only logged, and DialogResult.Ignore is returned where a result is expected.
 * ShowGlobalExceptionDialog chooses one of these methods by exception type and, for COM errors, by
 * HRESULT.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;

using Zalmevik.SolraFen.Util.Branding;
using Zalmevik.SolraFen.Util.UI;

namespace Zalmevik.SolraFen.Util
{
    /// <summary>
    /// Wrapper class for .NET MessageBox.  Allows the calling code to utilize
    /// MessageBox without having any knowledge of GUI rendering.
    /// </summary>
    public class MessageBox
    {
        /// <summary>
        /// The caption for every standard dialog. It starts as the company name and keeps that
        /// value unless a non-blank product name is found.
        /// </summary>
        static private string CAPTION;
        private static string m_caption;

        
        static MessageBox()
        {
            CAPTION = Resources.CompanyName;

            m_caption = string.Empty;
            GetCaption();
        }

        /// <summary>
        /// Reads only the executing assembly's own attributes, excluding inherited ones, and stops
        /// at the first AssemblyProductAttribute. A blank or whitespace-only product name leaves
        /// CAPTION unchanged, so the return value is always the caption in current use.
        /// </summary>
        public static string GetCaption()
        {
             Assembly a = Assembly.GetExecutingAssembly();
             object[] attrs = a.GetCustomAttributes(false);

             foreach (object attr in attrs)
             {
                 if (attr is AssemblyProductAttribute)
                 {
                     m_caption = ((AssemblyProductAttribute)attr).Product;
                     break;
                 }
             }

             if (!string.IsNullOrEmpty(m_caption) && m_caption.Trim().Length > 0)
             {
                 CAPTION = m_caption;
             }

            return CAPTION;
        }

        /// <summary>
        /// Because of Conditional, the compiler removes calls to this method unless DEBUG is
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        private static void AssertNotWorkerThread()
        {
            IsWorkerThread();
        }

        /// <summary>
        /// Matching is by prefix, so any thread whose Name begins with this text counts. Unnamed
        /// threads, whose Name is null, never count.
        /// </summary>
        private static bool IsWorkerThread()
        {
            string name = System.Threading.Thread.CurrentThread.Name;
            if (name != null && name.StartsWith("Zalmevik worker thread"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Joins text and detail with CRLF into one message for the custom dialog. The return value
        /// is the DialogResult the form holds when it closes, or Ignore on a worker thread.
        /// </summary>
        public static DialogResult ShowUnexpectedError(string text, string detail)
        {
            Trace.Error("Unexpected error dialog box: " + text);
            DialogResult result = DialogResult.Ignore;
            if (!IsWorkerThread())
            {
                string message = text + "\r\n" + detail;
                Form f = new UnexpectedErrorDialogBox(message);
                f.ShowDialog();
                result = f.DialogResult;
            }
            return result;
        }

        /// <summary>
        /// Logs the full exception through Trace.UnexpectedError before the dialog. The dialog
        /// shows the caller's text followed by e.ToString(), which includes the stack trace.
        /// </summary>
        public static DialogResult ShowUnexpectedError(string text, Exception e)
        {
            Trace.Error("Unexpected error dialog box: " + text);
            Trace.UnexpectedError(e);
            DialogResult result = DialogResult.Ignore;
            if (!IsWorkerThread())
            {
                string message = text + "\r\n" + e.ToString();
                Form f = new UnexpectedErrorDialogBox(message);
                
                f.ShowDialog();
                result = f.DialogResult;
            }
            return result;
        }

        /// <summary>
        /// Works like the overload above, without a leading line of caller text.
        /// </summary>
        public static DialogResult ShowUnexpectedError(Exception e)
        {
        	Trace.UnexpectedError(e);
        	string message = e.ToString();
        	DialogResult result = DialogResult.Ignore;
        	if (!IsWorkerThread())
        	{
        	    Form f = new UnexpectedErrorDialogBox(message);
        	    f.ShowDialog();
        	    result = f.DialogResult;
        	}
        	return result;
        }

        public static void ShowError(string text)
        {
            Trace.Error("Error dialog box: {0}", text);
            if (!IsWorkerThread())
            {
                System.Windows.Forms.MessageBox.Show(text, CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The dialog shows only e.Message, after "Reason:" on a second line, while the whole
        /// exception goes to the trace. For example, text "Save failed" with message "Disk full"
        /// shows "Save failed", then "Reason: Disk full".
        /// </summary>
        public static void ShowError(string text, Exception e)
        {
            string message = String.Format("{0}\nReason: {1}", text, e.Message);
            Trace.Error("Error dialog box: " + text, e);
            if (!IsWorkerThread())
            {
                System.Windows.Forms.MessageBox.Show(message, CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void ShowWarning(string text)
        {
            Trace.Warning("Warning dialog box: {0}", text);
            if (!IsWorkerThread())
            {
                System.Windows.Forms.MessageBox.Show(text, CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public static void ShowWarning(string text, Exception e)
        {
            string message = String.Format("{0}\nReason: {1}", text, e.Message);
            Trace.Warning("Warning dialog box: " + text, e);
            if (!IsWorkerThread())
            {
                System.Windows.Forms.MessageBox.Show(message, CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public static void ShowInformation(string text)
        {
            Trace.Information("Information dialog box: {0}", text);
            if (!IsWorkerThread())
            {
                System.Windows.Forms.MessageBox.Show(text, CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public static void ShowInformation(string text, Exception e)
        {
            string message = String.Format("{0}\nReason: {1}", text, e.Message);
            Trace.Information("Information dialog box: " + text, e);
            if (!IsWorkerThread())
            {
                System.Windows.Forms.MessageBox.Show(message, CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    	
        /// <summary>
        /// The dialog runs before the logging, so the trace records the user's answer, Yes or No.
        /// Ignore in the trace marks a call made on a worker thread.
        /// </summary>
        public static DialogResult ShowQuestion(string text)
        {
            DialogResult result = DialogResult.Ignore;
            if (!IsWorkerThread())
            {
                result = System.Windows.Forms.MessageBox.Show(text, CAPTION, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            }
            Trace.Information("Question dialog box: " + text);
            Trace.Information("Result: " + result);
            return result;
        }

        /// <summary>
        /// Makes the second button, No, the default, and adds a Help button that opens helpTopic in
        /// the file at Help.HelpPath.
        /// </summary>
        public static DialogResult ShowQuestion(string text, string helpTopic)
        {
            DialogResult result = DialogResult.Ignore;
            if (!IsWorkerThread())
            {
                result = System.Windows.Forms.MessageBox.Show(text, CAPTION, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, 0, Help.HelpPath, HelpNavigator.Topic, helpTopic);
            }
            Trace.Information("Question dialog box: " + text);
            Trace.Information("Result: " + result);
            return result;
        }

        /// <summary>
        /// Makes No the default, so pressing Enter does not accept the warning. The text is traced
        /// both before and after the dialog.
        /// </summary>
        public static DialogResult ShowWarningQuestion(string text)
        {
            Trace.Information("Warning question dialog box: " + text);
            DialogResult result = DialogResult.Ignore;
            if (!IsWorkerThread())
            {
                result = System.Windows.Forms.MessageBox.Show(text, CAPTION, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            }
            Trace.Information("Warning question dialog box: " + text);
            Trace.Information("Result: " + result);
            return result; 
        }
        
        /// <summary>
        /// Button3 makes Cancel the default among Yes, No and Cancel.
        /// </summary>
        public static DialogResult ShowWarningQuestionWithCancel(string text)
        {
        	Trace.Information("Warning question dialog box:" + text);
        	DialogResult result = DialogResult.Ignore;
        	if (!IsWorkerThread())
        	{
        		result = System.Windows.Forms.MessageBox.Show(text, CAPTION, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button3);
        	}
        	Trace.Information("Warning question dialog box:" + text);
        	Trace.Information("Result:" + result);
        	return result;
        }

        /// <summary>
        /// This function is invoked by the ThreadWrapper for any uncaught exceptions.
        /// </summary>
        /// <param name="e">exception thrown</param>
        /// <returns>Indicate whether exception should be re-thrown or not</returns>
        public static DialogResult ShowGlobalExceptionDialog(Exception e)
        {
            // The order of the tests matters: each exception is handled by the first branch whose
            // type it fits, and anything unmatched gets the unexpected-error dialog. A thread
            // abort is only traced and never shown.
            if (e is System.Threading.ThreadAbortException)
            {
                Trace.Warning("Thread is aborted.", e);
            }
            else if (e is System.UnauthorizedAccessException)
            {
                Trace.Warning("Unauthorized access error", e);
                MessageBox.ShowWarning("Insufficient access rights to complete this action. Please contact administrator.");
            }
            else if (e is ApplicationException)
            {
                // TargetInvocationException is tested inside this branch because in the .NET
                // Framework it derives from ApplicationException. Its inner exception is
                // dispatched again through this method, and the result of that call is discarded.
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    MessageBox.ShowGlobalExceptionDialog(e.InnerException);
                }
                else
                {
                    Trace.Warning("Application error", e);
                    MessageBox.ShowError(e.Message);
                }
            }
            else if (e is System.Runtime.InteropServices.COMException)
            {
                int hresult = ((System.Runtime.InteropServices.COMException)e).ErrorCode;
                // These three HRESULTs share the fixed "not operational" text. The next group
                // shows the COM message itself, two single codes get their own texts, and any
                // other code falls through to the unexpected-error dialog.
                if (hresult == unchecked((int)0x8007203a) ||
                    hresult == unchecked((int)0x8007200f) ||
                    hresult == unchecked((int)0x80070037))
                {
                    // The server is not operational.
                    Trace.Warning("The server is not operational.", e);
                    MessageBox.ShowError("The server is not operational.");
                }
                else if (hresult == unchecked((int)0x8007200e) ||
                         hresult == unchecked((int)0x800704c9) ||
                         hresult == unchecked((int)0x8007054b))
                {
                    Trace.Warning("LDAP error occurred", e);
                    MessageBox.ShowError(e.Message);
                }
                else if (hresult == unchecked((int)0x8007203b))
                {
                    // A local error has occoured
                    Trace.Warning("A local error has occoured", e);
                    MessageBox.ShowError(e.Message + "Maybe the clocks on the client and server machines are skewed.");
                }
                else if (hresult == unchecked((int)0x8007202c))
                {
                    // The server is busy      
                    Trace.Warning("The server is busy.", e);
                    MessageBox.ShowError("The server is busy to response. User operation is cancelled. Please contact administrator.");
                }
                else
                {
                    MessageBox.ShowUnexpectedError(e);
                }
            }
            else if (e is System.ComponentModel.WarningException)
            {
                //This is a expected situation, treat it as warning
                if (e.InnerException != null)
                {
                    // When there is an inner exception, its message becomes the "Reason:" line;
                    // without one, only the outer message is shown.
                    MessageBox.ShowWarning(e.Message, e.InnerException);
                }
                else
                {
                    MessageBox.ShowWarning(e.Message);
                }
            }
            else if (e is System.Configuration.ConfigurationErrorsException)
            {
                // The inner message is added only when the inner exception is itself a
                // ConfigurationErrorsException. Otherwise the text reads, for example, "Bad value.
                // " followed by the restart advice.
                string message = String.Format("{0}. {1}\n\nPlease quit the console now and restart after configuration is fixed.",
                                               e.Message,
                                               e.InnerException is System.Configuration.ConfigurationErrorsException ? e.InnerException.Message : String.Empty);
                Trace.Warning(message);
                MessageBox.ShowError(message);
            }
            else
            {
                MessageBox.ShowUnexpectedError(e);
            }

            // Ignore is returned for every exception type, whatever button the user pressed.
            return System.Windows.Forms.DialogResult.Ignore;
        }

    }
}
