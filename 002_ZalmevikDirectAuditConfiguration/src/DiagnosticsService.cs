using System.ServiceProcess;
using System.Threading;

namespace Zalmevik.DirectAudit.Configuration
{
    /// <summary>
    /// The diagnostics service: each start writes one diagnostic report (with the start
    /// parameters as RunDiag's arguments), then the service stops.
    /// </summary>
    public class DiagnosticsService : ServiceBase
    {
        public DiagnosticsService()
        {
            ServiceName = "DirectAuditDiagnostics";
            CanStop = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            new Thread(() =>
            {
                try
                {
                    Program.RunDiag(args);
                }
                finally
                {
                    Stop();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
