/*
 * Holds an RPC authentication entry made of a flavor code and an opaque body, and serializes it as
 * the flavor word followed by the body. The entry is built from a flavor, and optionally a body,
 * for sending, or read back from a stream starting at that stream's current position.
 */
namespace Zalmevik.SolraFen.Util.RPC {
    using System;
    using System.IO;

    [System.CLSCompliant(true)]
    public class RPCAuthType : XDRPacket {
        public enum AuthFlavor {
            AUTH_NULL  = 0,
            AUTH_UNIX  = 1,
            AUTH_SHORT = 2,
        }


        #region Protected Method
        protected override void UpdateBuffer() {
            ResetBuffer();
            Append((int)m_flavor);
            // Append(byte[]) writes nothing for null, so an explicit zero length word keeps the
            // entry at two words: flavor, then an empty body.
            if (m_body == null) {
                Append(0);
            }
            else {
                Append(m_body);
            }
        }
        #endregion

        #region Protected Member
        private AuthFlavor m_flavor;
        private byte[]   m_body;
        #endregion

        #region Constructor
        public RPCAuthType(Stream stream) : base(stream, stream.Position) {
            m_flavor = (AuthFlavor)GetInteger();
            m_body = GetOpaqueData();
        }
        public RPCAuthType(AuthFlavor flavor) {
            m_flavor = flavor;
        }
        public RPCAuthType(AuthFlavor flavor, byte[] body) {
            m_flavor = flavor;
            m_body = body;
        }
        #endregion
    }
}
