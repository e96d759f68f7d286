using System;
using System.Collections.Generic;
using System.IO.Pipes;
using Microsoft.Win32;
using Zalmevik.DirectAudit.Common.Logic;

namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// The authorization agent's client of wdad: one connection a request on wdad's pipe (one
    /// handshake byte, then the request and its reply framed as WdadMessage writes them).
    /// </summary>
    public static class WdadClient
    {
        private static readonly TimeSpan RunningCheckTimeout = TimeSpan.FromSeconds(1);

        public static void UpdateAuditState(List<SessionAuditInfo> sessions, TimeSpan timeout)
        {
            Exchange(new UpdateAuditStateRequest { Sessions = sessions }, timeout);
        }

        public static void SwitchDesktop(int sessionId, string desktopName, Guid desktopGuid, TimeSpan timeout)
        {
            Exchange(new SwitchDesktopRequest { SessionId = sessionId, DesktopName = desktopName, DesktopGuid = desktopGuid }, timeout);
        }

        /// <summary>
        /// Whether the wdad service is installed on this computer.
        /// </summary>
        public static bool IsWadaInstalled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wdad"))
                return key != null;
        }

        /// <summary>
        /// Whether wdad answers on its pipe and reports itself running.
        /// </summary>
        public static bool IsWdadRunning()
        {
            try
            {
                return ((IsWdadRunningReply)Exchange(new IsWdadRunningRequest(), RunningCheckTimeout)).IsRunning;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        private static WdadMessage Exchange(WdadMessage request, TimeSpan timeout)
        {
            using (var pipe = new NamedPipeClientStream(".", AgentSettings.PipeName, PipeDirection.InOut))
            {
                pipe.Connect((int)timeout.TotalMilliseconds);
                pipe.WriteByte(0);
                var data = request.ToByteArray();
                pipe.Write(data, 0, data.Length);
                pipe.Flush();
                var reply = WdadMessage.DeserializeMessage(pipe);
                var error = reply as WdadErrorReply;
                if (error != null)
                    throw new Exception(error.Message);
                return reply;
            }
        }
    }
}
