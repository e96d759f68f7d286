using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Principal;
using System.Linq;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAudit.AuditTrail;
using Zalmevik.SolraFen.Util;
using Trace = Zalmevik.SolraFen.Util.Trace;

namespace Zalmevik.SolraFen.API
{
    public class DcAuditTrail
    {
        /// <summary>
        /// Each area has its own hundreds block. Odd numbers are success and the next even number
        /// is the matching failure, for example ZoneAddSuccess 201 and ZoneAddFail 202. A new code
        /// has to keep that pairing and must not reuse a number within the same category.
        /// </summary>
        internal static class EventId
        {
            // Zone delegation
            internal static readonly int ZoneDelegationSuccess = 101;
            internal static readonly int ZoneDelegationFail = 102;

            // Computer delegation
            internal static readonly int ComputerDelegationSuccess = 103;
            internal static readonly int ComputerDelegationFail = 104;

            // Computer Role delegation
            internal static readonly int ComputeRolerDelegationSuccess = 105;
            internal static readonly int ComputeRolerDelegationFail = 106;

            // Zone
            internal static readonly int ZoneAddSuccess = 201;
            internal static readonly int ZoneAddFail = 202;
            internal static readonly int ZoneDeleteSuccess = 203;
            internal static readonly int ZoneDeleteFail = 204;
            internal static readonly int ZoneModifySuccess = 205;
            internal static readonly int ZoneModifyFail = 206;

            // Zone user : Current (AD)
            internal static readonly int ZoneUserAddSuccess = 301;
            internal static readonly int ZoneUserAddFail = 302;
            internal static readonly int ZoneUserDeleteSuccess = 303;
            internal static readonly int ZoneUserDeleteFail = 304;
            internal static readonly int ZoneUserModifySuccess = 305;
            internal static readonly int ZoneUserModifyFail = 306;

            // Computer user on computer : Current(AD)
            internal static readonly int CompUserAddSuccess = 307;
            internal static readonly int CompUserAddFail = 308;
            internal static readonly int CompUserDeleteSuccess = 309;
            internal static readonly int CompUserDeleteFail = 310;
            internal static readonly int CompUserModifySuccess = 311;
            internal static readonly int CompUserModifyFail = 312;

            // Zone Group: Current(AD)
            internal static readonly int ZoneGroupAddSuccess = 401;
            internal static readonly int ZoneGroupAddFail = 402;
            internal static readonly int ZoneGroupDeleteSuccess = 403;
            internal static readonly int ZoneGroupDeleteFail = 404;
            internal static readonly int ZoneGroupModifySuccess = 405;
            internal static readonly int ZoneGroupModifyFail = 406;

            // Comp Group Current(AD)
            internal static readonly int CompGroupAddSuccess = 407;
            internal static readonly int CompGroupAddFail = 408;
            internal static readonly int CompGroupDeleteSuccess = 409;
            internal static readonly int CompGroupDeleteFail = 410;
            internal static readonly int CompGroupModifySuccess = 411;
            internal static readonly int CompGroupModifyFail = 412;

            // Computer
            internal static readonly int ComputerAddSuccess = 501;
            internal static readonly int ComputerAddFail = 502;
            internal static readonly int ComputerDeleteSuccess = 503;
            internal static readonly int ComputerDeleteFail = 504;
            internal static readonly int ComputerModifySuccess = 505;
            internal static readonly int ComputerModifyFail = 506;

            // Pam
            // dzcmd nis plugin is absorbed into adp2.dll and there is no 
            // individual nis plugin management command. Following audit functions
            // are used by adp2.dll.
            internal static readonly int PamAddSuccess = 601;
            internal static readonly int PamAddFail = 602;
            internal static readonly int PamDeleteSuccess = 603;
            internal static readonly int PamDeleteFail = 604;
            internal static readonly int PamModifySuccess = 605;
            internal static readonly int PamModifyFail = 606;

            // dzcmd
            internal static readonly int DzcmdAddSuccess = 701;
            internal static readonly int DzcmdAddFail = 702;
            internal static readonly int DzcmdDeleteSuccess = 703;
            internal static readonly int DzcmdDeleteFail = 704;
            internal static readonly int DzcmdModifySuccess = 705;
            internal static readonly int DzcmdModifyFail = 706;

            // Role
            internal static readonly int RoleAddSuccess = 801;
            internal static readonly int RoleAddFail = 802;
            internal static readonly int RoleDeleteSuccess = 803;
            internal static readonly int RoleDeleteFail = 804;
            internal static readonly int RoleModifySuccess = 805;
            internal static readonly int RoleModifyFail = 806;
            /// <summary>
            /// The names differ from the pattern, but the numbers still pair: 807 is the success
            /// for 808, and 809 for 810.
            /// </summary>
            internal static readonly int RoleAddRightRSuccess = 807;
            internal static readonly int RoleAddRightFail = 808;
            internal static readonly int RoleDeleteRightSuccess = 809;
            internal static readonly int RoleDeleteRightFail = 810;

            // Zone Assignment
            internal static readonly int ZoneAssgAddSuccess = 901;
            internal static readonly int ZoneAssgAddFail = 902;
            internal static readonly int ZoneAssgDeleteSuccess = 903;
            internal static readonly int ZoneAssgDeleteFail = 904;
            internal static readonly int ZoneAssgModifySuccess = 905;
            internal static readonly int ZoneAssgModifyFail = 906;

            // Comp Assignment
            internal static readonly int CompAssgAddSuccess = 907;
            internal static readonly int CompAssgAddFail = 908;
            internal static readonly int CompAssgDeleteSuccess = 909;
            internal static readonly int CompAssgDeleteFail = 910;
            internal static readonly int CompAssgModifySuccess = 911;
            internal static readonly int CompAssgModifyFail = 912;

