using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Diagnostics;
using Zalmevik.Cfw;
using Zalmevik.DirectAudit.AuditDatabase;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.Dz;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Wash.WashContract;

namespace Zalmevik.DirectAudit
{
	static class Program
	{
		/// <summary>
		/// Entry point of the Wdad agent. This is used for debugging purpose.
		/// For production, the Wdad agent should run as a service.
		/// </summary>
		/// <param name="args">
		/// arguments to initialize Wdad agent. If "debug" is in arg, Wdad agent
		/// will run in console mode. Otherwise Wdad agent will run in service mode.
		/// </param>
		static void Main(string[] args)
		{
			Arguments arguments = new Arguments(args);
			// Any value for the "debug" key, even an empty one, selects console mode; only an
			// absent key gives service mode.
			bool runAsConsoleApp = arguments["debug"] != null;

			if (!runAsConsoleApp)
			{
                // Make sure that the DefaultTraceListener won't show an assert
                // dialog, since a service has no user to see it.
                foreach (TraceListener traceListener in Debug.Listeners)
                {
                    // Only the default listener raises the assert dialog; other listeners are left
                    // as they are.
                    if (traceListener is DefaultTraceListener)
                    {
                        ((DefaultTraceListener)traceListener).AssertUiEnabled = false;
                    }
				}
				// Blocks until the service control manager ends the service, so nothing after this
				// runs in service mode.
				ServiceBase.Run(new ServiceBase[] { new WdadService() });
			}
			else
			{
				// Console mode runs the agent directly, without WdadService, so custom commands
				// and session changes never arrive.
				Wdad wdad = new Wdad();
				wdad.Start();
				Console.WriteLine("Hit <cr> to stop service.");
				Console.ReadLine();
				wdad.Stop();
				Console.WriteLine("Hit <cr> to exit.");
				Console.ReadLine();
			}
		}
	}
}
