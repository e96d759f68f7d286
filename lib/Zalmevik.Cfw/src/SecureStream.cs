using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Principal;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// A stream authenticated with Negotiate (Kerberos or NTLM) on top of a network stream, with
    /// the protection its Options ask for.
    /// </summary>
    public class SecureStream : NegotiateStream
    {
        [Flags]
        public enum Options
        {
            None = 0,
            IntegrityMASK = 1,
            ConfidentialMASK = 2,
        }

        public SecureStream(Stream innerStream, bool leaveInnerStreamOpen) : base(innerStream, leaveInnerStreamOpen)
        {
        }

        public void AuthenticateAsClient(string servicePrincipalName, Options options)
        {
            ProtectionLevel level = (options & Options.ConfidentialMASK) != 0 ? ProtectionLevel.EncryptAndSign
                : (options & Options.IntegrityMASK) != 0 ? ProtectionLevel.Sign : ProtectionLevel.None;
            AuthenticateAsClient(CredentialCache.DefaultNetworkCredentials, servicePrincipalName, level, TokenImpersonationLevel.Identification);
        }
    }
}
