using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using System.IO;

namespace Zalmevik.DirectAuthorize.Dump
{
    /// <summary>
    /// Dump the contents of the dzagent cache, either from the instance of dzagent running or from files on disk.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Successful exit value.
        /// </summary>
        private const int SUCCESS = 0;

        /// <summary>
        /// Error exit value.
        /// </summary>
        private const int ERROR = 1;

        /// <summary>
        /// Heading to use for SID information.
        /// </summary>
        private const string SidHeading = "SID's";

        /// <summary>
        /// Heading to use for SAM name information.
        /// </summary>
        private const string NameHeading = "Names";

        /// <summary>
        /// Heading to use for assignee information.
        /// </summary>
        private const string AssigneeHeading = "Assignee Distinguished Names";

        /// <summary>
        /// Heading to use for assignments in the local zone hierarchy.
        /// </summary>
        private const string LocalAssignmentsHeading = "Assignments in Zone Hierarchy";

        /// <summary>
        /// Heading to use for SID assignment information.
        /// </summary>
        private const string SidAssignmentsHeading = "SID Assignments";

        /// <summary>
        /// Heading to use for role information.
        /// </summary>
        private const string RoleDefinitionsHeading = "Role Definitions";

        /// <summary>
        /// Heading to use for right information.
        /// </summary>
        private const string RightsHeading = "Rights";

        /// <summary>
        /// Heading to use for access token information.
        /// </summary>
        private const string AccessTokensHeading = "Access Token Information";

        /// <summary>
        /// Heading to use for zone hierarchy information.
        /// </summary>
        private const string ZoneHierarchyHeading = "Zone Hierarchy";

        /// <summary>
        /// Heading to use for recent logon information.
        /// </summary>
        private const string RecentLogonsHeading = "Recent Logons";

        /// <summary>
        /// Text to use for the 'Last Logon' field.
        /// </summary>
        private const string LastLogonText = "Last Logon";


        #region Text for output headings.

        /// <summary>
        /// Text to use for the 'Parent Zone' field.
        /// </summary>
        private const string ParentZoneHandleText = "Parent Zone";

        /// <summary>
        /// Text to use for the 'Tenant' field.
        /// </summary>
        private const string TenantText = "Tenant";

        #endregion

        #region Text for output standard values.

        /// <summary>
        /// Text to use in output when there are no assignments.
        /// </summary>
        private const string NoAssignmentsText = "No assignments";

        /// <summary>
        /// Text to use in output for SAM names.
        /// </summary>
        private const string SamNameText = "SAM Name";

        /// <summary>
        /// Text to use in output for messages.
        /// </summary>
        private const string ShortMessageText = "Cached Negative";

        /// <summary>
        /// Text to use in output for detail messages.
        /// </summary>
        private const string DetailText = "Negative Detail";

        /// <summary>
        /// Text to use in output for cached entry flags.
        /// </summary>
        private const string HasValueText = "Has Value";

        /// <summary>
        /// Text to use in output for age flags.
        /// </summary>
        private const string AgeText = "Age";

        /// <summary>
        /// Text to use in output for write flags.
        /// </summary>
        private const string WriteLockedText = "Write Locked";

        /// <summary>
        /// Text to use in output for SIDs.
        /// </summary>
        private const string SidText = "SID";

        /// <summary>
        /// Text to use in output for zone handles.
        /// </summary>
        private const string ZoneHandleText = "Zone DN";

        /// <summary>
        /// Text to use in output for SID is group flags.
        /// </summary>
        private const string SidIsGroupText = "Assignee is Group";

        /// <summary>
        /// Text to use in output for local assignment flags.
        /// </summary>
        private const string SidIsLocalText = "Assignee is Local";

        /// <summary>
        /// Text to use in output for start times.
        /// </summary>
        private const string StartTimeText = "Effective";

        /// <summary>
        /// Text to use in output for end times.
        /// </summary>
        private const string EndTimeText = "Expires";

        /// <summary>
        /// Text to use in output for role handles.
        /// </summary>
        private const string RoleHandleText = "Role";

        /// <summary>
        /// Text to use in output for canonical names.
        /// </summary>
        private const string CanonicalNameText = "Location";

        /// <summary>
        /// Text to use in output for zone canonical names.
        /// </summary>
        private const string ZoneCanonicalNameText = "Zone Location";

        /// <summary>
        /// Text to use in output when SAM information is not available.
        /// </summary>
        private const string SamNotAvailableText = "SAM not Available";

        /// <summary>
        /// Text to use in output for immediate start times.
        /// </summary>
        private const string ImmediateText = "Immediate";

        /// <summary>
        /// Text to use in output for non-existant end times.
        /// </summary>
        private const string NeverText = "Never";

        /// <summary>
        /// Text to use in output for assignment scope.
        /// </summary>
        private const string ScopeText = "Scope";

        /// <summary>
        /// Text to use in output for assignment scoped to a given host.
        /// </summary>
        private const string ComputerText = "Computer";

        /// <summary>
        /// Text to use in output for assignment scoped to a computer role.
        /// </summary>
        private const string ComputerRoleText = "Computer Role";

        /// <summary>
        /// Text to use in output for the group of a computer role.
        /// </summary>
        private const string GroupUpnText = "Role Group";

        /// <summary>
        /// Text to use for the description of a zone, role or a right.
        /// </summary>
        private const string DescriptionText = "Description";

        /// <summary>
        /// Text to use in output for assignment scoped to a given zone.
        /// </summary>
        private const string ZoneText = "Zone";

        /// <summary>
        /// Text to use for the rescue right field.
        /// </summary>
        private const string RescueRightText = "Rescue Right";

        /// <summary>
        /// Text to use for the right type field.
        /// </summary>
        private const string RightTypeText = "Type";

        /// <summary>
        /// Text to use for the right priority field.
        /// </summary>
        private const string PriorityText = "Priority";

        /// <summary>
        /// Text to use for the right 'Run As' field.
        /// </summary>
        private const string RunAsText = "Run As";

        /// <summary>
        /// Text to use for the application right 'Application' field.
        /// </summary>
        private const string ApplicationText = "Application";

        /// <summary>
        /// Text to use for the application right 'Path' field.
        /// </summary>
        private const string PathText = "Path";

        /// <summary>
        /// Text to use for the application right 'Arguments' field.
        /// </summary>
        private const string ArgumentsText = "Arguments";

        /// <summary>
        /// Text to use for the application right 'Match Case' field.
        /// </summary>
        private const string MatchCaseText = "Match Case";

        /// <summary>
        /// Text to use for the application right 'Password Required' field.
        /// </summary>
        private const string PasswordRequiredText = "Require Authentication";

        /// <summary>
        /// Text to use for the application right 'Application Filter' field.
        /// </summary>
        private const string ApplicationFilterText = "Application Filter";

        /// <summary>
        /// Text to use for the application right 'Application Source' field.
        /// </summary>
        private const string ApplicationSourceText = "Application Source";

        /// <summary>
        /// Text to use for the access token 'Session ID' field.
        /// </summary>
        private const string SessionIdText = "Session ID";

        /// <summary>
        /// Text to use for the access token 'Group SID'S' field.
        /// </summary>
        private const string GroupSidsText = "Groups";

        /// <summary>
        /// Text to use for the access token 'Owner' field.
        /// </summary>
        private const string OwnerText = "Owner";

        /// <summary>
        /// Text to use for the access token 'Primary Group' field.
        /// </summary>
        private const string PrimaryGroupText = "Primary Group";

