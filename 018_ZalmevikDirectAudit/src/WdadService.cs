/*
 * Hosts the agent as the Windows service "wdad": OnStart creates and starts a Wdad, session
 * changes are forwarded to it, and system shutdown stops it. Because CanStop is false, the service
 * control manager cannot stop it normally. OnCustomCommand stops it instead, once commands 255,
 * 128 and 200 arrive in that order.
 */
using System.ComponentModel;
using System.ServiceProcess;
using Zalmevik.Cfw;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Wash.WashContract;

namespace Zalmevik.DirectAudit
{
	public interface IWdadModule
	{
		/// <summary>
		/// OnStart handle the agent startup process. Some time consuming job _should_ be
		/// handled in seperate thread rather then in this method.
		/// </summary>
		void OnStart();
		void OnStop();
		void OnSessionChange(SessionChangeDescription changeDescription);
		WashSessionMessageData OnDesktopInfoChange(WashSessionMessageData desktopListUpdateRequest);

		string PausedForDiskSpaceMessage
		{
			get;
		}

		void UpdateAuditedUsers(object sender, AuditNoAuditListUpdatedEventArgs e);
		void DiskSpaceCheckUpdate(object sender, DiskSpaceCheckUpdateEventArgs e);
		void VideoAuditChange(bool videoAudit);
	}

	enum ModuleTyes : int
	{
		EAuditTrail = 0,
		EWash = 1,
	}

	public class WdadService : ServiceBase
	{
		/// <summary>
		/// Holds the next custom command that advances the stop sequence, starting at 255.
		/// </summary>
		private int m_expectedStopCmd = 0xff;
		private Wdad m_wdad;
		private IContainer components;

		public WdadService()
		{
			InitializeComponent();
			this.AutoLog = false;
		}

		/// <summary>
		/// m_wdad is assigned only here, so OnShutdown and OnSessionChange depend on OnStart having
		/// run first.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			m_wdad = new Wdad();
			m_wdad.Start();
		}

		protected override void OnShutdown()
		{
			Log.Trace("WdadService::OnShutdown() entered");
			m_wdad.Stop();
			base.OnShutdown();
			Log.Trace("WdadService::OnShutdown() exited");
		}

		protected override void OnCustomCommand(int command)
		{
			// A non-matching command is ignored and leaves the expected value unchanged, so 255,
			// 5, 128, 200 still stops the service.
			if (command == m_expectedStopCmd)
			{
				switch(m_expectedStopCmd)
				{
				case 0x80:
					m_expectedStopCmd = 200;
					break;
				case 200:
					// Resetting to 255 means any later stop needs the full three-command sequence
					// again.
					m_expectedStopCmd = 255;
					m_wdad.Stop();
					this.Stop();
					break;
				case 255:
					m_expectedStopCmd = 0x80;
					break;
				default:
					m_expectedStopCmd = 255;
					break;
				}
			}
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			m_wdad.TSSessionHandler(changeDescription);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.CanHandleSessionChangeEvent = true;
			this.CanStop = false;
			this.CanShutdown = true;
			this.ServiceName = "wdad";
		}
	}
}
