using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The agent asks for re-authentication before it acts: the user it names must give what
    /// AuthType says, encrypted with the agent's public key and IV and sent back with SessionId.
    /// </summary>
    [Serializable]
    public class AuthenticationFailureException : DirectAuthorizeException
    {
        public AuthenticationFailureException(SamName user, AuthenticationType authType, int lastErrorCode, byte[] publicKeyExponent, byte[] publicKeyModulus, byte[] iv, string sessionId)
            : base("The role requires re-authentication.")
        {
            User = user;
            AuthType = (int)authType;
            LastErrorCode = lastErrorCode;
            PublicKeyExponent = publicKeyExponent;
            PublicKeyModulus = publicKeyModulus;
            IV = iv;
            SessionId = sessionId;
        }

        public SamName User { get; private set; }

        public int AuthType { get; private set; }

        public int LastErrorCode { get; private set; }

        public byte[] PublicKeyExponent { get; private set; }

        public byte[] PublicKeyModulus { get; private set; }

        public byte[] IV { get; private set; }

        public string SessionId { get; private set; }
    }
}