            // Comp Role Assignment
            internal static readonly int CrAssgAddSuccess = 913;
            internal static readonly int CrAssgAddFail = 914;
            internal static readonly int CrAssgDeleteSuccess = 915;
            internal static readonly int CrAssgDeleteFail = 916;
            internal static readonly int CrAssgModifySuccess = 917;
            internal static readonly int CrAssgModifyFail = 918;

            // Computer Role
            internal static readonly int CrAddSuccess = 1001;
            internal static readonly int CrAddFail = 1002;
            internal static readonly int CrDeleteSuccess = 1003;
            internal static readonly int CrDeleteFail = 1004;
            internal static readonly int CrModifySuccess = 1005;
            internal static readonly int CrModifyFail = 1006;

            // General
            internal static readonly int AddUserToGroupSuccess = 1101;
            internal static readonly int AddUserToGroupFail = 1102;
            internal static readonly int ResetAccountSuccess = 1103;
            internal static readonly int ResetAccountFail = 1104;

            // Desktop
            internal static readonly int DesktopAddSuccess = 1201;
            internal static readonly int DesktopAddFail = 1202;
            internal static readonly int DesktopDeleteSuccess = 1203;
            internal static readonly int DesktopDeleteFail = 1204;
            internal static readonly int DesktopModifySuccess = 1205;
            internal static readonly int DesktopModifyFail = 1206;

            // Network Role
            internal static readonly int NetworkAddSuccess = 1301;
            internal static readonly int NetworkAddFail = 1302;
            internal static readonly int NetworkDeleteSuccess = 1303;
            internal static readonly int NetworkDeleteFail = 1304;
            internal static readonly int NetworkModifySuccess = 1305;
            internal static readonly int NetworkModifyFail = 1306;

            // Application Role
            internal static readonly int ApplicationAddSuccess = 1401;
            internal static readonly int ApplicationAddFail = 1402;
            internal static readonly int ApplicationDeleteSuccess = 1403;
            internal static readonly int ApplicationDeleteFail = 1404;
            internal static readonly int ApplicationModifySuccess = 1405;
            internal static readonly int ApplicationModifyFail = 1406;

            // Zone local user: Current(AD) : Added in Vega.
            internal static readonly int ZoneLocalUserAddSuccess = 1501;
            internal static readonly int ZoneLocalUserAddFail = 1502;
            internal static readonly int ZoneLocalUserDeleteSuccess = 1503;
            internal static readonly int ZoneLocalUserDeleteFail = 1504;
            internal static readonly int ZoneLocalUserModifySuccess = 1505;
            internal static readonly int ZoneLocalUserModifyFail = 1506;

            // Computer local user on computer: Current(AD) : Added in Vega.
			internal static readonly int CompLocalUserAddSuccess = 1511;
            internal static readonly int CompLocalUserAddFail = 1512;
            internal static readonly int CompLocalUserDeleteSuccess = 1513;
            internal static readonly int CompLocalUserDeleteFail = 1514;
            internal static readonly int CompLocalUserModifySuccess = 1515;
            internal static readonly int CompLocalUserModifyFail = 1516;

            // Zone Local Group: Current(AD) : Added in Vega.
            internal static readonly int ZoneLocalGroupAddSuccess = 1521;
            internal static readonly int ZoneLocalGroupAddFail = 1522;
            internal static readonly int ZoneLocalGroupDeleteSuccess = 1523;
            internal static readonly int ZoneLocalGroupDeleteFail = 1524;
            internal static readonly int ZoneLocalGroupModifySuccess = 1525;
            internal static readonly int ZoneLocalGroupModifyFail = 1526;

            // Computer local group on computer: Current(AD) : Added in Vega.
            internal static readonly int CompLocalGroupAddSuccess = 1531;
            internal static readonly int CompLocalGroupAddFail = 1532;
            internal static readonly int CompLocalGroupDeleteSuccess = 1533;
            internal static readonly int CompLocalGroupDeleteFail = 1534;
            internal static readonly int CompLocalGroupModifySuccess = 1535;
            internal static readonly int CompLocalGroupModifyFail = 1536;
        }
        /// <summary>
        /// These codes are logged under the "License Management" category, not "Zalmevik
        /// Configuration". Their numbers overlap EventId values 101 to 107, so an event is
        /// identified by the category and the number together.
        /// </summary>
        internal static class LicenseManagementEventId
        {
            internal static readonly int AddLicenseKeySuccess = 100;
            internal static readonly int AddLicenseKeyFail = 101;
            internal static readonly int RemoveLicenseKeySuccess = 102;
            internal static readonly int RemoveLicenseKeyFail = 103;
            internal static readonly int AddLicenseContainerSuccess = 104;
            internal static readonly int AddLicenseContainerFail = 105;
            internal static readonly int RemoveLicenseContainerSuccess = 106;
            internal static readonly int RemoveLicenseContainerFail = 107;
        }

        /// <summary>
        /// OpType has no explicit values. Create is 0, Update 1 and Delete 2. A value outside these
        /// reaches the default branches and logs nothing.
        /// </summary>
        public enum OpType
        {
            Create,
            Update,
            Delete,
        }

		/// <summary>
		/// These properties are set once in the private constructor and read by every Log call made
		/// through the owning wrapper.
		/// </summary>
		public string UserName { get; internal set; }
        public string RunAs { get; internal set; }
        public string UserSid { get; internal set; }
        public string Category { get; internal set; }

