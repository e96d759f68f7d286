using System;
using System.Net;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// Conversions of stored values to their display form.
    /// </summary>
    public static class Conversion
    {
        /// <summary>
        /// An IPv4 address stored as a number, most significant byte first: 3232235777 is
        /// "192.168.1.1".
        /// </summary>
        public static string ConvertIPAddressToString(long address)
        {
            byte[] bytes = BitConverter.GetBytes((uint)address);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return new IPAddress(bytes).ToString();
        }
    }
}
