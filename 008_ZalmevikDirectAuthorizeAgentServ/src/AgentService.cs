/*
 * Windows service host for AgentServer. The constructor sets the working directory to the
 * executable's folder and builds the server. OnStart first tries to bring the log service to
 * Running, waiting up to 30 seconds for each step, and then starts the agent server even if that
 * fails. Because CanStop is false, the agent stops only on system shutdown or after the ordered
 * custom-command sequence in OnCustomCommand, and session events are passed on to the server.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public class AgentService : ServiceBase
    {
        /// <summary>
        /// Together these form the ordered code sequence that OnCustomCommand expects; the first
        /// one is also the start state.
        /// </summary>
        private const int SECRET_NUM_1 = 0xff;
        private const int SECRET_NUM_2 = 0x80;
        private const int SECRET_NUM_3 = 0xc8;

        private readonly AgentServer m_agentServer;

        /// <summary>
        /// The next code that advances the sequence; each matching command moves it on by one step.
        /// </summary>
        private int m_expectedStopCmd = SECRET_NUM_1; /* initial secret */

        private IContainer components = null;

        public AgentService()
        {
            InitializeComponent();
            ServiceName = DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT;
            // Relative paths then resolve against the executable's folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            m_agentServer = new AgentServer();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // A failure here only writes a warning; m_agentServer.Start runs either way.
                using (var sc = new ServiceController(LogSettings.ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.StopPending)
                    {
                        // Lets a stop that is in progress finish, so the service can be started
                        // again below.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                    }
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                    }
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                }
            }
            catch (InvalidOperationException exception)
            {
                // ServiceController raises this, for example, when no service with that name is
                // installed.
                Zalmevik.Cfw.Event.Warning("Auto-start of {0} service skipped. {1}", LogSettings.ServiceName, exception.Message);
            }
            catch (Exception exception)
            {
                Zalmevik.Cfw.Event.Warning("Failed to start {0} service. {1}", LogSettings.ServiceName, exception.Message);
            }

            m_agentServer.Start(args);
        }

        protected override void OnShutdown()
        {
            m_agentServer.Stop();
        }

        /// <summary>
        /// A command that does not match is ignored and keeps the progress made so far, so first,
        /// unrelated, second, third still stops the service. On the third match the state is reset
        /// to the first code before the agent and the service stop.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            // NOTE: this is a 'secret handshake' to stop the service !

            /* 'command' is the service command code sent, must match secret value */
            if (command == m_expectedStopCmd)
            {
                switch (m_expectedStopCmd)
                {
                    case SECRET_NUM_1:
                        m_expectedStopCmd = SECRET_NUM_2;
                        break;
                    case SECRET_NUM_2:
                        m_expectedStopCmd = SECRET_NUM_3;
                        break;
                    case SECRET_NUM_3:
                        m_expectedStopCmd = SECRET_NUM_1;
                        m_agentServer.Stop();
                        this.Stop();
                        break;
                    default:
                        m_expectedStopCmd = SECRET_NUM_1;
                        break;
                }
            }
        }

        protected override void OnSessionChange(SessionChangeDescription sessionChangeDescription)
        {
            m_agentServer.SessionChange(sessionChangeDescription);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && null != components)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
            this.CanStop = false;
            this.ServiceName = DirectoryNames.DIRECTAUTHORIZE_SERVICE_AGENT;
        }
        #endregion
    }
}
