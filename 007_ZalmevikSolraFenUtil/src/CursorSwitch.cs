using System;
using System.Windows.Forms;

namespace Zalmevik.SolraFen.Util
{
    #region CursorSwitch Class

    /// <summary>
    /// Helper class to change cursor for the duration of a code block
    /// Usage:
    /// <code>
    ///     using (new CursorSwitch(this, Cursors.WaitCursor))
    ///     {
    ///         //
    ///     }
    /// </code>
    /// </summary>
    public class CursorSwitch : IDisposable
    {
        /// <summary>
        /// This is captured at construction, so nested switches restore their cursors in reverse
        /// order as each is disposed.
        /// </summary>
        private Cursor m_originalCursor;
        private Control m_control;

        public CursorSwitch(Control control, Cursor newCursor)
        {
            // A null control throws here, before any field is set.
            this.m_originalCursor = control.Cursor;
            this.m_control = control;
            this.m_control.Cursor = newCursor;
        }

        public void Dispose()
        {
            // Note: This must be reentrant, Dispose() may be called more than once.
            if (this.m_control != null)
            {
                this.m_control.Cursor = this.m_originalCursor;
                // Clearing the control makes a second Dispose a no-op.
                this.m_control = null;
            }
        }
    }
    #endregion
}
