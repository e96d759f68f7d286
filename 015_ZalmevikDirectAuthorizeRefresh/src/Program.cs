/*
 * Console tool that applies the agent's logging level and ignored domains, registers a console
 * handler for unhandled exceptions, then asks the client to refresh the authorization cache. The
 * outcome becomes the process exit code, 0 when the call returns and 1 when it throws.
 */
using System;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Refresh
{
    class Program
    {
        const int SUCCESS = 0;
        const int FAILURE = 1;

        static int Main(string[] args)
        {
            // Initialize logging
            Zalmevik.Cfw.Log.LoggingLevel = AgentSettings.LoggingLevel;
            // Initialize ignored domains
            ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;
            // Handle unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // Do the real work
            try
            {
                // Any exception thrown here is caught below, so only its message is printed and
                // Main returns FAILURE instead of the process crashing.
                Client.RefreshCache();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable refresh the authorization cache: {0}", ex.Message);
                return FAILURE;
            }
            Console.WriteLine("Successfully initiated refresh of authorization cache");
            return SUCCESS;
        }
        
        /// <summary>
        /// This only writes the exception to the console and does not stop the runtime from
        /// terminating the process.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject != null)
            {
                Console.WriteLine("Caught unhandled exception: {0}", e.ExceptionObject);
            }
            else
            {
                Console.WriteLine("Caught unhandled null exception");
            }
        }
    }
}