        private const string PRODUCT_NAME = "Zalmevik Suite";
        private const string ZALMEVIK_CONFIGURATION = "Zalmevik Configuration";
        private const string LICENSE_MANAGEMENT = "License Management";
        private const string SUCCEED = "SUCCESS";
        private const string FAILED = "FAILED";
        private const string AD = "AD";
        /// <summary>
        /// This flag is fixed by the static constructor. Once the library fails to load, auditing
        /// stays off for the life of the process.
        /// </summary>
        private static readonly bool AuditEnabled;
        private static readonly int SessionId;
        private static readonly string HostName;
        private static readonly int ProcessId;

		//Contain the map of net bios user name --> UPN
        private static Dictionary<string, string> m_userUpns;

        /// <summary>
        /// This runs once per process, before the first DcAuditTrail is used. If the library does
        /// not load, it returns early. SessionId and ProcessId then stay 0 and HostName stays null,
        /// but none of them is read because Log returns before using them.
        /// </summary>
        static DcAuditTrail()
        {
            AuditEnabled = AuditTrailEventsLibrary.Load();
            if (AuditEnabled == false)
            {
                Trace.Verbose("Failed to initialize Audit Trail module");
                return;
            }

            Process p = Process.GetCurrentProcess();
            SessionId = p.SessionId;
            ProcessId = p.Id;
            try
            {
                HostName = System.Net.Dns.GetHostName();
            }
            catch (SocketException e)
            {
                Trace.Verbose("Failed to lookup host name via DNS module, using NETBIOS name instead", e);
                HostName = System.Environment.MachineName;
            }
        }

        //Since all dzdo operation need initialize an instance of this class
		//We need a lock for non-thread safe access to static variable m_userUpns
        private static readonly object m_lockObject = new object();

        /// <summary>
        /// The constructor captures the identity of the calling thread when the wrapper is created,
        /// not when each event is logged. A wrapper created before impersonation keeps logging the
        /// identity it saw then.
        /// </summary>
        private DcAuditTrail(string category)
        {
            Category = category;

            WindowsIdentity identity = WindowsIdentity.GetCurrent();

            // Translate to SecurityIdentifier on a value that is already a SecurityIdentifier just
            // yields its string form, such as S-1-5-21-...-1001. Translating to NTAccount needs a
            // name lookup and can throw if the SID cannot be resolved. That exception is not
            // caught here.
            UserSid = identity.User.Translate(typeof(SecurityIdentifier)).ToString();

            string ntAccount = identity.User.Translate(typeof(NTAccount)).ToString();

            // m_userUpns is static and shared by every wrapper in the process. Both the lazy
            // creation and the check-then-add must stay under this lock. Without it, two threads
            // could both miss the key, and the second Add would throw on a duplicate key.
            lock (m_lockObject)
            {
                if (m_userUpns == null)
                {
                    m_userUpns = new Dictionary<string,string>();
                }

                // The first result for an account is kept for the lifetime of the process,
                // including the fallback value stored after an exception. A lookup that failed
                // once is never retried.
                if (!m_userUpns.Keys.Contains(ntAccount))
                {
                    try
                    {
                        SecurityIdentifier sid = new SecurityIdentifier(UserSid);
                        string userUpn = new SamName(ntAccount).ToUpn(sid);
                        //SamName.ToUpn() will only return string.Empty or NetApiStatus.ERROR_NO_SUCH_DOMAIN.
                        //NetApiStatus.ERROR_NO_SUCH_DOMAIN means the domain name is not valid. This UPN is not true
                        if (string.IsNullOrEmpty(userUpn) || !userUpn.Contains('@'))
                        {
                            if (!Account.IsSidLocalAccount(sid))
                            {
                                userUpn = new SamName(ntAccount).ToImplicitUpn(sid);
                            }
                        }
                        m_userUpns.Add(ntAccount, userUpn);
                    }
                    catch (Exception)
                    {
                        Trace.Warning(String.Format("Failed to translate user name {0} to UPN format for audit message.",
                            ntAccount));
                        //This case is definitly essential,
                        //e.g. local account in local system, such as, root and lw-noacs
                        m_userUpns.Add(ntAccount, ntAccount);
                    }
                }
                // This read stays inside the lock because another thread may be adding to the
                // dictionary at the same time.
                UserName = m_userUpns[ntAccount];
            }
			
            // Get the computer name and domain name if possible
            string authserverident = String.Empty;
            string authserverdomain = String.Empty;
			Credential.GetCurrentUserInfo(
				ref authserverident, ref authserverdomain);

            if (String.IsNullOrEmpty(authserverdomain))
                RunAs = String.Format("{0}", authserverident);
            else
                RunAs = String.Format("{0}@{1}", authserverident, authserverdomain);
        }

        /// <summary>
        /// Every public Success/Failure call ends up here. It returns 1 without logging when the
        /// audit library failed to load. Otherwise it returns whatever
        /// AuditTrailEventsLibrary.CreateEvent returns. The op-type mappers also return 1 when they
        /// have no event for an operation, so a caller cannot tell a disabled trail from an
        /// unmapped operation.
        /// </summary>
        private int Log(int eventid, params object[] args)
        {
            if (AuditEnabled == false)
            {
                return 1;
            }

            List<object> arguments = new List<Object>();
            // Throws if args itself is null. Every caller here passes an explicit array, so that
            // does not happen.
            foreach (object arg in args)
            {
                // Null arguments are logged as empty strings, so an event always carries the same
                // number of fields as the caller passed. Nothing is dropped.
                if (arg == null)
                {
                    arguments.Add(String.Empty);
                }
                else
                {
                    arguments.Add(arg);
                }
            }
            // ProcessId, UserName and RunAs are appended to the front
            arguments.Insert(0, RunAs);
            arguments.Insert(0, UserName);
            arguments.Insert(0, ProcessId);

            // UserName and UserSid are passed twice: once as event header fields and once inside
            // the argument list. The timestamp is UTC, taken at the moment of logging rather than
            // when the operation ran.
            return AuditTrailEventsLibrary.CreateEvent(
                PRODUCT_NAME, Category, eventid, DateTime.UtcNow, HostName, UserName, UserSid, SessionId.ToString(), arguments.ToArray());
        }

