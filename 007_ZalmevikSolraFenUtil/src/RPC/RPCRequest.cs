/*
 * Builds an RPC call message from the program, version and procedure numbers given at
 * construction, plus arguments gathered in a private stream as they are added. On serialization
 * the base class writes the XID and message type, then this class adds the RPC version, the three
 * numbers, two null authentication entries (credential, then verifier) and the raw argument bytes.
 * The argument stream is created only on the first AddArgument, so a request with no arguments
 * ends right after the verifier.
 */
namespace Zalmevik.SolraFen.Util.RPC {
    using System;
    using System.Text;
    using System.IO;
    
    [System.CLSCompliant(true)]
    public class RPCRequest : RPCPacket {

        #region Public Constants
        public const int RPC_VERSIONS = 2;
        #endregion

        #region Protected Members
        protected int m_prog;
        protected int m_vers;
        protected int m_proc;
        private MemoryStream m_argsStream;

        public void AddArgument(int val) {
            ValidateArgumentBuffer();
            // Add integer without dword alignment operation.
            byte[] tmp = XDRPacket.GetByteArrayFromInteger(val);
            m_argsStream.Write(tmp, 0, tmp.Length);
        }

        public void AddArgument(string val) {
            if (val != null) {
                ValidateArgumentBuffer();
                // ASCII encoding replaces any character outside ASCII with '?', so such strings do
                // not round-trip.
                byte[] tmp = UTF8Encoding.ASCII.GetBytes(val);
                AddArgument(tmp);
            }
        }

        /// <summary>
        /// Writes a length word, then the bytes, then zero padding to a four-byte boundary; for
        /// example 5 bytes give 4 + 5 + 3 = 12 bytes written.
        /// </summary>
        public void AddArgument(byte[] bytes) {
            if (bytes != null) {
                ValidateArgumentBuffer();
                AddArgument(bytes.Length);
                m_argsStream.Write(bytes, 0, bytes.Length);
                PadAlignment(bytes.Length, m_argsStream);
            }
        }
		/// <summary>
		/// The packet goes through its byte[] conversion, which rebuilds its buffer, and is written
		/// without a length word, unlike byte arrays.
		/// </summary>
		public void AddArgument(XDRPacket data) {
			if (data != null) {
			    ValidateArgumentBuffer();
				byte[] tmp = (byte[])data;
				m_argsStream.Write(tmp, 0, tmp.Length);
				PadAlignment(tmp.Length, m_argsStream);
			}
		}
        private void ValidateArgumentBuffer() {
            if (m_argsStream == null) {
                m_argsStream = new MemoryStream();
            }
        }
        #endregion

        #region Constructor
        public RPCRequest(int prog, int vers, int proc) {
            m_prog = prog;
            m_vers = vers;
            m_proc = proc;
        }


        #endregion

        #region Protected Methods
        protected override void UpdateBuffer() {
            // One AUTH_NULL entry serves as both credential and verifier; each serializes as
            // flavor 0 followed by a zero length.
            RPCAuthType nullAuth = new RPCAuthType(RPCAuthType.AuthFlavor.AUTH_NULL);

            // This must run first because it resets the buffer; the message type is never set
            // here, so it keeps the enum default 0, which is CALL.
            base.UpdateBuffer();
            Append(RPC_VERSIONS);
            Append(m_prog);
            Append(m_vers);
            Append(m_proc);
            Append(nullAuth);
            Append(nullAuth);
            if (m_argsStream != null) {
                // Copies the whole argument stream regardless of its current position.
                Append(m_argsStream);
            }
        }
        #endregion
    }
}
