using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// A failure kept in a cache in place of a value (a negative entry).
    /// </summary>
    [Serializable]
    public class Error
    {
        public Error()
        {
        }

        public Error(string shortMessage, string detail)
        {
            ShortMessage = shortMessage;
            Detail = detail;
        }

        public string ShortMessage { get; set; }

        public string Detail { get; set; }
    }
}
