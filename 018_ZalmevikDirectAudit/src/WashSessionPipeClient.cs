/*
 * Sends desktop-list, desktop-switch and video-audit updates to a pipe server named after a
 * session id, and reads its typed reply. Each static sender builds a client for that session's
 * pipe, connects with a timeout, does one request/reply exchange, and disposes the client when its
 * using block ends. Connect must run before any exchange, because it is what creates the stream.
 * ExchangeMessage writes under a lock, waits until the server has read the bytes, then reads one
 * reply and turns an error reply into an exception. The static senders log failures instead of
 * throwing them to the caller.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Core;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Wash.WashContract;


namespace Zalmevik.DirectAudit
{
    public class WashSessionPipeClient : IDisposable
    {
        /// <summary>
        /// Null until Connect calls CreateClient, and reset to null by Dispose(true); members that
        /// use it directly assume Connect has already run.
        /// </summary>
        private NamedPipeClientStream m_namedPipeClientStream;
        private readonly string m_pipeName;
        /// <summary>
        /// Serializes the write-then-read in ExchangeMessage, so two callers sharing one instance
        /// cannot interleave their requests and replies.
        /// </summary>
        private readonly object m_mutex = new object();
        /// <summary>
        /// Set only by Dispose(bool); ThrowIfDisposed and IsConnected read it.
        /// </summary>
        private bool m_disposed;

        public WashSessionPipeClient(string pipeName)
        {
            m_pipeName = pipeName;
        }

        /// <summary>
        /// Connect to wash session pipe server 
        /// </summary>
        /// <param name="timeout">connect time out</param>
        public void Connect(TimeSpan timeout)
        {
            ThrowIfDisposed();

            //Ensure pipe server has been created, otherwise throw exception
            Log.Verbose("Create wash pipe client");
            // The stream is created before the existence check, so if the check throws, the object
            // still exists for Dispose to release.
            CreateClient();
            Log.Verbose("Connecting to wash pipe server {0} - timeout = {1} seconds", m_pipeName, timeout.TotalSeconds);
            // The same timeout is passed both to this existence check and to the Connect call
            // below.
            if (WindowsApi.NamedPipeDoesNotExist(m_pipeName, timeout))
            {
                throw new Exception(string.Format("Wash named pipe server {0} has not yet been created.", m_pipeName));
            }
            Log.Verbose("Wash named pipe server {0} exists", m_pipeName);
            // The stream's Connect takes whole milliseconds, so a 5-second TimeSpan becomes 5000
            // and any fraction of a millisecond is truncated.
            m_namedPipeClientStream.Connect((int) timeout.TotalMilliseconds);
        }

        private static string GetPipeName(int sessionid)
        {
            // For example, session 3 gives "WashPipe-3"; the server must listen under exactly this
            // name.
            return "WashPipe-" + sessionid;
        }

        /// <summary>
        /// Exchange the session data and reply message with Wash.
        /// </summary>
        /// <param name="request">The request message that send to Wash</param>
        /// <returns>The reply message from Wash</returns>
        private WashSessionMessage ExchangeMessage(WashSessionMessage request)
        {
            Log.Verbose("Sending message to wash: {0}", request);
            // Serializing before taking the lock keeps the lock held only for the pipe I/O.
            byte[] bytes = request.ToByteArray();
            lock (m_mutex)
            {
                m_namedPipeClientStream.Write(bytes, 0, bytes.Length);
                m_namedPipeClientStream.Flush();
                // Blocks until the server has read every byte written, so the reply is read only
                // after the request has been consumed.
                m_namedPipeClientStream.WaitForPipeDrain();
                // Reading the reply inside the same lock keeps this reply paired with this
                // request.
                WashSessionMessage reply = WashSessionMessage.DeserializeMessage(m_namedPipeClientStream);
                Log.Verbose("Received reply from wash: {0}", reply);

                // An error reply becomes an exception carrying only its short message; its detail
                // goes to the log alone.
                var errorReply = reply as WashSessionErrorReply;
                if (errorReply != null)
                {
                    Log.Error(SafeFormat.Format("Wash returned error '{0}'.  Details: {1}", errorReply.ShortMessage, errorReply.Detail));
                    throw new Exception(errorReply.ShortMessage);
                }

                return reply;
            }
        }

        /// <summary>
        /// Converts every DesktopInfo value into DesktopData (the dictionary keys are ignored) and
        /// sends them in one update request. An empty dictionary sends an empty list. Returns true
        /// only when the reply is a DesktopInfoUpdateWashReply; that reply's ErrorCode is logged
        /// but does not change the result.
        /// </summary>
        public static bool SendDesktopInfo(int sessionId, Dictionary<Guid, DesktopInfo> desktopInfoList, TimeSpan timeout)
        {
            try
            {
                Log.Verbose("sessionId = {0} connection timeout = {1} seconds", sessionId, timeout.TotalSeconds);
                // The using block disposes the pipe after the single exchange, even when an
                // exception is thrown.
                using (var washSessionClient = new WashSessionPipeClient(GetPipeName(sessionId)))
                {
                    washSessionClient.Connect(timeout);
                    Log.Verbose("Connected to wash pipe server - sessionId = {0}", sessionId);

                    var desktopInfosRequest = new DesktopInfoUpdateWashRequest { Desktops = new List<DesktopData>() };

                    foreach (var desktopinfo in desktopInfoList.Values)
                    {
                        desktopInfosRequest.Desktops.Add(desktopinfo.GetDesktopData());
                    }

                    Log.Verbose("Sending DesktopList to wash pipe server - sessionId = {0}", sessionId);
                    var message = washSessionClient.ExchangeMessage(desktopInfosRequest);
                    // Any other reply type is treated as a failure; error replies have already
                    // thrown inside ExchangeMessage.
                    var reply = message as DesktopInfoUpdateWashReply;
                    if (reply == null)
                    {
                        throw new Exception(SafeFormat.Format("Unexpected reply: {0} - sessionId = {1}", message, sessionId));
                    }
                    Log.Verbose("DesktopList sent to wash pipe server - sessionId = {0} Error Code = {1}", sessionId , reply.ErrorCode.ToString());
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure path ends here and yields false: a missing pipe, a connect
                // timeout, an error reply or an unexpected reply type.
                Log.Error("Exception - sessionId = {0} error: {1}", sessionId, ex.Message);
            }
                return false;
        }

        /// <summary>
        /// Follows the same connect, exchange and check flow as SendDesktopInfo, but sends a single
        /// desktop and expects a DesktopSwitchWashReply.
        /// </summary>
        public static bool SendDesktopSwitchInfo(int sessionId, DesktopInfo desktop, TimeSpan timeout)
        {
            try
            {
                Log.Verbose("sessionId = {0}, connection timeout = {1} seconds", sessionId, timeout.TotalSeconds);
                using (var washSessionClient = new WashSessionPipeClient(GetPipeName(sessionId)))
                {
                    washSessionClient.Connect(timeout);
                    Log.Verbose("Connected to wash pipe server - sessionId = {0}", sessionId);

                    var desktopInfoRequest = new DesktopSwitchWashRequest { Desktop = desktop.GetDesktopData() };

                    Log.Verbose("Sending DesktopInfo to wash pipe server - sessionId = {0}", sessionId);
                    var message = washSessionClient.ExchangeMessage(desktopInfoRequest);
                    var reply = message as DesktopSwitchWashReply;
                    if (reply == null)
                    {
                        throw new Exception(SafeFormat.Format("Unexpected reply: {0} - sessionId = {1}", message, sessionId));
                    }
                    Log.Verbose("DesktopInfo sent to wash pipe server - sessionId = {0}", sessionId);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception - sessionId = {0} error: {1}", sessionId, ex.Message);
            }
                return false;
        }

        /// <summary>
        /// Send the videoAudit status for this session to the Wash Process.
        /// </summary>
        /// <param name="sessionId">[IN] current session ID.</param>
        /// <param name="videoAudit">[IN] The current video audit status for this session.</param>
        /// <param name="timeout">[IN] Timeout for connecting to the pipe.</param>
        internal static void SendVideoAuditInfo(int sessionId, bool videoAudit, TimeSpan timeout)
        {
            try
            {
                Log.Verbose("sessionId={0} videoAudit={1} connection timeout={2} seconds", sessionId, videoAudit, timeout.TotalSeconds);

                using (WashSessionPipeClient washSessionClient = new WashSessionPipeClient(GetPipeName(sessionId)))
                {
                    washSessionClient.Connect(timeout);
                    Log.Verbose("Connected to wash pipe server - sessionId={0}", sessionId);

                    VideoAuditUpdateWashRequest washRequest = new VideoAuditUpdateWashRequest();
                    washRequest.videoAudit = videoAudit;

                    Log.Verbose("Sending videoAudit:{0} to wash pipe server - sessionId={1}", videoAudit, sessionId);

                    var message = washSessionClient.ExchangeMessage(washRequest);
                    var reply = message as VideoAuditUpdateWashReply;

                    if (reply == null)
                    {
                        throw new Exception(SafeFormat.Format("Unexpected reply: {0} - sessionId = {1}", message, sessionId));
                    }

                    Log.Verbose("VideoAudit:{0} sent to sessionId={1}", videoAudit, sessionId);
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Exception - sessionId={0} error:{1}", sessionId, ex.Message);
            }
        }

        /// <summary>
        /// Writes a serialized message without reading any reply and without taking m_mutex.
        /// Connect must have run first, otherwise the null stream throws a NullReferenceException
        /// inside WriteData.
        /// </summary>
        public void SendReply(WashSessionMessage reply)
        {
            ThrowIfDisposed();
            byte[] bytes = reply.ToByteArray();
            WriteData(bytes);
        }

        /// <summary>
        /// Disposing is final: after this call, ThrowIfDisposed makes any later Connect throw, so
        /// this instance cannot reconnect.
        /// </summary>
        public void Disconnect()
        {
            Dispose();
        }

        /// <summary>
        /// Check whether the client is connected
        /// </summary>
        public bool IsConnected()
        {
            // Returns false before Connect, after Dispose, or once the stream reports it is no
            // longer connected.
            return (!m_disposed && m_namedPipeClientStream != null && m_namedPipeClientStream.IsConnected);
        }

        #region IDisposable

        public void Dispose()
        {
            Log.Verbose("Disposing the WashSessionPipeClient ");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer only marks the object as disposed; it does not touch the stream, because
        /// another managed object may already have been finalized at that point.
        /// </summary>
        ~WashSessionPipeClient()
        {
            Dispose(false);
        }

        private void CreateClient()
        {
            // "." means the local machine. The Identification level lets the helper identify this
            // service but not act under its identity.
            m_namedPipeClientStream = new NamedPipeClientStream(".", m_pipeName, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification);
        }

        /// <summary>
        /// Does the same write, flush and drain as ExchangeMessage, but stops there without waiting
        /// for a reply.
        /// </summary>
        private void WriteData(byte[] data)
        {
            m_namedPipeClientStream.Write(data, 0, data.Length);
            m_namedPipeClientStream.Flush();
            m_namedPipeClientStream.WaitForPipeDrain();
        }
        private void ThrowIfDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("SessionServer");
            }
        }

        /// <summary>
        /// A second call does nothing because m_disposed is already true. Only the disposing path
        /// (true) releases the stream; the finalizer path just sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Release managed resources
                    if (m_namedPipeClientStream != null)
                    {
                        m_namedPipeClientStream.Dispose();
                        // Setting the field to null makes IsConnected return false even if the
                        // flag were checked after it.
                        m_namedPipeClientStream = null;
                    }
                }

                m_disposed = true;
            }
        }
        #endregion
    }
}
