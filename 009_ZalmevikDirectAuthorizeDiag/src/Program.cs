/*
 * Fetches a diagnostics snapshot from the agent and prints it to the console. Main sets logging
 * and the domain filter, gets every value in one call through out parameters, then passes them
 * unchanged to a console formatter. Each stage has its own catch that prints one message, and a
 * failed fetch skips the display.
 */
using System;
using System.Collections.Generic;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Client;

namespace Zalmevik.DirectAuthorize.Diag
{
    class Program
    {
        static void Main(string[] args)
        {
            Cfw.Log.LoggingLevel = Cfw.LoggingLevel.LogAll;
            // Set before the query so any forest lookup it triggers uses the agent's
            // ignored-domain list.
            Cfw.DirectoryServices.ActiveDirectory.ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;
            // Registered first so exceptions escaping both try blocks, such as those on other
            // threads, are still printed; the handler does not stop the process from ending.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            string version, computer, joinedDomain, zoneCanonicalName;
            AgentState state;
            DateTime currentUtcTime;
            List<LogonInfoDiagnostics> logonInfo;
            List<SessionDiagnostics> sessions;
            BindingDiagnostics bindingInfo;
            TimeSpan refreshDeviation;
            MfaDiagnostics mfaInfo;

            try
            {
                Client.GetDiagnostics(out version, out computer, out joinedDomain, out zoneCanonicalName, out state, out currentUtcTime, out logonInfo, out sessions, out bindingInfo, out refreshDeviation, out mfaInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to retrieve diagnostic information from DirectAuthorize Agent: {0}", ex.Message);
                // Return is required because the out variables are not definitely assigned once
                // the call throws.
                return;
            }

            try
            {
                new DisplayDiagnostics(Console.Out).Display(version, computer, joinedDomain, zoneCanonicalName, state, currentUtcTime, logonInfo, sessions, bindingInfo, refreshDeviation, mfaInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Problem displaying diagnostic information: {0}", ex.Message);
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject == null)
            {
                Console.WriteLine("Caught unhandled null exception");
            }
            else
            {
                Console.WriteLine("Caught unhandled exception: {0}", e.ExceptionObject);
            }
        }
    }
}
