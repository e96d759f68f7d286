namespace Zalmevik.SolraFen.Util.RPC {
    using System;
    using System.IO;


    [System.CLSCompliant(true)]
    public abstract class RPCPacket : XDRPacket {

        #region Protected Constants

        /// <summary>
        /// UNKNOWN is a local marker for "not read" and is never sent on the wire.
        /// </summary>
        public enum AuthenticationState {
            //
            //  Summary:
            //      RFC 1831 AuthenticationState values, used in RejectedState.
            //
            UNKNOWN           = -1,

            //
            //  Summary:
            //      AUTH_BADCRED (1)    : Bad Credentials (Seal broken).
            //
            AUTH_BADCRED      =  1,

            //
            //  Summary:
            //      AUTH_REJECTEDCRED (2)   : Client must begin a new session.
            //
            AUTH_REJECTEDCRED =  2,

            //
            //  Summary:
            //      AUTH_BADVERF (3)    : Bad Verifiers (Seal broken).
            //
            AUTH_BADVERF      =  3,
            
            //
            //  Summary:
            //      AUTH_REJECTEDVERF (4)   : A verifier that was valid one
            //                          time has been seen before.
            //
            AUTH_REJECTEDVERF =  4,

            //
            //  Summary:
            //      AUTH_TOOWEAK (5)    : Rejected for security 
            //
            AUTH_TOOWEAK      =  5
        }


        public enum AcceptState {
            //
            //  Summary:
            //      RFC 1831 AcceptState values, used in AcceptedState.
            //
            UNKNOWN            = -1,

            //
            //  Summary:
            //      SUCCESS       (0)   : RPC executed successfully.
            //
            SUCCESS            = 0,
                //
                //  Summary:
                //      PROG_UNAVAIL  (1) : Remote hasn't exported program.
                //
                PROG_UNAVAIL   = 1,
                //
                //  Summary:
                //      PROG_MISMATCH (2) : Remote can't support version #.
                //
                PROG_MISMATCH  = 2,
                //
                //  Summary:
                //      PROC_UNAVAIL  (3) : Program can't support Procedure.
                //
                PROC_UNAVAIL   = 3,
                //
                //  Summary:
                //      GARBAGE_ARGS  (4) : Procedure can't decode params.
                //
                GARBAGE_ARGS   = 4
        }

        /// <summary>
        /// Only values 0 and 1 are handled by RPCResponse. Any other reply state makes its
        /// constructor throw.
        /// </summary>
        public enum ReplyState {
            //
            //  Summary:
            //      Indicate the state of replied packet.
            //
            MSG_ACCEPTED      =  0,
            MSG_DENIED        =  1
        }

        public enum RejectState {
            //
            //  Summary:
            //      RFC 1831 RejectState values.
            //
            UNKNOWN           = -1,
            
            //
            //  Summary:
            //      RPC_MISMATCH  (0)   : RPC version number != 2.
            //
            RPC_MISMATCH      =  0,
            AUTH_ERROR        =  1
        }

        public enum MessageType {
            //
            //  Summary:
            //      RFC 1831 MessageType values
            //
            CALL              = 0,
            REPLY             = 1
        }
        #endregion

        #region Protected Member

        protected int m_xid;
        private   static int m_gXid = 0;
        protected MessageType m_msgType;
        #endregion

        #region Public Properties
        public int XID {
            get {
                return m_xid;
            }
        }
        public MessageType RPCMessageType {
            get {
                return m_msgType;
            }
        }

        #endregion

        #region Constructors
        public RPCPacket() {
            // Each new outgoing packet takes the next value of the shared counter, so the first
            // packet gets 0. The increment is not atomic, so packets built on two threads at once
            // can get the same XID.
            m_xid = m_gXid++;
        }
        public RPCPacket(Stream stream) : base(stream) {
            // The reply header is read in wire order: first the XID, then the message type. A
            // derived reader must start from the words that follow these two.
            m_xid     = GetInteger();
            m_msgType = (MessageType)GetInteger();    
        }

        #endregion 


        #region Protected Methods
        protected override void UpdateBuffer() {
            // The buffer is rebuilt from scratch on every conversion, so converting a packet twice
            // gives the same bytes and does not append the header again.
            ResetBuffer();
            Append(m_xid);
            Append((int)m_msgType);
        }
        #endregion
    
    }
}
