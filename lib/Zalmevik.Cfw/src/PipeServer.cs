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

        /// <summary>
        /// One instance of the pipe, with the access rules where the platform takes them.
        /// </summary>
        public static NamedPipeServerStream CreateStream(string pipeName, int maxInstances, PipeSecurity security)
        {
            try
            {
                // Mono refuses the rules only after taking one of the pipe's instances, which it
                // gives back at the next garbage collection: off Windows they are not offered.
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances,
                    PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, Environment.OSVersion.Platform == PlatformID.Win32NT ? security : null);
            }
            catch (PlatformNotSupportedException)
            {
                // A platform that refuses pipe access rules gets the pipe without them.
                Log.Verbose("Pipe security is not supported here; pipe {0} is created without it", pipeName);
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances);
            }
        }

        private void Listen()
        {
            while (!m_disposed)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = CreateStream(m_pipeName, NamedPipeServerStream.MaxAllowedServerInstances, m_security);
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
