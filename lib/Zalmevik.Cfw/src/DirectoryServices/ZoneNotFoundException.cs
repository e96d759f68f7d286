using System;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Thrown when the zone of this computer can't be found.
    /// </summary>
    [Serializable]
    public class ZoneNotFoundException : Exception
    {
        public ZoneNotFoundException()
        {
        }

        public ZoneNotFoundException(string message) : base(message)
        {
        }

        public ZoneNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
