/*
 * Parses an RPC reply from a stream and exposes its outcome. The base constructor reads the XID
 * and message type, and this constructor then reads the reply state, copies the remaining bytes
 * into a new packet, and hands that packet to either the accepted or the rejected parser, so
 * exactly one of the two is set. The state properties report UNKNOWN for the branch that was not
 * parsed. Results yields data only on success, and ValidateResult turns every non-success outcome
 * into an ApplicationException that carries the server's reason.
 */
namespace Zalmevik.SolraFen.Util.RPC {
    using System;
    using System.IO;

    [System.CLSCompliant(true)]
    public class RPCResponse : RPCPacket {

        #region Protected Member
        protected ReplyState m_replyState;
        private   RPCResponseAccepted m_acceptedResponse;
        private   RPCResponseRejected m_rejectedResponse;

        #endregion

        #region Public Properties
        public ReplyState RepliedState {
            get {
                return m_replyState;
            }
        }
        /// <summary>
        /// Denied replies have no accepted part, so they report UNKNOWN here.
        /// </summary>
        public AcceptState AcceptedState {
            get {
                AcceptState state = AcceptState.UNKNOWN;
                if (m_acceptedResponse != null) {
                    state = (AcceptState)m_acceptedResponse.State;
                }
                return state;
            }
        }
        public RejectState RejectedState {
            get {
                RejectState state = RejectState.UNKNOWN;
                if (m_rejectedResponse != null) {
                    state = (RejectState)m_rejectedResponse.State;
                }
                return state;
            }
        }
        /// <summary>
        /// Null unless the reply was accepted with SUCCESS; the same packet is returned on every
        /// call, with its position rewound to 0 so each caller reads from the start.
        /// </summary>
        public XDRPacket Results {
            get {
                XDRPacket results = null;
                if ((m_acceptedResponse != null) && (AcceptedState == 
                     AcceptState.SUCCESS)) {

                    results = m_acceptedResponse.Results;
                    results.Position = 0;
                }
                return results;
            }
        }
        #endregion

        #region Constructors
        public RPCResponse(Stream stream) : base(stream) {
            m_replyState = (ReplyState)GetInteger();
            // Bytes left after the XID, message type and reply-state words.
            long restDataLength = Length - Position;

            // GetOpaqueFixedLengthData takes an int, so the remainder must fit in one.
            if (restDataLength > Int32.MaxValue) {
                string strOverflow = String.Format(
                    "Packet size overflow.  The replied data contains " +
                    "{0} bytes.",
                    restDataLength);

                throw new ApplicationException(strOverflow);
            }

            // Copying the remainder into its own packet lets the sub-parsers read from position 0
            // of a separate buffer.
            byte[] restData = GetOpaqueFixedLengthData((int)restDataLength);
            MemoryStream restDataStream = new MemoryStream(restData);
            XDRPacket restBuffer = new XDRPacket(restDataStream);

            if (m_replyState == ReplyState.MSG_ACCEPTED) {
                m_acceptedResponse = new RPCResponseAccepted(restBuffer);
            }
            else if (m_replyState == ReplyState.MSG_DENIED) {
                m_rejectedResponse = new RPCResponseRejected(restBuffer);
            }
            else {
                // Any reply state other than 0 or 1 aborts construction, so a built response
                // always has exactly one parsed part.
                throw   new ApplicationException(
                        "Unknown Reply State: " + m_replyState);
            }
        }
        #endregion

        #region Member Functions
        [ System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes") ]
        public void ValidateResult() {
            // A denied reply always throws. An auth error reports the server's auth code, a
            // version mismatch reports the supported range, and any other reject value falls
            // through to the generic message.
            if (RepliedState == ReplyState.MSG_DENIED) {
                if (RejectedState == RejectState.AUTH_ERROR) {
                    AuthenticationState authState = m_rejectedResponse.AuthState;

                    string strErrorMessage = String.Format(
                            "Server refused to authenticate the caller: {0}",
                            authState);

                    throw new ApplicationException(strErrorMessage);
                }
                else if (RejectedState == RejectState.RPC_MISMATCH) {
                    int versionHigh = m_rejectedResponse.HighestSupportedVersion;
                    int versionLow  = m_rejectedResponse.LowestSupportedVersion;

                    string strVersion = String.Format(
                        "Server is not running a compatible version of the RPC "+
                        "protocol.  The supported versions are {0} to {1}.",
                        versionLow, versionHigh);

                    throw new ApplicationException(strVersion);
                }

                string strError = String.Format(
                        "Request was rejected by the server: {0}",
                        RejectedState);

                throw new ApplicationException(strError);
            }

            // An accepted reply throws for every state except SUCCESS, so a normal return means
            // Results is non-null.
            if (RepliedState == ReplyState.MSG_ACCEPTED) {
                if (AcceptedState == AcceptState.PROG_MISMATCH) {
                    // The range comes from the accepted part; for example, low 2 and high 3
                    // produce "2 to 3" in the message.
                    int versionHigh = m_acceptedResponse.HighestSupportedVersion;
                    int versionLow  = m_acceptedResponse.LowestSupportedVersion;

                    string strVersion = String.Format(
                            "Remote server does support the provided version " +
                            "number.  The supported versions are {0} to {1}.",
                            versionLow, versionHigh);

                    throw new ApplicationException(strVersion);
                }
                else if (AcceptedState == AcceptState.PROG_UNAVAIL) {
                    string strError = String.Format(
                            "Remote server hasn't exported the provided prgram: {0}",
                            AcceptedState);

                    throw new ApplicationException(strError);
                }
                else if (AcceptedState == AcceptState.PROC_UNAVAIL) {
                    string strError = String.Format(
                            "Remote program can't support the provided procedure: {0}",
                            AcceptedState);

                    throw new ApplicationException(strError);
                }
                else if (AcceptedState == AcceptState.GARBAGE_ARGS) {
                    string strError = String.Format(
                            "Remote procedure can't decode the provided params: {0}",
                            AcceptedState);

                    throw new ApplicationException(strError);
                }
                else if (AcceptedState != AcceptState.SUCCESS) {
                    string strError = String.Format(
                            "Remote procedure call hasn't succeed: {0}",
                            AcceptedState);

                    throw new ApplicationException(strError);
                }
            }
        }
        #endregion
    }
}
