/*
 * Parses the accepted branch of an RPC reply: a verifier entry, an accept-state word, and then,
 * depending on that state, further data. SUCCESS takes all remaining bytes as the result packet,
 * PROG_MISMATCH reads a low and a high version word, and any other state reads nothing more. The
 * version properties yield 0 unless the state is PROG_MISMATCH, and Results is null unless the
 * state is SUCCESS.
 */
namespace Zalmevik.SolraFen.Util.RPC {
    using System;
    using System.IO;
    
    [System.CLSCompliant(false)]
    internal class RPCResponseAccepted {

        #region Protected Member
        protected RPCPacket.AcceptState m_acceptState = RPCPacket.AcceptState.UNKNOWN;
        protected RPCAuthType m_verifier;
        protected int m_verSupportedHigh;
        protected int m_verSupportedLow;
        protected XDRPacket m_results;
        #endregion

        #region Internal Properties
        internal RPCPacket.AcceptState State {
            get {
                return m_acceptState;
            }
        }
        internal RPCAuthType Verifier {
            get {
                return m_verifier;
            }
        }
        /// <summary>
        /// Clears the stored value when the state is not PROG_MISMATCH, so those states always read
        /// 0.
        /// </summary>
        internal int HighestSupportedVersion {
            get {
                if (m_acceptState != RPCPacket.AcceptState.PROG_MISMATCH)
                {
                    m_verSupportedHigh = 0;
                }
                return m_verSupportedHigh;
            }
        }
        internal int LowestSupportedVersion {
            get {
                if (m_acceptState != RPCPacket.AcceptState.PROG_MISMATCH) {
                    m_verSupportedLow = 0;
                }
                return m_verSupportedLow;
            }
        }
        internal XDRPacket Results {
            get {
                return m_results;
            }
        }
        #endregion

        #region Internal Constructors
        internal RPCResponseAccepted(XDRPacket data) { 
            m_verifier = data.GetAuthType();
            m_acceptState = (RPCPacket.AcceptState)data.GetInteger();
            if (m_acceptState == RPCPacket.AcceptState.SUCCESS) {
                // Every byte after the state word becomes the result; when built by RPCResponse,
                // the remainder has already been capped at Int32.MaxValue bytes.
                int resultLength = (int) (data.Length - data.Position);
                byte[] resultPacket = data.GetOpaqueFixedLengthData(resultLength);
                MemoryStream resultStream = new MemoryStream(resultPacket, 0, 
                                                        resultPacket.Length);
                m_results = new XDRPacket(resultStream);
                return;
            }
            if (m_acceptState == RPCPacket.AcceptState.PROG_MISMATCH) {
                // On the wire the low version comes before the high one.
                m_verSupportedLow = data.GetInteger();
                m_verSupportedHigh = data.GetInteger();
                return;
            }
        }
        #endregion
    }
}
