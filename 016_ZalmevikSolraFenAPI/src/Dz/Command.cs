/*
 * Represents one command right as a directory authorization operation: every setting lives as a
 * string entry in the operation's ApplicationData, and the option bits share one integer entry
 * under the "flags" key. Property getters parse these strings and fall back to defaults when an
 * entry is missing or unreadable. Setters validate their input and write the strings back. Commit
 * and Delete push changes through the operation and record an audit entry either way. ExportToXml
 * and ImportFromXml round-trip the same settings through a "command" element. The nested Filter
 * enumerates operations in the reserved ID range, either by an LDAP search of the store or through
 * a role's linked operation list.
 */
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Holds no state of its own beyond the wrapped operation, so two Command instances over equal
    /// operations compare equal and share every setting.
    /// </summary>
    public class Command : ICommand, IRight
    {
        #region ICommand Members
        /// <summary>
        /// Display-name length limit checked by IsNameExceedMaxLength; the stored object name is
        /// longer by the prefix below.
        /// </summary>
        public static readonly int MAX_NAME_LENGTH = 56;
        /// <summary>
        /// Prefix added to every display name to form the stored operation name; GetDisplayName
        /// strips it again case-insensitively.
        /// </summary>
        internal const string NAME_PREFIX = "pc-";
        private const int MAX_CN_LENGTH = 64;

        // Application data names.
        private const string APPDATA_CMD = "cmd";
        /// <summary>
        /// Each APPDATA_ constant is a key in the operation's ApplicationData dictionary, and
        /// ExportToXml reuses some of them as XML element names, so renaming one changes both
        /// storage and export format.
        /// </summary>
        private const string APPDATA_FORM = "form";
        private const string APPDATA_DZDORUNAS = "dzdorunas";
        private const string APPDATA_DZDORUNAS_GROUP = "dzdorunasgroup";
        private const string APPDATA_DZSHRUNAS = "dzshrunas";
        private const string APPDATA_FLAGS = "flags";
        private const string APPDATA_PRIORITY = "pri";
        private const string APPDATA_UMASK = "umask";
        private const string APPDATA_PATH = "path";

        /// <summary>
        /// Only one of "keep" and "del" is meant to hold the variable list at a time; which one is
        /// chosen by the CheckEnv bit, read through IsResetVariables.
        /// </summary>
        private const string APPDATA_KEEP = "keep";
        private const string APPDATA_DEL = "del";
        private const string APPDATA_ADD = "add";

        // Operation ID range defined for Server Suite.
        private const int MIN_OPERATION_ID = 0x05000000;           // 83886080
        /// <summary>
        /// Filter uses MIN and MAX as an inclusive range both in the LDAP query and when checking
        /// operations reached through a role.
        /// </summary>
        private const int MAX_OPERATION_ID = 0x05FFFFFF;           // 100663295

        // Special values for APPDATA_PATH
        private const string MATCHPATH_USER = "USERPATH";		// Command must be found via user's path.
        /// <summary>
        /// MatchPath values other than these keywords, "*" or a path starting with "/" are rejected
        /// by Commit when the command pattern is relative.
        /// </summary>
        private const string MATCHPATH_SYSTEM = "SYSTEMPATH";		// Command must be found via system path.
        private const string MATCHPATH_SYSTEM_SEARCH = "SYSTEMSEARCHPATH";	// Command must be found via system search path.

        // Default attribute values.
        private const string DEF_CMD = "";
        /// <summary>
        /// Defaults are strings because SetDefaultValues writes them straight into ApplicationData
        /// without going through the property setters.
        /// </summary>
        private const string DEF_FORM = "0";
        private const string DEF_DZDORUNAS = "root";
        private const string DEF_DZSHRUNAS = "$";
        /// <summary>
        /// 16 is 0x10, the CheckEnv bit alone, so a new command starts with IsResetVariables true
        /// and every other flag bit clear.
        /// </summary>
        private const string DEF_FLAGS = "16";
        private const string DEF_PRIORITY = "0";
        private const string DEF_UMASK = "063";
        private const string DEF_PATH = MATCHPATH_USER;

        // Variable delimiter used in APPDATA_ADD/APPDATA_KEEP/APPDATA_DEL.
        // Variable name-value pair delimiter used in APPDATA_ADD.
        private const char VARIABLE_DELIMITER = ',';
        /// <summary>
        /// These two characters are reserved: ValidateVarName rejects any name or value that
        /// contains either of them, so the joined "name=value,name=value" form can be split back
        /// unambiguously.
        /// </summary>
        private const char NAME_VALUE_DELIMITER = '=';

        // Azman operation.
        private Zalmevik.SolraFen.API.Azman.Operation m_op = null;

        // We store flags in AppData entry. The entry is an integer.
        [Flags]
        enum AppDataFlags
        {
            /// <summary>
            /// Bits of the integer stored under the "flags" key; each bool property reads or
            /// toggles one bit and leaves the others as they were.
            /// </summary>
            NoExec = 0x01,
            AuthenticateAsSelf = 0x02,
            AuthenticateAsTarget = 0x04,
            PreserveEnv = 0x08,
            CheckEnv = 0x10,
            RequireCloudAuthorization = 0x20,
            DisablePathTraverse = 0x40
        }

        /// <summary>
        /// Private so that instances come only from the two Create factories, which guarantee m_op
        /// is set.
        /// </summary>
        private Command()
        {
        }

        /// <summary>
        /// Builds a new command in the zone's store, asking for intermediate containers to be
        /// created, names the operation with the "pc-" prefix and fills in the default
        /// ApplicationData entries.
        /// </summary>
        internal static Command Create(Zone zone, string name)
        {
            Command cmd = new Command();
            Zalmevik.SolraFen.API.Azman.Store store = zone.GetDzStore(true);//createIntermediateContainer:true
            cmd.m_op = store.CreateOperation(GetObjectName(name), MIN_OPERATION_ID);
            cmd.SetDefaultValues();
            return cmd;
        }

        /// <summary>
        /// Wraps an operation that already exists; unlike the other Create, it writes no defaults,
        /// so whatever ApplicationData the operation already holds is kept.
        /// </summary>
        internal static Command Create(Zalmevik.SolraFen.API.Azman.Operation azOp)
        {
            return new Command()
            {
                m_op = azOp
            };
        }

        /// <summary>
        /// A null display name yields the bare prefix "pc-".
        /// </summary>
        internal static string GetObjectName(string displayName)
        {
            return NAME_PREFIX + (displayName ?? String.Empty);
        }

        /// <summary>
        /// Inverse of GetObjectName, for example "PC-backup" gives "backup" and exactly "pc-" gives
        /// an empty string; names without the prefix are returned unchanged.
        /// </summary>
        internal static string GetDisplayName(string objectName)
        {
            string displayName;
            // A null objectName throws here, so callers must pass a real operation name.
            if (objectName.StartsWith(NAME_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                displayName = (objectName.Length > NAME_PREFIX.Length) ? objectName.Substring(NAME_PREFIX.Length) : String.Empty;
            }
            else
            {
                displayName = objectName;
            }
            return displayName;
        }

        /// <summary>
        /// Starts a Filter bound to the store; the caller narrows it with the chaining methods and
        /// then enumerates FindAll.
        /// </summary>
        internal static Filter GetFilter(Zalmevik.SolraFen.API.Azman.Store store)
        {
            return new Filter(store);
        }

        /// <summary>
        /// Exposes the wrapped operation to other classes in the assembly; the same object is also
        /// what Equals and GetHashCode compare.
        /// </summary>
        internal Zalmevik.SolraFen.API.Azman.Operation InternalOperation
        {
            get
            {
                return m_op;
            }
        }

        ///<Summary>
        /// Command fields
        ///</Summary>
        public string Key
        {
            get
            {
                return m_op.Key;
            }
        }

        // Application string data: APPDATA_CMD
        public string CommandPattern
        {
            get
            {
                string cmd;
                // A missing entry leaves cmd null, which the next line turns into an empty string.
                m_op.ApplicationData.TryGetValue(APPDATA_CMD, out cmd);
                return cmd ?? String.Empty;
            }
            set
            {
                // Rejects null and empty but not whitespace, so "  " is stored as is.
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("CommandPattern cannot be null or empty");
                }
                m_op.ApplicationData[APPDATA_CMD] = value;
            }
        }

        // Application integer data: APPDATA_FORM
        public PatternType CommandPatternType
        {
            get
            {
                // Glob is the result unless the stored number equals RegularExpression's value; a
                // missing entry keeps the Glob value, and a failed parse sets typeVal to 0, which
                // is then compared like any other number.
                PatternType type = PatternType.Glob;
                int typeVal = (int)type;
                string typeValString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FORM, out typeValString) && !int.TryParse(typeValString, out typeVal))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FORM, typeValString);
                }
                if (typeVal == (int)PatternType.RegularExpression)
                {
                    type = PatternType.RegularExpression;
                }
                return type;
            }
            set
            {
                // Stores the enum's underlying integer as a decimal string, the same form the
                // getter parses.
                m_op.ApplicationData[APPDATA_FORM] = ((int)value).ToString();
            }
        }

        // Application string data: APPDATA_PATH
        public string MatchPath
        {
            get
            {
                string value;
                m_op.ApplicationData.TryGetValue(APPDATA_PATH, out value);
                return value ?? String.Empty;
            }
            set
            {
                // Null is stored as an empty string rather than removing the key, so the getter
                // and Commit's path check both see an empty string.
                m_op.ApplicationData[APPDATA_PATH] = value ?? String.Empty;
            }
        }

        // Application string data: APPDATA_DZSHRUNAS
        public string DzshRunAsUser
        {
            get
            {
                string value;
                m_op.ApplicationData.TryGetValue(APPDATA_DZSHRUNAS, out value);
                return value ?? String.Empty;
            }
            set
            {
                // Input is trimmed, and a blank result removes the key instead of storing an empty
                // value; the getter then reports an empty string.
                string runas = value == null ? null : value.Trim();
                if (string.IsNullOrEmpty(runas))
                {
                    m_op.ApplicationData.Remove(APPDATA_DZSHRUNAS);
                }
                else
                {
                    m_op.ApplicationData[APPDATA_DZSHRUNAS] = runas;
                }
            }
        }

        // Application string data: APPDATA_DZDORUNAS
        public string DzdoRunAsUserList
        {
            get
            {
                string value;
                m_op.ApplicationData.TryGetValue(APPDATA_DZDORUNAS, out value);
                return value ?? String.Empty;
            }
            set
            {
                // Same trim-or-remove rule as DzshRunAsUser; the list is stored as given, without
                // splitting or validating the entries.
                string runasUser = value == null ? null : value.Trim();
                if (string.IsNullOrEmpty(runasUser))
                {
                    m_op.ApplicationData.Remove(APPDATA_DZDORUNAS);
                }
                else
                {
                    m_op.ApplicationData[APPDATA_DZDORUNAS] = runasUser;
                }
            }
        }

        // Application string data: APPDATA_DZDORUNAS_GROUP
        public string DzdoRunAsGroupList
        {
            get
            {
                string value;
                m_op.ApplicationData.TryGetValue(APPDATA_DZDORUNAS_GROUP, out value);
                return value ?? String.Empty;
            }
            set
            {
                // Same trim-or-remove rule as the run-as user list.
                string runasGroup = value == null ? null : value.Trim();
                if (string.IsNullOrEmpty(runasGroup))
                {
                    m_op.ApplicationData.Remove(APPDATA_DZDORUNAS_GROUP);
                }
                else
                {
                    m_op.ApplicationData[APPDATA_DZDORUNAS_GROUP] = runasGroup;
                }
            }
        }

        // Application integer data: APPDATA_FLAGS
        public bool IsResetVariables
        {
            get
            {
                int flags = 0;
                string flagsString;
                // When the entry exists but is not a number, TryParse sets flags to 0, so the
                // property reads false after the warning.
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                // True exactly when the CheckEnv bit (0x10) is set; the default flags value 16
                // makes this true.
                return (flags & (int)AppDataFlags.CheckEnv) == (int)AppDataFlags.CheckEnv;
            }
            set
            {
                // Only a real change does anything, so setting the current value leaves the keep
                // and delete entries untouched.
                bool isReset = IsResetVariables;
                if (isReset != value)
                {
                    // Must be read before the flag changes, because the VariablesToKeepOrDelete
                    // getter picks its key from the current flag. For example, with the flag clear
                    // and "del" holding "A,B", setting true moves "A,B" from "del" to "keep" and
                    // then sets bit 0x10.
                    string keepOrDeleteVars = VariablesToKeepOrDelete;
                    // Removes the entry under the old key so that only the key matching the new
                    // flag holds the list.
                    m_op.ApplicationData.Remove(isReset ? APPDATA_KEEP : APPDATA_DEL);
                    m_op.ApplicationData[value ? APPDATA_KEEP : APPDATA_DEL] = keepOrDeleteVars;

                    int flags = 0;
                    string flagsString;
                    if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                    {
                        Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                    }
                    // Only the CheckEnv bit changes; an unreadable flags entry starts from 0 and
                    // is replaced by a clean number here.
                    flags = value ? (flags | (int)AppDataFlags.CheckEnv) : (flags & ~(int)AppDataFlags.CheckEnv);
                    m_op.ApplicationData[APPDATA_FLAGS] = flags.ToString();
                }
            }
        }

        // Application string data: APPDATA_KEEP/APPDATA_DEL 
        public string VariablesToKeepOrDelete
        {
            get
            {
                string value;
                // The key depends on IsResetVariables, so the same property returns the "keep"
                // list when the flag is set and the "del" list when it is clear.
                m_op.ApplicationData.TryGetValue(IsResetVariables ? APPDATA_KEEP : APPDATA_DEL, out value);
                return value ?? String.Empty;
            }
            set
            {
                // A null or empty value stores an empty string under the current key rather than
                // removing it.
                string variables = String.Empty;
                if (!String.IsNullOrEmpty(value))
                {
                    List<String> vars = new List<string>();
                    foreach (string variable in value.Split(VARIABLE_DELIMITER))
                    {
                        string name = variable.Trim();
                        // Each name is trimmed before validation, so "A, B" is accepted, while an
                        // empty slot such as "A,,B" fails because ValidateVarName rejects empty
                        // names.
                        if (!ValidateVarName(name))
                        {
                            throw new ArgumentException("Invalid variable name");
                        }
                        // Duplicates are found with List.Contains, which compares strings by exact
                        // case, so "PATH,path" passes but "PATH, PATH" throws.
                        if (vars.Contains(name))
                        {
                            throw new ArgumentException("Duplicated variables");
                        }
                        vars.Add(name);
                    }
                    // Rejoins without spaces, so "A, B" is stored as "A,B".
                    variables = String.Join(VARIABLE_DELIMITER.ToString(), vars.ToArray());
                }
                // Written under the key selected by the current flag; set IsResetVariables first
                // when both are changing, as ImportFromXml does.
                m_op.ApplicationData[IsResetVariables ? APPDATA_KEEP : APPDATA_DEL] = variables;
            }
        }

        // Application string data: APPDATA_ADD
        public string VariablesToAdd
        {
            get
            {
                string value;
                m_op.ApplicationData.TryGetValue(APPDATA_ADD, out value);
                return value ?? String.Empty;
            }
            set
            {
                // An empty or null input clears the entry to an empty string.
                string variables = String.Empty;
                if (!String.IsNullOrEmpty(value))
                {
                    Dictionary<String, String> vars = new Dictionary<String, String>();
                    foreach (string pair in value.Split(VARIABLE_DELIMITER))
                    {
                        // An empty slot such as a trailing comma in "A=1," throws here, before the
                        // pair is split.
                        string trimedPair = pair.Trim();
                        if (String.IsNullOrEmpty(trimedPair))
                        {
                            throw new ArgumentException("VariablesToAdd contains an empty entry");
                        }
                        // Splits on every '=', so "A=b=c" yields three parts and "A" yields one,
                        // and both are rejected as an invalid pair.
                        string[] vv = trimedPair.Split(NAME_VALUE_DELIMITER);
                        if (vv.Length != 2)
                        {
                            throw new ArgumentException("Invalid name-value pair");
                        }
                        string name = vv[0].Trim();
                        string val = vv[1].Trim();
                        if (!ValidateVarName(name))
                        {
                            throw new ArgumentException("Invalid variable name");
                        }
                        // The value goes through the same check as the name, so it cannot be empty
                        // and cannot contain ',' or '='; "A=" fails here.
                        if (!ValidateVarName(val))
                        {
                            throw new ArgumentException("Invalid variable value");
                        }
                        // Duplicate names are matched with the dictionary's default comparer,
                        // which is case-sensitive.
                        if (vars.ContainsKey(name))
                        {
                            throw new ArgumentException("VariablesToAdd contains duplicate variables.");
                        }
                        vars.Add(name, val);
                    }

                    #region Generating variable to pair

                    // Generate "name=value,name=value,..." format variable-to-pair string from the dictionary.
                    StringBuilder varsToAdd = new StringBuilder();
                    // Rebuilds the text from the parsed pairs, so " A = 1 , B=2" is stored as
                    // "A=1,B=2".
                    foreach (KeyValuePair<string, string> kv in vars)
                    {
                        if (varsToAdd.Length > 0)
                        {
                            varsToAdd.Append(VARIABLE_DELIMITER);
                        }
                        varsToAdd.AppendFormat("{0}{1}{2}", kv.Key, NAME_VALUE_DELIMITER, kv.Value);
                    }
                    variables = varsToAdd.ToString();
                    #endregion
                }
                // Always overwrites the "add" entry, unlike the run-as setters, which remove their
                // key on blank input.
                m_op.ApplicationData[APPDATA_ADD] = variables;
            }
        }

        // Application integer data: APPDATA_FLAGS
        public AuthenticationType AuthenticationType
        {
            get
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                // An unreadable flags entry has already become 0 here, which falls through every
                // branch to None.
                AppDataFlags appDataFlags = (AppDataFlags)flags;
                // The branches are checked in order, and AuthenticateAsTarget is looked at only
                // when neither AuthenticateAsSelf nor RequireCloudAuthorization is set. For
                // example, flags 0x16 (Self, Target and CheckEnv) give LoggedOnUserPassword, and
                // 0x14 gives RunasUserPassword.
                if (((appDataFlags & AppDataFlags.AuthenticateAsSelf) == AppDataFlags.AuthenticateAsSelf) &&
                    (appDataFlags & AppDataFlags.RequireCloudAuthorization) != AppDataFlags.RequireCloudAuthorization)
                {
                    return AuthenticationType.LoggedOnUserPassword;
                }
                else if (((appDataFlags & AppDataFlags.RequireCloudAuthorization) == AppDataFlags.RequireCloudAuthorization) &&
                     ((appDataFlags & AppDataFlags.AuthenticateAsSelf) != AppDataFlags.AuthenticateAsSelf))
                {
                    return AuthenticationType.MFA;
                }
                else if (((appDataFlags & AppDataFlags.AuthenticateAsSelf) == AppDataFlags.AuthenticateAsSelf) &&
                     ((appDataFlags & AppDataFlags.RequireCloudAuthorization) == AppDataFlags.RequireCloudAuthorization))
                {
                    return AuthenticationType.LoggedOnUserPasswordAndMFA;
                }
                else if ((appDataFlags & AppDataFlags.AuthenticateAsTarget) == AppDataFlags.AuthenticateAsTarget)
                {
                    return AuthenticationType.RunasUserPassword;
                }
                else
                {
                    return AuthenticationType.None;
                }
            }
            set
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }

                // Clears all three authentication bits first so that switching types never leaves
                // an earlier bit behind; NoExec, PreserveEnv, CheckEnv and DisablePathTraverse are
                // kept.
                flags &= ~((int)AppDataFlags.AuthenticateAsSelf |
                           (int)AppDataFlags.AuthenticateAsTarget |
                           (int)AppDataFlags.RequireCloudAuthorization);

                // AuthenticationType.None, or any value not matched below, leaves all three
                // authentication bits clear, which the getter reads back as None.
                if (value == AuthenticationType.LoggedOnUserPassword)
                {
                    flags |= (int)AppDataFlags.AuthenticateAsSelf;
                }
                else if (value == AuthenticationType.MFA)
                {
                    flags |= (int)AppDataFlags.RequireCloudAuthorization;
                }
                else if (value == AuthenticationType.LoggedOnUserPasswordAndMFA)
                {
                    flags |= (int)(AppDataFlags.AuthenticateAsSelf | AppDataFlags.RequireCloudAuthorization);
                }
                else if (value == AuthenticationType.RunasUserPassword)
                {
                    flags |= (int)AppDataFlags.AuthenticateAsTarget;
                }

                // Writes the whole flags integer back as a decimal string, for example Self plus
                // CheckEnv is stored as "18".
                m_op.ApplicationData[APPDATA_FLAGS] = flags.ToString();
            }
        }

        // Application integer data: APPDATA_FLAGS
        public bool PreserveGroupMembership
        {
            get
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                // This property reports the PreserveEnv bit (0x08).
                return (flags & (int)AppDataFlags.PreserveEnv) == (int)AppDataFlags.PreserveEnv;
            }
            set
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                flags = value ? (flags | (int)AppDataFlags.PreserveEnv) : (flags & ~(int)AppDataFlags.PreserveEnv);
                m_op.ApplicationData[APPDATA_FLAGS] = flags.ToString();
            }
        }
                
        // Application integer data: APPDATA_FLAGS
        public bool AllowNestedExecution
        {
            get
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                // Inverse of the NoExec bit: true when 0x01 is clear, so the default flags value
                // 16 reads as nesting allowed.
                return (flags & (int)AppDataFlags.NoExec) != (int)AppDataFlags.NoExec;
            }
            set
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                // Allowing nested execution clears NoExec, and forbidding it sets NoExec.
                flags = value ? (flags & ~(int)AppDataFlags.NoExec) : (flags | (int)AppDataFlags.NoExec);
                m_op.ApplicationData[APPDATA_FLAGS] = flags.ToString();
            }
        }

        // Application integer data: APPDATA_FLAGS
        public bool DisablePathTraverse
        {
            get
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                // Reports bit 0x40; the default flags value leaves it clear.
                return (flags & (int)AppDataFlags.DisablePathTraverse) == (int)AppDataFlags.DisablePathTraverse;
            }
            set
            {
                int flags = 0;
                string flagsString;
                if (m_op.ApplicationData.TryGetValue(APPDATA_FLAGS, out flagsString) && !int.TryParse(flagsString, out flags))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_FLAGS, flagsString);
                }
                // Changes only bit 0x40 and leaves the other flags as they were.
                flags = value ? (flags | (int)AppDataFlags.DisablePathTraverse) : (flags & ~(int)AppDataFlags.DisablePathTraverse);
                m_op.ApplicationData[APPDATA_FLAGS] = flags.ToString();
            }
        }

        // Application integer data: APPDATA_UMASK
        public string UMask
        {
            get
            {
                int umask = 0;
                string umaskVal;
                // The entry is read as a decimal integer, the same form the setter writes after
                // converting from octal.
                if (m_op.ApplicationData.TryGetValue(APPDATA_UMASK, out umaskVal) && !int.TryParse(umaskVal, out umask))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_UMASK, umaskVal);
                }

                // Retrieve default umask. This code should match the same as dzsh
                // Permissions (bits 6-8) are right shift 6 bits. Mask with 7. Display.
                // Permissions (bits 3-5) are right shift 3 bits. Mask with 7. Display.
                // Permissions (bits 0-2) are masked with 7 to keep just those bits. Display.
                string displayUmask = (umask >> 6 & 7).ToString() + (umask >> 3 & 7).ToString() + (umask & 7).ToString();
                // Always three octal digits: a stored "18" gives 18>>6&7=0, 18>>3&7=2 and 18&7=2,
                // so "022". A missing or unparseable entry gives "000".
                return displayUmask;
            }
            set
            {
                // Only one to three octal digits pass, so "8" and "0022" are rejected, while "7"
                // is accepted.
                if (!ValidateUMask(value))
                {
                    throw new ArgumentException("Invalid UMask");
                }
                // Converts the octal text to its numeric value and stores that in decimal, for
                // example "022" becomes 18 and is stored as "18"; reading it back gives "022", and
                // "7" reads back as "007".
                m_op.ApplicationData[APPDATA_UMASK] = Convert.ToInt32(value, 8).ToString();
            }
        }

        // Application integer data: APPDATA_PRIORITY
        public int Weight
        {
            get
            {
                int val = 0;
                string value;
                if (m_op.ApplicationData.TryGetValue(APPDATA_PRIORITY, out value) && !int.TryParse(value, out val))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_PRIORITY, value);
                }
                // A missing or unparseable priority entry gives 0.
                return val;
            }
            set
            {
                m_op.ApplicationData[APPDATA_PRIORITY] = value.ToString();
            }
        }

        public String PreferredServer
        {
            get
            {
                // Comes from the store's connection object, not from the command's own data.
                return m_op.Store.Cims.Server;
            }
        }
        // Porperty: Name
        public string Name
        {
            get
            {
                // The stored operation name carries the "pc-" prefix; this returns it without the
                // prefix.
                return GetDisplayName(m_op.Name);
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Name cannot be null or empty");
                }
                // Same character rule as Commit checks, so a name rejected here would also fail
                // Commit.
                if (!IsValidName(value))
                {
                    throw new ArgumentException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
                }
                // Stores the prefixed form, so setting "backup" names the operation "pc-backup".
                m_op.Name = GetObjectName(value);
            }
        }

        // Property: Description
        public string Description
        {
            get
            {
                return m_op.Description;
            }
            set
            {
                m_op.Description = value;
            }
        }

        // Property: Guid
        public Guid Guid
        {
            get
            {
                return m_op.Guid;
            }
        }

        // Property: Zone
        public IZone Zone
        {
            get
            {
                return m_op.Store.Zone;
            }
        }

        public bool IsReadable
        {
            get
            {
                // Both access properties are constant true here, whatever the caller's actual
                // directory permissions.
                return true;
            }
        }

        public bool IsWritable
        {
            get
            {
                return true;
            }
        }

        // Method: Delete
        public void Delete()
        {
            try
            {
                // The audit entry and the store timestamp are written only after the operation's
                // Delete returns.
                m_op.Delete();
                // Success and failure audit records both carry the zone's full name and the
                // display name, not the prefixed object name.
                new DcAuditTrail.DzCmdOperation().Success(m_op.OperationType, Zone.FullName, Name);
                m_op.Store.UpdateTimeStamp(Zalmevik.SolraFen.API.Azman.Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Operation> operationEx)
            {
                // Names in the message come from the exception's object, with the prefix stripped.
                string commandName = GetDisplayName(operationEx.Object.Name);
                string msg = string.Format("Cannot find the command right {0} in zone {1}. It may be deleted already.", commandName, operationEx.Object.Store.Zone.FullName);
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, operationEx.Object.Store.Zone.FullName, commandName, msg);
                throw new ApplicationException(msg, operationEx);
            }
            catch (ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Store> storeEx)
            {
                string msg = string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", storeEx.Object.Zone.FullName);
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, storeEx.Object.Zone.FullName, Name, msg);
                throw new ApplicationException(msg, storeEx);
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // COM errors are rethrown as ApplicationException with the original as inner
                // exception, while other exceptions are audited and rethrown unchanged.
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, Zone.FullName, Name, comEx.Message);
                throw new ApplicationException(string.Format("Failed to delete command right. Reason: {0}", comEx.Message), comEx);
            }
            catch (Exception ex)
            {
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, Zone.FullName, Name, ex.Message);
                // A bare throw keeps the original stack trace for exceptions not handled above.
                throw;
            }
        }

        // Method: Commit
        public void Commit()
        {
            // All checks run before anything is sent, so an invalid command throws
            // ApplicationException and leaves no audit record.
            if (String.IsNullOrEmpty(Name))
            {
                throw new ApplicationException("Name cannot be null or empty");
            }
            if (!IsValidName(Name))
            {
                throw new ApplicationException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
            }
            if (String.IsNullOrEmpty(CommandPattern))
            {
                throw new ApplicationException("CommandPattern cannot be null or empty");
            }

            // A pattern starting with "/" skips the path rule. Otherwise MatchPath must be one of
            // the three keywords in any case, start with "/", or be exactly "*"; for example
            // pattern "ls" with MatchPath "bin" or "" throws, and with "/usr/bin" passes.
            if (!CommandPattern.StartsWith("/") &&
                (MatchPath.Equals(MATCHPATH_USER, StringComparison.OrdinalIgnoreCase) == false) &&
                (MatchPath.Equals(MATCHPATH_SYSTEM, StringComparison.OrdinalIgnoreCase) == false) &&
                (MatchPath.Equals(MATCHPATH_SYSTEM_SEARCH, StringComparison.OrdinalIgnoreCase) == false) &&
                (MatchPath.StartsWith("/") == false) &&
                (MatchPath != "*"))
            {
                throw new ApplicationException("Custom match path must start with a '/' or be a single '*'.");
            }

            try
            {
                // As in Delete, the success audit and timestamp update follow only a completed
                // Commit.
                m_op.Commit();
                new DcAuditTrail.DzCmdOperation().Success(m_op.OperationType, Zone.FullName, Name);
                m_op.Store.UpdateTimeStamp(Zalmevik.SolraFen.API.Azman.Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Operation> operationEx)
            {
                string commandName = GetDisplayName(operationEx.Object.Name);
                string msg = string.Format("Cannot find the command right {0} in zone {1}. It may be deleted already.", commandName, operationEx.Object.Store.Zone.FullName);
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, operationEx.Object.Store.Zone.FullName, commandName, msg);
                throw new ApplicationException(msg, operationEx);
            }
            catch (ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Store> storeEx)
            {
                string msg = string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", storeEx.Object.Zone.FullName);
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, storeEx.Object.Zone.FullName, Name, msg);
                throw new ApplicationException(msg, storeEx);
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, Zone.FullName, Name, comEx.Message);
                throw new ApplicationException(string.Format("Failed to commit command right. Reason: {0}", comEx.Message), comEx);
            }
            catch (Exception ex)
            {
                new DcAuditTrail.DzCmdOperation().Failure(m_op.OperationType, Zone.FullName, Name, ex.Message);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Shared by both variable-list setters for names and values: rejects null, empty, any ','
        /// or '=', and leading or trailing whitespace, though the callers have already trimmed.
        /// </summary>
        private static bool ValidateVarName(string name)
        {
            bool valid = true;
            if (String.IsNullOrEmpty(name) ||
                name.Contains(VARIABLE_DELIMITER.ToString()) ||
                name.Contains(NAME_VALUE_DELIMITER.ToString()) ||
                name.Length != name.Trim().Length)
            {
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// Resets every known setting to its default and removes the three variable-list keys;
        /// other ApplicationData keys are not touched. ImportFromXml relies on this to start from a
        /// known state.
        /// </summary>
        private void SetDefaultValues()
        {
            m_op.Description = String.Empty;
            m_op.ApplicationData[APPDATA_CMD] = DEF_CMD;
            m_op.ApplicationData[APPDATA_FORM] = DEF_FORM;
            m_op.ApplicationData[APPDATA_DZDORUNAS] = DEF_DZDORUNAS;
            m_op.ApplicationData[APPDATA_DZSHRUNAS] = DEF_DZSHRUNAS;
            // Flags are reset as a whole, so any authentication or nesting bits set earlier are
            // lost.
            m_op.ApplicationData[APPDATA_FLAGS] = DEF_FLAGS;
            m_op.ApplicationData[APPDATA_PRIORITY] = DEF_PRIORITY;
            m_op.ApplicationData[APPDATA_UMASK] = DEF_UMASK;
            m_op.ApplicationData[APPDATA_PATH] = DEF_PATH;

            // The keep, delete and add lists have no default entry; their getters return an empty
            // string when the key is absent.
            m_op.ApplicationData.Remove(APPDATA_KEEP);
            m_op.ApplicationData.Remove(APPDATA_DEL);
            m_op.ApplicationData.Remove(APPDATA_ADD);
        }

        private static bool ValidateUMask(string umask)
        {
            bool valid = false;
            if (!string.IsNullOrEmpty(umask))
            {
                // Anchored at both ends, so the whole string must be one to three characters
                // between 0 and 7.
                Regex regEx = new Regex(@"^[0-7]{1,3}$");
                valid = regEx.Match(umask).Success;
            }
            return valid;
        }

        ///<Summary>
        /// Check if name exceeds max length 
        ///</Summary>
        public static bool IsNameExceedMaxLength(String name)
        {
            bool exceed = false;

            // Throws on a null name; exactly 56 characters returns false and 57 returns true.
            if (name.Length > MAX_NAME_LENGTH)
                exceed = true;
            return exceed;
        }

        ///<Summary>
        /// Check if the name only has valid chars: A-Z a-z 0-9 _ space - .
        ///</Summary>
        public static bool IsValidName(String name)
        {
            bool valid = false;

            if (!string.IsNullOrEmpty(name))
            {
                // A single allowed character, or two or more whose first and last are not spaces;
                // spaces may appear only inside. For example "my cmd" passes, while " cmd" and
                // "cmd!" fail.
                Regex regEx = new Regex(@"(^[\w\.-]$)|(^[\w\.-][\w \.-]*[\w\.-]$)");
                valid = regEx.IsMatch(name);
            }
            return valid;
        }

        #region overridden Equals method and GetHashCode
        public override bool Equals(object obj)
        {
            bool res = false;
            if (obj is Command)
            {
                Command comp = (Command)obj;
                // Equality is delegated to the wrapped operations, and GetHashCode uses the same
                // object, so the two stay consistent.
                res = this.m_op.Equals(comp.m_op);
            }
            return res;
        }

        public override int GetHashCode()
        {
            return m_op.GetHashCode();
        }
        #endregion

        // Create an XML document containing the export data for a command.
        // Exceptions are allowed to leave the method.
        public string ExportToXml()
        {

            XmlDocument xmlDoc = new XmlDocument();

            // Content of top element include all the information of a command
            XmlElement topEle = xmlDoc.CreateElement("command");
            topEle.SetAttribute("name", this.Name);
            // The zone attribute holds the distinguished name taken from the zone's LDAP path, not
            // the zone's display name.
            topEle.SetAttribute("zone", DirectoryServices.GetDNFromLdapPath(this.Zone.ADsPath));
            xmlDoc.AppendChild(topEle);

            // Subelement "desc"
            XmlElement descEle = xmlDoc.CreateElement("desc");
            descEle.InnerText = this.Description;
            topEle.AppendChild(descEle);

            // Subelement "pattern"
            XmlElement patternEle = xmlDoc.CreateElement("pattern");
            // The pattern type is written as its integer value, which ImportFromXml parses and
            // checks with Enum.IsDefined.
            patternEle.SetAttribute("type", ((int)this.CommandPatternType).ToString());
            patternEle.InnerText = this.CommandPattern;
            topEle.AppendChild(patternEle);

            // Subelement "matchpath"
            XmlElement matchPathEle = xmlDoc.CreateElement("matchpath");
            matchPathEle.InnerText = this.MatchPath;
            topEle.AppendChild(matchPathEle);

            // Subelement "dzshrunas"
            XmlElement dzshRunasEle = xmlDoc.CreateElement(APPDATA_DZSHRUNAS);
            dzshRunasEle.InnerText = this.DzshRunAsUser;
            topEle.AppendChild(dzshRunasEle);

            // Subelement "dzdorunas"
            XmlElement dzshDoRunasEle = xmlDoc.CreateElement(APPDATA_DZDORUNAS);
            dzshDoRunasEle.InnerText = this.DzdoRunAsUserList;
            topEle.AppendChild(dzshDoRunasEle);

            // Subelement "dzdorunasgroup"
            XmlElement dzshDoRunasGroupEle = xmlDoc.CreateElement(APPDATA_DZDORUNAS_GROUP);
            dzshDoRunasGroupEle.InnerText = this.DzdoRunAsGroupList;
            topEle.AppendChild(dzshDoRunasGroupEle);

            // Subelement "keepdeletevars"
            XmlElement keepDeleteVarsEle = xmlDoc.CreateElement("keepdeletevars");
            // Written as "True" or "False", the form bool.TryParse accepts on import; the element
            // text holds whichever list the flag currently selects.
            keepDeleteVarsEle.SetAttribute("isreset", this.IsResetVariables.ToString());
            keepDeleteVarsEle.InnerText = this.VariablesToKeepOrDelete;
            topEle.AppendChild(keepDeleteVarsEle);
            
            // Subelement "addvars"
            XmlElement addVarsEle = xmlDoc.CreateElement("addvars");
            addVarsEle.InnerText = this.VariablesToAdd;
            topEle.AppendChild(addVarsEle);

            // Subelement "authentype"
            XmlElement authenTypeEle = xmlDoc.CreateElement("authentype");
            // Authentication is exported as the enum's integer, not as the individual flag bits.
            authenTypeEle.InnerText = ((int)AuthenticationType).ToString();
            topEle.AppendChild(authenTypeEle);

            // Subelement "preservegroup"
            XmlElement preserveGroupEle = xmlDoc.CreateElement("preservegroup");
            // Boolean settings are written with bool.ToString so the importer's bool.TryParse can
            // read them back.
            preserveGroupEle.InnerText = this.PreserveGroupMembership.ToString();
            topEle.AppendChild(preserveGroupEle);

            // Subelement "allownested"
            XmlElement allowNestEle = xmlDoc.CreateElement("allownested");
            allowNestEle.InnerText = this.AllowNestedExecution.ToString();
            topEle.AppendChild(allowNestEle);

            // Subelement "umask"
            XmlElement umaskEle = xmlDoc.CreateElement(APPDATA_UMASK);
            umaskEle.InnerText = this.UMask;
            topEle.AppendChild(umaskEle);

            // Subelement "weight"
            XmlElement weightEle = xmlDoc.CreateElement("weight");
            weightEle.InnerText = this.Weight.ToString();
            topEle.AppendChild(weightEle);

            // Returns the XML text with no declaration, since only the element was appended to the
            // document.
            return xmlDoc.OuterXml;
        }

        // Import command from element
        public void ImportFromXml(XmlElement element)
        {
            // A null element, or one not named "command", is ignored silently and leaves the
            // command unchanged.
            if (element != null && element.Name == "command")
            {
                // Command name
                string cmdName = null;
                // Command description
                string cmdDesc = null;
                // Command pattern
                string cmdPattern = null;
                // Command pattern type
                PatternType? cmdPatternType = null;
                // Command match path
                string cmdMatchPath = null;
                string strShellRunAsUser = null;
                string strRunasUserList = null;
                string strRunasGroupList = null;
                // Variables to keep or delete
                string strVarKeepDelete = null;
                bool? boolVarReset = null;
                // Variables to add
                string strVarAdd = null;
                // Authentication Type
                AuthenticationType? aThenticationType = null;
                // Preserve Group Membership
                bool? boolPreserveGroup = null;
                // Allow to execute other commands
                bool? boolAllowNestingCommand = null;
                // Umask
                string strUMask = null;
                // Priority (weight).
                int? intWeight = null;


                // Get attribute "name"
                cmdName = element.GetAttribute("name").Trim();
                // GetAttribute returns an empty string for a missing attribute, so a missing name
                // and a blank one both end up here.
                if (string.IsNullOrEmpty(cmdName))
                {
                    // Command Name must be given (empty name is invalid).
                    throw new ApplicationException(string.Format("{0}: Empty or missing {1} attribute in {2} element", cmdName, "name", "command"));
                }

                // Get the subelement "desc"
                XmlElement descNode = element.SelectSingleNode("./desc") as XmlElement;
                if (descNode != null)
                {
                    cmdDesc = descNode.InnerText;
                }
                
                // Get the subelement "pattern"
                // It is a mandatory attribute, error occurs if it isn't provided.
                XmlElement cmdPatternNode = element.SelectSingleNode("./pattern") as XmlElement;
                // The pattern element is required: a missing element or one with only whitespace
                // throws before any setting is changed.
                if (cmdPatternNode == null)
                {
                    throw new ApplicationException(string.Format("{0} : Missing {1} element", cmdName, "pattern"));
                }
                cmdPattern = cmdPatternNode.InnerText.Trim();
                // Raise exception while the subelement "pattern" is empty
                if (string.IsNullOrEmpty(cmdPattern))
                {
                    throw new ApplicationException(string.Format("{0} : Empty {1} element", cmdName, "pattern"));
                }

                string strCmdPatternType = cmdPatternNode.GetAttribute("type").Trim();
                int iCmdPatternType;
                // An absent, non-numeric or undefined type leaves cmdPatternType null, so the Glob
                // default set later is kept.
                if (!string.IsNullOrEmpty(strCmdPatternType) && int.TryParse(strCmdPatternType, out iCmdPatternType)
                    && Enum.IsDefined(typeof(PatternType), iCmdPatternType))
                {
                    cmdPatternType = (PatternType)iCmdPatternType;
                }

                // Get the subelement "matchpath"
                // It is a optional attribute.
                XmlElement matchPathNode = element.SelectSingleNode("./matchpath") as XmlElement;
                if (matchPathNode != null)
                {
                    cmdMatchPath = matchPathNode.InnerText;
                }
                
                // Get the subelement "dzshrunas"
                // It is a optional attribute.
                XmlElement dzshRunasNode = element.SelectSingleNode("./dzshrunas") as XmlElement;
                if (dzshRunasNode != null)
                {
                    strShellRunAsUser = dzshRunasNode.InnerText;
                }

                // Get the subelement "dzdorunas"
                // It is a optional attribute.
                XmlElement runasUserNode = element.SelectSingleNode("./dzdorunas") as XmlElement;
                if (runasUserNode != null)
                {
                    strRunasUserList = runasUserNode.InnerText;
                }

                // Get the subelement "dzdorunasgroup"
                // It is a optional attribute.
                XmlElement runasGroupNode = element.SelectSingleNode("./dzdorunasgroup") as XmlElement;
                if (runasGroupNode != null)
                {
                    strRunasGroupList = runasGroupNode.InnerText;
                }

                // Get the subelement "keepdeletevars" and the attribute "isreset" of this element
                // They are optional.
                XmlElement keepDeleteVarsNode = element.SelectSingleNode("./keepdeletevars") as XmlElement;
                if (keepDeleteVarsNode != null)
                {
                    strVarKeepDelete = keepDeleteVarsNode.InnerText;
                    string strIsReset = keepDeleteVarsNode.GetAttribute("isreset").Trim();
                    bool bIsReset;
                    // The isreset attribute is optional; an unparseable value leaves the flag at
                    // its default while the list text is still applied.
                    if (!string.IsNullOrEmpty(strIsReset) && bool.TryParse(strIsReset, out bIsReset))
                    {
                        boolVarReset = bIsReset;
                    }
                }
                
                // Get the subelement "addvars"
                // It is a optional attribute.
                XmlElement addVarsNode = element.SelectSingleNode("./addvars") as XmlElement;
                if (addVarsNode != null)
                {
                    strVarAdd = addVarsNode.InnerText;
                }

                // Get the subelement "authentype"
                // It is a optional attribute.
                XmlElement authenTypeNode = element.SelectSingleNode("./authentype") as XmlElement;
                int iAuthenType;
                // Unlike the boolean elements, the authentication text is parsed without trimming;
                // values that do not parse or are not defined in the enum are ignored.
                if (authenTypeNode != null &&
                        int.TryParse(authenTypeNode.InnerText, out iAuthenType) &&
                        Enum.IsDefined(typeof(AuthenticationType), iAuthenType))
                {
                    aThenticationType = (AuthenticationType)iAuthenType;
                }

                // Get the subelement "preservegroup"
                // It is a optional attribute.
                XmlElement preserveGroupNode = element.SelectSingleNode("./preservegroup") as XmlElement;
                bool bPreserveGroup;
                // An empty or unparseable value is skipped, so the default from SetDefaultValues
                // stays in effect.
                if (preserveGroupNode != null && !string.IsNullOrEmpty(preserveGroupNode.InnerText) &&
                    bool.TryParse(preserveGroupNode.InnerText, out bPreserveGroup))
                {
                    boolPreserveGroup = bPreserveGroup;
                }


                // Get the subelement "allownested"
                // It is a optional attribute.
                XmlElement allowNestCmdNode = element.SelectSingleNode("./allownested") as XmlElement;
                bool bAllowNestCmd;
                if (allowNestCmdNode != null && !string.IsNullOrEmpty(allowNestCmdNode.InnerText) &&
                    bool.TryParse(allowNestCmdNode.InnerText, out bAllowNestCmd))
                {
                    boolAllowNestingCommand = bAllowNestCmd;
                }

                // Get the subelement "umask"
                // It is a optional attribute.
                XmlElement umaskNode = element.SelectSingleNode("./umask") as XmlElement;
                if (umaskNode != null)
                {
                    strUMask = umaskNode.InnerText;
                }

                // Get the subelement "weight"
                // It is a optional attribute.
                XmlElement weightNode = element.SelectSingleNode("./weight") as XmlElement;
                int iweight;
                // A non-numeric weight is ignored, leaving the default priority of 0.
                if (weightNode != null && !string.IsNullOrEmpty(weightNode.InnerText) &&
                    int.TryParse(weightNode.InnerText, out iweight))
                {
                    intWeight = iweight;
                }
                
                // Reset values.
                SetDefaultValues();

                // Default values are set above, now override the default
                // values with those specified in the file.
                try
                {
                    // Everything was read and checked before SetDefaultValues ran, so a missing
                    // name or pattern throws with the command untouched. From here on the
                    // operation has been reset, and a setter that throws can leave it partly
                    // imported. Only these two setters have their ArgumentException wrapped with
                    // the command name.
                    this.Name = cmdName;
                    this.CommandPattern = cmdPattern;
                }
                catch (ArgumentException e)
                {
                    // The name prefix in the message uses the raw imported name, since the setter
                    // may have rejected it.
                    throw new ApplicationException(string.Format("{0} : {1}", cmdName, e.Message));
                }

                // Command description
                if (cmdDesc != null)
                {
                    Description = cmdDesc;
                }

                // Command pattern type
                if (cmdPatternType != null)
                {
                    this.CommandPatternType = cmdPatternType.Value;
                }

                // Command match path
                if (cmdMatchPath != null)
                {
                    this.MatchPath = cmdMatchPath;
                }

                if (strShellRunAsUser != null)
                {
                    this.DzshRunAsUser = strShellRunAsUser;
                }

                if (strRunasUserList != null)
                {
                    this.DzdoRunAsUserList = strRunasUserList;
                }

                if (strRunasGroupList != null)
                {
                    this.DzdoRunAsGroupList = strRunasGroupList;
                }
                // Variables to keep or delete
                if (boolVarReset != null)
                {
                    // Must come before VariablesToKeepOrDelete: that setter writes under the key
                    // picked by the current flag, so applying the list first would store it under
                    // the wrong key.
                    IsResetVariables = boolVarReset.Value;
                }
                if (strVarKeepDelete != null)
                {
                    // Invalid or duplicated variable names throw ArgumentException from this
                    // setter, unwrapped.
                    VariablesToKeepOrDelete = strVarKeepDelete;
                }
                if (strVarAdd != null)
                {
                    this.VariablesToAdd = strVarAdd;
                }

                // Authentication Type
                if (aThenticationType != null)
                {
                    AuthenticationType = aThenticationType.Value;
                }

                // Preserve Group Membership
                if (boolPreserveGroup != null)
                {
                    PreserveGroupMembership = boolPreserveGroup.Value;
                }

                // Allow to execute other commands
                if (boolAllowNestingCommand != null)
                {
                    AllowNestedExecution = boolAllowNestingCommand.Value;
                }

                // Umask
                if (strUMask != null)
                {
                    // An invalid umask throws ArgumentException from the setter, unlike the other
                    // optional fields, whose bad values are skipped.
                    this.UMask = strUMask;
                }

                // Priority (weight)
                if (intWeight != null)
                {
                    this.Weight = intWeight.Value;
                }
            }
        }

        // Make the parameter command's content be exactly the same as this command.
        public void CopyTo(Dz.Command command)
        {
            try
            {
                // The target's name goes through the setter, so an invalid source name throws
                // before any data is copied; the target keeps its own Guid and zone and is not
                // committed here.
                command.Name = Name;
                command.m_op.Description = m_op.Description;
                // Clears first so that keys present only on the target, such as an old "keep" or
                // "add" list, do not survive the copy.
                command.m_op.ApplicationData.Clear();
                foreach (KeyValuePair<string, string> kv in m_op.ApplicationData)
                {
                    command.m_op.ApplicationData.Add(kv.Key, kv.Value);
                }

            }
            catch (ArgumentException ex)
            {
                Trace.Error("Failed to copy the command.", ex);
                // Only the message is carried over; the original ArgumentException is not kept as
                // the inner exception.
                throw new ApplicationException(ex.Message);
            }
        }

        /// <summary>
        /// Builder-style query over operations: NameEquals, InRole and ExplicitlyToId each set one
        /// criterion and return the same instance for chaining before FindAll is enumerated.
        /// </summary>
        internal class Filter : Zalmevik.SolraFen.API.Azman.Store.OperationFilter
        {
            /// <summary>
            /// Guid.Empty means no id criterion; only the LDAP search path without a role reads
            /// this field.
            /// </summary>
            private Guid m_id = Guid.Empty;

            public Filter(Zalmevik.SolraFen.API.Azman.Store store) : base(store)
            {
            }

            /// <summary>
            /// The name is given without the prefix; both search paths compare against the prefixed
            /// form.
            /// </summary>
            public Filter NameEquals(string name)
            {
                this.Name = name;
                return this;
            }

            public Filter InRole(Zalmevik.SolraFen.API.Azman.Role role)
            {
                this.Role = role;
                return this;
            }

            /// <summary>
            /// Takes precedence over NameEquals when the LDAP filter is built.
            /// </summary>
            public Filter ExplicitlyToId(Guid id)
            {
                m_id = id;
                return this;
            }

            /// <summary>
            /// Written as an iterator, so no directory work happens, and no exception is thrown,
            /// until the caller starts enumerating; a missing role's exception surfaces at the
            /// first MoveNext.
            /// </summary>
            public override IEnumerable<Zalmevik.SolraFen.API.Azman.Operation> FindAll()
            {
                if (this.Role == null)
                {
                    // Looks only one level under this store's operation container; if the
                    // container does not exist, the sequence is empty.
                    var containerEntry = m_store.GetContainer("AzOpObjectContainer-", false);
                    if (containerEntry != null)
                    {
                        var searcher = new DirectorySearcherEx(containerEntry)
                        {
                            SearchScope = System.DirectoryServices.SearchScope.OneLevel,
                            SearchFilter = this.GetFilter()
                        };
                        // Loads only the attributes Operation.Open needs, so results are opened
                        // without another directory read.
                        searcher.PropertiesToLoad.AddRange(Zalmevik.SolraFen.API.Azman.Operation.REQUIRED_ATTRIBUTES);
                        using (var results = searcher.FindAll())
                        {
                            // One cache per enumeration resolves each result's DN to the store it
                            // belongs to.
                            Cache cache = new Cache(m_store);
                            foreach (System.DirectoryServices.SearchResult result in results)
                            {
                                string operationDn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                // Results whose DN resolves to no store are logged as orphans and
                                // skipped, not returned.
                                Zalmevik.SolraFen.API.Azman.Store store = cache.GetStore(operationDn);
                                if (store != null)
                                {
                                    // Open may return null, in which case the result is skipped
                                    // quietly.
                                    var operation = Zalmevik.SolraFen.API.Azman.Operation.Open(store, result);
                                    if (operation != null)
                                    {
                                        yield return operation;
                                    }
                                }
                                else
                                {
                                    // Orphans are warned about but do not stop the enumeration.
                                    Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The role path uses the role's list of linked operation DNs instead of an
                    // LDAP search, so the id criterion and the search filter do not apply here.
                    var roleResult = this.Role.GetRoleEntry();
                    if (roleResult == null)
                    {
                        throw new ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Role>(this.Role);
                    }

                    Cache cache = new Cache(m_store);
                    // Each DN in this multi-valued attribute may live in another store or domain,
                    // so each is resolved separately below.
                    var roleOperationDns = DirectoryServices.GetAttributeMultiValues<string>(roleResult.GetDirectoryEntry(), "msDS-OperationsForAzTask");
                    foreach (var operationDn in roleOperationDns)
                    {
                        Zalmevik.SolraFen.API.Azman.Store operationStore = cache.GetStore(operationDn);
                        if (operationStore != null)
                        {
                            // Binds to a domain controller of the DN's own domain with the store's
                            // credentials, so operations in other domains of the hierarchy can be
                            // opened.
                            string operationLdapPath = DirectoryServices.GetLdapPathFromDN(operationStore.Cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(operationDn)), operationDn);
                            using (var operationEntry = DirectoryServices.GetDirectoryEntry(operationLdapPath, operationStore.Cims.UserName, operationStore.Cims.Password))
                            {
                                if (operationEntry == null)
                                {
                                    Trace.Warning("Cannot find operation object: {0}", operationLdapPath);
                                    // An entry that cannot be opened is skipped with a warning
                                    // instead of failing the whole enumeration.
                                    continue;
                                }
                                var operation = Zalmevik.SolraFen.API.Azman.Operation.Open(operationStore, operationEntry);
                                // Applies the ID range and the name here in code; the name is
                                // compared only in its prefixed form and ignores case, so "Backup"
                                // matches "pc-backup".
                                if (operation != null && operation.OperationId >= MIN_OPERATION_ID && operation.OperationId <= MAX_OPERATION_ID
                                    && (string.IsNullOrEmpty(this.Name) || operation.Name.Equals(Command.GetObjectName(this.Name), StringComparison.CurrentCultureIgnoreCase)))
                                {
                                    yield return operation;
                                }
                            }
                        }
                        else
                        {
                            Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
                        }
                    }
                }
            }

            /// <summary>
            /// Combines the object category with the inclusive ID range and then either the object
            /// GUID or the name; GUID bytes come from ToByteArray, the layout the objectGUID
            /// attribute uses.
            /// </summary>
            private ISearchFilter GetFilter()
            {
                var filters = new List<ISearchFilter>();
                filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"));
                filters.Add(SearchFilter.GreaterOrEqual("msDS-AzOperationID", MIN_OPERATION_ID.ToString()));
                filters.Add(SearchFilter.LessOrEqual("msDS-AzOperationID", MAX_OPERATION_ID.ToString()));
                if (m_id != Guid.Empty)
                {
                    // With an id set, the name criterion is not added at all.
                    filters.Add(SearchFilter.EqualityMatch("objectGUID", m_id.ToByteArray()));
                }
                else if (!String.IsNullOrEmpty(Name))
                {
                    // Matches the cn with or without the prefix, so NameEquals("backup") finds
                    // both "pc-backup" and "backup".
                    filters.Add(SearchFilter.Or(
                        SearchFilter.EqualityMatch("cn", Command.GetObjectName(Name)),
                        SearchFilter.EqualityMatch("cn", Name)));
                }
                // The three fixed conditions are always present, so the result is the And of all
                // the conditions.
                return (filters.Count == 0) ? null :
                    ((filters.Count == 1) ? filters[0] : SearchFilter.And(filters.ToArray()));
            }
        }
    }
}
