/*
 * Acts as a named-pipe client on the local machine that sends a fixed one-byte handshake and then
 * exchanges session messages. Callers read a request with ReceiveRequest, pass it to
 * ProcessMessage, which hands it to a SessionCore, and write the answer back with SendReply. One
 * of the Connect overloads must run first, because receiving and sending use the stream that
 * Connect creates. Disposing, directly or through Disconnect, releases both the SessionCore and
 * the pipe and cannot be undone.
 */
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Core;

using System;
using System.IO.Pipes;
using System.Security.Principal;

namespace Zalmevik.DirectAuthorize.Session.Process
{
    public class SessionServer : IDisposable
    {
        private NamedPipeClientStream m_namedPipeClientStream = null;
        private string m_pipeName;
        private SessionCore m_sessionCore;
        private bool m_disposed = false;
        public SessionServer(string pipeName)
        {
            m_pipeName = pipeName;
            m_sessionCore = new SessionCore();
        }
        public void Connect()
        {
            ThrowIfDisposed();
            CreateClient();
            Log.Verbose("Connecting to dzagent");
            // The timeout comes from AgentSettings. If the server does not accept in time, Connect
            // throws before Authenticate runs.
            m_namedPipeClientStream.Connect((int)AgentSettings.DzSessionConnectTimeout.TotalMilliseconds);
            Authenticate();
        }
        public void Connect(TimeSpan timeout)
        {
            ThrowIfDisposed();
            CreateClient();
            Log.Verbose("Connecting to dzagent");
            // This fails fast with a descriptive exception when the helper reports that no pipe
            // exists, rather than waiting out the connect timeout.
            if (WindowsApi.NamedPipeDoesNotExist(this.m_pipeName, timeout))
            {
                throw new Exception(string.Format("Named pipe server {0} has not yet been created.", this.m_pipeName));
            }
            m_namedPipeClientStream.Connect((int)timeout.TotalMilliseconds);
            Authenticate();
        }
        public DirectAuthorize.Session.Common.SessionMessage ReceiveRequest()
        {
            ThrowIfDisposed();
            // This blocks on the pipe until DeserializeMessage has read a full message.
            var request = DirectAuthorize.Session.Common.SessionMessage.DeserializeMessage(m_namedPipeClientStream);
            return request;
        }
        public DirectAuthorize.Session.Common.SessionMessage ProcessMessage(DirectAuthorize.Session.Common.SessionMessage request)
        {
            // This only delegates to SessionCore and does not touch the pipe.
            return m_sessionCore.ProcessMessage(request);
        }
        public void SendReply(DirectAuthorize.Session.Common.SessionMessage reply)
        {
            ThrowIfDisposed();
            var data = reply.ToByteArray();
            WriteData(data);
        }
        /// <summary>
        /// Because this disposes the object, a later Connect throws ObjectDisposedException instead
        /// of reconnecting.
        /// </summary>
        public void Disconnect()
        {
            Dispose();
        }
        public bool IsConnected()
        {
            // The checks short-circuit in order, so IsConnected is never read on a null stream.
            return (!m_disposed && (m_namedPipeClientStream != null) && m_namedPipeClientStream.IsConnected);
        }
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~SessionServer()
        {
            Dispose(false);
        }
        #endregion
        #region Internal Members
        private void CreateClient()
        {
            string serverName = ".";

            // The "." server name means the local machine, and Impersonation lets the server act
            // as this client's identity.
            m_namedPipeClientStream = new NamedPipeClientStream(serverName, m_pipeName,
                                                                PipeDirection.InOut,
                                                                PipeOptions.None,
                                                                TokenImpersonationLevel.Impersonation);
        }
        private void Authenticate()
        {
            byte[] data = new byte[] { 0x25 };
            WriteData(data);
        }
        private void WriteData(byte[] data)
        {
            m_namedPipeClientStream.Write(data, 0, data.Length);
            m_namedPipeClientStream.Flush();
            // After flushing, this blocks until the server has read every written byte.
            m_namedPipeClientStream.WaitForPipeDrain();
        }
        private void ThrowIfDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException("SessionServer");
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // A finalizer call passes false and skips the managed objects, which may already
                // have been finalized.
                if (disposing)
                {
                    m_sessionCore.Dispose();

                    if (m_namedPipeClientStream != null)
                    {
                        m_namedPipeClientStream.Dispose();
                        m_namedPipeClientStream = null;
                    }
                }

                // This is set in both paths, so any later Dispose call does nothing.
                m_disposed = true;
            }
        }
        #endregion
    }
}
