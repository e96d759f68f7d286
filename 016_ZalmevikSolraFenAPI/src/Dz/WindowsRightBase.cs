/*
 * Keeps a Windows run-as rule's settings in the wrapped operation's ApplicationData string
 * dictionary: a priority, a flags bitmask, and the run-as identity stored either under "runas" as
 * one user SID or under "group" as semicolon-joined group SIDs. In memory the identity is held in
 * m_sids and m_runasType. InitializeRunAsList loads them from application data, ValidateRunAsList
 * checks them, and PrepareRunAsList writes them back; validation has to run before preparation.
 * Account names and distinguished names are translated to and from SIDs through BuiltinGroup,
 * directory lookups against the store's server, or an LDAP connection that uses the store's
 * credentials.
 */
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Every public property except RunAsType and RunAsList dereferences m_op, so the operation
    /// must be assigned before any of them is used.
    /// </summary>
    public abstract class WindowsRightBase
    {
        /// <summary>
        /// The bits are OR-ed into one integer and stored as a decimal string under "flags"; with
        /// both requirements set the stored value is "3".
        /// </summary>
        [Flags]
        private enum AppDataFlags
        {
            None = 0,
            RequirePassword = 1,
            RequireMfa = 1 << 1
        };

        private const string APPDATA_RUNAS = "runas";
        private const string APPDATA_GROUP = "group";
        private const string APPDATA_PRIORITY = "pri";
        private const string APPDATA_FLAGS = "flags";

        /// <summary>
        /// Priority is stored as a string like every other application-data value, so the default
        /// is the text "0" rather than an integer.
        /// </summary>
        private const string DEF_PRIORITY = "0";
        internal Zalmevik.SolraFen.API.Azman.Operation m_op;

        private WindowsRunAsType m_runasType;

        internal Operation InternalOperation
        {
            get { return m_op; }
        }

        public int Priority
        {
            get
            {
                // A missing key gives 0. An unparsable value also gives 0, because int.TryParse
                // sets its out argument to 0 on failure; that case only adds a warning.
                int prio = 0;
                string prioStr;
                if (m_op.ApplicationData.TryGetValue(APPDATA_PRIORITY, out prioStr))
                {
                    if (!int.TryParse(prioStr,out prio))
                    {
                        Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_PRIORITY, prioStr);
                    }
                }
                return prio;
            }
            set { m_op.ApplicationData[APPDATA_PRIORITY] = value.ToString(); }
        }

        public WindowsRunAsType RunAsType
        {
            get { return m_runasType; }
            set { m_runasType =value;}
        }

        private readonly List<SecurityIdentifier> m_sids = new List<SecurityIdentifier>();

        /// <summary>
        /// The setter copies into the existing list instead of replacing it, so a reference
        /// obtained earlier from the getter stays live; a null value just clears the list.
        /// </summary>
        public IList<SecurityIdentifier> RunAsList
        {
            get { return m_sids; }
            set
            {
                m_sids.Clear();
                if (value != null)
                {
                    m_sids.AddRange(value);
                }
            }
        }

        public string RunAsString
        {
            get { return GetRunAsString(); }
            set { SetRunAsString(value); }
        }

        public bool RequirePassword
        {
            get
            {
                int flags = (int) AppDataFlags.None;
                string appDataFlags;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out appDataFlags))
                {
                    if (!int.TryParse(appDataFlags, out flags))
                    {
                        Trace.Warning("Invalid '{0}' in application data: {1}",APPDATA_FLAGS,appDataFlags);
                    }
                }
                // A missing or unparsable flags value leaves flags at 0, so the result is false.
                return (flags & (int)AppDataFlags.RequirePassword) == (int)AppDataFlags.RequirePassword;
            }
            
            set
            {
                int flags = (int)AppDataFlags.None;
                string appDataFlags;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out appDataFlags))
                {
                    if (!int.TryParse(appDataFlags, out flags))
                    {
                        Trace.Warning("Invalid '{0}' in application data: {1}",APPDATA_FLAGS,appDataFlags);
                    }
                }

                // This is a read-modify-write that keeps the other bits: with "2" stored
                // (RequireMfa), setting true gives 2 & ~1 = 2, then 2 | 1 = 3, stored as "3". If
                // the stored text does not parse, flags starts from 0 and the other bits are not
                // kept.
                flags &=  ~(int)AppDataFlags.RequirePassword;
                if (value)
                {
                    flags |= (int) AppDataFlags.RequirePassword;
                }
                m_op.ApplicationData[APPDATA_FLAGS] = flags.ToString();
            }
        }

        public bool RequireMfa
        {
            get
            {
                int flags = (int) AppDataFlags.None;
                string appDataFlags;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out appDataFlags))
                {
                    if (!int.TryParse(appDataFlags, out flags))
                    {
                        Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, appDataFlags);
                    }
                }
                return (flags & (int)AppDataFlags.RequireMfa) == (int)AppDataFlags.RequireMfa;
            }

            set
            {
                int flags = (int)AppDataFlags.None;
                string appDataFlags;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out appDataFlags))
                {
                    if (!int.TryParse(appDataFlags, out flags))
                    {
                        Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, appDataFlags);
                    }
                }

                // Same read-modify-write as RequirePassword: with "3" stored, setting false gives
                // 3 & ~2 = 1, stored as "1".
                flags &= ~(int)AppDataFlags.RequireMfa;
                if (value)
                {
                    flags |= (int)AppDataFlags.RequireMfa;
                }
                m_op.ApplicationData[APPDATA_FLAGS] = flags.ToString();
            }
        }

        /// <summary>
        /// Resets only the in-memory run-as state to Self with no SIDs and writes the priority key;
        /// the flags, "runas" and "group" keys are left as they are.
        /// </summary>
        protected virtual void SetDefaultValues()
        {
            m_op.Description = string.Empty;
            m_sids.Clear();
            m_runasType = WindowsRunAsType.Self;

            m_op.ApplicationData[APPDATA_PRIORITY] = DEF_PRIORITY;
        }

        // This will set the user name/group if the application data are set correctly.
        protected void InitializeRunAsList()
        {
            // "runas" takes precedence over "group". If neither key exists, the list stays empty
            // and m_runasType keeps its previous value.
            m_sids.Clear();
            string sid;

            // First, try RunAs
            if (m_op.ApplicationData.TryGetValue(APPDATA_RUNAS, out sid))
            {
                m_sids.Add(new SecurityIdentifier(sid));
                m_runasType = WindowsRunAsType.User;
            }
            else
            {
                string sList;
                if (m_op.ApplicationData.TryGetValue(APPDATA_GROUP, out sList))
                {
                    // "A;B" yields two SIDs. An empty segment, for example from a trailing ';',
                    // makes the SecurityIdentifier constructor throw.
                    string[] groupSidList = sList.Split(';');
                    foreach (string gSid in groupSidList)
                    {
                        m_sids.Add(new SecurityIdentifier(gSid));
                    }
                    // Loaded groups set the type to Group.
                    m_runasType = WindowsRunAsType.Group;
                }
                else
                {
                    Trace.Warning("Invalid runas in application data.");
                }
            }
        }

        // This will validate the user/group sids.
        protected void ValidateRunAsList()
        {
            // The Self type has no SIDs to check, so it passes without any test.
            if (WindowsRunAsType.User == m_runasType)
            {
                if (!m_sids.Any())
                {
                    throw new ApplicationException("No user SID is specified.");
                }

                // Skip(1).Any() detects a count above one without counting the whole list.
                if (m_sids.Skip(1).Any())
                {
                    throw new ApplicationException("More than one user SID is specified.");
                }
            }
            else if (WindowsRunAsType.Group == m_runasType)
            {
                if (!m_sids.Any())
                {
                    throw new ApplicationException("No group SID is specified.");
                }
            }
        }

        // This will remove the stale entry and set the application data with the user/group sids.
        protected void PrepareRunAsList()
        {
            // This relies on ValidateRunAsList having run first, because First() throws on an
            // empty list. Removing the other key matters: InitializeRunAsList prefers "runas", so
            // a stale "runas" would otherwise override a saved group list. For Self nothing is
            // written.
            if (WindowsRunAsType.User == m_runasType)
            {
                if (m_op.ApplicationData.ContainsKey(APPDATA_GROUP))
                {
                    m_op.ApplicationData.Remove(APPDATA_GROUP);
                }

                m_op.ApplicationData[APPDATA_RUNAS] = m_sids.First().ToString();
            }
            else if (WindowsRunAsType.Group == m_runasType)
            {
                if (m_op.ApplicationData.ContainsKey(APPDATA_RUNAS))
                {
                    m_op.ApplicationData.Remove(APPDATA_RUNAS);
                }

                // Puts ';' between items but not before the first, so SIDs A and B become "A;B",
                // the format InitializeRunAsList splits.
                string groupSids = m_sids.Aggregate(string.Empty, (joined, groupSid) => string.Format((string.IsNullOrEmpty(joined)) ? "{0}{1}" : "{0};{1}", joined, groupSid.ToString()));
                m_op.ApplicationData[APPDATA_GROUP] = groupSids;
            }
        }

        // Convert runAs SID to account name.
        protected List<string> GetRunasAccountNames()
        {
            List<string> names = new List<string>();
            foreach (SecurityIdentifier sid in m_sids )
            {
                string account;
                // Built-in groups resolve locally to "BUILTIN\Name" without contacting the server.
                if (BuiltinGroup.IsBuiltinGroup(sid, out account))
                {
                    names.Add(account);
                    continue;
                }

                // This is the fallback lookup on the store's server. The first SID that cannot be
                // resolved aborts the whole conversion with an exception, so no partial list is
                // returned.
                string sAccount = DirectoryServices.GetAccountNameFromSid(sid.ToString(),m_op.Store.Cims.Server);
                if (!string.IsNullOrEmpty(sAccount))
                {
                    names.Add(sAccount);
                    continue;
                }
                
                throw new ObjectNotFoundException(string.Format("Cannot get the account name from sid {0}.", sid));
            }
            return names;
        }

        // Convert account name to SID.
        protected List<SecurityIdentifier> ConvertToSids(List<string> accountNames)
        {
            List<SecurityIdentifier> sids = new List<SecurityIdentifier>();
            foreach (string name in accountNames )
            {
                SecurityIdentifier sid;

                // First, check if the account is built-in account
                if (BuiltinGroup.IsBuiltinGroup(name, out sid))
                {
                    sids.Add(sid);
                    continue;
                }

                bool isSucced = false;

                // Lookup failures are rethrown as ObjectNotFoundException with the cause kept as
                // the inner exception; an empty result is reported through the isSucced check
                // below.
                try
                {
                    // Second, look up the account on the server
                    string sidString = Account.LookupAccountName(m_op.Store.Cims.Server, name);
                    if (!String.IsNullOrEmpty(sidString))
                    {
                        sids.Add(new SecurityIdentifier(sidString));
                        isSucced = true;
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    throw new ObjectNotFoundException(string.Format("Cannot get sid from {0}.", name),ex);
                }
                catch (IdentityNotMappedException ex)
                {
                    throw new ObjectNotFoundException(string.Format("Cannot get sid from {0}.", name), ex);
                }

                if (!isSucced)
                {
                    throw new ObjectNotFoundException(string.Format("Cannot get sid from {0}.",name));
                }
            }
            return sids;
        }

        internal string GetRunAsString()
        {
            Cims cims = m_op.Store.Cims;
            List<string> users = new List<string>();
            // Connects with the store's credentials and maps each run-as SID to its distinguished
            // name. A SID with no existing directory object throws.
            using (ADForest forest = ADForest.CreateInstance(cims.Server))
            {
                forest.Connect(cims.UserName, cims.Password);
                foreach (SecurityIdentifier sid in RunAsList)
                {
                    using (DirectoryObject account = forest.GetDirectoryObject(sid))
                    {
                        if (account == null || !account.IsExists)
                        {
                            throw new ApplicationException(string.Format("Failed to get the run as account: {0}", sid));
                        }
                        users.Add(account.DN.ToString());
                    }
                }
            }
            // The distinguished names are joined with ';' in list order, the format SetRunAsString
            // splits again.
            return users.Aggregate(string.Empty, (joined, dn) => string.Format(string.IsNullOrEmpty(joined) ? "{0}{1}" : "{0};{1}", joined, dn));
        }

        internal void SetRunAsString(string value)
        {
            // Assumes ";" is the separator for aggregated users. If the DN contains ';', replace ';' with '\;'
            string[] rawDNList = value != null ? value.Split(';') : new string[0];
            var dnList = new List<string>();
            for (int i = 0; i < rawDNList.Length; i++ )
            {
                StringBuilder sb = new StringBuilder();

                // This loop rejoins parts that were split on an escaped ';'. "CN=a\;b,DC=x;CN=c"
                // splits into "CN=a\", "b,DC=x", "CN=c". At i=0 the part ends with '\', so
                // "CN=a\;" is appended and i advances to 1; "b,DC=x" completes the first name. The
                // outer i++ then moves to 2 and gives "CN=c". A final part ending with '\' has
                // nothing to join and is kept as is.
                while (i < rawDNList.Length )
                {
                    var part = rawDNList[i];
                    if ( i < rawDNList.Length -1 && part.EndsWith("\\"))
                    {
                        sb.AppendFormat("{0};",part);
                        ++i;
                        continue;
                    }
                    sb.Append(part);

                    break;
                }

                dnList.Add(sb.ToString());
            }
            Cims cims = m_op.Store.Cims;
            List<SecurityIdentifier> idList = new List<SecurityIdentifier>();
            foreach (string dn in dnList)
            {
                // All names are resolved into idList before RunAsList is replaced, so a failure
                // part-way leaves the existing list unchanged.
                using (System.DirectoryServices.DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(cims.Server, dn), cims.UserName, cims.Password))
                {
                    if (entry == null)
                    {
                        throw new ApplicationException(string.Format("Failed to get the run as account: {0}", dn));
                    }
                    idList.Add(new SecurityIdentifier(DirectoryServices.GetStringSid(entry)));
                }
            }
            // Only the SIDs are replaced; m_runasType is not changed here.
            RunAsList = idList;
        }
    }
}
