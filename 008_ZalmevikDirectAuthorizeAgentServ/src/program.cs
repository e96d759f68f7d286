using System;
using System.Diagnostics;
using System.ServiceProcess;

using System.Resources;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Mfa;
using System.Security.Principal;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    static class Program
    {
        static void Main(string[] args)
        {
            Cfw.Arguments arguments = new Cfw.Arguments(args, null);
            // Console mode is chosen only by the presence of the console switch, whatever its
            // value.
            bool isConsoleMode = arguments["console"] != null;

            if (!isConsoleMode)
            {
                //
                // Disable Assert UI for long running services. We don't want to
                // show the dialog box if an assertion has occurred since the
                // service will deadlock with the dialog box open.
                //
                foreach (TraceListener listener in Debug.Listeners)
                {
                    DefaultTraceListener defaultListener =
                        listener as DefaultTraceListener;
                    if (defaultListener != null)
                    {
                        defaultListener.AssertUiEnabled = false;
                    }
                }

                // If we are not in the console mode, run as a service
                ServiceBase[] servicesToRun = new ServiceBase[]
                { new AgentService() };
                // Blocks until the service stops, and only succeeds when started by the Service
                // Control Manager.
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                AgentServer server = new AgentServer();
                // The full argument list, console switch included, goes to the server.
                server.Start(args);

                //
                // Wait for any key press to stop the interactive program
                //
                Console.WriteLine("Hit <cr> to stop the service.");
                Console.ReadLine();

                server.Stop();

                Console.WriteLine("Hit <cr> to exit.");
                // Keeps the window open so output from shutdown can still be read.
                Console.ReadLine();
            }
        }
    }
}
