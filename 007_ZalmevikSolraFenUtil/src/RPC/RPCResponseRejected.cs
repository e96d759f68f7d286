/*
 * Parses the denied branch of an RPC reply: a reject-state word, followed by an
 * authentication-state word for AUTH_ERROR or a low/high version pair for RPC_MISMATCH. The
 * getters return UNKNOWN or 0 for fields that do not apply to the parsed reject state.
 */
namespace Zalmevik.SolraFen.Util.RPC {
	using System;
	
	[System.CLSCompliant(true)]
    internal class RPCResponseRejected : XDRPacket {

        #region Protected Member
        protected RPCPacket.RejectState m_rejectState = RPCPacket.RejectState.UNKNOWN;
        protected RPCPacket.AuthenticationState m_authState = RPCPacket.AuthenticationState.UNKNOWN;
        protected int m_verSupportedHigh;
        protected int m_verSupportedLow;
        #endregion

        #region Internal Properties
        internal RPCPacket.RejectState State {
            get {
                return m_rejectState;
            }
        }
        /// <summary>
        /// Only AUTH_ERROR carries an auth code; any other reject state reports UNKNOWN.
        /// </summary>
        internal RPCPacket.AuthenticationState AuthState {
            get {
                if (m_rejectState != RPCPacket.RejectState.AUTH_ERROR) {
                    m_authState = RPCPacket.AuthenticationState.UNKNOWN;
                }
                return m_authState;
            }
        }
        internal int HighestSupportedVersion {
            get {
                if (m_rejectState != RPCPacket.RejectState.RPC_MISMATCH) {
                    m_verSupportedHigh = 0;
                }
                return m_verSupportedHigh;
            }
        }
        internal int LowestSupportedVersion {
            get {
                if (m_rejectState != RPCPacket.RejectState.RPC_MISMATCH) {
                    m_verSupportedLow = 0;
                }
                return m_verSupportedLow;
            }
        }
        #endregion

        #region Internal Constructors
        internal RPCResponseRejected(XDRPacket data) {
            // Any reject value other than AUTH_ERROR or RPC_MISMATCH stops after this word,
            // leaving the auth state UNKNOWN and both versions 0.
            m_rejectState = (RPCPacket.RejectState)data.GetInteger();
            if (m_rejectState == RPCPacket.RejectState.AUTH_ERROR) {
                m_authState = (RPCPacket.AuthenticationState)data.GetInteger();
                return;
            }
            if (m_rejectState == RPCPacket.RejectState.RPC_MISMATCH) {
                // Low version first, then high, mirroring the accepted-branch mismatch layout.
                m_verSupportedLow = data.GetInteger();
                m_verSupportedHigh = data.GetInteger();
                return;
            }
        }
        #endregion
    }
}
