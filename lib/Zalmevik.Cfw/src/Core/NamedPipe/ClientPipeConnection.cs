using System;
using System.IO;
using System.IO.Pipes;

namespace Zalmevik.Cfw.Core.NamedPipe
{
    /// <summary>
    /// The client end of a local named pipe. Connect gives up with a TimeoutException after
    /// ConnectTimeout; write errors come as NamedPipeIOException.
    /// </summary>
    public class ClientPipeConnection : IDisposable
    {
        /// <summary>
        /// Connect passes this as whole milliseconds (10000) and throws TimeoutException when no
        /// server accepts in that time.
        /// </summary>
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

        private readonly string m_pipeName;
        private NamedPipeClientStream m_stream;

        public ClientPipeConnection(string pipeName)
        {
            m_pipeName = pipeName;
        }

        public void Connect()
        {
            // "." is the local machine. Each Connect call creates a new stream.
            m_stream = new NamedPipeClientStream(".", m_pipeName, PipeDirection.InOut);
            m_stream.Connect((int)ConnectTimeout.TotalMilliseconds);
        }

        public void WriteBytes(byte[] data)
        {
            try
            {
                m_stream.Write(data, 0, data.Length);
                // Flush makes the bytes reach the pipe before WriteBytes returns.
                m_stream.Flush();
            }
            catch (IOException e)
            {
                throw new NamedPipeIOException(SafeFormat.Format("Write to pipe {0} failed", m_pipeName), e);
            }
            catch (InvalidOperationException e)
            {
                // The stream throws InvalidOperationException when it is not connected or the
                // server side has gone.
                throw new NamedPipeIOException(SafeFormat.Format("Pipe {0} is not connected", m_pipeName), e);
            }
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_stream != null)
            {
                m_stream.Dispose();
                // Clearing the field makes a second Dispose or Close do nothing.
                m_stream = null;
            }
        }
    }
}
