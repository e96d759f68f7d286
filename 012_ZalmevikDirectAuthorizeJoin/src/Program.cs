/*
 * Joins this host to a directory zone from the command line, or prints the agent's version. Main
 * sends logging to a mailslot listener and applies agent settings. It then parses options through
 * GetArgs into the static g_ fields and either reads the product version of dzagent.exe or calls
 * JoinZone. JoinZone remembers the previously configured zone, asks ChangeZone to join, and tells
 * the running agent over its named pipe when the host had no earlier zone. Every failure goes
 * through Error, which sets g_failed so Main exits with 1 instead of 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Core;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Client;

namespace Zalmevik.DirectAuthorize.Join {
   internal class Program {
      private static bool g_showVersion = false;
      private static bool g_force = false;
      private static bool g_self = false;
      private static string g_server = null;
      private static string g_zone = null;
      /// <summary>
      /// Set only by Error; Main reads it once at the end to choose the exit code.
      /// </summary>
      private static bool g_failed = false;
      private const int SUCCESS = 0;
      private const int ERROR = 1;

      private static int Main(string[] args) {
         MailSlotTraceListener mailslotTraceListener;

         // Registered before argument parsing so the command-line trace and any later errors also
         // reach the mailslot.
         mailslotTraceListener = new MailSlotTraceListener("dzjoin", "ZALMEVIK_DIRECTAUTHORIZE");
         Log.Listeners.Add(mailslotTraceListener);
         Log.LoggingLevel = AgentSettings.LoggingLevel;
         ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;

         // The handler only prints the exception, and the runtime still ends the process once it
         // returns.
         AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

         Log.Verbose("dzjoin command line args: {0}", string.Join(" ", args));

         try {
            GetArgs(args.ToList());
         } catch (ArgumentException ex) {
            // GetArgs throws with an empty message for an unknown option, so in that case only the
            // usage text is shown.
            if (!string.IsNullOrEmpty(ex.Message)) {
               Console.WriteLine(ex.Message);
            }

            Usage();
            return ERROR;
         }

         if (g_showVersion) {
            string exePath;
            Version version;
            string versionStr;

            // Looks up the agent executable in the same directory as the running assembly, not
            // this tool's own file version.
            exePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "dzagent.exe");
            try {
               versionStr = ExtendedFileInfo.GetVersionInfo(exePath).ProductVersion;
               if (Version.TryParse(versionStr, out version)) {
                  Console.WriteLine("{0}.{1}.{2}-{3}", version.Major, version.Minor, version.Build, version.Revision);
               } else {
                  Console.WriteLine("{0}", versionStr);
               }
            } catch (FileNotFoundException) {
               // Only a missing file is caught here, and Error makes the process exit with ERROR.
               Error("Cannot the agent from '{0}'", exePath);
            }
         } else {
            JoinZone();
         }

         // ERROR is returned when the version lookup or the join reported an error.
         return g_failed ? ERROR : SUCCESS;
      }

      private static void JoinZone() {
         ChangeZone changeZone;

         ClientAudit.Load();
         changeZone = new ChangeZone();
         // Null when no zone is configured; this decides further down whether the agent is told
         // about a new join.
         changeZone.OldZoneGuid = !string.IsNullOrEmpty(AgentSettings.Zone) ? new AdGuid(AgentSettings.Zone) : null;
         changeZone.IsForceJoin = g_force;

         // Checking to see if the host is already joined to a zone is no
         // longer valid because of the new precreate support. If a client
         // has already joined, but not complete setup, it won't know it is
         // a precreated zone.
         
         try {
            // When only /s was given, g_zone is still null and is passed through as is.
            if (changeZone.JoinZone(g_zone, g_server) == ChangeZoneResult.Success) {
               string msg;

               Console.WriteLine("Successfully join to the zone");

               // Best-effort check for a logon role assignment
               if (!g_force && changeZone.MayNeedRoleAssignment(g_server)) {
                  Console.WriteLine("Warning: Domain Admins group has not been assigned to a logon role in this zone.");
                  Console.WriteLine("No user would be able to logon if there is no other logon role assigned.");
               }

               if (changeZone.OldZoneGuid == null) {
                  // This host is not yet joined to a zone, try connecting the agent
                  // and notify it about joining to a new zone
                  if (!WindowsApi.NamedPipeDoesNotExist(Client.PipeName, AgentSettings.ConnectAgentTimeout)) {
                     msg = Client.NotifyChangeZone(ZoneChangeType.Joined);
                     // A non-empty reply is treated as a warning: it is always logged, and printed
                     // unless /f was given.
                     if (!string.IsNullOrEmpty(msg)) {
                        if (!g_force) {
                           Console.WriteLine(msg);
                        }
                        Log.Warning(msg);
                     }
                  } else {
                     Log.Warning("Unable to contact the DirectAuthorize agent.");
                  }
               }
            } else {
               Error("Failed to join to the zone.");
            }
         } catch (Exception ex) {
            Error("Failed to join to the zone {0}.\nReason: {1}", g_zone, ex.Message);
         }

         // Reached after both success and failure, because the try above catches every Exception.
         ClientAudit.Unload();
      }

      private static void GetArgs(IList<string> args) {
         List<Option> opts;

         opts = new List<Option>();
         // Each entry gives the option name, whether it takes a value, and the code that GetOption
         // returns for it.
         opts.Add(new Option("c", Argument.Required, 'c'));
         opts.Add(new Option("f", Argument.None, 'f'));
         opts.Add(new Option("v", Argument.None, 'v'));
         opts.Add(new Option("z", Argument.Required, 'z'));
         opts.Add(new Option("s", Argument.None, 's'));

         GetOptLib lib = new GetOptLib(args, opts, true);

         int opt;
         string optarg = null;
         // GetOption returns -1 once all options are consumed, and fills optarg for options that
         // take a value.
         while ((opt = lib.GetOption(ref optarg)) != -1) {
            switch (opt) {
               case (int)'f':
                  g_force = true;
                  break;
               case (int)'v':
                  g_showVersion = true;
                  break;
               case (int)'c':
                  if (optarg == null) {
                     // args[lib.Optind - 1] is the token just consumed, so the message quotes what
                     // the user typed.
                     throw new ArgumentException(string.Format("Invalid option - '{0}'\n", args[lib.Optind - 1]));
                  }
                  g_server = optarg.Trim();
                  break;
               case (int)'z':
                  if (optarg == null) {
                     throw new ArgumentException(string.Format("Invalid option - '{0}'\n", args[lib.Optind - 1]));
                  }
                  g_zone = optarg.Trim();
                  break;
               case (int)'s':
                  g_self = true;
                  break;
               // The empty message makes Main print only the usage text.
               case '?':
                  throw new ArgumentException("");
               case (int)'\0':
                  // A '\0' code carries the unrecognised text in optarg, which is echoed back.
                  throw new ArgumentException(string.Format("Invalid option - '{0}'\n", optarg));
            }
         }

         // A zone is required unless /s or /v is given, so "dzjoin /f" alone fails with "Please
         // specify a zone."
         if (string.IsNullOrEmpty(g_zone) && !g_self && !g_showVersion) {
            throw new ArgumentException("Please specify a zone.");
         }
      }

      private static void Usage() {
         Console.WriteLine("Usage: dzjoin [/c <domain controller>] [/f] {/z <zonename> | /s | /v}");
         Console.WriteLine("");
         Console.WriteLine("/c      Specify a perferred domain controller to connect to.");
         Console.WriteLine("/f      Supress any warning.");
         Console.WriteLine("/v      Show the agent version.");
         Console.WriteLine("/z      Specify the zonename for the zone to join to.");
         Console.WriteLine("        If the zonename is not unique, please use the canonical name instead.");
         Console.WriteLine("/s      Join to the zone contains existing setup for this client. The client");
         Console.WriteLine("        must have already precreated in the zone or had previously joined to");
         Console.WriteLine("        the zone but remotely left in a disconnected situation.");
      }

      /// <summary>
      /// Logs and prints the same formatted text, and marks the run as failed for the exit code.
      /// </summary>
      private static void Error(string format, params object[] args) {
         g_failed = true;
         Log.Error(format, args);
         Console.WriteLine(string.Format(format, args));
      }

      private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
         // ExceptionObject is typed as object and may hold a non-Exception value, so null is
         // reported separately.
         if (e.ExceptionObject == null) {
            Console.WriteLine("Caught unhandled null exception");
         } else {
            Console.WriteLine("Caught unhandled exception: {0}", e.ExceptionObject);
         }
      }
   }
}
