using System.Security.Cryptography;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Fresh random values for the encryption of credentials between a client and the agent.
    /// </summary>
    public static class DataProtector
    {
        /// <summary>
        /// A random 16-byte initial vector for AES.
        /// </summary>
        public static byte[] GetInitialVector()
        {
            var iv = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(iv);
            return iv;
        }
    }
}
