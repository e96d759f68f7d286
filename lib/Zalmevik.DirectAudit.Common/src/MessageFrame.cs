using System;
using System.IO;
using System.Text;

namespace Zalmevik.DirectAudit.Common
{
    /// <summary>
    /// How the agent's pipe messages travel: a 32-bit type code, a 32-bit payload length, then
    /// the payload written with BinaryWriter (little-endian numbers, UTF-8 strings).
    /// </summary>
    internal static class MessageFrame
    {
        public static byte[] ToByteArray(int typeCode, Action<BinaryWriter> writePayload)
        {
            MemoryStream payload = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(payload, Encoding.UTF8))
            {
                writePayload(writer);
            }
            byte[] body = payload.ToArray();
            byte[] frame = new byte[8 + body.Length];
            BitConverter.GetBytes(typeCode).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            return frame;
        }

        /// <summary>
        /// Reads one frame. EndOfStreamException when the stream ends, before or inside it.
        /// </summary>
        public static BinaryReader Read(Stream stream, out int typeCode)
        {
            byte[] header = ReadExactly(stream, 8);
            typeCode = BitConverter.ToInt32(header, 0);
            int length = BitConverter.ToInt32(header, 4);
            if (length < 0)
            {
                throw new InvalidDataException("Negative message length");
            }
            return new BinaryReader(new MemoryStream(ReadExactly(stream, length)), Encoding.UTF8);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Strings are written with a presence flag, so null comes back as null.
        /// </summary>
        public static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        public static string ReadString(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