        /// <summary>
        /// Only one trailing Environment.NewLine is removed. "Denied\r\n\r\n" becomes "Denied\r\n",
        /// and a bare "\n" on Windows is left alone. error must not be null, because EndsWith on
        /// null throws NullReferenceException.
        /// </summary>
        private string PrepareFailMessage(string error)
        {
            // strip the trailing new line character
            if (error.EndsWith(System.Environment.NewLine))
            {
                return error.Substring(0, error.Length - System.Environment.NewLine.Length);
            }
            else
            {
                return error;
            }
        }

        /// <summary>
        /// GeneralOperation logs under "Zalmevik Configuration". Each call logs "AD", a status
        /// string, then the operands, with ProcessId, UserName and RunAs in front.
        /// </summary>
        public class GeneralOperation
        {
            private DcAuditTrail m_audit;

            public GeneralOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

            /// <summary>
            /// Successfully adding user into group.
            /// Logged in central audit.
            /// </summary>
            /// <param name="user">user</param>
            /// <param name="group">group</param>
            /// <returns></returns>
            public int AddUserToGroupSuccess(string user, string group)
            {
                return m_audit.Log(EventId.AddUserToGroupSuccess, new object[] { AD, SUCCEED, user, group });
            }

            /// <summary>
            /// Failed adding user into group.
            /// Logged in central audit.
            /// </summary>
            /// <param name="user">user</param>
            /// <param name="group">group</param>
            /// <param name="error">error</param>
            /// <returns></returns>
            public int AddUserToGroupFailure(string user, string group, string error)
            {
                // The error text is logged as passed, without the trailing-newline stripping the
                // other Failure methods apply, so it may end in a line break.
                return m_audit.Log(EventId.AddUserToGroupFail, new object[] { AD, FAILED, user, group, error });
            }

            /// <summary>
            /// Successfully resetting account.
            /// Logged in central audit.
            /// </summary>
            /// <param name="user">user</param>
            /// <returns></returns>
            public int ResetAccountSuccess(string user)
            {
                return m_audit.Log(EventId.ResetAccountSuccess, new object[] { AD, SUCCEED, user });
            }

            /// <summary>
            /// Failed resetting account.
            /// Logged in central audit.
            /// </summary>
            /// <param name="user">user</param>
            /// <param name="error">error</param>
            /// <returns></returns>
            public int ResetAccountFailure(string user, string error)
            {
                // The error is logged unmodified here too, unlike the wrappers below that call
                // PrepareFailMessage.
                return m_audit.Log(EventId.ResetAccountFail, new object[] { AD, FAILED, user, error });
            }
        }

        #region delegation
        /// <summary>
        /// The delegation wrappers take no OpType. Each has exactly one success and one failure
        /// event.
        /// </summary>
        public class ZoneDelegation
        {
            private DcAuditTrail m_audit;

            public ZoneDelegation()
            {
                //We need to log delegation as zalmevik configuration operation
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
            /// Logging of successful ZoneDelegation operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="trustee">trustee</param>
			/// <param name="task">task</param>
			/// <param name="zone">zone</param>
			/// <returns></returns>
            public int Success(string trustee, string task, string zone)
            {
                return m_audit.Log(EventId.ZoneDelegationSuccess, new object[] { AD, SUCCEED, trustee, task, zone });
            }

			/// <summary>
            /// Logging of failed ZoneDelegation operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="trustee">trustee</param>
			/// <param name="task">task</param>
			/// <param name="zone">zone</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failiure(string trustee, string task, string zone, string error)
            {
                // Field order is trustee, task, zone, then the trimmed error. PrepareFailMessage
                // throws if error is null.
                return m_audit.Log(EventId.ZoneDelegationFail, new object[] { AD, FAILED, trustee, task, zone, m_audit.PrepareFailMessage(error) });
            }
        }

        public class ComputerDelegation
        {
            private DcAuditTrail m_audit;

            public ComputerDelegation()
            {
                //We need to log delegation as zalmevik configuration operation
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
            /// Logging of successful ComputerDelegation operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="trustee">trustee</param>
			/// <param name="task">task</param>
			/// <param name="zone">zone</param>
			/// <param name="machine">computer</param>
			/// <returns></returns>
            public int Success(string trustee, string task, string zone, string machine)
            {
                return m_audit.Log(EventId.ComputerDelegationSuccess, new object[] { AD, SUCCEED, trustee, task, zone, machine });
            }

			/// <summary>
            /// Logging of failed ComputerDelegation operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="trustee">trustee</param>
			/// <param name="task">task</param>
			/// <param name="zone">zone</param>
			/// <param name="machine">computer</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failiure(string trustee, string task, string zone, string machine, string error)
            {
                // Field order is trustee, task, zone, machine, then the trimmed error.
                return m_audit.Log(EventId.ComputerDelegationFail,
                    new object[] { AD, FAILED, trustee, task, zone, machine, m_audit.PrepareFailMessage(error) });
            }
        }

        public class ComputerRoleDelegation
        {
            private DcAuditTrail m_audit;