        /// <summary>
        /// Text to use for the access token 'Default Dacl' field.
        /// </summary>
        private const string DefaultDaclText = "DACL Length";

        /// <summary>
        /// Text to use for the role 'Available Times' field.
        /// </summary>
        private const string AvailableTimesText = "Available Times";

        /// <summary>
        /// Text to use for the role 'Permited Logon' field.
        /// </summary>
        private const string PermittedLogonText = "Logon Permitted";

        /// <summary>
        /// Text to use for the role 'Audit Requested' field.
        /// </summary>
        private const string AuditRequestedText = "Audit Requested";

        /// <summary>
        /// Text to use for the role 'Audit Required' field.
        /// </summary>
        private const string AuditRequiredText = "Audit Required";

        /// <summary>
        /// Text to use for the role 'Has Network Rights' field.
        /// </summary>
        private const string HasNetworkRightsText = "Has Network Rights";

        /// <summary>
        /// Text to use for the role 'Role' field.
        /// </summary>
        private const string RoleReferenceText = "Role";

        /// <summary>
        /// Text to use instead of group SID for all AD accounts virtual SID.
        /// </summary>
        private const string AllAdAccountsText = "All Active Directory Accounts";

        /// <summary>
        /// Text to use instead of group SID for all local users virtual SID.
        /// </summary>
        private const string AllLocalUsersText = "All Local Windows Accounts";

        /// <summary>
        /// Text for assignment SELF but with additional groups.
        /// </summary>
        private const string SelfWithGroupsText = "Self with Added Groups:";

        /// <summary>
        /// Text to use for the right 'Right' name field.
        /// </summary>
        private const string RightReferenceText = "Right Name";

        /// <summary>
        /// Text to use for the role 'Rights' field.
        /// </summary>
        private const string RightsText = "Rights";

        /// <summary>
        /// Text to use for the role assignment 'Assignee DN' field.
        /// </summary>
        private const string AssigneeHandleText = "Assignee DN";

        /// <summary>
        /// Tokens to use for splitting DNs (Distinguished Names)
        /// </summary>
        private const string SplitDn = ",";

        /// <summary>
        /// Tokens to use for splitting CNs (Canonical Names)
        /// </summary>
        private const string SplitCn = "/";

        /// <summary>
        /// Text to use when no value is available.
        /// </summary>
        private const string None = "None";

        #endregion


        #region Member variables

        /// <summary>
        /// True if SID's are to be displayed, false if not.
        /// </summary>
        private static bool g_displaySids;

        /// <summary>
        /// True if names are to be displayed, false if not.
        /// </summary>
        private static bool g_displayNames;

        /// <summary>
        /// True if assignees are to be displayed, false if not.
        /// </summary>
        private static bool g_displayAssignees;

        /// <summary>
        /// True if assignments in the zone hierarchy are to be displayed, false if not.
        /// </summary>
        private static bool g_displayLocalAssignments;

        /// <summary>
        /// True if SID assignments are to be displayed, false if not.
        /// </summary>
        private static bool g_displaySidAssignments;

        /// <summary>
        /// True if roles are to be displayed, false if not.
        /// </summary>
        private static bool g_displayRoles;

        /// <summary>
        /// True if rights are to be displayed, false if not.
        /// </summary>
        private static bool g_displayRights;

        /// <summary>
        /// True if access tokens are to be displayed, false if not.
        /// </summary>
        private static bool g_displayAccessTokens;

        /// <summary>
        /// True if zone hierarchy is to be displayed, false if not.
        /// </summary>
        private static bool g_displayZoneHierarchy;

        /// <summary>
        /// True if recent logons are to be displayed, false if not.
        /// </summary>
        private static bool g_displayRecentLogons;

        /// <summary>
        /// Directory to dump cached files from, null for none.
        /// </summary>
        private static string g_cacheDirectory;

        /// <summary>
        /// Width of the screen, null for none.
        /// </summary>
        private static int? g_screenWidth;

        /// <summary>
        /// Collection of SAM name values for SID's.
        /// </summary>
        private static Dictionary<SerializableSid, SamName> g_samNames = new Dictionary<SerializableSid, SamName>();

        #endregion

        #region Entry points

