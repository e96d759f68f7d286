using System;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One item reported by <see cref="DisplayInfoController"/>: one of the display-info classes.
    /// </summary>
    public class DisplayInfoReportedEventArgs : EventArgs
    {
        public DisplayInfoReportedEventArgs(object info)
        {
            Info = info;
        }

        public object Info { get; private set; }
    }
}