            public ComputerRoleDelegation()
            {
                //We need to log delegation as zalmevik configuration operation
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
            /// Logging of successful ComputerRoleDelegation operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="trustee">trustee</param>
			/// <param name="task">task</param>
			/// <param name="zone">zone</param>
			/// <param name="computerRole">computer role</param>
			/// <returns></returns>
            public int Success(string trustee, string task, string zone, string computerRole)
            {
                return m_audit.Log(EventId.ComputeRolerDelegationSuccess, new object[] { AD, SUCCEED, trustee, task, zone, computerRole });
            }

			/// <summary>
            /// Logging of failed ComputerRoleDelegation operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="trustee">trustee</param>
			/// <param name="task">task</param>
			/// <param name="zone">zone</param>
			/// <param name="computerRole">computer role</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failiure(string trustee, string task, string zone, string computerRole, string error)
            {
                // Field order is trustee, task, zone, computer role, then the trimmed error.
                return m_audit.Log(EventId.ComputeRolerDelegationFail,
                    new object[] { AD, FAILED, trustee, task, zone, computerRole, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion delegation

        #region Zone management
        public class ZoneOperation
        {
            private DcAuditTrail m_audit;

            public ZoneOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful zone operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <returns></returns>
            public int Success(OpType op, string zone)
            {
                // The id stays null for any op outside the three cases, and the method then
                // returns 1 without logging. The same pattern repeats in every op-type wrapper
                // below.
                int? eventId = null;
				switch (op)
                {                
					case OpType.Create:
						eventId = EventId.ZoneAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ZoneModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The cast is valid because the null case returned above.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, zone });
            }
			
			/// <summary>
			/// Failed zone operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string error)
            {
                int? eventId = null;
				switch (op)
                {                
					case OpType.Create:
						eventId = EventId.ZoneAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ZoneModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The trimmed error is always the last field in Failure events, after the same
                // fields that Success logs.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Zone management

        #region Zone user management
        public class ZoneUserOperation
        {
            private DcAuditTrail m_audit;

            public ZoneUserOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful zone user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string user)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneUserAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ZoneUserModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneUserDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The user is logged before the zone, the reverse of the parameter order. Changing
                // it shifts the fields that readers of event 301 to 306 expect.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, user, zone });
            }

            /// <summary>
			/// Failed zone user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string user, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneUserAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ZoneUserModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneUserDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is user, zone, error, the same as Success with the error added.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, user, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Zone user management

        #region Zone local user management
        public class ZoneLocalUserOperation
        {
            private DcAuditTrail m_audit;

            public ZoneLocalUserOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful zone local user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string user)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneLocalUserAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ZoneLocalUserModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneLocalUserDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The user is logged before the zone, the same as the non-local zone user events.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, user, zone });
            }

            /// <summary>
			/// Failed zone local user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string user, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneLocalUserAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ZoneLocalUserModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneLocalUserDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is user, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, user, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Zone local user management

        #region Computer user management
        public class ComputerUserOperation
        {
            private DcAuditTrail m_audit;

            public ComputerUserOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <returns></returns>
            public int Success(OpType op, string computer, string zone, string user)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompUserAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.CompUserModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.CompUserDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is user, computer, zone, which differs from the parameter order
                // (computer, zone, user).
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, user, computer, zone });
            }

			/// <summary>
			/// Failed computer user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string computer, string zone, string user, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompUserAddFail;
						break;
					case OpType.Update:
						eventId = EventId.CompUserModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.CompUserDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is user, computer, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, user, computer, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Computer user management

        #region Computer local user management
        public class ComputerLocalUserOperation
        {
            private DcAuditTrail m_audit;

            public ComputerLocalUserOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer local user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <returns></returns>
            public int Success(OpType op, string computer, string zone, string user)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompLocalUserAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.CompLocalUserModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.CompLocalUserDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is user, computer, zone, matching the computer user events.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, user, computer, zone});
            }

