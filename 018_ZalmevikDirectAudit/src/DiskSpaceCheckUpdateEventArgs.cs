using System;
using Zalmevik.DirectAudit.Common.Logic;

namespace Zalmevik.DirectAudit
{
    /// <summary>
    /// Carries a disk space check's decision to pause or resume, with the message to show.
    /// </summary>
    public class DiskSpaceCheckUpdateEventArgs : EventArgs
    {
        public DiskSpaceCheckUpdateEventArgs(bool pause, String message)
        {
            Pause = pause;
            Message = message;
        }

        // Get or set the pause message, if true then pause, else resume
        public bool Pause
        {
            get { return _pause; }
            set { _pause = value; }
        }
        private bool _pause;

        // Get or set the message to display
        public String Message
        {
            get { return _message; }
            set { _message = value; }
        }
        private String _message;
    }
}
