namespace Zalmevik.SolraFen.Util.RPC {
	using System;
	using System.Text;
	using System.IO;

    // Summary:
    //      This is a helper class to manipulate a RPC network packet.
    // Scope:
    //      This class is not designed as a generalized XDR data format
    //      manipulation. RFC1014 isn't fully to be supported
    // Member:
    //      m_bufferStream is only a helper object to convert a network for
    //      different data format, it's only to be valid in the scope of 
    //      constructor, please don't any assumption based on the alive
    //      of m_bufferStream.
    [ CLSCompliant(true) ]
    public class XDRPacket {

        #region Consts 
        protected const int SIZE_OF_WORD = 4;
        #endregion

        private MemoryStream m_bufferStream;

        #region Constructors

        // Summary:
        //      Constructor for outgong data.
        public XDRPacket() {
        }

        // Summary:
        //      Convert packet presentation from network format to local 
        //      format.
        public XDRPacket(Stream stream) : this(stream, 0) {
        }

        /// <summary>
        /// Everything from position to the end of the source stream is copied into a private
        /// MemoryStream, and reads start at offset 0. The source stream is left positioned at its
        /// end.
        /// </summary>
        protected XDRPacket(Stream stream, long position) {

            m_bufferStream = new MemoryStream();

            stream.Seek(position, SeekOrigin.Begin);
            long readLength = stream.Length - stream.Position;
            while(readLength > 0) {
                int maxSize = Int32.MaxValue;
                if (readLength < Int32.MaxValue) {
                    maxSize = Convert.ToInt32(readLength);
                }

                // Only the bytes actually returned by Read are written, and the loop runs again
                // after a short read.
                byte[] buffer = new byte[maxSize];
                maxSize = stream.Read(buffer, 0, maxSize);
                m_bufferStream.Write(buffer, 0, maxSize);
                readLength -= maxSize;
            }
            m_bufferStream.Seek(0, SeekOrigin.Begin);
        }
        #endregion

        #region Internal Methods

        internal long Position {
            get {
                return m_bufferStream.Position;
            }
            set {
                m_bufferStream.Position = value;
            }
        }

        internal long Length {
            get {
                return m_bufferStream.Length;
            }
        }
        /// <summary>
        /// The stream is released and set to null. The next Append creates a fresh one through
        /// ValidateBuffer.
        /// </summary>
        internal void ResetBuffer() {
            if (m_bufferStream != null) {
                m_bufferStream.Close();
            }
            m_bufferStream = null;
        }
        internal void ValidateBuffer() {
            if (m_bufferStream == null) {
                m_bufferStream = new MemoryStream();
            }
        }
        #endregion

        #region Data Appending

        internal void Append(int val) {
            ValidateBuffer();
            byte[] tmp = GetByteArrayFromInteger(val);
            m_bufferStream.Write(tmp, 0, tmp.Length);
        }

        // Summary:
        //      Convert an arry of bytes into the network specific data format
        internal void Append(byte[] bytes) {
            ValidateBuffer();
            if (bytes != null) {
                Append(bytes.Length);
                m_bufferStream.Write(bytes, 0, bytes.Length);
                PadAlignment(bytes.Length, m_bufferStream);
            }
        }
        internal void Append(string val) {
            ValidateBuffer();
            if (val != null) {
                byte[] tmp = UTF8Encoding.ASCII.GetBytes(val);
                Append(tmp);
            }
        }

        internal void Append(RPCAuthType val) {
            ValidateBuffer();
            if (val != null) {
                // The implicit conversion serializes the auth value. It is appended raw, because
                // it already carries its own flavor and length words.
                byte[] data = val;
                m_bufferStream.Write(data, 0, data.Length);
            }
        }
        internal void Append(MemoryStream stream) {
            ValidateBuffer();
            if (stream != null) {
                stream.WriteTo(m_bufferStream);
            }
        }
        #endregion

        #region Data Retrieving

        // Summary:
        //      Convert an data presenation from network format to local 
        //      integer data format
        internal int GetInteger() {
            byte[] buffer = new byte[SIZE_OF_WORD];
            int retLength = m_bufferStream.Read(buffer, 0, SIZE_OF_WORD);

            if (retLength != SIZE_OF_WORD) {
                throw new ApplicationException(String.Format(
                        "No data in XDRPacket.  {0} bytes read while {1} bytes "
                        + "were requested. ", retLength, SIZE_OF_WORD));
            }
            return GetIntegerFromByteArray(buffer);
        }

        // Summary:
        //      Convert a dword size data presentation to a boolean.  0 means
        //      False and 1 means True
        internal bool GetBoolean() {
            if (GetInteger() == 0) {
                return false;
            }
            else {
                return true;
            }
        }
        
        // Summary:
        //      Convert an data presentation from network to string
        internal string GetString() {
            byte[] buffer = GetOpaqueData();
            string result = UTF8Encoding.ASCII.GetString(buffer);

            return result;
        }

