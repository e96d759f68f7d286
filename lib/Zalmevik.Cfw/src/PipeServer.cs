using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Serves a named pipe with a fixed number of listener threads; each accepted connection is
    /// handed to the handler on its listener's thread and closed when the handler returns.
    /// </summary>
    public class PipeServer : IDisposable
    {
        private readonly string m_pipeName;
        private readonly Action<NamedPipeServerStream> m_handler;
        private readonly PipeSecurity m_security;
        private readonly List<NamedPipeServerStream> m_streams = new List<NamedPipeServerStream>();
        private volatile bool m_disposed;

        public PipeServer(string pipeName, int listenerCount, Action<NamedPipeServerStream> handler, PipeSecurity security)
        {
            m_pipeName = pipeName;
            m_handler = handler;
            m_security = security;
            for (int i = 0; i < listenerCount; i++)
            {
                new Thread(Listen) { IsBackground = true, Name = "PipeServer " + pipeName }.Start();
            }
        }

        private NamedPipeServerStream CreateStream()
        {
            try
            {
                return new NamedPipeServerStream(m_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, m_security);
            }
            catch (PlatformNotSupportedException)
            {
                // Pipe access rules exist on Windows only; elsewhere the pipe is served without them.
                Log.Verbose("Pipe security is not supported here; pipe {0} is created without it", m_pipeName);
                return new NamedPipeServerStream(m_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            }
        }

        private void Listen()
        {
            while (!m_disposed)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = CreateStream();
                    lock (m_streams)
                    {
                        m_streams.Add(stream);
                    }
                    stream.WaitForConnection();
                    m_handler(stream);
                }
                catch (Exception e)
                {
                    if (!m_disposed)
                    {
                        Log.Verbose("Pipe {0} listener error: {1}", m_pipeName, e.Message);
                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        lock (m_streams)
                        {
                            m_streams.Remove(stream);
                        }
                        stream.Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            m_disposed = true;
            lock (m_streams)
            {
                foreach (NamedPipeServerStream stream in m_streams)
                {
                    stream.Dispose();
                }
                m_streams.Clear();
            }
        }
    }
}