			/// <summary>
			/// Failed computer local user operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="user">user</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string computer, string zone, string user, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompLocalUserAddFail;
						break;
					case OpType.Update:
						eventId = EventId.CompLocalUserModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.CompLocalUserDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is user, computer, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, user, computer, zone, m_audit.PrepareFailMessage(error)});
            }
        }
        #endregion Computer user management

        #region Zone group management
        public class ZoneGroupOperation
        {
            private DcAuditTrail m_audit;

            public ZoneGroupOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful zone group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string group)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneGroupAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ZoneGroupModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneGroupDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The group is logged before the zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, group, zone });
            }

			/// <summary>
			/// Failed zone group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string group, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneGroupAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ZoneGroupModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneGroupDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is group, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, group, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Zone group management

        #region Zone local group management
        public class ZoneLocalGroupOperation
        {
            private DcAuditTrail m_audit;

            public ZoneLocalGroupOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful zone local group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string group)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneLocalGroupAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ZoneLocalGroupModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneLocalGroupDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is group, zone, the same as the domain zone group events.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, group, zone });
            }

			/// <summary>
			/// Failed zone local group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string group, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneLocalGroupAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ZoneLocalGroupModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneLocalGroupDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is group, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, group, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Zone group management

        #region Computer group management
        public class ComputerGroupOperation
        {
            private DcAuditTrail m_audit;

            public ComputerGroupOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <returns></returns>
            public int Success(OpType op, string computer, string zone, string group)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompGroupAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.CompGroupModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.CompGroupDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is group, computer, zone, which differs from the parameter order.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, group, computer, zone });
            }

			/// <summary>
			/// Failed computer group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string computer, string zone, string group, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompGroupAddFail;
						break;
					case OpType.Update:
						eventId = EventId.CompGroupModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.CompGroupDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is group, computer, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, group, computer, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Computer group management

        #region Computer local group management
        public class ComputerLocalGroupOperation
        {
            private DcAuditTrail m_audit;

            public ComputerLocalGroupOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer local group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <returns></returns>
            public int Success(OpType op, string computer, string zone, string group)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompLocalGroupAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.CompLocalGroupModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.CompLocalGroupDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is group, computer, zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, group, computer, zone });
            }

			/// <summary>
			/// Failed computer local group operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="computer">computer</param>
			/// <param name="zone">zone</param>
			/// <param name="group">group</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string computer, string zone, string group, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompLocalGroupAddFail;
						break;
					case OpType.Update:
						eventId = EventId.CompLocalGroupModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.CompLocalGroupDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is group, computer, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, group, computer, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Computer group management

        #region Computer management
        public class ComputerOperation
        {
            private DcAuditTrail m_audit;

            public ComputerOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="hostname">computer name</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string hostname)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ComputerAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ComputerModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ComputerDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The hostname is logged before the zone, the reverse of the parameter order.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, hostname, zone });
            }

			/// <summary>
			/// Failed computer operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="hostname">computer name</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string hostname, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ComputerAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ComputerModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ComputerDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is hostname, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, hostname, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Computer management

        #region Pam

        public class PamOperation
        {
            private DcAuditTrail m_audit;

            public PamOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful Name Service (dzdo) operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="pam">Pluggable Authenticate Module name</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string pam)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.PamAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.PamModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.PamDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
				// For the time being, there is no individual nis plugin management command
				// See the comment where PamAddSuccess is defined.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, pam, zone});
            }

			/// <summary>
			/// Failed Name Service (dzdo) operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="pam">Pluggable Authenticate Module name</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string pam, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.PamAddFail;
						break;
					case OpType.Update:
						eventId = EventId.PamModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.PamDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
				// For the time being, there is no individual nis plugin management command
				// See the comment where PamAddSuccess is defined.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, pam, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Name Service management

        #region Desktop management
        public class DesktopOperation
        {
            private DcAuditTrail m_audit;

            public DesktopOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful desktop operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="desktop">desktop</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string desktop)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.DesktopAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.DesktopModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.DesktopDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is desktop, then zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, desktop, zone });
            }

			/// <summary>
			/// Failed desktop operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="desktop">desktop</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string desktop, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.DesktopAddFail;
						break;
					case OpType.Update:
						eventId = EventId.DesktopModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.DesktopDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is desktop, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, desktop, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Desktop management

        #region Network management
        public class NetworkOperation
        {
            private DcAuditTrail m_audit;

            public NetworkOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful network operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="network">network</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string network)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.NetworkAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.NetworkModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.NetworkDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is network, then zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, network, zone });
            }

			/// <summary>
			/// Failed network operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="network">network</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string network, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.NetworkAddFail;
						break;
					case OpType.Update:
						eventId = EventId.NetworkModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.NetworkDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is network, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, network, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Network management

        #region App management
        public class AppOperation
        {
            private DcAuditTrail m_audit;

            public AppOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful application operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="app">application</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string app)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ApplicationAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ApplicationModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ApplicationDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is app, then zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, app, zone });
            }

			/// <summary>
			/// Failed application operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="app">application</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string app, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ApplicationAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ApplicationModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ApplicationDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is app, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, app, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion App management

        #region dzcmd management
        public class DzCmdOperation
        {
            private DcAuditTrail m_audit;

            public DzCmdOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

            /// <summary>
			/// Successful dzcmd operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="dzcmd">dzcmd</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string dzcmd)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.DzcmdAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.DzcmdModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.DzcmdDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is dzcmd, then zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, dzcmd, zone });
            }

			/// <summary>
			/// Failed dzcmd operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="dzcmd">dzcmd</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string dzcmd, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.DzcmdAddFail;
						break;
					case OpType.Update:
						eventId = EventId.DzcmdModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.DzcmdDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is dzcmd, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, dzcmd, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion dzcmd management

        #region Role management
        public class RoleOperation
        {
            private DcAuditTrail m_audit;

            public RoleOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful role operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="role">role</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string role)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.RoleAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.RoleModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.RoleDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is role, then zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, role, zone });
            }

			/// <summary>
			/// Failed role operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="role">role</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string role, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.RoleAddFail;
						break;
					case OpType.Update:
						eventId = EventId.RoleModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.RoleDeleteFail;
						break;
					default:
						break;
				}

                if (eventId == null)
                {
                    return 1;
                }
                // The order is role, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, role, zone, m_audit.PrepareFailMessage(error) });
            }
			
			/// <summary>
			/// Successful operation to update linkage between roles and rights
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="right">right</param>
			/// <param name="rightZone">right zone</param>
			/// <returns></returns>
            public int RightSuccess(OpType op, string role, string roleZone, string right, string rightZone)
            {
                // Update has no role-to-right event. It is traced and then falls through to the
                // null check below, which returns 1 without logging.
                if (op == OpType.Update)
                {
                    Trace.Verbose("unrecognized operation trying to update the linkage between role and right");
                }

                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.RoleAddRightRSuccess;
						break;
					case OpType.Delete:
						eventId = EventId.RoleDeleteRightSuccess;
						break;
					default:
						break;
                }

                // Each name is qualified with its zone as "name/zone", for example role "admins"
                // in zone "z1" gives "admins/z1". A null role or zone formats as an empty part,
                // giving "/z1".
                string rName = String.Format("{0}/{1}", role, roleZone);
                string rightName = String.Format("{0}/{1}", right, rightZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The right is logged before the role, the reverse of the parameter order.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, rightName, rName });
            }

			/// <summary>
			/// Failed operation to update linkage between roles and rights
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="right">right</param>
			/// <param name="rightZone">right zone</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int RightFailure(OpType op, string role, string roleZone, string right, string rightZone, string error)
            {
                // Update is traced and then gets no event id, so the method returns 1 without
                // logging.
                if (op == OpType.Update)
                {
                    Trace.Verbose("unrecognized operation trying to update the linkage between role and right");
                }
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.RoleAddRightFail;
						break;
					case OpType.Delete:
						eventId = EventId.RoleDeleteRightFail;
						break;
					default:
						break;
                }

                string rName = String.Format("{0}/{1}", role, roleZone);
                string rightName = String.Format("{0}/{1}", right, rightZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The right comes before the role here as well, matching RightSuccess so the two
                // events line up field by field.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, rightName, rName, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Role management

        #region Zone assignment management
        public class ZoneAssgOperation
        {
            private DcAuditTrail m_audit;

            public ZoneAssgOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful zone assignment operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="account">account</param>
			/// <param name="assgZone">assign zone</param>
			/// <returns></returns>
            public int Success(OpType op, string role, string roleZone, string account, string assgZone)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneAssgAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.ZoneAssgModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneAssgDeleteSuccess;
						break;
					default:
						break;
                }
                // The role is qualified with its own zone, for example "admins/z1". It is
                // formatted before the null check, so it is built even when nothing gets logged.
                string rName = String.Format("{0}/{1}", role, roleZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The order is assignment zone, qualified role, account. This differs from the
                // parameter order.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, assgZone, rName, account });
            }

			/// <summary>
			/// Failed zone assignment operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="account">account</param>
			/// <param name="assgZone">assign zone</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string role, string roleZone, string account, string assgZone, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.ZoneAssgAddFail;
						break;
					case OpType.Update:
						eventId = EventId.ZoneAssgModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.ZoneAssgDeleteFail;
						break;
					default:
						break;
                }

                string rName = String.Format("{0}/{1}", role, roleZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The order is assignment zone, role, account, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, assgZone, rName, account, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Zone assignment management

        #region Computer assignment management
        public class ComputerAssgOperation
        {
            private DcAuditTrail m_audit;

            public ComputerAssgOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer assignment operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="account">account</param>
			/// <param name="computer">computer</param>
			/// <param name="assgZone">assign zone</param>
			/// <returns></returns>
            public int Success(OpType op, string role, string roleZone, string account, string computer, string assgZone)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompAssgAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.CompAssgModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.CompAssgDeleteSuccess;
						break;
					default:
						break;
                }
                // The qualified role is "role/roleZone", for example "ops/z2".
                string rName = String.Format("{0}/{1}", role, roleZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The order is computer, assignment zone, qualified role, account.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, computer, assgZone, rName, account });
            }

			/// <summary>
			/// Failed computer assignment operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="account">account</param>
			/// <param name="computer">computer</param>
			/// <param name="assgZone">assign zone</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string role, string roleZone, string account, string computer, string assgZone, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CompAssgAddFail;
						break;
					case OpType.Update:
						eventId = EventId.CompAssgModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.CompAssgDeleteFail;
						break;
					default:
						break;
                }

                string rName = String.Format("{0}/{1}", role, roleZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The order is computer, assignment zone, role, account, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, computer, assgZone, rName, account, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Computer assignment management

        #region Computer role assignment management
        public class ComputerRoleAssgOperation
        {
            private DcAuditTrail m_audit;

            public ComputerRoleAssgOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer role assignment operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="account">account</param>
			/// <param name="computerRole">computer role</param>
			/// <param name="assgZone">assign zone</param>
			/// <returns></returns>
            public int Success(OpType op, string role, string roleZone, string account, string computerRole, string assgZone)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CrAssgAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.CrAssgModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.CrAssgDeleteSuccess;
						break;
					default:
						break;
                }
                // The qualified role is "role/roleZone".
                string rName = String.Format("{0}/{1}", role, roleZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The order is computer role, assignment zone, qualified role, account.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, computerRole, assgZone, rName, account });
            }

			/// <summary>
			/// Failed computer role assignment operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="role">role</param>
			/// <param name="roleZone">role zone</param>
			/// <param name="account">account</param>
			/// <param name="computerRole">computer role</param>
			/// <param name="assgZone">assign zone</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string role, string roleZone, string account, string computerRole, string assgZone, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CrAssgAddFail;
						break;
					case OpType.Update:
						eventId = EventId.CrAssgModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.CrAssgDeleteFail;
						break;
					default:
						break;
                }

                string rName = String.Format("{0}/{1}", role, roleZone);

                if (eventId == null)
                {
                    return 1;
                }
                // The order is computer role, assignment zone, role, account, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, computerRole, assgZone, rName, account, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Computer role assignment management

        #region Computer role management
        public class ComputerRoleOperation
        {
            private DcAuditTrail m_audit;

            public ComputerRoleOperation()
            {
                m_audit = new DcAuditTrail(ZALMEVIK_CONFIGURATION);
            }

			/// <summary>
			/// Successful computer role operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="computerRole">computer role</param>
			/// <returns></returns>
            public int Success(OpType op, string zone, string computerRole)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CrAddSuccess;
						break;
					case OpType.Update:
						eventId = EventId.CrModifySuccess;
						break;
					case OpType.Delete:
						eventId = EventId.CrDeleteSuccess;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is computer role, then zone.
                return m_audit.Log((int)eventId, new object[] { AD, SUCCEED, computerRole, zone });
            }

			/// <summary>
			/// Failed computer role operation
            /// Logged in central audit.
			/// </summary>
			/// <param name="op">operation</param>
			/// <param name="zone">zone</param>
			/// <param name="computerRole">computer role</param>
			/// <param name="error">error</param>
			/// <returns></returns>
            public int Failure(OpType op, string zone, string computerRole, string error)
            {
                int? eventId = null;
				switch (op)
                {
					case OpType.Create:
						eventId = EventId.CrAddFail;
						break;
					case OpType.Update:
						eventId = EventId.CrModifyFail;
						break;
					case OpType.Delete:
						eventId = EventId.CrDeleteFail;
						break;
					default:
						break;
                }

                if (eventId == null)
                {
                    return 1;
                }
                // The order is computer role, zone, error.
                return m_audit.Log((int)eventId, new object[] { AD, FAILED, computerRole, zone, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion Computer role management
        #region LicenseManagement

        #region LicenseContainerOperation

        /// <summary>
        /// Class for logging operations that affect license container
        /// </summary>
        public class LicenseContainerOperation
        {
            private readonly DcAuditTrail m_audit;

            /// <summary>
            /// Creates new instance of the class, which will generate audit trail events for operation that affect
            /// license container.
            /// </summary>
            public LicenseContainerOperation()
            {
                // License wrappers log under their own category, which is what keeps their
                // overlapping event numbers apart from the configuration events.
                m_audit = new DcAuditTrail(LICENSE_MANAGEMENT);
            }

            /// <summary>
            /// Generate audit trail that successfully performed operation that affected license container
            /// </summary>
            /// <param name="op">Operation that was performed</param>
            /// <param name="container">Container name</param>
            /// <returns>Status code of logging the event</returns>
            public int Success(OpType op, string container)
            {
                int? eventId = null;
                // Only Create and Delete map to license events. Update returns 1 without logging.
                switch (op)
                {
                    case OpType.Create:
                        eventId = LicenseManagementEventId.AddLicenseContainerSuccess;
                        break;
                    case OpType.Delete:
                        eventId = LicenseManagementEventId.RemoveLicenseContainerSuccess;
                        break;
                    default:
                        break;
                }
                if (eventId == null)
                {
                    return 1;
                }
                // License events carry "AD" and the operands but no SUCCESS or FAILED string. The
                // outcome is carried by the event number alone.
                return m_audit.Log((int)eventId, new object[] { AD, container });
            }

            /// <summary>
            /// Generate audit trail that unsuccessfully performed operation that affected license container
            /// </summary>
            /// <param name="op">Operation that was performed</param>
            /// <param name="container">Container name</param>
            /// <param name="error">Error that occurred while processing command</param>
            /// <returns>Status code of logging the event</returns>
            public int Failure(OpType op, string container, string error)
            {
                int? eventId = null;
                // Update has no container failure event and returns 1.
                switch (op)
                {
                    case OpType.Create:
                        eventId = LicenseManagementEventId.AddLicenseContainerFail;
                        break;
                    case OpType.Delete:
                        eventId = LicenseManagementEventId.RemoveLicenseContainerFail;
                        break;
                    default:
                        break;
                }
                if (eventId == null)
                {
                    return 1;
                }
                // The order is "AD", container, trimmed error. There is no status string here
                // either.
                return m_audit.Log((int)eventId, new object[] { AD, container, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion LicenseContainerOperation

        public class LicenseKeyOperation
        {
            private readonly DcAuditTrail m_audit;

            public LicenseKeyOperation()
            {
                m_audit = new DcAuditTrail(LICENSE_MANAGEMENT);
            }

            /// <summary>
            /// Generate audit trail that successfully performed operation that affected license key
            /// </summary>
            /// <param name="op">Operation that was performed</param>
            /// <param name="key">License key name</param>
            /// <param name="container">Container name</param>
            /// <returns>Status code of logging the event</returns>
            public int Success(OpType op, string key, string container)
            {
                int? eventId = null;
                // Update has no key event and returns 1 without logging.
                switch (op)
                {
                    case OpType.Create:
                        eventId = LicenseManagementEventId.AddLicenseKeySuccess;
                        break;
                    case OpType.Delete:
                        eventId = LicenseManagementEventId.RemoveLicenseKeySuccess;
                        break;
                    default:
                        break;
                }
                if (eventId == null)
                {
                    return 1;
                }
                // The key is logged before its container.
                return m_audit.Log((int)eventId, new object[] { AD, key, container });
            }

            /// <summary>
            /// Generate audit trail that unsuccessfully performed operation that affected license key
            /// </summary>
            /// <param name="op">Operation that was performed</param>
            /// <param name="key">License key name</param>
            /// <param name="container">Container name</param>
            /// <param name="error">Error that occurred while processing command</param>
            /// <returns>Status code of logging the event</returns>
            public int Failure(OpType op, string key, string container, string error)
            {
                int? eventId = null;
                // Only Create and Delete have failure codes for keys.
                switch (op)
                {
                    case OpType.Create:
                        eventId = LicenseManagementEventId.AddLicenseKeyFail;
                        break;
                    case OpType.Delete:
                        eventId = LicenseManagementEventId.RemoveLicenseKeyFail;
                        break;
                    default:
                        break;
                }
                if (eventId == null)
                {
                    return 1;
                }
                // The order is key, container, trimmed error. error must not be null.
                return m_audit.Log((int)eventId, new object[] { AD, key, container, m_audit.PrepareFailMessage(error) });
            }
        }
        #endregion
    }
}
