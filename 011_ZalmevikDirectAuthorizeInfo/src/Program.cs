/*
 * Builds a console report of a user's effective authorization: Main turns the arguments into an
 * optional SamName and a verbose flag, then constructing Program runs a DisplayInfoController and
 * prints each item the controller reports. Control passes back into this class only through the
 * DisplayInfoReported event. Its handler works out the concrete type of each reported item and
 * prints the matching section through the shared ConsoleWriter in m_output. Section headings are
 * printed only by the count items, so detail items end up under whichever heading was printed
 * last. Indent levels show the nesting: role definitions at 1, their rights at 3 and each right's
 * criteria at 5.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Common;
using AuthenticationType = Zalmevik.DirectAuthorize.Agent.Common.AuthenticationType;
using FileType = Zalmevik.DirectAuthorize.Agent.Common.FileType;
using LogonType = Zalmevik.DirectAuthorize.Agent.Common.LogonType;
using MatchType = Zalmevik.DirectAuthorize.Agent.Common.MatchType;

namespace Zalmevik.DirectAuthorize.Info
{
    /// <summary>
    /// Display the effective rights of a user.
    /// Usage:  dzinfo [/v] [user]
    ///     user specifies the user in form userName, userName@domain or domain\\userName
    ///     /v provides verbose output
    /// </summary>
    internal class Program
    {
        #region Constants

        /// <summary>
        /// The process exit code is one of these two values; Main never returns any other.
        /// </summary>
        private const int SUCCESS = 0; // exit code for success
        private const int ERROR = 1; // exit code for error

        // displayed field names
        private const string StatusText = "Status";
        private const string CanonicalNameText = "AD Name";
        private const string AuditLevelText = "Audit Level";

        private const string AccountText = "Account";
        private const string ScopeText = "Scope";
        /// <summary>
        /// ComputerText, ZoneText and ApplicationText also serve as the values returned by
        /// GetScopeType and GetRightType, so renaming one of these labels also changes those
        /// displayed values.
        /// </summary>
        private const string ComputerText = "Computer";
        private const string ComputerRoleText = "Computer Role";
        private const string RoleGroupText = "Role Group";
        private const string DescriptionText = "Description";
        private const string ZoneText = "Zone";

        private const string LocalRoleText = "Local Role";
        private const string NetworkRoleText = "Network Role";
        private const string EffectiveText = "Effective";
        private const string ExpiresText = "Expires";

        private const string MayLoginText = "Login Permitted";
        private const string RescueRightText = "Rescue Right";
        private const string MfaRequiredText = "Require MFA";
        private const string AvailableHoursText = "Available Hours";

        private const string RightTypeText = "Type";
        private const string PriorityText = "Priority";
        private const string RunAsText = "Run As";
        private const string ApplicationText = "Application";
        private const string PathText = "Path";
        private const string ArgumentsText = "Arguments";
        private const string MatchCaseText = "Match Case";

        private const string FileTypeText = "File Type";
        private const string FileNameText = "File Name";
        private const string MatchWholeText = "Match Whole String";
        private const string CompanyNameText = "Company Name";
        private const string FileDescriptionText = "File Description";
        private const string FileVersionText = "File Version";
        private const string ProductNameText = "Product Name";
        private const string ProductVersionText = "Product Version";
        private const string FileHashText = "File Hash";
        private const string FileOwnerText = "File Owner";
        private const string PublisherText = "Publisher";
        private const string SerialNumberText = "Volume Serial Number";
        private const string RequireAdminText = "Require Administrator";

        private const string AuthenticationText = "Require Authentication";

        private const string VersionText = "Product";
        private const string JoinedDomainText = "Domain";
        private const string ZoneCanonicalNameText = "Zone";
        private const string AgentStateText = "Agent State";
        private const string DateTimeText = "Time";
        #endregion Constants

        #region Fields

        /// <summary>
        /// Assigned once in the constructor before the controller runs, so it is set before the
        /// event handler writes to it; every section of the report goes through this writer.
        /// </summary>
        private readonly ConsoleWriter m_output;

        #endregion

        #region Methods

        /// <summary>
        /// Exit codes are 0 on success and 1 on any argument error or ZalmevikException. Arguments
        /// are accepted only as [] , [user], [/v] or [/v user]; any other form prints the usage
        /// text.
        /// </summary>
        private static int Main(string[] args)
        {
            // The flags are combined with a bitwise OR, so each listed level is enabled together;
            // this happens before any other work so that logging from later calls uses these
            // levels.
            Log.LoggingLevel = LoggingLevel.LogFatal
                   | LoggingLevel.LogError
                   | LoggingLevel.LogWarning
                   | LoggingLevel.LogInfo
                   | LoggingLevel.LogTrace;
            
            // Set before Program is constructed, because construction is what runs the controller.
            ADForest.IgnoredDomains = AgentSettings.IgnoredDomains;
            // Only ZalmevikException is caught below; any other exception reaches this handler,
            // which prints it, and the process still ends as usual for an unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            SamName samName;
            bool verbose;
            // Accepted shapes traced: [] gives the current user; ["/v"] gives verbose for the
            // current user; ["bob"] gives bob; ["/x"] prints usage; ["/v","/v"] prints usage
            // because the second argument starts with a slash; ["bob","/v"] prints usage because
            // /v must come first; three or more arguments print usage.
            switch (args.Length)
            {
                case 0:
                    samName = null;
                    verbose = false;
                    break;
                case 1:
                    // The /v check has to come before OptionArgs, because "/v" also starts with a
                    // slash and would otherwise be rejected as an unknown option.
                    if (VerboseArg(args[0]))
                    {
                        samName = null;
                        verbose = true;
                    }
                    else if (OptionArgs(args[0]))
                    {
                        ShowUsage();
                        return ERROR;
                    }
                    else
                    {
                        try
                        {
                            // An empty argument, such as a quoted "", is treated like no argument
                            // and selects the current user; if building the SamName throws any
                            // exception, its message and the usage text are printed.
                            samName = string.IsNullOrEmpty(args[0]) ? null : new SamName(args[0]);
                            verbose = false;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("{0}", e.Message);
                            ShowUsage();
                            return ERROR;
                        }
                    }
                    break;
                // In the two-argument form the first argument must be exactly /v (in any case) and
                // the second must not look like an option.
                case 2:
                    if (!VerboseArg(args[0]))
                    {
                        ShowUsage();
                        return ERROR;
                    }
                    if (OptionArgs(args[1]))
                    {
                        ShowUsage();
                        return ERROR;
                    }
                    try
                    {
                        // As in the one-argument case, an empty user argument means the current
                        // user and any failure in building the SamName ends with usage and ERROR.
                        samName = string.IsNullOrEmpty(args[1]) ? null : new SamName(args[1]);
                        verbose = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("{0}", e.Message);
                        ShowUsage();
                        return ERROR;
                    }
                    break;
                default:
                    ShowUsage();
                    return ERROR;
            }
            try
            {
                // The constructor does all the work and the instance is then discarded; only a
                // ZalmevikException becomes ERROR, while any other exception leaves Main
                // unhandled.
                new Program(samName, verbose);
            }
            catch (ZalmevikException e)
            {
                Console.WriteLine(e.Message);
                return ERROR;
            }
            return SUCCESS;
        }

        /// <summary>
        /// A token whose ThrowIfCancellationRequested does nothing, so the run it is passed to is
        /// never cancelled.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
        private class CancellationToken : ICancellationToken
        {
            /// <summary>
            /// Never throws, whether or not anything has asked for cancellation.
            /// </summary>
            public void ThrowIfCancellationRequested()
            {
            }
        }

        /// <summary>
        /// Get the effective rights of a specified user or the current user.
        /// </summary>
        /// <param name="verbose">whether to display canonical names for roles and rights</param>
        /// <param name="samName">user to display info for or null for current user</param>
        public Program(SamName samName, bool verbose)
        {
            // Created before the subscription and Run, because the handler writes through
            // m_output.
            m_output = new ConsoleWriter(Console.Out, 80, 3);
            var controller = new DisplayInfoController();
            // The lambda captures verbose so that each event can choose whether to print canonical
            // names; the sender is ignored.
            controller.DisplayInfoReported += (s, e) => DisplayInfoReported(verbose, e);
            // A null samName is passed straight through and stands for the current user, as the
            // constructor's parameter documentation says.
            controller.Run(new CancellationToken(), samName);
        }

        /// <summary>
        /// Each cast below gives null unless e.Info is of that type, and the checks that follow are
        /// separate ifs rather than else-ifs, so one event prints every section whose variable
        /// matched.
        /// </summary>
        private void DisplayInfoReported(bool verbose, DisplayInfoReportedEventArgs e)
        {
            var effectiveRoleCount = e.Info as EffectiveRoleCountDisplayInfo;
            var effectiveRole = e.Info as EffectiveRoleDisplayInfo;
            var login = e.Info as LoginDisplayInfo;
            var roleAssignmentCount = e.Info as RoleAssignmentCountDisplayInfo;
            var roleAssignment = e.Info as RoleAssignmentDisplayInfo;
            var roleDefinitionCount = e.Info as RoleDefinitionCountDisplayInfo;
            var roleDefinition = e.Info as RoleDefinitionDisplayInfo;
            var rightCount = e.Info as RoleDefinitionRightCountDisplayInfo;
            var right = e.Info as RoleDefinitionRightDisplayInfo;
            var criteriaCount = e.Info as RightDefinitionCriteriaCountDisplayInfo;
            var criteria = e.Info as RightDefinitionCriteriaDisplayInfo;
            var info = e.Info as GeneralDisplayInfo;
            var auditInfo = e.Info as AuditingDisplayInfo;
            var auditSessionCount = e.Info as AuditSessionCountDisplayInfo;
            var session = e.Info as AuditSessionDisplayInfo;
            var desktop = e.Info as AuditSessionDesktopDisplayInfo;

            // Set again in each section from the labels that section can print, so that values
            // line up in one column within a section even when some of the rows are skipped.
            int maxLength;

            if (effectiveRoleCount != null)
            {
                m_output.WriteLine("Effective roles for {0}:", effectiveRoleCount.SamName);
                // A zero count prints "None" and a blank line; a nonzero count prints only the
                // heading, and the items come later as separate events.
                if (effectiveRoleCount.Count == 0)
                {
                    m_output.WriteLine(1, "None");
                    m_output.WriteLine();
                }
            }
            if (effectiveRole != null)
            {
                maxLength = ConsoleWriter.GetMaxLength(StatusText, ZoneText);
                m_output.WriteLine(1, "{0}", effectiveRole.RoleReference);
                m_output.WriteValue(2, maxLength, ZoneText, ConsoleWriter.NoneIfNullOrEmpty(effectiveRole.ZoneDistinguishedName));
                m_output.WriteValue(2, maxLength, StatusText, GetStatus(effectiveRole.IsActive));
                m_output.WriteLine();
            }
            if (login != null)
            {
                // Any console logon type other than Denied counts as permitted; that flag lets
                // GetEffectiveAuditLevel show N/A for a login that is denied and has no audit
                // requirement.
                var allowInteractiveLogin = login.ConsoleLoginType != LogonType.Denied;
                m_output.WriteLine("Effective Login Rights for {0}:", login.SamName);
                m_output.WriteLine(1, "Console Login: {0}", GetPermitted(login.ConsoleLoginType));
                m_output.WriteLine(2, "Audit Level: {0}", GetEffectiveAuditLevel(login.ConsoleAuditRequested, login.ConsoleAuditRequired, allowInteractiveLogin));
                m_output.WriteLine();
                // The remote login block follows the same rule as the console block, using the
                // remote logon type and audit flags.
                var allowRemoteLogin = login.RemoteLoginType != LogonType.Denied;
                m_output.WriteLine(1, "Remote Login: {0}", GetPermitted(login.RemoteLoginType));
                m_output.WriteLine(2, "Audit Level: {0}", GetEffectiveAuditLevel(login.RemoteAuditRequested, login.RemoteAuditRequired, allowRemoteLogin));
                m_output.WriteLine();
            }
            if (roleAssignmentCount != null)
            {
                m_output.WriteLine("Role Assignments for {0}:", roleAssignmentCount.SamName);
                if (roleAssignmentCount.Count == 0)
                {
                    m_output.WriteLine(1, "None");
                    m_output.WriteLine();
                }
            }
            if (roleAssignment != null)
            {
                // The width covers every label this section might print, including the
                // verbose-only and scope-specific ones, so the value column stays in the same
                // place for every assignment.
                maxLength = ConsoleWriter.GetMaxLength(CanonicalNameText, StatusText, AccountText, ScopeText, ComputerText,
                                                       ComputerRoleText, RoleGroupText, DescriptionText, ZoneText, LocalRoleText,
                                                       NetworkRoleText, EffectiveText, ExpiresText);
                m_output.WriteLine(1, "{0}", roleAssignment.RoleReference);
                if (verbose)
                    m_output.WriteValue(2, maxLength, CanonicalNameText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.CanonicalName));
                m_output.WriteValue(2, maxLength, StatusText, GetStatus(roleAssignment.IsActive));
                m_output.WriteValue(2, maxLength, AccountText, roleAssignment.SamName ?? "None");
                m_output.WriteValue(2, maxLength, ScopeText, GetScopeType(roleAssignment.ScopeType));
                // Only HostFqdn and ComputerRole scopes add extra rows; for Zone or any other
                // scope the Zone row printed below is the only location shown.
                switch (roleAssignment.ScopeType)
                {
                    case ScopeType.HostFqdn:
                        m_output.WriteValue(2, maxLength, ComputerText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.Computer));
                        break;
                    case ScopeType.ComputerRole:
                        m_output.WriteValue(2, maxLength, ComputerRoleText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.ComputerRole));
                        m_output.WriteValue(2, maxLength, RoleGroupText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.RoleUpn));
                        break;
                }
                // The description row is left out when it is empty, unlike role definitions, which
                // print None in that case.
                if (!string.IsNullOrEmpty(roleAssignment.Description))
                    m_output.WriteValue(2, maxLength, DescriptionText, roleAssignment.Description);
                m_output.WriteValue(2, maxLength, ZoneText, ConsoleWriter.NoneIfNullOrEmpty(roleAssignment.ZoneCanonicalName));
                m_output.WriteValue(2, maxLength, LocalRoleText, ConsoleWriter.GetYesNo(roleAssignment.IsLocalAssignment));
                m_output.WriteValue(2, maxLength, NetworkRoleText, ConsoleWriter.GetYesNo(roleAssignment.IsNetworkAssignment));
                // A null effective time prints "Immediate" and a null expiry prints "Never"; any
                // other value is shown in local time.
                m_output.WriteValue(2, maxLength, EffectiveText, GetDateTime(roleAssignment.EffectiveDateTime, "Immediate"));
                m_output.WriteValue(2, maxLength, ExpiresText, GetDateTime(roleAssignment.ExpirationDateTime, "Never"));
                m_output.WriteLine();
            }
            if (roleDefinitionCount != null)
            {
                m_output.WriteLine("Role Definitions:");
                if (roleDefinitionCount.Count == 0)
                {
                    m_output.WriteLine(1, "None");
                    m_output.WriteLine();
                }
            }
            if (roleDefinition != null)
            {
                maxLength = ConsoleWriter.GetMaxLength(StatusText, DescriptionText, ZoneText, MayLoginText,
                                                       AuditLevelText, RescueRightText, CanonicalNameText, AvailableHoursText);
                // A role definition block does not end with a blank line, because its Rights
                // heading follows it at indent level 2.
                m_output.WriteLine(1, "{0}", roleDefinition.RoleReference);
                if (verbose)
                    m_output.WriteValue(2, maxLength, CanonicalNameText, ConsoleWriter.NoneIfNullOrEmpty(roleDefinition.CanonicalName));
                m_output.WriteValue(2, maxLength, StatusText, GetStatus(roleDefinition.IsActive));
                m_output.WriteValue(2, maxLength, DescriptionText, ConsoleWriter.NoneIfNullOrEmpty(roleDefinition.Description));
                m_output.WriteValue(2, maxLength, ZoneText, ConsoleWriter.NoneIfNullOrEmpty(roleDefinition.ZoneDistinguishedName));
                m_output.WriteValue(2, maxLength, MayLoginText, ConsoleWriter.GetLogonType(roleDefinition.LoginType));
                m_output.WriteValue(2, maxLength, AuditLevelText,
                                    GetAuditLevel(roleDefinition.AuditRequested, roleDefinition.AuditRequired));
                m_output.WriteValue(2, maxLength, RescueRightText, ConsoleWriter.GetYesNo(roleDefinition.RescueRight));
                m_output.WriteValue(2, maxLength, MfaRequiredText, ConsoleWriter.GetYesNo(roleDefinition.MfaRequired));
                // AvailableHours is wrapped in a TimeMap only when it is present; otherwise null
                // is passed to the writer.
                m_output.WriteAvailableHours(2, maxLength, AvailableHoursText,
                    roleDefinition.AvailableHours != null
                    ? new TimeMap(roleDefinition.AvailableHours)
                    : null);
            }
            if (rightCount != null)
            {
                // Printed at level 2, beneath the role definition at level 1; each right then
                // prints at level 3 with its fields at level 4.
                m_output.WriteLine(2, "Rights:");
                if (rightCount.Count == 0)
                {
                    m_output.WriteLine(3, "None");
                    m_output.WriteLine();
                }
            }
            if (right != null)
            {
                maxLength = ConsoleWriter.GetMaxLength(RightTypeText, DescriptionText, CanonicalNameText, PriorityText,
                                                       RunAsText, ApplicationText, PathText, ArgumentsText,
                                                       MatchCaseText, AuthenticationText);
                m_output.WriteLine(3, "{0}", right.RightReference);
                if (verbose)
                    m_output.WriteValue(4, maxLength, CanonicalNameText, right.CanonicalName);
                m_output.WriteValue(4, maxLength, RightTypeText, GetRightType(right.RightType));
                m_output.WriteValue(4, maxLength, DescriptionText, ConsoleWriter.NoneIfNullOrEmpty(right.Description));
                m_output.WriteValue(4, maxLength, PriorityText, right.Priority);
                m_output.WriteValue(4, maxLength, RunAsText, GetRunAs(right.AccountType, right.ServiceAccount, right.AdditionalGroups));
                // The application, path, arguments and match case rows appear only when the
                // reported right sets ShowApplication.
                if (right.ShowApplication)
                {
                    m_output.WriteValue(4, maxLength, ApplicationText, ConsoleWriter.NoneIfNullOrEmpty(right.Application));
                    m_output.WritePath(4, maxLength, PathText, right.Paths);
                    m_output.WriteArguments(4, maxLength, ArgumentsText, right.Arguments);
                    m_output.WriteValue(4, maxLength, MatchCaseText, ConsoleWriter.GetYesNo(right.MatchCase));
                }
                // None, Mfa and Password print on a single line. Both prints two lines,
                // Password and then Mfa, and the second line has an empty label so that it sits
                // under the first value. Any other value prints no authentication line.
                if (right.AuthRequired == Agent.Common.AuthenticationType.None
                    || right.AuthRequired == Agent.Common.AuthenticationType.Mfa
                    || right.AuthRequired == Agent.Common.AuthenticationType.Password)
                {
                    m_output.WriteValue(4, maxLength, AuthenticationText, ConsoleWriter.GetAuthType(right.AuthRequired));
                }
                else if (right.AuthRequired == Agent.Common.AuthenticationType.Both)
                {
                    m_output.WriteValue(4, maxLength, AuthenticationText, ConsoleWriter.GetAuthType(Agent.Common.AuthenticationType.Password));
                    m_output.WriteValue(4, maxLength, string.Empty, ConsoleWriter.GetAuthType(Agent.Common.AuthenticationType.Mfa));
                }
                m_output.WriteLine();
            }
            if (criteriaCount != null)
            {
                // Criteria headings sit at level 4 under their right, and each criterion prints at
                // level 5 with its fields at level 6.
                m_output.WriteLine(4, "Application Criteria:");
                if (criteriaCount.Count == 0)
                {
                    m_output.WriteLine(5, "None");
                    m_output.WriteLine();
                }
            }
            if (criteria != null)
            {
                maxLength = ConsoleWriter.GetMaxLength(FileTypeText, FileNameText, PathText, ArgumentsText, MatchCaseText,
                                                       MatchWholeText, CompanyNameText, FileDescriptionText, FileVersionText,
                                                       ProductNameText, ProductVersionText, FileHashText, FileOwnerText,
                                                       PublisherText, SerialNumberText, RequireAdminText);

                // A criterion with no description is headed "<No description>".
                m_output.WriteLine(5, "{0}", GetDescription(criteria.Description));
                m_output.WriteValue(6, maxLength, FileTypeText, GetFileType(criteria.FileType));
                // Each Show flag below controls one group of rows, so a criterion prints only the
                // properties it reports as shown; File Type is always printed.
                if (criteria.ShowFile)
                {
                    m_output.WriteValue(6, maxLength, FileNameText, criteria.FileName);
                    m_output.WritePath(6, maxLength, PathText, criteria.Paths);
                }
                if (criteria.ShowArguments)
                {
                    m_output.WriteValue(6, maxLength, ArgumentsText, Utilities.NoneIfNullOrEmpty(criteria.Arguments));
                    m_output.WriteValue(6, maxLength, MatchCaseText, ConsoleWriter.GetYesNo(criteria.MatchCase));
                    m_output.WriteValue(6, maxLength, MatchWholeText, ConsoleWriter.GetYesNo(criteria.MatchWholeString));
                }
                if (criteria.ShowCompanyName)
                {
                    m_output.WriteValue(6, maxLength, CompanyNameText, GetProperty(
                                                           criteria.CompanyNameMatchType, criteria.CompanyName));
                }
                if (criteria.ShowFileDescription)
                {
                    m_output.WriteValue(6, maxLength, FileDescriptionText, GetProperty(
                                                           criteria.FileDescriptionMatchType, criteria.FileDescription));
                }
                if (criteria.ShowFileVersion)
                {
                    m_output.WriteValue(6, maxLength, FileVersionText, GetProperty(
                                                           criteria.FileVersionMatchType, criteria.FileVersion));
                }
                if (criteria.ShowProductName)
                {
                    m_output.WriteValue(6, maxLength, ProductNameText, GetProperty(
                                                           criteria.ProductNameMatchType, criteria.ProductName));
                }
                if (criteria.ShowProductVersion)
                {
                    m_output.WriteValue(6, maxLength, ProductVersionText, GetProperty(
                                                           criteria.ProductVersionMatchType, criteria.ProductVersion));
                }
                if (criteria.ShowFileHash)
                {
                    m_output.WriteValue(6, maxLength, FileHashText, criteria.FileHash);
                }
                if (criteria.ShowFileOwner)
                {
                    m_output.WriteValue(6, maxLength, FileOwnerText,
                                        GetFileOwner(criteria.FileOwnerType, criteria.FileOwner));
                }
                if (criteria.ShowPublisher)
                {
                    m_output.WriteValue(6, maxLength, PublisherText, GetProperty(
                                                           criteria.PublisherMatchType, criteria.Publisher));
                }
                if (criteria.ShowSerialNumber)
                {
                    m_output.WriteValue(6, maxLength, SerialNumberText, GetProperty(
                                                           criteria.SerialNumberMatchType, criteria.SerialNumber));
                }
                if (criteria.ShowRequireAdministrator)
                {
                    m_output.WriteValue(6, maxLength, RequireAdminText,
                                        ConsoleWriter.GetYesNo(criteria.RequireAdministrator));
                }
                m_output.WriteLine();
            }
            if (info != null)
            {
                maxLength = ConsoleWriter.GetMaxLength(VersionText, ComputerText, JoinedDomainText, ZoneText, AgentStateText, DateTimeText);
                m_output.WriteLine("General Information:");
                m_output.WriteValue(1, maxLength, VersionText, ConsoleWriter.NoneIfNullOrEmpty(info.Version));
                m_output.WriteValue(1, maxLength, ComputerText, ConsoleWriter.NoneIfNullOrEmpty(info.Computer));
                m_output.WriteValue(1, maxLength, JoinedDomainText, ConsoleWriter.NoneIfNullOrEmpty(info.JoinedDomain));
                m_output.WriteValue(1, maxLength, ZoneText, ConsoleWriter.NoneIfNullOrEmpty(info.ZoneCanonicalName));
                m_output.WriteValue(1, maxLength, AgentStateText, info.AgentState);
                // A fixed pattern keeps milliseconds in the time whatever the culture is, and the
                // second formatting of DateTime.Now appends the local UTC offset taken from the
                // "K" specifier, for example " +02:00".
                m_output.WriteValue(1, maxLength, DateTimeText, DateTime.Now.ToLocalTime().ToString(@"yyyy-MM-dd HH:mm:ss.fff") + DateTime.Now.ToString(@" K"));
                m_output.WriteLine();
            }
            if (auditSessionCount != null)
            {
                m_output.WriteLine("Auditing for {0}:", auditSessionCount.SamName);
                // With no sessions this prints "User is not logged in." and no blank line follows.
                if (auditSessionCount.Count == 0)
                {
                    m_output.WriteLine(1, "User is not logged in.");

                }
            }
            // Where privilege desktops are supported, each session prints a header with its
            // desktops listed at level 3; otherwise session items are ignored and each desktop
            // item prints as one line at level 1, keyed by its session ID.
            if (Common.Desktop.IsPrivilegeDesktopSupported())
            {
                if (session != null)
                {
                    m_output.WriteLine(1, "Session ID {0}:", session.SessionId);
                    m_output.WriteLine(2, "Desktops:");
                    if (session.DesktopCount == 0)
                    {
                        m_output.WriteLine(3, "None");
                        m_output.WriteLine();
                    }
                }
                if (desktop != null)
                {
                    // "Currently auditing." is printed only when AuditNow and IsAuditingAvailable
                    // are both true; if either is false the line says "Not currently auditing."
                    m_output.WriteLine(3, "{0}: {1}", desktop.DesktopName, (desktop.AuditNow && desktop.IsAuditingAvailable) ? "Currently auditing." : "Not currently auditing.");
                }
            }
            else
            {
                if (desktop != null)
                {
                    m_output.WriteLine(1, "Session ID {0}: {1}", desktop.SessionId, (desktop.AuditNow && desktop.IsAuditingAvailable) ? "Currently auditing." : "Not currently auditing.");
                }
            }
            // A blank line separates this closing availability line from the session output
            // printed above it.
            if (auditInfo != null)
            {
                m_output.WriteLine();
                m_output.WriteLine(auditInfo.IsAuditingAvailable
                                       ? "Auditing is available on this computer."
                                       : "Auditing is not available on this computer.");
            }
        }

        /// <summary>
        /// Any argument starting with "/" counts as an option, and since /v is the only one
        /// recognized, any other such argument leads to the usage text; an argument like "-v" does
        /// not start with a slash and is handled as a user name.
        /// </summary>
        private static bool OptionArgs(string arg)
        {
            return arg.StartsWith("/", StringComparison.Ordinal);
        }

        /// <summary>
        /// The comparison ignores case, so "/V" is accepted as well.
        /// </summary>
        private static bool VerboseArg(string arg)
        {
            return string.Equals(arg, "/v", StringComparison.OrdinalIgnoreCase);
        }

        private static void ShowUsage()
        {
            Console.WriteLine(@"Usage: dzinfo [/v] [user]

   user   Specify the user to display, in form userName, userName@domain or domain\userName.
          If not specified, the current user is used.

   /v     Verbose mode.
          If /v is specified, canonical names for assignments, roles and rights are also displayed.

Examples:
   dzinfo
   dzinfo /v
   dzinfo user1
   dzinfo user1@domain1.com
   dzinfo DOMAIN1\user1
   dzinfo /v user1
   dzinfo /v user1@domain.com
   dzinfo /v DOMAIN1\user1");
        }

        private static string GetStatus(bool status)
        {
            return status ? "Active" : "Inactive";
        }

        /// <summary>
        /// N/A is returned only when the login is neither permitted nor required to be audited.
        /// Example: a denied login with required=true still shows "Audit required", and a permitted
        /// login with both flags false shows "Audit not requested/required".
        /// </summary>
        private static string GetEffectiveAuditLevel(bool requested, bool required, bool permitted)
        {
            if (!permitted && !required)
                return "N/A";
            else
                return GetAuditLevel(requested, required);
        }

        /// <summary>
        /// Required wins over requested: if both are true the result is "Audit required".
        /// </summary>
        private static string GetAuditLevel(bool requested, bool required)
        {
            if (required)
                return "Audit required";
            else if (requested)
                return "Audit if possible";
            else
                return "Audit not requested/required";
        }

        /// <summary>
        /// Only Denied counts as not permitted; every other logon type is reported as "Permitted".
        /// </summary>
        private static string GetPermitted(LogonType logonType)
        {
            return logonType == LogonType.Denied ? "Not permitted" : "Permitted";
        }

        /// <summary>
        /// Scope types not listed here are shown as "Unknown" rather than throwing.
        /// </summary>
        private static string GetScopeType(ScopeType scopeType)
        {
            switch (scopeType)
            {
                case ScopeType.HostFqdn:
                    return ComputerText;
                case ScopeType.ComputerRole:
                    return "Computer role";
                case ScopeType.Zone:
                    return ZoneText;
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Right types not listed here return an empty string, so the Type row then shows an empty
        /// value.
        /// </summary>
        private static string GetRightType(RightType rightType)
        {
            switch (rightType)
            {
                case RightType.Application:
                    return ApplicationText;
                case RightType.Desktop:
                    return "Desktop";
                case RightType.Network:
                    return "Network Access";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// For SelfAccount the groups are appended in order. Example: ["A"] gives "Self with
        /// additional group A", and ["A","B"] gives "Self with additional groups A, B". For
        /// ServiceAccount the account name is returned as it is. Any other account type gives
        /// "unknown".
        /// </summary>
        private static string GetRunAs(ElevatedAccountType accountType, string serviceAccount, string[] additionalGroups)
        {
            switch (accountType)
            {
                case ElevatedAccountType.SelfAccount:
                    var runAs = new StringBuilder("Self");
                    // A null or empty group array leaves the result as just "Self".
                    if (additionalGroups != null && additionalGroups.Length > 0)
                    {
                        if (additionalGroups.Length == 1)
                            runAs.Append(" with additional group ").Append(additionalGroups[0]);
                        else
                        {
                            runAs.Append(" with additional groups ");
                            for (int i = 0; i < additionalGroups.Length; i++)
                            {
                                runAs.Append(additionalGroups[i]);
                                // The separator goes after every group except the last, so the
                                // list never ends with a trailing comma.
                                if (i < additionalGroups.Length - 1) runAs.Append(", ");
                            }
                        }
                    }
                    return runAs.ToString();
                case ElevatedAccountType.ServiceAccount:
                    return serviceAccount;
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// A null value returns the caller's default text; otherwise the time is converted to local
        /// time and formatted with the current culture.
        /// </summary>
        private static string GetDateTime(DateTime? dateTime, string defaultValue)
        {
            return dateTime == null ? defaultValue : dateTime.Value.ToLocalTime().ToString(CultureInfo.CurrentCulture);
        }

        private static string GetDescription(string description)
        {
            return string.IsNullOrEmpty(description) ? "<No description>" : description;
        }

        /// <summary>
        /// File types not listed here are shown as "Unknown".
        /// </summary>
        private static string GetFileType(FileType fileType)
        {
            switch (fileType)
            {
                case FileType.Bat:
                    return "BAT";
                case FileType.Cmd:
                    return "CMD";
                case FileType.Com:
                    return "COM";
                case FileType.Cpl:
                    return "CPL";
                case FileType.Exe:
                    return "EXE";
                case FileType.Msc:
                    return "MSC";
                case FileType.Msi:
                    return "MSI";
                case FileType.Msp:
                    return "MSP";
                case FileType.Ps1:
                    return "PS1";
                case FileType.Vbs:
                    return "VBS";
                case FileType.Wsf:
                    return "WSF";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Turns a match type and a value into a phrase. Example: CaseSensitiveWildcard with "foo"
        /// gives "contains 'foo' (case-sensitive)". A match type not listed here returns the value
        /// unchanged, with no quotes.
        /// </summary>
        private static string GetProperty(MatchType matchType, string value)
        {
            switch (matchType)
            {
                case MatchType.CaseInsensitiveEqual:
                    return SafeFormat.Format("equals '{0}'", value);
                case MatchType.CaseSensitiveEqual:
                    return SafeFormat.Format("equals '{0}' (case-sensitive)", value);
                case MatchType.CaseInsensitiveWildcard:
                    return SafeFormat.Format("contains '{0}'", value);
                case MatchType.CaseSensitiveWildcard:
                    return SafeFormat.Format("contains '{0}' (case-sensitive)", value);
                case MatchType.LessOrEqual:
                    return SafeFormat.Format("earlier than or equal to '{0}'", value);
                case MatchType.GreaterOrEqual:
                    return SafeFormat.Format("later than or equal to '{0}'", value);
                case MatchType.BeginWithMatch:
                    return SafeFormat.Format("starts with '{0}'", value);
                case MatchType.EndWithMatch:
                    return SafeFormat.Format("ends with '{0}'", value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// SID owners and unlisted owner types return the value unchanged; local groups and local
        /// users get a suffix that names the kind of owner.
        /// </summary>
        private static string GetFileOwner(FileOwnerType fileOwnerType, string value)
        {
            switch (fileOwnerType)
            {
                case FileOwnerType.SID:
                    return value;
                case FileOwnerType.LocalGroup:
                    return SafeFormat.Format("{0} (local group)", value);
                case FileOwnerType.LocalUser:
                    return SafeFormat.Format("{0} (local user)", value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Writes the unhandled exception to the console, with a separate message for a null
        /// ExceptionObject so that a line is printed in either case.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.Console.WriteLine(System.String,System.Object)")]
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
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

        #endregion Methods
    }
}
