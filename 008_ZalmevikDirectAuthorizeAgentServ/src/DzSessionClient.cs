using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Session.Common;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// Used in dzagent to communicate with dzsession process.
    /// The process is created when this object is constructed and is stopped when it is disposed.
    /// </summary>
    internal class DzSessionClient : IDisposable
    {
        private const string DZ_SESSION_EXE = "dzsession.exe";                

        private NamedPipeServerStream m_namedPipeServerStream;
        private int m_sessionId;
        private string m_pipeName;
        private bool m_disposed = false;
        private readonly object m_mutex = new object();

        private static readonly SecurityIdentifier SystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        /// <summary>
        /// Constructor - creates dzsession process and connection
        /// </summary>        
        public DzSessionClient(int sessionId)
        {
            m_sessionId = sessionId;
            // One pipe name per session, e.g. session 3 gives "dzsession-3".
            m_pipeName = SafeFormat.Format("dzsession-{0}", sessionId);
            // Only one server instance is allowed per name, so this fails for a session whose pipe
            // still exists.
            m_namedPipeServerStream = CreateNamedPipeServerStream();

            try
            {
                // The executable is resolved against the process's current working directory.
                string dzsessionExePath = Path.Combine( System.Environment.CurrentDirectory, DZ_SESSION_EXE );
                // The exe name is repeated as the first argument after the quoted path, followed
                // by the pipe name dzsession has to open.
                string dzsessionCmdLine = SafeFormat.Format( "\"{0}\" {1} {2}", dzsessionExePath, DZ_SESSION_EXE, m_pipeName );

                Log.Verbose( "Starting dzsession with command line '{0}'", dzsessionCmdLine );
                ProcessCreator2.Start( ProcessCreator2.ProcessType.InSession, (uint)sessionId, dzsessionCmdLine );

                Log.Verbose( "Created process, waiting for connection" );

                // A WaitForConnection() call without support for cancellation may potentially lead to an aimless
                // thread.  Therefore, do the connect on its own thread and with a timeout.
                Exception waitException = null;
                // On timeout this thread stays blocked in WaitForConnection; the catch below
                // disposes the stream it is waiting on.
                Thread t = new Thread( () =>
                {
                    try
                    {
                        m_namedPipeServerStream.WaitForConnection();
                        Log.Verbose( "dzsession connected" );
                    }
                    catch ( Exception e )
                    {
                        Log.Verbose( "Unable to accept a connection from dzsession: {0}", e );
                        // Written on the worker thread and read only after Join has returned true,
                        // so the write is visible to the caller.
                        waitException = e;
                    }
                } );

                t.Start();
                bool haveConnected = t.Join( AgentSettings.DzSessionAcceptTimeout );
                if ( !haveConnected )
                    throw new Exception( "Timed out waiting for dzsession to connect" );

                if ( waitException != null )
                    throw waitException;

                // dzsession will write the first byte to ensure that the pipe is working. Unless its there the creation will be blocked
                byte[] buf = new byte[1];
                // This read has no timeout: the constructor blocks until dzsession sends its first
                // byte, whose value is ignored.
                m_namedPipeServerStream.Read( buf, 0, buf.Length );
            }
            catch ( System.Exception )
            {
                // The pipe is disposed before rethrowing, because no caller gets an object to
                // Dispose when the constructor fails.
                m_namedPipeServerStream.Dispose();                
                throw;
            }
        }

        /// <summary>
        /// Creates a new desktop
        /// </summary>        
        public void CreateDesktop( string desktopName, string elevatedUserSid, RoleReference localRoleReference, System.Collections.Generic.List<RoleReference> networkRoleReferences )
        {
            // Every public call checks this first; after Dispose the pipe is null and would
            // otherwise fail with a NullReferenceException.
            ThrowIfDisposed();            

            CreateDesktopRequest request = new CreateDesktopRequest
            {
                DesktopName = desktopName,
                ElevatedUserSid = elevatedUserSid,
                LocalRoleReference = localRoleReference,
                NetworkRoleReferences = networkRoleReferences
            };

            SessionMessage reply = ExchangeMessage(request);
            if (!(reply is CreateDesktopReply))
                throw new Exception( SafeFormat.Format( "Unexpected reply: {0}", reply ) );

            Log.Verbose( "Created desktop {0}", desktopName );
        }

        /// <summary>
        /// Deletes a desktop (and all related processes).
        /// </summary>
        public bool DeleteDesktop( string desktopName, bool force, int clientProcessId )
        {
            ThrowIfDisposed();

            DeleteDesktopRequest request = new DeleteDesktopRequest
            {
                DesktopName = desktopName,
                Force = force,
                ClientProcessId = clientProcessId
            };

            SessionMessage reply = ExchangeMessage(request);
            if (!(reply is DeleteDesktopReply))
                throw new Exception( SafeFormat.Format( "Unexpected reply: {0}", reply ) );

            Log.Verbose( "Deleted desktop {0}", desktopName );
            // dzsession reporting failure comes back as false, not an exception; only
            // SessionErrorReply and wrong reply types throw.
            return ((DeleteDesktopReply)reply).Succeeded;
        }

        /// <summary>
        /// Deletes all desktops (and all related processes).
        /// </summary>
        public void DeleteAllDesktops()
        {
            ThrowIfDisposed();
            DeleteAllDesktopsRequest request = new DeleteAllDesktopsRequest();
            try
            {
                SessionMessage reply = ExchangeMessage(request);
                if (!(reply is DeleteAllDesktopsReply))
                    throw new Exception( SafeFormat.Format( "Unexpected reply: {0}", reply ) );
            }
            // It is OK if dzsession is already gone because that is what we want to accomplish anyway here.
            catch (IOException)
            {
                Log.Verbose( "Unable to send message to dzsession - it may already exited" );
            }

            Log.Verbose( "Delete all desktops done" );
        }

        /// <summary>
        /// Switches to the desktop and locks the workstation.
        /// </summary>
        public void SwitchToDesktop( string desktopName )
        {
            ThrowIfDisposed();
            SwitchToDesktopRequest request = new SwitchToDesktopRequest
            {
                DesktopName = desktopName
            };

            SessionMessage reply = ExchangeMessage(request);
            if (!(reply is SwitchToDesktopReply))
                throw new Exception( SafeFormat.Format( "Unexpected reply: {0}", reply ) );
            Log.Verbose( "Switch to desktop done" );
        }

        /// <summary>
        /// Returns a list of desktop names in the current window station dzsession is running on.
        /// Its name will have in "dzsession\" prefix, just like "WinSta0\Default" version.
        /// </summary>
        public System.Collections.Generic.List<string> GetDesktops()
        {
            ThrowIfDisposed();

            GetDesktopsRequest request = new GetDesktopsRequest();
            SessionMessage reply = ExchangeMessage(request);
            if (!(reply is GetDesktopsReply))
                throw new Exception( SafeFormat.Format( "Unexpected reply: {0}", reply ) );

            Log.Verbose( "Get desktops done" );

            return ((GetDesktopsReply)reply).Desktops;
        }

        /// <summary>
        /// retrieves the desktop name the thread is on
        /// </summary>
        public string GetDesktopName( int threadId )
        {
            ThrowIfDisposed();
            GetDesktopNameRequest request = new GetDesktopNameRequest
            {
                ThreadId = threadId
            };

            SessionMessage reply = ExchangeMessage(request);
            if (!(reply is GetDesktopNameReply))
                throw new Exception( SafeFormat.Format( "Unexpected reply: {0}", reply ) );
            Log.Verbose( "Get desktop name done" );

            return ((GetDesktopNameReply)reply).DesktopName;
        }

        /// <summary>
        /// Sends a message to dzsession process.
        /// </summary>
        private SessionMessage ExchangeMessage(SessionMessage request)
        {
            Log.Verbose( "Sending message to dzsession: {0}", request );

            // Serialization happens outside the lock, so only the pipe exchange itself is
            // serialized.
            byte[] tx = request.ToByteArray();

            // Make this single-threaded
            lock (m_mutex)
            {
                // Write and read stay under one lock because the pipe carries strictly one request
                // then one reply; concurrent callers would otherwise take each other's replies.
                m_namedPipeServerStream.Write( tx, 0, tx.Length );
                m_namedPipeServerStream.Flush();

                // Blocks until a complete reply arrives, with no timeout, while still holding the
                // lock.
                SessionMessage reply = SessionMessage.DeserializeMessage(m_namedPipeServerStream);
                Log.Verbose( "Received reply from dzsession: {0}", reply );

                SessionErrorReply errorReply = reply as SessionErrorReply;
                if (errorReply != null)
                {
                    Log.Error( "dzsession returned error '{0}'.  Details: {1}", errorReply.ShortMessage, errorReply.Detail );
                    // Only ShortMessage reaches the caller; Detail is kept in the log.
                    throw new Exception( errorReply.ShortMessage );
                }

                return reply;
            }

        }

        /// <summary>
        /// Dispose this DzSessionClient, thus terminating the dzsession associated with it
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~DzSessionClient()
        {
            // Only marks the object disposed: the pipe and dzsession are not touched from the
            // finalizer thread.
            Dispose( false );
        }

        /// <summary>
        /// This function throws an ObjectDisposedException if this DzSessionClient has been disposed
        /// </summary>
        private void ThrowIfDisposed()
        {
            if ( m_disposed )
                throw new ObjectDisposedException( "DzSessionClient" );
        }

        /// <summary>
        /// Dispose this object
        /// </summary>
        /// <param name="disposing">True to release managed objects, false otherwise</param>
        protected virtual void Dispose( bool disposing )
        {
            if ( !m_disposed )
            {
                if ( disposing )
                {
                    // Exit travels over the pipe, so it must be sent before the stream is
                    // disposed. StopDzSession swallows every exception, so disposal always
                    // completes.
                    StopDzSession();

                    if ( m_namedPipeServerStream != null )
                    {
                        m_namedPipeServerStream.Dispose();
                        m_namedPipeServerStream = null;
                    }
                }

                // Set on both paths, which makes repeated Dispose calls no-ops.
                m_disposed = true;
            }
        }

        /// <summary>
        /// Stop dzsession by sending an Exit message to it.
        /// </summary>
        private void StopDzSession()
        {
            try
            {
                ExitRequest request = new ExitRequest();
                SessionMessage reply;
                try
                {
                    reply = ExchangeMessage( request );
                }
                catch ( IOException )
                {
                    // if the dzsession process isn't there already, then all is good; exit here.
                    Log.Verbose( "Unable to stop dzsession - assume already exited" );
                    // An IOException means the pipe is already broken, taken as dzsession having
                    // exited; other failures are logged by the outer catch.
                    return;
                }

                if (!(reply is ExitReply))
                {
                    Log.Error( "Unexpected reply when stopping dzsession: {0}", reply );
                }
            }
            catch (Exception e)
            {
                Log.Error( "Problem stopping dzsession: {0}", e );
            }
        }

        private NamedPipeServerStream CreateNamedPipeServerStream()
        {
            // By default, the named pipe is readable/writable by the owner (SYSTEM), administrators and
            // anonymous accounts. ACL this down to just the owner (SYSTEM).
            PipeSecurity pipeSecurity = new PipeSecurity();
            // Only SYSTEM gets an allow rule, so dzsession must run as SYSTEM to connect.
            pipeSecurity.AddAccessRule( new PipeAccessRule( SystemSid, PipeAccessRights.FullControl, AccessControlType.Allow ) );

            // One server instance per name. Byte mode gives no message boundaries, so
            // DeserializeMessage must find each reply's end from the stream contents. In and out
            // buffers are one byte each.
            NamedPipeServerStream namedPipeServerStream = new NamedPipeServerStream(
                                                                                    m_pipeName,
                                                                                    PipeDirection.InOut,
                                                                                    1,                      // maxnamedPipeServerInstances
                                                                                    PipeTransmissionMode.Byte,
                                                                                    PipeOptions.Asynchronous,
                                                                                    1,                      // outBufferSize
                                                                                    1,                      // inBufferSize
                                                                                    pipeSecurity,
                                                                                    HandleInheritability.Inheritable,
                                                                                    PipeAccessRights.ChangePermissions);
            return namedPipeServerStream;
        }
    }
}