        /// <summary>
        /// Main entry point for the dzagent dump program.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        /// <returns>Exit code.</returns>
        static int Main(string[] args)
        {
            // So that we can dump debug log files for problem diagnosis
            Log.LoggingLevel = LoggingLevel.LogAll;

            // Report unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                // Parsing sets only the static display flags, the cache directory and the screen
                // width; any ArgumentException from it ends the run with the usage text and ERROR
                // before any output is written.
                GetArgs(args.ToList());
            }
            catch (ArgumentException ex)
            {
                // An empty message is how the '?' option signals a plain usage request, so nothing
                // is printed ahead of the usage text in that case.
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    Console.WriteLine(ex.Message);
                }
                Usage();
                return ERROR;
            }

            // If none specified we display them all
            if (!(g_displaySids || g_displayNames || g_displayAssignees || g_displayLocalAssignments ||
                g_displaySidAssignments || g_displayRoles || g_displayRights || g_displayAccessTokens ||
                g_displayZoneHierarchy || g_displayRecentLogons))
            {
                // When no section flag was given, every section is turned on, so an argument list
                // holding only /d or /w still dumps everything.
                g_displaySids = true;
                g_displayNames = true;
                g_displayAssignees = true;
                g_displayLocalAssignments = true;
                g_displaySidAssignments = true;
                g_displayRoles = true;
                g_displayRights = true;
                g_displayAccessTokens = true;
                g_displayZoneHierarchy = true;
                g_displayRecentLogons = true;
            }

            // Create an output writer
            ConsoleWriter output = new ConsoleWriter(Console.Out, g_screenWidth.HasValue ? g_screenWidth.Value : 80, 3);

            // Dump cache from the agent
            if (g_cacheDirectory == null)
            {
                // A null cache directory means /d was never given, so the data comes from the
                // running agent rather than from files on disk.
                try
                {
                    LiveDump(output);
                }
                catch (Exception ex)
                {
                    // A failure while dumping from the agent is reported on the console and ends
                    // the run with ERROR.
                    Console.WriteLine("Unable to dump cache information from dzagent: {0}", GetException(ex));
                    return ERROR;
                }
            }
            else
            {
                try
                {
                    // An empty string means /d was given with no path; GetArgs maps a missing or
                    // empty /d argument to string.Empty, which keeps it apart from null.
                    if (g_cacheDirectory == string.Empty)
                    {
                        // See if the agent is currently running
                        // to see if we can access the locked files directly
                        if (Client.IsDzAgentRunning())
                        {
                            // The default cache files are held locked by a running agent, so the
                            // disk dump stops here instead of failing partway through.
                            Console.WriteLine("dzagent currently has the cache files locked");
                            return ERROR;
                        }

                        // Use the default cache location
                        g_cacheDirectory = AgentSettings.CacheDirectory;
                    }
                    else
                    {
                        // Ensure the cache directory exists
                        if (!Directory.Exists(g_cacheDirectory))
                        {
                            // A directory given explicitly with /d must already exist; it is never
                            // created.
                            Console.WriteLine("Specified cache directory doesn't exist");
                            return ERROR;
                        }
                    }

                    // By this point the directory is either the agent's default cache location or
                    // an existing path given with /d.
                    DiskDump(output, g_cacheDirectory);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to dump cache information from disk: {0}", GetException(ex));
                    return ERROR;
                }
            }

            // SUCCESS is returned even when single sections reported problems, because each
            // section catches its own exceptions and writes them to the console.
            return SUCCESS;


        }

        #endregion

        #region Helpers

        /// <summary>
        /// Convert a string to an integer.
        /// </summary>
        /// <param name="str">Potential int.</param>
        /// <returns>The integer, or null if the string is not a valid integer.</returns>
        private static int? GetIntFromStr(string str)
        {
            // Returns null for text that is not a number or falls outside the Int32 range.
            // Convert.ToInt32 of a null string gives 0 instead of throwing, but the /w handler
            // checks for null before calling this.
            int? ret;

            try
            {
                ret = Convert.ToInt32(str);
            }
            catch (FormatException)
            {
                ret = null;
            }
            catch (OverflowException)
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Parse the command line of arguments.
        /// </summary>
        /// <param name="args">Collection of command line arguments.</param>
        private static void GetArgs(IList<string> args)
        {
#pragma warning disable 642
            // Each option maps its name to a character code, and GetOption returns that code. Only
            // /d takes an optional argument, and only /w needs one.
            List<Option> options = new List<Option>();
            options.Add(new Option("d", Argument.Optional, 'd'));
            options.Add(new Option("w", Argument.Required, 'w'));
            options.Add(new Option("s", Argument.None, 's'));
            options.Add(new Option("n", Argument.None, 'n'));
            options.Add(new Option("g", Argument.None, 'g'));
            options.Add(new Option("l", Argument.None, 'l'));
            options.Add(new Option("a", Argument.None, 'a'));
            options.Add(new Option("r", Argument.None, 'r'));
            options.Add(new Option("i", Argument.None, 'i'));
            options.Add(new Option("t", Argument.None, 't'));
            options.Add(new Option("z", Argument.None, 'z'));
            options.Add(new Option("u", Argument.None, 'u'));
            GetOptLib getOptLib = new GetOptLib(args, options, true);
            int option;
            string optarg = null;
            // GetOption returns -1 once every argument has been read.
            while ((option = getOptLib.GetOption(ref optarg)) != -1)
            {
                switch (option)
                {
                    // A return of 0 means an unknown option; optarg then holds the text that was
                    // not recognised.
                    case 0:
                        throw new ArgumentException(string.Format("Invalid option - '{0}'\n", optarg));
                    case 's':
                        {
                            g_displaySids = true;
                        }
                        break;
                    case 'n':
                        {
                            g_displayNames = true;
                        }
                        break;
                    case 'g':
                        {
                            g_displayAssignees = true;
                        }
                        break;
                    case 'l':
                        {
                            g_displayLocalAssignments = true;
                        }
                        break;
                    case 'a':
                        {
                            g_displaySidAssignments = true;
                        }
                        break;
                    case 'r':
                        {
                            g_displayRoles = true;
                        }
                        break;
                    case 'i':
                        {
                            g_displayRights = true;
                        }
                        break;
                    case 't':
                        {
                            g_displayAccessTokens = true;
                        }
                        break;
                    case 'z':
                        {
                            g_displayZoneHierarchy = true;
                        }
                        break;
                    case 'u':
                        {
                            g_displayRecentLogons = true;
                        }
                        break;
                    case 'd':
                        {
                            // /d with no argument is stored as string.Empty and not null, so Main
                            // reads it as "use the default cache location" and not "read from the
                            // live agent".
                            g_cacheDirectory = string.IsNullOrEmpty(optarg) ? string.Empty : optarg;
                        }
                        break;
                    case 'w':
                        {
                            // If the required argument is missing, the message shows the argument
                            // most recently consumed, the one at Optind - 1.
                            if (optarg == null)
                            {
                                throw new ArgumentException(string.Format("Invalid option - '{0}'\n", args[getOptLib.Optind - 1]));
                            }
                            g_screenWidth = GetIntFromStr(optarg);
                            if (!g_screenWidth.HasValue)
                            {
                                throw new ArgumentException(string.Format("Invalid screen width '{0}'", optarg));
                            }
                            // A width of 0 is turned into Int32.MaxValue, which gives an unlimited
                            // line length and so turns word wrap off. Negative widths are not
                            // checked here and are passed on as given.
                            if (g_screenWidth == 0)
                            {
                                g_screenWidth = Int32.MaxValue;
                            }
                        }
                        break;
                    case '?':
                        // The empty message makes Main print only the usage text, with no error
                        // line above it.
                        throw new ArgumentException(string.Empty);
                }
            }
        }

        /// <summary>
        /// Display usage information.
        /// </summary>
        private static void Usage()
        {
            // The default width shown here, 80, has to match the value Main passes to
            // ConsoleWriter.
            Console.WriteLine("Usage: dzdump [/d [<directory-path>] ] [/w=<screen-width>]");
            Console.WriteLine("     [/s] [/n] [/g] [/l] [/a] [/r] [/i] [/t] [/z] [/u]");
            Console.WriteLine("With no arguments, dump the dzagent in-memory cache.");
            Console.WriteLine("/d      dump cache files from the default location.");
            Console.WriteLine("/d=<directory-path>     dump cache files from specified location.");
            Console.WriteLine("/w=<screen-width>       use the specified width for word-wrap rather than the");
            Console.WriteLine("                        default of {0}.  /w=0 disables word wrap.", 80);
            Console.WriteLine("/s      display SID mappings.");
            Console.WriteLine("/n      display name mappings.");
            Console.WriteLine("/g      display assignee mappings.");
            Console.WriteLine("/l      display assignments in the joined zone hierarchy.");
            Console.WriteLine("/a      display assignments for SID's.");
            Console.WriteLine("/r      display role definitions.");
            Console.WriteLine("/i      display right definitions.");
            Console.WriteLine("/t      display access token information.");
            Console.WriteLine("/z      display zone hierarchy.");
            Console.WriteLine("/u      display recent user logons.");
            Console.WriteLine("        Without any specific display options, display all information.");
        }

        #endregion

        #region Dump


        /// <summary>
        /// Perform a dump of the live cache from the currently running dzagent instance.
        /// </summary>
        /// <param name="output">The console writer to use for output.</param>
        private static void LiveDump(ConsoleWriter output)
        {
            // Retrieve information from the agent
            List<CacheEntryInfo<SamName>> sidCacheEntries;
            List<CacheEntryInfo<SerializableSid>> nameCacheEntries;
            List<CacheEntryInfo<Assignee>> assigneeCacheEntries;
            List<RoleAssignmentList> localAssignmentCacheEntries;
            List<CacheEntryInfo<RoleAssignmentList>> assignmentCacheEntries;
            List<CacheEntryInfo<RoleDefinition>> roleCacheEntries;
            List<CacheEntryInfo<Right>> rightCacheEntries;
            List<CacheEntryInfo<AccessTokenInfo>> authzInfoCacheEntries;
            List<Zone> zoneHierarchy;
            List<RecentLogonInfo> recentLogons;
            try
            {
                // DumpCache fetches every section in a single call, whichever sections are
                // selected, so the SID entries are always there to fill in the SAM names.
                Client.DumpCache(
                    out sidCacheEntries,
                    out nameCacheEntries,
                    out assigneeCacheEntries,
                    out localAssignmentCacheEntries,
                    out assignmentCacheEntries,
                    out roleCacheEntries,
                    out rightCacheEntries,
                    out authzInfoCacheEntries,
                    out zoneHierarchy,
                    out recentLogons);
            }
            catch (Exception ex)
            {
                // When the agent cannot be reached, a message is written and the method returns
                // normally, so Main still exits with SUCCESS.
                Console.WriteLine("Unable to retrieve cache information from DirectAuthorize Agent: {0}", GetException(ex));
                return;
            }

            // Tracks whether a heading has already been written, so a blank line goes in front of
            // every heading but the first.
            bool firstHeading = true;

            #region Output SID information

            // The SID section always comes first, so it never needs a blank line in front of its
            // heading.
            if (g_displaySids)
            {
                // Display the heading
                output.WriteLine("{0}", SidHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, SamNameText });

                    // Sort and output the entries
                    Sort(sidCacheEntries);
                    // SAM names are recorded before each entry is written, so later sections can
                    // show a friendly name next to each SID.
                    foreach (CacheEntryInfo<SamName> entry in sidCacheEntries)
                    {
                        if (entry.HasValue && entry.Value != null && !string.IsNullOrEmpty(entry.Key))
                        {
                            // Only entries that have a value and a non-empty key are recorded;
                            // later duplicate keys overwrite earlier ones.
                            g_samNames[new SerializableSid(entry.Key)] = entry.Value;
                        }

                        WriteCacheEntry(output, null, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying SID information: {0}", GetException(ex));
                }

                firstHeading = false;
            }
            else
            {
                // Collect the SAM names without displaying them
                foreach (CacheEntryInfo<SamName> entry in sidCacheEntries)
                {
                    // This fills the SID-to-name map even when the SID section is hidden, so other
                    // sections can still resolve names. It does not check for a null list the way
                    // the displayed branch does through its try block.
                    if (entry.HasValue && entry.Value != null && !string.IsNullOrEmpty(entry.Key))
                    {
                        g_samNames[new SerializableSid(entry.Key)] = entry.Value;
                    }
                }
            }

            #endregion

            #region Output SAM name information

            if (g_displayNames)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", NameHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, SidText });

                    // Sort and output the entries
                    Sort(nameCacheEntries);
                    foreach (CacheEntryInfo<SerializableSid> entry in nameCacheEntries)
                    {
                        WriteCacheEntry(output, null, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying name information: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output assignee information

            if (g_displayAssignees)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", AssigneeHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, SidText, SidIsGroupText });

                    // Sort and output the entries
                    Sort(assigneeCacheEntries);
                    foreach (CacheEntryInfo<Assignee> entry in assigneeCacheEntries)
                    {
                        WriteCacheEntry(output, SplitDn, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying assignee information: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output local assignment information

            // Local assignments are plain RoleAssignmentList objects with no cache metadata, so
            // they are written with WriteValue and not WriteCacheEntry.
            if (g_displayLocalAssignments)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", LocalAssignmentsHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { ZoneHandleText, SidIsGroupText, SidIsLocalText, StartTimeText, EndTimeText, RoleHandleText, CanonicalNameText, ZoneCanonicalNameText });

                    // Sort and output the entries
                    if (localAssignmentCacheEntries != null)
                    {
                        // A null list is skipped. Sorting uses the SID's own CompareTo, so each
                        // SID's assignment block appears in a stable order.
                        localAssignmentCacheEntries.Sort(
                            (RoleAssignmentList list1, RoleAssignmentList list2) => list1.Sid.CompareTo(list2.Sid));

                        foreach (RoleAssignmentList linkedAssignments in localAssignmentCacheEntries)
                        {
                            output.WriteLine();

                            // Write the key.
                            output.WriteLine(1, "{0}", GetSidAndSam(linkedAssignments.Sid));

                            // Each assignment is written one at a time here, not through the
                            // RoleAssignmentList branch, so these come out in stored order and not
                            // sorted by canonical name.
                            foreach (RoleAssignment assignment in linkedAssignments)
                            {
                                WriteValue(output, 2, padLength, assignment);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the other sections, this error goes through the ConsoleWriter and so
                    // is wrapped and indented along with the dump.
                    output.WriteLine("Problem displaying zone hierarchy assignments: {0}", GetException(ex));
                }
                firstHeading = false;
            }
        
            #endregion

            #region Output SID assignment information

            if (g_displaySidAssignments)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", SidAssignmentsHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, ZoneHandleText, SidIsGroupText, SidIsLocalText, StartTimeText, EndTimeText, RoleHandleText, CanonicalNameText, ZoneCanonicalNameText });

                    // Sort and output the entries
                    Sort(assignmentCacheEntries);
                    foreach (CacheEntryInfo<RoleAssignmentList> entry in assignmentCacheEntries)
                    {
                        WriteCacheEntry(output, null, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying SID assignments: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output role information

            if (g_displayRoles)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", RoleDefinitionsHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, DescriptionText, AvailableTimesText, PermittedLogonText, AuditRequestedText, AuditRequiredText, RescueRightText, CanonicalNameText, HasNetworkRightsText });

                    // Sort and output the entries
                    Sort(roleCacheEntries);
                    foreach (CacheEntryInfo<RoleDefinition> entry in roleCacheEntries)
                    {
                        WriteCacheEntry(output, SplitDn, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying role definitions: {0}", GetException(ex));
                }
                firstHeading = false;
            }

            #endregion

            #region Output right information

            if (g_displayRights)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", RightsHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, RightTypeText, DescriptionText, PriorityText, RunAsText, CanonicalNameText, PasswordRequiredText, ApplicationText, PathText, ArgumentsText, MatchCaseText, ApplicationFilterText });

                    // Sort and output the entries
                    Sort(rightCacheEntries);
                    foreach (CacheEntryInfo<Right> entry in rightCacheEntries)
                    {
                        WriteCacheEntry(output, SplitDn, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying rights: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output access token information

            if (g_displayAccessTokens)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", AccessTokensHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, SamNameText, SessionIdText, GroupSidsText, OwnerText, PrimaryGroupText, DefaultDaclText });

                    // Sort and output the entries
                    Sort(authzInfoCacheEntries);
                    foreach (CacheEntryInfo<AccessTokenInfo> entry in authzInfoCacheEntries)
                    {
                        WriteCacheEntry(output, SplitDn, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying access tokens: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output zone hierarchy information

            // Zone hierarchy entries are written in the order the agent returns them, with no
            // sorting; that order is taken to be the hierarchy order.
            if (g_displayZoneHierarchy)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", ZoneHierarchyHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { DescriptionText, ZoneHandleText, ParentZoneHandleText, TenantText });

                    // Output the entries
                    foreach (Zone entry in zoneHierarchy)
                    {
                        WriteValue(output, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying zone hierarchy: {0}", GetException(ex));
                }
                firstHeading = false;
            }
            #endregion

            #region Output recent logons

            if (g_displayRecentLogons)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", RecentLogonsHeading);

                try
                {
                    // Write the header
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { SamNameText, LastLogonText });

                    // Sort and output the entries
                    recentLogons.Sort(
                        (RecentLogonInfo item1, RecentLogonInfo item2) => item1.Sid.CompareTo(item2.Sid));

                    foreach (RecentLogonInfo entry in recentLogons)
                    {
                        WriteValue(output, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying recent logons: {0}", GetException(ex));
                }

                firstHeading = false;
            }
            #endregion
        }

        /// <summary>
        /// Perform a dump of the cache files held on disk.
        /// </summary>
        /// <param name="output">The console writer to use for output.</param>
        /// <param name="cacheDirectory">The directory holding the cache files.</param>
        private static void DiskDump(ConsoleWriter output, string cacheDirectory)
        {
            bool firstHeading = true;

            #region Output SID information

            if (g_displaySids)
            {
                // Display the heading
                output.WriteLine("{0}", SidHeading);

                try
                {
                    // Each disk section opens its own cache file with FileMode.Open, so a missing
                    // file fails only that section, inside its try block.
                    SerializedBTree<SamName> sidCache = new SerializedBTree<SamName>(
                        new BTree(Path.Combine(cacheDirectory, FileNames.Sids), FileMode.Open, AgentSettings.CacheKeyPrefixLength));

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { SamNameText, ShortMessageText, DetailText });

                    // Keys are taken as stored in the B-tree file; unlike the live dump, there is
                    // no sort by key here.
                    foreach (string key in sidCache.Keys)
                    {
                        SamName samName;
                        Error error;
                        // The TryGetValue result is ignored; a failed lookup leaves samName and
                        // error null, and both writers skip null values.
                        sidCache.TryGetValue(key, out samName, out error);

                        output.WriteLine(1, "{0}", key);
                        WriteValue(output, 2, padLength, samName);
                        WriteError(output, 2, padLength, error);

                        // Remember the name for later SID resolution
                        if (samName != null)
                        {
                            // On disk the SID section alone fills the SAM name map, so with /n, /a
                            // or /t but without /s, the SIDs in those sections print "SAM not
                            // Available".
                            g_samNames[new SerializableSid(key)] = samName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying SID information: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output SAM name information

            if (g_displayNames)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", NameHeading);

                try
                {
                    SerializedBTree<SerializableSid> nameCache = new SerializedBTree<SerializableSid>(
                        new BTree(Path.Combine(cacheDirectory, FileNames.Names), FileMode.Open, AgentSettings.CacheKeyPrefixLength));

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { SidText, ShortMessageText, DetailText });

                    foreach (string key in nameCache.Keys)
                    {
                        SerializableSid sid;
                        Error error;
                        nameCache.TryGetValue(key, out sid, out error);

                        output.WriteLine(1, "{0}", key);
                        WriteValue(output, 2, padLength, sid);
                        WriteError(output, 2, padLength, error);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying name information: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output assignee information

            if (g_displayAssignees)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", AssigneeHeading);

                try
                {
                    SerializedBTree<Assignee> assigneeCache = new SerializedBTree<Assignee>(
                        new BTree(Path.Combine(cacheDirectory, FileNames.Assignees), FileMode.Open, AgentSettings.CacheKeyPrefixLength));

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { SidText, SidIsGroupText, ShortMessageText, DetailText });

                    foreach (string key in assigneeCache.Keys)
                    {
                        Assignee assignee;
                        Error error;
                        assigneeCache.TryGetValue(key, out assignee, out error);

                        output.WriteLine();
                        output.WriteLine(SplitDn, 1, "{0}", key);
                        output.WriteLine();
                        WriteValue(output, 2, padLength, assignee);
                        WriteError(output, 2, padLength, error);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying assignee information: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output local assignment information

            if (g_displayLocalAssignments)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", LocalAssignmentsHeading);

                try
                {
                    string localAssignmentsPath = Path.Combine(cacheDirectory, FileNames.LocalRoleAssignments);

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { ZoneHandleText, SidIsGroupText, SidIsLocalText, StartTimeText, EndTimeText, RoleHandleText, CanonicalNameText, ZoneCanonicalNameText });

                    // Sort and output the entries
                    IEnumerable<RoleAssignmentList> localAssignments = CacheUtilities.LoadLocalRoleAssignments(localAssignmentsPath);
                    // Here the whole list goes to WriteValue, so the assignments inside each SID
                    // are ordered by canonical name, unlike the live dump.
                    foreach (RoleAssignmentList linkedAssignments in localAssignments.OrderBy(assignment => assignment.Sid))
                    {
                        output.WriteLine();
                        output.WriteLine(1, "{0}", GetSidAndSam(linkedAssignments.Sid));
                        WriteValue(output, 2, padLength, linkedAssignments);
                    }
                }
                catch (Exception ex)
                {
                    output.WriteLine("Problem display zone hierarchy assignments: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output SID assignment information

            if (g_displaySidAssignments)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", SidAssignmentsHeading);

                try
                {
                    SerializedBTree<RoleAssignmentList> assignmentCache = new SerializedBTree<RoleAssignmentList>(
                        new BTree(Path.Combine(cacheDirectory, FileNames.RoleAssignments), FileMode.Open, AgentSettings.CacheKeyPrefixLength));

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, ZoneHandleText, SidIsGroupText, SidIsLocalText, StartTimeText, EndTimeText, RoleHandleText, CanonicalNameText, ZoneCanonicalNameText });

                    foreach (string key in assignmentCache.Keys)
                    {
                        RoleAssignmentList assignments;
                        Error error;
                        assignmentCache.TryGetValue(key, out assignments, out error);

                        output.WriteLine();
                        // Assignment keys are expected to be SID strings. A key that is not valid
                        // throws from the SerializableSid constructor and ends the whole section.
                        output.WriteLine(1, "{0}", GetSidAndSam(new SerializableSid(key)));
                        WriteValue(output, 2, padLength, assignments);
                        WriteError(output, 2, padLength, error);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying SID assignments: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output role information

            if (g_displayRoles)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", RoleDefinitionsHeading);

                try
                {
                    SerializedBTree<RoleDefinition> roleCache = new SerializedBTree<RoleDefinition>(
                        new BTree(Path.Combine(cacheDirectory, FileNames.RoleDefinitions), FileMode.Open, AgentSettings.CacheKeyPrefixLength));

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, DescriptionText, AvailableTimesText, PermittedLogonText, AuditRequestedText, AuditRequiredText, RescueRightText, CanonicalNameText, HasNetworkRightsText });

                    foreach (string key in roleCache.Keys)
                    {
                        RoleDefinition roleDefinition;
                        Error error;
                        roleCache.TryGetValue(key, out roleDefinition, out error);

                        output.WriteLine();
                        output.WriteLine(SplitDn, 1, "{0}", key);
                        output.WriteLine();
                        WriteValue(output, 2, padLength, roleDefinition);
                        WriteError(output, 2, padLength, error);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying role definitions: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output right information

            if (g_displayRights)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", RightsHeading);

                try
                {
                    SerializedBTree<Right> rightCache = new SerializedBTree<Right>(
                        new BTree(Path.Combine(cacheDirectory, FileNames.Rights), FileMode.Open, AgentSettings.CacheKeyPrefixLength));

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, RightTypeText, DescriptionText, PriorityText, RunAsText, CanonicalNameText, PasswordRequiredText, ApplicationText, PathText, ArgumentsText, MatchCaseText, ApplicationFilterText });

                    foreach (string key in rightCache.Keys)
                    {
                        Right right;
                        Error error;
                        rightCache.TryGetValue(key, out right, out error);

                        output.WriteLine();
                        output.WriteLine(SplitDn, 1, "{0}", key);
                        output.WriteLine();
                        WriteValue(output, 2, padLength, right);
                        WriteError(output, 2, padLength, error);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying rights: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output access token information

            if (g_displayAccessTokens)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", AccessTokensHeading);

                try
                {
                    SerializedBTree<AccessTokenInfo> tokenCache = new SerializedBTree<AccessTokenInfo>(
                        new BTree(Path.Combine(cacheDirectory, FileNames.Tokens), FileMode.Open, AgentSettings.CacheKeyPrefixLength));

                    int padLength = ConsoleWriter.GetMaxLength(new string[] { HasValueText, AgeText, WriteLockedText, ShortMessageText, DetailText, SamNameText, SessionIdText, GroupSidsText, OwnerText, PrimaryGroupText, DefaultDaclText });

                    foreach (string key in tokenCache.Keys)
                    {
                        AccessTokenInfo accessToken;
                        Error error;
                        tokenCache.TryGetValue(key, out accessToken, out error);

                        output.WriteLine();
                        output.WriteLine(1, "{0}", key);
                        WriteValue(output, 2, padLength, accessToken);
                        WriteError(output, 2, padLength, error);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying access tokens: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output zone hierarchy information

            if (g_displayZoneHierarchy)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", ZoneHierarchyHeading);

                try
                {
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { DescriptionText, ZoneHandleText, ParentZoneHandleText, TenantText });

                    string zoneHierarchyPath = Path.Combine(cacheDirectory, FileNames.ZoneHierarchy);
                    List<Zone> zoneHierarchy = CacheUtilities.LoadZoneHierarchy(zoneHierarchyPath);
                    // A null result from LoadZoneHierarchy means the machine has not joined any
                    // zone.
                    if (zoneHierarchy == null)
                    {
                        output.WriteLine(1, "Not joined to any zone");
                    }
                    else
                    {
                        foreach (Zone entry in zoneHierarchy)
                        {
                            WriteValue(output, 1, padLength, entry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying zone hierarchy: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion

            #region Output recent logons

            if (g_displayRecentLogons)
            {
                if (!firstHeading)
                    output.WriteLine();

                // Display the heading
                output.WriteLine("{0}", RecentLogonsHeading);

                try
                {
                    int padLength = ConsoleWriter.GetMaxLength(new string[] { SamNameText, LastLogonText });

                    RecentLogons logons = new RecentLogons(Path.Combine(cacheDirectory, FileNames.RecentLogons), FileMode.Open);
                    foreach (RecentLogonInfo entry in logons.GetRecentLogons())
                    {
                        WriteValue(output, 1, padLength, entry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Problem displaying recent logons: {0}", GetException(ex));
                }

                firstHeading = false;
            }

            #endregion
        }

        /// <summary>
        /// Write a cache entry to the console.
        /// </summary>
        /// <param name="output">The console writer to use for output.</param>
        /// <param name="splitChars">Characters to split values when writing them or null for no split.</param>
        /// <param name="indent">Indentation level.</param>
        /// <param name="padLength">Base pad length.</param>
        /// <param name="cacheEntry">The cache entry to write to the console.</param>
        private static void WriteCacheEntry<T>(
            ConsoleWriter output,
            string splitChars,
            int indent,
            int padLength,
            CacheEntryInfo<T> cacheEntry)
            where T : Serializable, new()
        {
            // A key that is not a SID string makes the SerializableSid constructor throw
            // ArgumentException, which is caught so the key is printed unchanged with no SAM name
            // beside it.
            output.WriteLine();
            SamName samName = null;

            // Try to get the SAM name of the key if it's a SID
            try
            {
                samName = GetSamName(new SerializableSid(cacheEntry.Key));
            }
            catch (ArgumentException)
            {
                // The key is not a SID
            }

            // Example: a SID key whose name is known prints as "<sid> (<sam name>)". GetSamName
            // always returns a SamName, even for an unknown SID, so every valid SID key gets a
            // suffix.
            string key = samName != null ? SafeFormat.Format("{0} ({1})", cacheEntry.Key, samName) : cacheEntry.Key;
            if (!string.IsNullOrEmpty(splitChars))
            {
                // Split and output the value
                output.WriteLine(splitChars, indent, "{0}", key);
            }
            else
            {
                // Output the key
                output.WriteLine(indent, "{0}", key);
            }

            // Output it's value
            output.WriteLine();

            // Output the has value flag
            output.WriteValue(indent + 1, padLength, HasValueText, ConsoleWriter.GetYesNo(cacheEntry.HasValue));

            // Output the age
            output.WriteValue(indent + 1, padLength, AgeText, cacheEntry.Age);

            // Output the write locked flag
            output.WriteValue(indent + 1, padLength, WriteLockedText, ConsoleWriter.GetYesNo(cacheEntry.WriteLocked));

            // Output the value
            WriteValue(output, indent + 1, padLength, cacheEntry.Value);

            // Output error information
            WriteError(output, indent + 1, padLength, cacheEntry.Error);
        }

        /// <summary>
        /// Write a cached value to the console.
        /// </summary>
        /// <typeparam name="T">The type of value to write.</typeparam>
        /// <param name="output">The console writer to use for output.</param>
        /// <param name="indent">Indentation level.</param>
        /// <param name="padLength">Base pad length.</param>
        /// <param name="value">The value to write to the console.</param>
        private static void WriteValue<T>(ConsoleWriter output, int indent, int padLength, T value)
            where T : class
        {
            // A null value writes nothing at all, and that includes no "None" line.
            if (value == null)
            {
                // Do nothing
            }
            else if (value is SamName)
            {
                // SAM name
                output.WriteValue(indent, padLength, SamNameText, value == null ? None : value.ToString());
            }
            else if (value is SerializableSid)
            {
                // SID
                output.WriteValue(indent, padLength, SidText, value == null ? None : value.ToString());
            }
            else if (value is RoleAssignment)
            {
                RoleAssignment roleAssignment = value as RoleAssignment;

                // Role assignment
                output.WriteLine();
                output.WriteLine(indent, "{0}", roleAssignment.RoleReference);
                output.WriteValue(indent + 1, padLength, AssigneeHandleText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.AssigneeHandle), SplitDn);
                output.WriteValue(indent + 1, padLength, ScopeText, GetScope(roleAssignment));
                output.WriteValue(indent + 1, padLength, ZoneHandleText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.ZoneHandle), SplitDn);
                output.WriteValue(indent + 1, padLength, SidIsGroupText, ConsoleWriter.GetYesNo(roleAssignment.SidIsGroup));
                output.WriteValue(indent + 1, padLength, SidIsLocalText, ConsoleWriter.GetYesNo(roleAssignment.SidIsLocal));
                output.WriteValue(indent + 1, padLength, StartTimeText, !roleAssignment.StartTime.HasValue ? ImmediateText : roleAssignment.StartTime.Value.ToLocalTime().ToString());
                output.WriteValue(indent + 1, padLength, EndTimeText, !roleAssignment.EndTime.HasValue ? NeverText : roleAssignment.EndTime.Value.ToLocalTime().ToString());
                output.WriteValue(indent + 1, padLength, RoleHandleText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.RoleHandle), SplitDn);
                output.WriteValue(indent + 1, padLength, CanonicalNameText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.CanonicalName), SplitCn);
                output.WriteValue(indent + 1, padLength, ZoneCanonicalNameText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.ZoneCanonicalName), SplitCn);

                // ComputerRoleRoleAssignment is tested before ComputerRoleAssignment; if one
                // derives from the other, swapping the order would send it to the wrong branch.
                if (roleAssignment is ComputerRoleRoleAssignment)
                {
                    ComputerRoleRoleAssignment computerRoleAssignment = roleAssignment as ComputerRoleRoleAssignment;

                    output.WriteValue(indent + 1, padLength, ComputerRoleText, ConsoleWriter.NoneIfNullOrEmpty(computerRoleAssignment.ComputerRoleName));
                    output.WriteValue(indent + 1, padLength, DescriptionText, ConsoleWriter.NoneIfNullOrEmpty(computerRoleAssignment.Description));
                    output.WriteValue(indent + 1, padLength, GroupUpnText, ConsoleWriter.NoneIfNullOrEmpty(computerRoleAssignment.GroupUpn));
                }
                else if (roleAssignment is ComputerRoleAssignment)
                {
                    ComputerRoleAssignment computerAssignment = roleAssignment as ComputerRoleAssignment;

                    output.WriteValue(indent + 1, padLength, ComputerText, ConsoleWriter.NoneIfNullOrEmpty(computerAssignment.DnsName));
                }
            }
            else if (value is Assignee)
            {
                Assignee assignee = value as Assignee;

                // Assignee information
                output.WriteValue(indent, padLength, SidText, assignee.Sid == null ? None : assignee.Sid.ToString());
                output.WriteValue(indent, padLength, SidIsGroupText, assignee.IsGroup);
            }
            else if (value is RoleAssignmentList)
            {
                RoleAssignmentList assignmentList = value as RoleAssignmentList;

                if (assignmentList.Count > 0)
                {
                    // Ordered by canonical name ignoring case, so the output is the same whatever
                    // order the cache stored the entries in.
                    foreach (RoleAssignment entry in assignmentList.OrderBy(assignment => assignment.CanonicalName, StringComparer.OrdinalIgnoreCase))
                    {
                        WriteValue(output, indent, padLength, entry);
                    }
                }
                else
                {
                    // An empty list is shown in the output so that it is not mistaken for a
                    // missing value.
                    output.WriteLine();
                    output.WriteLine(indent, "{0}", NoAssignmentsText);
                }
            }
            else if (value is RoleDefinition)
            {
                RoleDefinition roleDefinition = value as RoleDefinition;

                // Role information
                output.WriteValue(indent, padLength, RoleReferenceText, roleDefinition.RoleReference);
                output.WriteValue(indent, padLength, DescriptionText, ConsoleWriter.NoneIfNullOrEmpty(roleDefinition.Description));
                output.WriteAvailableHours(indent, padLength, AvailableTimesText, roleDefinition.AvailableTimes);
                output.WriteValue(indent, padLength, PermittedLogonText, ConsoleWriter.GetLogonType(roleDefinition.PermittedLogonTypes));
                output.WriteValue(indent, padLength, AuditRequestedText, ConsoleWriter.GetYesNo(roleDefinition.AuditRequested));
                output.WriteValue(indent, padLength, AuditRequiredText, ConsoleWriter.GetYesNo(roleDefinition.AuditRequired));
                output.WriteValue(indent, padLength, RescueRightText, ConsoleWriter.GetYesNo(roleDefinition.RescueRight));
                output.WriteValue(indent, padLength, CanonicalNameText, ConsoleWriter.NoneIfNullOrEmpty(roleDefinition.CanonicalName), SplitCn);
                output.WriteValue(indent, padLength, HasNetworkRightsText, ConsoleWriter.GetYesNo(roleDefinition.HasNetworkRights));

                // Write the rights associated with the role
                IList<RightReference> rights = roleDefinition.RightReferences;
                if (rights == null || rights.Count == 0)
                {
                    output.WriteValue(indent, padLength, RightsText, None);
                }
                else
                {
                    // Only the first right is labelled; the rest are written with an empty label
                    // so they line up beneath it.
                    bool firstLine = true;
                    foreach (RightReference right in rights)
                    {
                        output.WriteValue(indent, padLength, firstLine ? RightsText : string.Empty, right);
                        firstLine = false;
                    }
                }
            }
            else if (value is Right)
            {
                Right right = value as Right;

                // Right information
                output.WriteValue(indent, padLength, RightReferenceText, right.RightReference);
                output.WriteValue(indent, padLength, RightTypeText, GetRightType(right));
                output.WriteValue(indent, padLength, DescriptionText, ConsoleWriter.NoneIfNullOrEmpty(right.Description));
                output.WriteValue(indent, padLength, PriorityText, right.Priority);
                // Any account that is not an ElevatedServiceAccount is cast to
                // ElevatedSelfAccount; a null or different type throws here, and the section's
                // catch reports it.
                if (right.ElevatedAccount is ElevatedServiceAccount)
                {
                    SerializableSid sid = ((ElevatedServiceAccount)right.ElevatedAccount).Sid;
                    output.WriteValue(indent, padLength, RunAsText, GetSidAndSam(sid));
                }
                else
                {
                    output.WriteValue(indent, padLength, RunAsText, SelfWithGroupsText);
                    foreach (SerializableSid sid in ((ElevatedSelfAccount)right.ElevatedAccount).AdditionalGroups)
                    {
                        output.WriteValue(indent + 1, padLength, string.Empty, GetSidAndSam(sid));
                    }
                }
                output.WriteValue(indent, padLength, CanonicalNameText, ConsoleWriter.NoneIfNullOrEmpty(right.CanonicalName), SplitCn);
                // Password and Mfa each print as one line. Both prints two lines, Password
                // and then Mfa; any other value prints nothing.
                if (right.AuthRequired == AuthenticationType.Mfa || right.AuthRequired == AuthenticationType.Password)
                {
                    output.WriteValue(indent, padLength, PasswordRequiredText, ConsoleWriter.GetAuthType(right.AuthRequired));
                }
                else if (right.AuthRequired == AuthenticationType.Both)
                {
                    output.WriteValue(indent, padLength, PasswordRequiredText, ConsoleWriter.GetAuthType(AuthenticationType.Password));
                    output.WriteValue(indent, padLength, string.Empty, ConsoleWriter.GetAuthType(AuthenticationType.Mfa));
                }

                // Application fields come after the common right fields, so the padding has to
                // allow for both sets of labels.
                if (right is ApplicationRight)
                {
                    // Application specific information
                    ApplicationRight appRight = (ApplicationRight)right;
                    output.WriteValue(indent, padLength, ApplicationText, appRight.Application ?? None);
                    output.WritePath(indent, padLength, PathText, appRight.Path);
                    output.WriteArguments(indent, padLength, ArgumentsText, appRight.Arguments);
                    output.WriteValue(indent, padLength, MatchCaseText, ConsoleWriter.GetYesNo(appRight.MatchCase));
                    output.WriteValue(indent, padLength, ApplicationFilterText, ConsoleWriter.NoneIfNullOrEmpty(appRight.ApplicationFilter));
                    output.WriteValue(indent, padLength, ApplicationSourceText, ConsoleWriter.NoneIfNullOrEmpty(appRight.ApplicationSource));
                }
            }
            else if (value is AccessTokenInfo)
            {
                AccessTokenInfo accessToken = value as AccessTokenInfo;

                // Access token information
                output.WriteValue(indent, padLength, SamNameText, accessToken.SamName == null ? None : accessToken.SamName.ToString());
                output.WriteValue(indent, padLength, SessionIdText, accessToken.SessionId);
                // Only the first group SID is labelled "Groups". Each group's attributes follow on
                // the next line, indented one level further.
                bool firstLine = true;
                foreach (SidAndAttributes entry in accessToken.GroupSids)
                {
                    output.WriteValue(indent, padLength, firstLine ? GroupSidsText : string.Empty, SafeFormat.Format("{0} ({1})", entry.Sid, GetSamName(entry.Sid)));
                    output.WriteValue(indent + 1, padLength, string.Empty, SidAndAttributes.FormatAttributes(entry.Attributes));
                    firstLine = false;
                }
                output.WriteValue(indent, padLength, OwnerText, GetSidAndSam(accessToken.Owner));
                output.WriteValue(indent, padLength, PrimaryGroupText, GetSidAndSam(accessToken.PrimaryGroup));
                // Only the DACL byte length is shown, not its contents.
                output.WriteValue(indent, padLength, DefaultDaclText, accessToken.DefaultDacl == null ? None : accessToken.DefaultDacl.Length.ToString());
            }
            else if (value is Zone)
            {
                Zone zone = value as Zone;
                output.WriteLine();
                output.WriteLine(indent, "{0}", zone.Name);
                output.WriteValue(indent + 1, padLength, DescriptionText, ConsoleWriter.NoneIfNullOrEmpty(zone.Description));
                output.WriteValue(indent + 1, padLength, ZoneHandleText, ConsoleWriter.NoneIfNullOrEmpty(zone.ZoneHandle));
                output.WriteValue(indent + 1, padLength, ParentZoneHandleText, ConsoleWriter.NoneIfNullOrEmpty(zone.ParentZoneHandle));
                // A null Tenant prints as "None" instead of throwing.
                output.WriteValue(indent + 1, padLength, TenantText, ConsoleWriter.NoneIfNullOrEmpty(zone.Tenant != null ? zone.Tenant.Host : null));
            }
            else if (value is RecentLogonInfo)
            {
                RecentLogonInfo recentLogon = value as RecentLogonInfo;

                // Recent logon
                output.WriteLine();
                output.WriteLine(indent, "{0}", recentLogon.Sid == null ? None : recentLogon.Sid.ToString());
                output.WriteValue(indent + 1, padLength, SamNameText, GetSamName(recentLogon.Sid));
                output.WriteValue(indent + 1, padLength, LastLogonText, recentLogon.LastLogon.HasValue ? recentLogon.LastLogon.Value.ToLocalTime().ToString() : "<none>");
            }
        }

        /// <summary>
        /// Sort a list of cache entries by key.
        /// </summary>
        /// <typeparam name="TValue">The type of value being held in the cache entry.</typeparam>
        /// <param name="list">The list of cache entries to sort.</param>
        private static void Sort<TValue>(List<CacheEntryInfo<TValue>> list)
            where TValue : Serializable, new()
        {
            // Case-insensitive ordinal order, so keys that differ only in case sit next to each
            // other.
            list.Sort(
                    (CacheEntryInfo<TValue> item1, CacheEntryInfo<TValue> item2) =>
                        string.Compare(item1.Key, item2.Key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get the scope name of an arbitrary role assignment.
        /// </summary>
        /// <param name="roleAssignment">The role assignment to get the scope name of.</param>
        /// <returns>The role assignment scope name.</returns>
        private static string GetScope(RoleAssignment roleAssignment)
        {
            // ComputerRoleRoleAssignment is again checked before ComputerRoleAssignment, the same
            // order WriteValue uses.
            if (roleAssignment is ZoneRoleAssignment)
            {
                return ZoneText;
            }
            else if (roleAssignment is ComputerRoleRoleAssignment)
            {
                return ComputerRoleText;
            }
            else if (roleAssignment is ComputerRoleAssignment)
            {
                return ComputerText;
            }

            return "unknown";
        }

        /// <summary>
        /// Write out error information if it is available.
        /// </summary>
        /// <param name="output">The output writer to write to.</param>
        /// <param name="indent">The indentation level.</param>
        /// <param name="padLength">Minimum number of characters to use.</param>
        /// <param name="error">The error to write.</param>
        private static void WriteError(ConsoleWriter output, int indent, int padLength, Error error)
        {
            // Only entries that hold an error get the blank line and the two message lines.
            if (error != null)
            {
                output.WriteLine();
                output.WriteValue(indent, padLength, ShortMessageText, ConsoleWriter.NoneIfNullOrEmpty(error.ShortMessage));
                output.WriteValue(indent, padLength, DetailText, ConsoleWriter.NoneIfNullOrEmpty(error.Detail));
            }
        }

        /// <summary>
        /// Translate a type into a simple string.
        /// </summary>
        /// <param name="right">The right to translate the type of.</param>
        /// <returns>A string indication of the type.</returns>
        private static string GetRightType(Right right)
        {
            // An ApplicationRight is reported with the same text as the Application field label.
            if (right is ApplicationRight)
                return ApplicationText;
            if (right is DesktopRight)
                return "Desktop";
            if (right is NetworkRight)
                return "Network";

            return "<unknown>";
        }

        /// <summary>
        /// Format a SID by itself (if unresolveable) or with its friendly name.
        /// </summary>
        /// <param name="sid">The SID to format.</param>
        /// <returns>The formatted SID.</returns>
        private static string GetSidAndSam(SerializableSid sid)
        {
            // Example: a null SID, or one with a null Value, gives "None (None)".
            return
                SafeFormat.Format(
                    "{0} ({1})",
                    (sid == null || sid.Value == null ? None : sid.ToString()),
                    GetSamName(sid));
        }

        /// <summary>
        /// Get the SAM name corresponding to a given SID.
        /// </summary>
        /// <param name="sid">The SID to resolve.</param>
        /// <returns>The corresponding SAM name, or a placeholder name if not available.</returns>
        private static SamName GetSamName(SerializableSid sid)
        {
            SamName samName;

            // Lookup order: null first, then the two fixed virtual SIDs, then the built-in groups,
            // then names cached from the SID section, and finally a placeholder. A result is
            // always returned, never null.
            if (sid == null || sid.Value == null)
            {
                samName = new SamName(None);
            }
            else if (sid.ToString().Equals(SidUtilities.AllAdUsersSid.Value, StringComparison.OrdinalIgnoreCase))
            {
                // All AD accounts SID
                samName = new SamName(AllAdAccountsText);
            }
            else if (sid.ToString().Equals(SidUtilities.AllWindowsUsersSid.Value, StringComparison.OrdinalIgnoreCase))
            {
                // All local windows users SID
                samName = new SamName(AllLocalUsersText);
            }
            else
            {
                string name;

                // Builtin group takes precendence over the other possibilities to resolve SID->SAM name.
                if (BuiltInGroup.TryGetValue(sid.Value, out name))
                {
                    samName = new SamName(name);
                }
                else if (!g_samNames.TryGetValue(sid, out samName))
                {
                    samName = new SamName(SamNotAvailableText);
                }
            }

            return samName;
        }

        /// <summary>
        /// Extract a message from an exception.
        /// </summary>
        /// <param name="ex">The exception to extract the message from.</param>
        /// <returns>The exception message.</returns>
        private static object GetException(Exception ex)
        {
            // Only the message is returned, so the stack trace and inner exceptions are left out
            // of the console output.
            return ex.Message;
        }

        #endregion

        #region Unhandled exception handling

        /// <summary>
        /// Called when an unhandled exception occurs.
        /// </summary>
        /// <param name="sender">The source of the exception.</param>
        /// <param name="e">Information about the exception.</param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This only writes to the console; it does not stop the runtime from ending the
            // process afterwards.
            if (e.ExceptionObject == null)
            {
                Console.WriteLine("Caught unhandled null exception");
            }
            else
            {
                Console.WriteLine("Caught unhandled exception: {0}", e.ExceptionObject);
            }
        }

        #endregion

    }
}