        // Summary:
        //      Get opaque data from network packet stream.  Caller must guage
        //      out the size of data contained.
        internal byte[] GetOpaqueData() {
            int dataLength = GetInteger();
            byte[] data    = GetOpaqueFixedLengthData(dataLength);

            return data;
        }

        internal XDRPacket GetXDRPacket() {
            byte[] rawData = GetOpaqueData();
            MemoryStream dataStream = new MemoryStream(rawData);
            XDRPacket dataPacket = new XDRPacket(dataStream);

            return dataPacket;
        }

        // Summary:
        //      Get opaque data from network packet based on the caller
        //      provided length.
        internal byte[] GetOpaqueFixedLengthData(int dataLength) {
            // The length is checked against the unread bytes before anything is allocated. This
            // stops a negative or oversized length word from the wire from causing a huge
            // allocation.
            long available = m_bufferStream.Length - m_bufferStream.Position;
            if (dataLength < 0 || dataLength > available) {
                throw new ApplicationException(
                        string.Format("Invalid data length in XDRPacket.  {0} bytes"
                        + " were requested while {1} bytes remain. ", dataLength, available));
            }

            // The padded size is what gets consumed, so the stream stays word aligned. For
            // example, 5 bytes read 8, and only the first 5 are returned.
            int bufferLength = GetDataAlignedSize(dataLength);

            byte[] buffer = new byte[bufferLength];
            int retLength = m_bufferStream.Read(buffer, 0, bufferLength);

            if (retLength != bufferLength) {
                throw new ApplicationException(
                        string.Format("No data in XDRPacket.  {0} bytes read while"
                        + " {1} bytes were requested. ", retLength, bufferLength));
            }

            byte[] data = new byte[dataLength];
            Array.Copy(buffer, 0, data, 0, dataLength);

            return data;

        }

        internal RPCAuthType GetAuthType() {
            int flavor = GetInteger();
            byte[] opaqueData = GetOpaqueData();
            RPCAuthType auth = new RPCAuthType((RPCAuthType.AuthFlavor)flavor,
                                                        opaqueData);
            return auth;
        }

        [ System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults") ]
        private int GetDataAlignedSize(int dataSize) {
            int size = 0;
            if (dataSize > 0) {
                // This rounds up to a multiple of four: (5-1)/4+1 = 2 words, which is 8 bytes.
                // Zero or a negative size gives 0.
                int tmp = ((dataSize - 1) / SIZE_OF_WORD + 1);
                size = tmp * SIZE_OF_WORD;
            }
            return size;
        }
        #endregion

        #region Data Operations
        // Medthod:
        //      PadAlignment()
        // Summary:
        //      Add "\0" to the end of data if data size isn't dword alignment.
        protected void PadAlignment(int byteLength, MemoryStream stream) {
            // This is the remainder mod 4. The loop writes 4 - remainder zero bytes, and none when
            // the length is already aligned. For example, a remainder of 1 gives 3 pad bytes.
            int padCounter = byteLength % SIZE_OF_WORD;
            for (int i = padCounter;
            i > 0 && i < SIZE_OF_WORD;
            i++) {
                stream.WriteByte(0);
            }
        }
        #endregion

        #region Override Methods
        [ System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design",
                                                           "CA1024:UsePropertiesWhereAppropriate") ]
        protected virtual void UpdateBuffer() {
            ValidateBuffer();
        }
        #endregion

        #region Convert Methods
        //  Summary:
        //      Convert RPCPacket to byte[] (internal usage).
        public static implicit operator byte[](XDRPacket packet) {
            // Every conversion to byte[] rebuilds the buffer through the virtual UpdateBuffer, so
            // the output reflects the current field values.
            packet.UpdateBuffer();
            return packet.m_bufferStream.ToArray();
        }

        // Summary:
        //      Convert an integer to a byte array
        public static byte[] GetByteArrayFromInteger(int val) {
            byte[] bytes = new byte[SIZE_OF_WORD];
            // The most significant byte is written first (big-endian). For example, 0x01020304
            // becomes 01 02 03 04.
            for (int i = SIZE_OF_WORD; i > 0; i--) {
                int shift = ((i - 1) * 8);
                byte tmp = (byte) (val >> shift);
                bytes[SIZE_OF_WORD - i] = tmp;
            }
            return bytes;
        }

        // Summary:
        //      Convert a byte array into an integer
        public static int GetIntegerFromByteArray(byte[] buffer) {
            int val = 0;
            for (int i = 0; i < SIZE_OF_WORD; i++) {
                if (buffer.Length > i) {
                    int shift = (((SIZE_OF_WORD - i) - 1) * 8);
                    // Missing bytes in a short buffer count as zero, and the last byte present
                    // keeps its shift instead of becoming the low byte. Callers pass exactly four
                    // bytes.
                    val += buffer[i] << shift;
                }
            }
            return val;
        }

        #endregion

    }
}
