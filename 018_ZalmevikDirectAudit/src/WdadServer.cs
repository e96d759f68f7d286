/*
 * Runs the agent's named-pipe endpoint. Start creates a Cfw.PipeServer that carries a
 * LocalSystem-only access rule and calls HandleClientConnection for each client, and Stop disposes
 * it. Each connection first reads one byte and then loops. In each pass it deserializes a
 * WdadMessage, hands it to the shared Wdad instance's ProcessMessage and writes the serialized
 * reply back, until the client disconnects or closes the stream.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.ServiceProcess;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Security.Permissions;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Vegas.Common;
using Zalmevik.DirectAudit.AuditDatabase;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.Dz;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Wash.WashContract;

namespace Zalmevik.DirectAudit
{
	class WdadServer
	{
		private Cfw.PipeServer m_pipeServer;
		private readonly byte[] m_agentProcessIdBytes;
		private Wdad m_wdad;

		class IdentityReader
		{
			public WindowsIdentity Identity 
			{
				get;
				private set;
			}
			public void GetIdentity()
			{
				Identity = WindowsIdentity.GetCurrent(false);
			}
		}  // end of class IdentityReader

		public WdadServer(Wdad wdad)
		{
			m_wdad = wdad;
			m_agentProcessIdBytes = BitConverter.GetBytes(Process.GetCurrentProcess().Id);
		}

		public void Start()
		{
			StartListeners();
		}

		public void Stop()
		{
			StopListeners();
		}

		#region services: Listeners
		private void StartListeners()
		{
			Log.Verbose("Starting named pipe listeners, Pipe Name {0}",
				AgentSettings.PipeName);
			// The only access rule added grants LocalSystem full control, so no other account gets
			// an allow entry on the pipe.
			PipeSecurity ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(
				new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                 PipeAccessRights.FullControl, 
				 AccessControlType.Allow));
			// The listener count comes from AgentSettings, and HandleClientConnection is the
			// per-connection callback.
			m_pipeServer = new Cfw.PipeServer(AgentSettings.PipeName, AgentSettings.NamedPipeListenerCount, HandleClientConnection, ps);
		}

		private void StopListeners()
		{
			Log.Verbose("Stopping named pipe listeners");
			// The null check lets Stop run before Start, or twice, without failing, and clearing
			// the field turns later calls into no-ops.
			if (m_pipeServer != null)
			{
				m_pipeServer.Dispose();
				m_pipeServer = null;
			}
		}

		private void HandleClientConnection(NamedPipeServerStream namedPipeServerStream)
		{
			try
			{
				// wait on reading data
				namedPipeServerStream.ReadByte();
				Log.Verbose("Read the Authenication byte");
				while (namedPipeServerStream.IsConnected)
				{
					Log.Verbose("pipe is OK");

					WdadMessage messageReceived;
					try
					{
						messageReceived =
							WdadMessage.DeserializeMessage(namedPipeServerStream);
					}
					catch (EndOfStreamException)
					{
						Log.Verbose("Endo stream message");
						// This means the client closed.
						break;
					}

					Log.Verbose("Processing message");

			   // Replies go out strictly one per request, in order, on the same stream.
			   WdadMessage reply = m_wdad.ProcessMessage(messageReceived);
			   WriteData(namedPipeServerStream, reply.ToByteArray());

					Log.Verbose("Processing the request completed");
				}

				if (m_wdad.CurrentState == AgentState.Stopped)
				{
					// We are in the process of exiting agent. We don't care about the exception now.
					return;
				}
			}
			catch (ThreadAbortException abortException)
			{
				if (m_wdad.CurrentState == AgentState.Stopped)
				{
					// We are in the process of exiting agent. We don't care about the exception now.
					Log.Verbose("Got unexpected exception on connection: {0}", abortException);
				}
				else
				{
					Log.Verbose("Thread stopping processing of requests");
				}
			}
			catch (Exception ex)
			{
				Log.Verbose("Got exception on connection: {0}", ex);
			}
		}

		private void WriteData(NamedPipeServerStream namedPipeServerStream, byte[] data)
		{
			Log.Verbose("Sending {0} bytes", data.Length);
			namedPipeServerStream.Write(data, 0, data.Length);
			namedPipeServerStream.Flush();
			// Blocks until the client has read every byte of the reply before the next request is
			// read.
			namedPipeServerStream.WaitForPipeDrain();
		}
		#endregion
	}
}
