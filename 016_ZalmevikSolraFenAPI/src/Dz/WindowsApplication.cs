/*
 * Represents a Windows-application right as an AzMan operation with a fixed operation ID. Its
 * matching rules are kept as two expression strings, filter and appsrc, in the operation's
 * application data. Every read of the criteria list parses those strings through
 * EnumerateCriteria, and every write rebuilds them through ConvertToFilter, so criteria objects
 * handed out are detached copies. Operations are created new, wrapped from the directory (legacy
 * cmd, path, args and matchcase data become one criterion), or found by the nested Filter through
 * an LDAP search or a role's task list. Commit checks the name, the criteria and the run-as list
 * before committing the operation and recording an audit entry.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Properties;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Direct Audit Windows application class.
    /// </summary>
    public class WindowsApplication : WindowsRightBase, IWindowsApplication, IRight
    {
        #region Constants
        /// <summary>
        /// Prefix that turns a display name into the stored operation name. GetObjectName adds it
        /// and GetDisplayName strips it, ignoring case, so "Notepad" is stored as "winapp-Notepad"
        /// and read back as "Notepad".
        /// </summary>
        internal const string NAME_PREFIX = "winapp-";
        const int MAX_CN_LENGTH = 64;  // Max CN size limited by DC.
        private static readonly int MAX_NAME_LENGTH = 56; // Leave 8 characters for prefix.
        /// <summary>
        /// Legacy application-data keys, read by InitializeCriteria and by the XML import when no
        /// filter exists. InitializeCriteria removes path, args and matchcase once they are
        /// converted. The cmd entry is kept, and it is overwritten with DEF_CMD whenever a filter
        /// is stored.
        /// </summary>
        const string LEGACY_APPDATA_CMD = "cmd";
        const string LEGACY_APPDATA_ARGS = "args";
        const string LEGACY_APPDATA_MATCH_CASE = "matchcase";
        const string LEGACY_APPDATA_PATH = "path";
        /// <summary>
        /// Keys of the two expression strings that hold the criteria. Commit requires the filter
        /// entry; the source entry is optional and is paired with the filter by position in
        /// EnumerateCriteria.
        /// </summary>
        const string APPDATA_FILTER = "filter";
        const string APPDATA_APP_SRC = "appsrc";
        /// <summary>
        /// Operation ID that marks an AzMan operation as a Windows application. Both the LDAP
        /// search and the role listing keep only operations carrying this ID, and Create(Zone,
        /// name) assigns it to new operations.
        /// </summary>
        const int OPERATION_ID = 117440512;
        /// <summary>
        /// Value written to the legacy cmd entry whenever ApplicationFilter is set.
        /// </summary>
        const string DEF_CMD = "";

        /// <summary>
        /// Macro names used as property keys in filter and source expressions. The Initialize
        /// methods compare incoming keys against them ignoring case; the dictionary builders emit
        /// them exactly as written here.
        /// </summary>
        const string MACRO_DESCRIPTION = "Description";
        const string MACRO_FILE_TYPE = "FileType";
        const string MACRO_FILE_NAME = "FileName";
        const string MACRO_PATH = "Path";
        const string MACRO_ARGUMENT = "Argument";
        const string MACRO_COMPANY_NAME = "CompanyName";
        const string MACRO_FILE_DESCRIPTION = "FileDescription";
        const string MACRO_FILE_HASH = "FileHash";
        const string MACRO_FILE_OWNER = "FileOwner";
        const string MACRO_FILE_VERSION = "FileVersion";
        const string MACRO_PRODUCT_NAME = "ProductName";
        const string MACRO_PRODUCT_VERSION = "ProductVersion";
        const string MACRO_PUBLISHER = "Publisher";
        const string MACRO_SERIAL_NUMBER = "SerialNumber";
        const string MACRO_REQUEST_EXECUTION_LEVEL = "RequestExecutionLevel";
        const string FILTER_FORMAT = "#{0}#{1}"; // #1#1==EXE -> version #1, expression 1==EXE
        /// <summary>
        /// The first two criteria are wrapped as "(a)||(b)" and each later criterion is appended as
        /// "prev||(c)". Three criteria therefore give "(a)||(b)||(c)", and the same shape is used
        /// for the source string so positions stay aligned.
        /// </summary>
        const string COMBINE_CRITERION_FORMAT_FIRST = "({0})||({1})";
        const string COMBINE_CRITERION_FORMAT_GENERAL = "{0}||({1})";
        const string COMBINE_PROPERIES_FORMAT = "{0}&&{1}"; // (a==1)&&(b==2)
        const string PROPERTY_FORMAT = "($({0}){1}\"{2}\")"; // ($(PropertyName)==\"PropertyValue\")
        /// <summary>
        /// Plain concatenation of its two arguments. It forms "u:"/"g:" owner strings and is also
        /// the first step when ExportToXml joins run-as names.
        /// </summary>
        const string LOCAL_OWNER_FORMAT = "{0}{1}";
        /// <summary>
        /// Prefixes that mark an owner string as a local user or a local group rather than a SID.
        /// TryGetOwnerValues checks them with an ordinal, case-sensitive comparison.
        /// </summary>
        const string PREFIX_LOCAL_USER = "u:";
        const string PREFIX_LOCAL_GROUP = "g:";

        /// <summary>
        /// Execution level that sets RequireAdministrator. It is matched ignoring case, and it is
        /// the only value written back for the RequestExecutionLevel macro.
        /// </summary>
        const string EXECUTION_LEVEL_REQUIRE_ADMINISTRATOR = "requireAdministrator";

        /// <summary>
        /// Written by TryGetFileTypeString for enum values it has no name for. TryGetFileType has
        /// no case for it, so a filter whose FileType term is "Unknown" is rejected.
        /// </summary>
        const string FILE_TYPE_UNKNOWN = "Unknown";
        /// <summary>
        /// Names matched against the upper-cased macro value in TryGetFileType and emitted by
        /// TryGetFileTypeString.
        /// </summary>
        const string FILE_TYPE_BAT = "BAT";
        const string FILE_TYPE_CMD = "CMD";
        const string FILE_TYPE_COM = "COM";
        const string FILE_TYPE_CPL = "CPL";
        const string FILE_TYPE_EXE = "EXE";
        const string FILE_TYPE_MSC = "MSC";
        const string FILE_TYPE_MSI = "MSI";
        const string FILE_TYPE_MSP = "MSP";
        const string FILE_TYPE_PS1 = "PS1";
        const string FILE_TYPE_VBS = "VBS";
        const string FILE_TYPE_WSF = "WSF";

        /// <summary>
        /// Separates several paths inside one Path value, and also run-as names in the XML form.
        /// </summary>
        const char PATH_SEPARATOR = ';';
        /// <summary>
        /// Path variables replaced by DUMMY_PATH, ignoring case, before the absolute-path and
        /// length checks. For example, "%system32%\a.exe" becomes "c:\dummyroot\a.exe", which is 18
        /// characters long.
        /// </summary>
        const string PATH_SYSTEM32 = "%system32%";
        const string PATH_SYSTEMROOT = "%systemroot%";
        const string PATH_SYSWOW64 = "%syswow64%";
        const string PATH_PROGRAM_FILES = "%program files%";
        const string PATH_PROGRAM_FILES_X86 = "%program files(x86)%";

        const string DUMMY_PATH = @"c:\dummyroot"; // used for test if the specified path is exceed length limit

        /// <summary>
        /// Max Windows Path.
        /// </summary>
        const int MAX_PATH = 260;

        /// <summary>
        /// The value which indicates that the the file could exist in either 32-bit or 64-bit Windows directory.
        /// </summary>
        public const string SYSTEM_PATH = "SYSTEMPATH";
        #endregion

        #region AzStore
        /// <summary>
        /// Creates a new Windows application with specified name.
        /// </summary>
        /// <param name="zone">the zone to create the new Windows application.</param>
        /// <param name="name">the specified Windows application name.</param>
        /// <returns>the created Windows application object.</returns>
        internal static WindowsApplication Create(Zone zone, string name)
        {
            WindowsApplication windowsApplication = new WindowsApplication();
            // Gets the zone's store and creates the operation in it under the prefixed name with
            // the fixed operation ID. The name goes straight to GetObjectName without the Name
            // setter's checks; Commit validates it later.
            Store azStore = zone.GetDzStore(true);
            windowsApplication.m_op = azStore.CreateOperation(GetObjectName(name), OPERATION_ID);
            // Must run after m_op is assigned because it edits m_op.ApplicationData. It removes
            // args, appsrc and filter, so the new right has no criteria until ApplicationFilter or
            // ApplicationCriteriaList is set.
            windowsApplication.SetDefaultValues();
            return windowsApplication;
        }

        /// <summary>
        /// ILogger adapter that forwards both Verbose overloads to Trace.Verbose.
        /// </summary>
        class Logger : ILogger
        {
            #region ILogger Members

            public void Verbose(String message, params object[] args)
            {
                Trace.Verbose(message, args);
            }
            public void Verbose(String message, Exception ex)
            {
                Trace.Verbose(message, ex);
            }

            #endregion
        }

        /// <summary>
        /// Creates a new Windows application from the specified AzMan operation.
        /// </summary>
        /// <param name="azOperation">the AzMan operation object.</param>
        /// <returns>the created Windows application object.</returns>
        internal static WindowsApplication Create(Azman.Operation azOperation)
        {
            // Wraps an operation that already exists.
            WindowsApplication windowsApplication = new WindowsApplication
            {
                m_op = azOperation
            };
            // Must run before anything reads the criteria. It re-stores a resolvable filter or
            // converts legacy keys into a single criterion. These edits touch m_op.ApplicationData
            // only; they are persisted only if the right is committed.
            windowsApplication.InitializeCriteria();

            // RunAs list
            windowsApplication.InitializeRunAsList();
            return windowsApplication;
        }

        /// <summary>
        /// Query builder for Windows-application operations. NameEquals and InRole record the
        /// criteria and return the same instance for chaining; FindAll then runs the query.
        /// </summary>
        internal class Filter : Zalmevik.SolraFen.API.Azman.Store.OperationFilter
        {
            public Filter(Zalmevik.SolraFen.API.Azman.Store store) : base(store)
            {
            }
            /// <summary>
            /// Takes the display name. The LDAP path matches it both with and without the prefix;
            /// the role path matches only the prefixed form.
            /// </summary>
            public Filter NameEquals(string name)
            {
                Name = name;
                return this;
            }

            public Filter InRole(Azman.Role role)
            {
                Role = role;
                return this;
            }

            /// <summary>
            /// Because the method uses yield return, no directory query runs until the caller
            /// enumerates the result. Without a role, it searches the operation container one level
            /// deep. With a role, it reads the role's msDS-OperationsForAzTask values and opens
            /// each operation by DN.
            /// </summary>
            public override IEnumerable<Zalmevik.SolraFen.API.Azman.Operation> FindAll()
            {
                if (Role == null)
                {
                    // When the container is absent, the enumeration yields nothing instead of
                    // throwing.
                    DirectoryEntry rootEntry = m_store.GetContainer("AzOpObjectContainer-", false);
                    if (rootEntry != null)
                    {
                        DirectorySearcherEx ds = new DirectorySearcherEx(rootEntry);
                        // OneLevel restricts the search to direct children of the container.
                        ds.SearchScope = SearchScope.OneLevel;
                        ds.SearchFilter = GetFilter();
                        ds.PropertiesToLoad.AddRange(Azman.Operation.REQUIRED_ATTRIBUTES);

                        using (SearchResultCollection results = ds.FindAll())
                        {
                            // The cache maps each found DN to the store that owns it. Results
                            // whose store cannot be resolved are logged as orphans and skipped,
                            // rather than ending the whole enumeration.
                            Cache cache = new Cache(m_store);
                            foreach (SearchResult searchResult in results)
                            {
                                String operationDn = DirectoryServices.GetDNFromLdapPath(searchResult.Path);
                                Store store = cache.GetStore(operationDn);
                                if (store != null)
                                {
                                    // Open may return null; such entries are skipped without a
                                    // warning.
                                    Azman.Operation item = Azman.Operation.Open(store, searchResult);
                                    if (item != null)
                                    {
                                        yield return item;
                                    }
                                    // The continue keeps the orphan warning below for results
                                    // whose store lookup returned null.
                                    continue;
                                }
                                Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
                            }
                        }
                    }
                }
                else
                {
                    // List from role
                    SearchResult roleEntry = Role.GetRoleEntry();
                    // A role without a directory entry throws ObjectNotFoundException when
                    // enumeration reaches this point, not when FindAll is called.
                    if (roleEntry == null)
                    {
                        throw new ObjectNotFoundException<Azman.Role>(Role);
                    }

                    Cache cache = new Cache(m_store);
                    // A role's task can list operations of any kind, so each one is filtered below
                    // by operation ID and, when a name is set, by name.
                    foreach (String operationDn in DirectoryServices.GetAttributeMultiValues<String>(roleEntry.GetDirectoryEntry(), "msDS-OperationsForAzTask"))
                    {
                        Store store = cache.GetStore(operationDn);
                        if (store != null)
                        {
                            // Builds the LDAP path against a DC of the domain named in the
                            // operation's DN, and binds with the store's credentials.
                            String operationLdapPath = DirectoryServices.GetLdapPathFromDN(store.Cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(operationDn)), operationDn);
                            using (DirectoryEntry operationEntry = DirectoryServices.GetDirectoryEntry(operationLdapPath, store.Cims.UserName, store.Cims.Password))
                            {
                                if (operationEntry == null)
                                {
                                    Trace.Warning("Cannot find operation object: {0}", operationLdapPath);
                                    // A DN that no longer resolves is logged and skipped. The
                                    // using block still disposes the entry.
                                    continue;
                                }

                                Zalmevik.SolraFen.API.Azman.Operation item = Zalmevik.SolraFen.API.Azman.Operation.Open(store, operationEntry);
                                if (item != null)
                                {
                                    // Ignore other rights
                                    if (item.OperationId != OPERATION_ID || (!String.IsNullOrEmpty(Name) && !item.Name.Equals(GetObjectName(Name), StringComparison.CurrentCultureIgnoreCase)))
                                    {
                                        continue;
                                    }
                                    yield return item;
                                }
                                continue;
                            }
                        }
                        // Reached only when the store lookup returned null; every other path ends
                        // in continue.
                        Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
                    }
                }
            }


            /// <summary>
            /// Combines objectCategory msDS-AzOperation and the operation ID with AND. When Name is
            /// set, it adds an OR on cn with and without the prefix: Name "Notepad" matches cn
            /// "winapp-Notepad" or cn "Notepad".
            /// </summary>
            private ISearchFilter GetFilter()
            {
                List<ISearchFilter> templist = new List<ISearchFilter>();
                
                // Objectcategory = msDS-AzOperation
                templist.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"));
                // Operation_Id = 117440512
                templist.Add(SearchFilter.EqualityMatch("msDS-AzOperationID", OPERATION_ID.ToString()));

                // cn =
                if (!String.IsNullOrEmpty(Name))
                {
                    // with prefix
                    // no prefix
                    templist.Add(SearchFilter.Or(SearchFilter.EqualityMatch("cn", WindowsApplication.GetObjectName(Name)), SearchFilter.EqualityMatch("cn", Name)));
                }
                
                // Final filter
                if (templist.Count > 0)
                {
                    if (templist.Count == 1)
                    {
                        return templist[0];
                    }
                    else
                    {
                        return SearchFilter.And(templist.ToArray());
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Get the filter object to find request right.
        /// </summary>
        /// <param name="store">the store for the registration service.</param>
        /// <returns>the filter object to find the request right.</returns>
        internal static Filter GetFilter(Store store)
        {
            // Each call returns a fresh Filter, so criteria set for one search do not carry into
            // another.
            return new Filter(store);
        }
        #endregion

        #region Static Public Properties
        internal static IEnumerable<string> GetPaths(string path)
        {
            // Splits on ';', expands each piece with ExpandPathVariables (which also trims), and
            // drops empty pieces. "C:\a; ;%system32%" yields "C:\a" and "c:\dummyroot". The
            // sequence is lazy and is re-evaluated on each enumeration; a null path throws from
            // Split.
            return path.Split(PATH_SEPARATOR).Select(p => ExpandPathVariables(p)).Where(p => !string.IsNullOrEmpty(p));
        }

        /// <summary>
        /// Determines whether the path exceeds length limit.
        /// </summary>
        /// <param name="path">the path.</param>
        /// <param name="application">the application.</param>
        internal static bool IsPathExceedLengthLimit(String path, String application)
        {
            // Both arguments must be non-empty, otherwise ArgumentNullException is thrown, even
            // for an empty string.
            if (string.IsNullOrEmpty(path))
            {
                throw (new ArgumentNullException("path"));
            }
            if (string.IsNullOrEmpty(application))
            {
                throw (new ArgumentNullException("application"));
            }

            // The limit is MAX_PATH minus one: a 259-character path passes and a 260-character
            // path exceeds it.
            return path.Length > (MAX_PATH - 1);
        }

        /// <summary>
        /// Checks the invalid path chars for the specified path.
        /// </summary>
        /// <param name="path">the path to check.</param>
        /// <returns>Whether all the path chars are valid.</returns>
        internal static bool CheckInvalidPathChars(String path)
        {
            // Builds a lookup of the platform's invalid path characters and returns true when the
            // path contains none of them. An empty path therefore returns true, and a null path
            // throws.
            var invalidChars = System.IO.Path.GetInvalidPathChars().ToDictionary(c=>c, c=>c);

            return !path.Any(c => invalidChars.ContainsKey(c));
        }

        /// <summary>
        /// Determines whether the name length exceeds the maximum characters (56).
        /// </summary>
        /// <param name="name">the name.</param>
        public static bool IsNameExceedMaxLength(string name)
        {
            // A name of 57 or more characters returns true. The prefix is not counted here, and a
            // null name throws.
            bool result = false;
            if (name.Length > MAX_NAME_LENGTH)
            {
                result = true;
            }
            return result;
        }


        /// <summary>
        /// Checks if the name only contains alphabet, spaces, number and underscore.
        /// </summary>
        /// <param name="name">the name to check.</param>
        /// <returns>true if the name is valid, false otherwise.</returns>
        public static bool CheckIfNameIsValid(String name)
        {
            bool result = false;
            if (!String.IsNullOrEmpty(name))
            {
                // Accepts either one word character, dot or hyphen, or two or more such characters
                // with spaces allowed only on the inside. "a" and "My App" pass; " App", "App "
                // and "a/b" fail. \w also admits underscore and Unicode letters and digits. Null
                // or empty returns false.
                result = Regex.IsMatch(name, @"(^[\w\.-]$)|(^[\w\.-][\w \.-]*[\w\.-]$)");
            }
            return result;
        }

        /// <summary>
        /// Get the display name from the Windows object name.
        /// </summary>
        /// <param name="objectName">specified object name.</param>
        /// <returns>display name.</returns>
        private static string GetDisplayName(String objectName)
        {
            string displayName;
            // Strips the prefix ignoring case, so "WINAPP-Foo" gives "Foo". A name equal to the
            // prefix gives the empty string, and a name without the prefix is returned unchanged.
            // A null name throws.
            if (objectName.StartsWith(NAME_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                displayName = objectName.Length > NAME_PREFIX.Length ? objectName.Substring(NAME_PREFIX.Length) : string.Empty;
            }
            else
            {
                displayName = objectName;
            }
            return displayName;
        }

        /// <summary>
        /// Get Windows object name.
        /// </summary>
        /// <param name="displayName">specified display name.</param>
        /// <returns>Windows object name.</returns>
        private static string GetObjectName(String displayName)
        {
            // A null display name yields the bare prefix. Otherwise the prefix is prepended
            // without any case change: "Foo" becomes "winapp-Foo".
            if (displayName == null)
            {
                return NAME_PREFIX;
            }
            return (NAME_PREFIX + displayName);
        }

        /// <summary>
        /// Checks to see if the command is valid.
        /// </summary>
        /// <param name="command">the specified command to check.</param>
        /// <returns>true if the command is valid, otherwise false.</returns>
        public static bool IsCommandValid(String command)
        {
            // Null or empty counts as valid. Otherwise the first character found in
            // GetInvalidFileNameChars makes it invalid. That set includes directory separators on
            // Windows, so "notepad.exe" passes and "c:\x.exe" fails.
            bool result = true;
            if (!string.IsNullOrEmpty(command))
            {
                char[] invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
                foreach (char t in command)
                {
                    if (invalidFileNameChars.Contains(t))
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Determines whether the specified path is full path.
        /// </summary>
        /// <param name="path">the path.</param>
        /// <param name="application">the application.</param>
        public static bool IsFullPathValid(string path, string application)
        {
            // Chains three checks: absolute form, length, then characters. Each runs only when the
            // previous one passed. An empty path throws from IsAbsolutePath, and an empty
            // application throws from IsPathExceedLengthLimit.
            bool isValid = false;
            bool absPath = IsAbsolutePath(path);
            if (absPath)
            {
                bool isExceeded = IsPathExceedLengthLimit(path, application);
                if (!isExceeded)
                {
                    bool isValidChars = CheckInvalidPathChars(path);
                    if (isValidChars)
                    {
                        isValid = true;
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// Detects if balidate full path is not.
        /// </summary>
        /// <param name="path">The path.</param>
        public static bool IsAbsolutePath(string path)
        {
            // Accepts the drive form (a letter, the volume separator, then the directory
            // separator) or a path starting with two directory separators. On Windows, "C:\x" and
            // "\\server\share" pass, while "C:x", "x\y" and "%system32%\x" fail. Only the leading
            // characters are examined.
            if (string.IsNullOrEmpty(path))
            {
                throw (new ArgumentNullException("path"));
            }
            return (path.Length >= 3 &&
                     Char.IsLetter(path[0]) && path[1] == System.IO.Path.VolumeSeparatorChar && path[2] == System.IO.Path.DirectorySeparatorChar)
                    ||
                    (path.Length >= 2 && path[0] == System.IO.Path.DirectorySeparatorChar && path[1] == System.IO.Path.DirectorySeparatorChar);
        }

		/// <summary>
        /// Gets the filed value indicating whether Application Filter is supported or not.
        /// </summary>
        public bool IsApplicationFilterSupported
        {
            get
            {
                // Parses the stored filter and source with an action that does nothing. Any
                // ApplicationException from EnumerateCriteria means false: an unsupported macro or
                // operator, a missing file type, or mismatched criterion counts. Other exception
                // types propagate.
                try
                {
                    EnumerateCriteria(ApplicationFilter, ApplicationSource, a => { });
                    return true;
                }
                catch (ApplicationException e)
                {
                    Trace.Warning("Application filter is not supported.", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the filter of application.
        /// </summary>
        public string ApplicationFilter
        {
            get
            {
                string value;
                // TryGetValue leaves value null when the key is absent, so the getter returns the
                // empty string in that case.
                m_op.ApplicationData.TryGetValue(APPDATA_FILTER, out value);
                return value ?? string.Empty;
            }
            set
            {
                // The value is trimmed. Null, empty or whitespace-only input throws
                // ArgumentException before anything is stored. A successful set also overwrites
                // the legacy cmd entry with DEF_CMD.
                string val = value==null ? null : value.Trim();
                if (string.IsNullOrEmpty(val))
                {
                    throw (new ArgumentException(Resources.ErrorWindowsApplicationFilterEmpty));
                }

                m_op.ApplicationData[APPDATA_FILTER] = val;
                m_op.ApplicationData[LEGACY_APPDATA_CMD] = DEF_CMD;
            }
        }

        /// <summary>
        /// Gets or sets the source of application.
        /// </summary>
        public string ApplicationSource
        {
            get
            {
                string value;
                m_op.ApplicationData.TryGetValue(APPDATA_APP_SRC, out value);
                return value ?? string.Empty;
            }
            set
            {
                // Null removes the key, while an empty or whitespace-only string is stored as the
                // empty string. The getter returns the empty string either way.
                string val = value==null ? null : value.Trim();
                if (val == null)
                {
                    m_op.ApplicationData.Remove(APPDATA_APP_SRC);
                }
                else
                {
                    m_op.ApplicationData[APPDATA_APP_SRC] = val;
                }
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// (Overide) The equals method for two Windows Application objects.
        /// </summary>
        /// <param name="obj">the compared object.</param>
        /// <returns>true if the two Windows Application objects are the same, otherwise false.</returns>
        public override bool Equals(Object obj)
        {
            bool result = false;
            // Two wrappers are equal when their operations are equal, which matches GetHashCode
            // below. Objects of any other type, and null, are unequal.
            if (obj is WindowsApplication)
            {
                WindowsApplication windowsApplication = (WindowsApplication)obj;
                result = m_op.Equals(windowsApplication.m_op);
            }
            return result;
        }

        /// <summary>
        /// Get the hash code value for the Windows application.
        /// </summary>
        /// <returns>the hash code value for the Windows application.</returns>
        public override int GetHashCode()
        {
            return m_op.GetHashCode();
        }

        /// <summary>
        /// (overide) Set the default values for the right properties, including command, arugements, and path.
        /// </summary>
        protected override void SetDefaultValues()
        {
            // Applies the base defaults first, then removes args, appsrc and filter from the
            // application data.
            base.SetDefaultValues();
            m_op.ApplicationData.Remove(LEGACY_APPDATA_ARGS);
            m_op.ApplicationData.Remove(APPDATA_APP_SRC);
            m_op.ApplicationData.Remove(APPDATA_FILTER);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Clones all the properties from this group to the input group object.
        /// </summary>
        /// <param name="windowsApplication">the specified group to clone to.</param>
        /// <exception cref="ApplicationException">Failed to clone the group.</exception>
        public void CopyTo(WindowsApplication windowsApplication)
        {
            // Copies the name, the description and every application-data entry into the target,
            // replacing the target's data, then rebuilds the target's criteria and run-as list
            // from that data. An ArgumentException, such as an invalid name, is logged and
            // rethrown as ApplicationException with the same message.
            try
            {
                windowsApplication.Name = Name;
                windowsApplication.m_op.Description = m_op.Description;
                // Clearing first makes the Adds below safe; a key already present in the target
                // would otherwise make Add throw ArgumentException.
                windowsApplication.m_op.ApplicationData.Clear();
                foreach (KeyValuePair<string, string> pair in m_op.ApplicationData)
                {
                    windowsApplication.m_op.ApplicationData.Add(pair.Key, pair.Value);
                }
                // Runs after the copy so that any legacy keys in the copied data are converted in
                // the target as well.
                windowsApplication.InitializeCriteria();

                // RunAs list
                windowsApplication.InitializeRunAsList();
            }
            catch (ArgumentException ae)
            {
                Trace.Error("Failed to copy the Windows application right.", ae);
                throw new ApplicationException(ae.Message);
            }
        }

        /// <summary>
        /// Exports the Windows File application object to a xml string.
        /// </summary>
        public string ExportToXml()
        {
            const string appSrc = APPDATA_APP_SRC;
            const string filter = APPDATA_FILTER;
            // Produces an application element with name and zone attributes and the child elements
            // desc, filter, appsrc, requirepassword, priority, and runas or group.
            XmlDocument document = new XmlDocument();
            XmlElement appNode = document.CreateElement("application");
            appNode.SetAttribute("name", Name);
            appNode.SetAttribute("zone", DirectoryServices.GetDNFromLdapPath(this.Zone.ADsPath));
            document.AppendChild(appNode);

            XmlElement appDesc = document.CreateElement("desc");
            appDesc.InnerText = Description;
            appNode.AppendChild(appDesc);


            if (ApplicationFilter != null)
            {
                // A stored filter that cannot be parsed throws here, so only parseable filters are
                // exported.
                if (!IsApplicationFilterSupported)
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationNotSupported);
                }

                XmlElement appFilter = document.CreateElement(filter);
                appFilter.InnerText = ApplicationFilter;
                appNode.AppendChild(appFilter);
            }

            if (ApplicationSource != null)
            {
                XmlElement appSource = document.CreateElement(appSrc);
                appSource.InnerText = ApplicationSource;
                appNode.AppendChild(appSource);
            }

            XmlElement appPasswordNode = document.CreateElement("requirepassword");
            appPasswordNode.InnerText = RequirePassword.ToString();
            appNode.AppendChild(appPasswordNode);

            XmlElement appPriorityNode = document.CreateElement("priority");
            appPriorityNode.InnerText = Priority.ToString();
            appNode.AppendChild(appPriorityNode);

            List<string> sidList = GetRunasAccountNames();
            // RunAsType User writes a runas element and every other type writes group.
            // ImportFromXml maps runas back to User and group to Self.
            string nodeName = RunAsType == WindowsRunAsType.User ? "runas" : "group";
            XmlElement appRunasNode = document.CreateElement(nodeName);
            if (sidList.Any())
            {
                // The first name is formatted onto an empty accumulator and comes out as itself;
                // later names are joined with ';'. So ["a","b","c"] gives "a;b;c". An empty list
                // leaves the element empty.
                appRunasNode.InnerText = sidList.Aggregate(string.Empty,
                            (a, b) => string.Format(string.IsNullOrEmpty(a) ? LOCAL_OWNER_FORMAT : "{0};{1}", a, b));
            }
            appNode.AppendChild(appRunasNode);
            return document.OuterXml;
        }

        /// <summary>
        /// Imports the Windows File application object from a xml element.
        /// </summary>
        /// <param name="element">the xml element to import from.</param>
        /// <exception cref="ApplicationException">thrown when the application is not valid.</exception>
        public void ImportFromXml(XmlElement element)
        {
            const string appSrc = APPDATA_APP_SRC;
            const string filter = APPDATA_FILTER;
            // Null input, or an element not named application, is ignored without error.
            if (element == null || element.Name != "application")
            {
                return;
            }

            string description = null;
            string args = null;
            string command = null;
            string source = null;
            string applicationFilter = null;
            bool? matchCase = null;
            bool? requirePassword = null;
            string path = null;
            WindowsRunAsType? runAsType = null;
            string sids = null;
            int? priority = null;

            // GetAttribute returns the empty string when the attribute is absent, so a missing
            // name and a blank name both fail the check below.
            string name = element.GetAttribute("name").Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new ApplicationException(string.Format("{0}: Empty or missing {1} attribute in {2} element", name, "name", "application"));
            }

            // Read before the filter is resolved, because resolving a legacy filter can rewrite
            // source through its ref parameter.
            XmlElement appSourceNode = element.SelectSingleNode(string.Format("./{0}", appSrc)) as XmlElement;
            if (appSourceNode != null)
            {
                source = appSourceNode.InnerText;
            }

            XmlElement appFilterNode = element.SelectSingleNode(string.Format("./{0}", filter)) as XmlElement;
            if (appFilterNode != null)
            {
                applicationFilter = appFilterNode.InnerText;
                if (!string.IsNullOrEmpty(applicationFilter))
                {
                    // Resolution may return a rewritten filter and update source. Only a non-empty
                    // filter is resolved.
                    applicationFilter = ExpressionParser.ResolveLegacyApplicationFilter(applicationFilter, ref source);
                }
            }

            // When the filter element is absent, empty, or resolves to empty, the legacy elements
            // app and path become required and args and matchcase are optional.
            if (string.IsNullOrEmpty(applicationFilter))
            {
                // Legacy data
                XmlElement appCommandNode = element.SelectSingleNode("./app") as XmlElement;
                if (appCommandNode != null)
                {
                    command = appCommandNode.InnerText;
                }

                if (appCommandNode == null)
                {
                    throw new ApplicationException(string.Format("{0}: Missing {1} element", name, "app"));
                }
                if (string.IsNullOrEmpty(command))
                {
                    throw new ApplicationException(string.Format("{0}: Empty {1} element", name, "app"));
                }

                XmlElement appPathNode = element.SelectSingleNode(string.Format("./{0}", LEGACY_APPDATA_PATH)) as XmlElement;
                if (appPathNode != null)
                {
                    path = appPathNode.InnerText;
                }

                if (appPathNode == null)
                {
                    throw new ApplicationException(string.Format("{0}: Missing {1} element", name, LEGACY_APPDATA_PATH));
                }
                if (string.IsNullOrEmpty(path))
                {
                    throw new ApplicationException(string.Format("{0}: Empty {1} element", name, LEGACY_APPDATA_PATH));
                }

                XmlElement cmdArgsNode = element.SelectSingleNode(string.Format("./{0}", LEGACY_APPDATA_ARGS)) as XmlElement;
                if (cmdArgsNode != null)
                {
                    args = cmdArgsNode.InnerText;
                }

                XmlElement appMatchCaseNode = element.SelectSingleNode(string.Format("./{0}", LEGACY_APPDATA_MATCH_CASE)) as XmlElement;
                bool isMatchCase;
                // A matchcase value that does not parse as a boolean is ignored, and the legacy
                // criterion later gets case sensitivity off.
                if (appMatchCaseNode != null && !string.IsNullOrEmpty(appMatchCaseNode.InnerText) && bool.TryParse(appMatchCaseNode.InnerText, out isMatchCase))
                {
                    matchCase = isMatchCase;
                }
            }

            XmlElement appDescNode = element.SelectSingleNode("./desc") as XmlElement;
            if (appDescNode != null)
            {
                description = appDescNode.InnerText;
            }

            XmlElement appPasswordNode = element.SelectSingleNode("./requirepassword") as XmlElement;
            bool isRequirePassword;
            if (appPasswordNode != null && !string.IsNullOrEmpty(appPasswordNode.InnerText) && bool.TryParse(appPasswordNode.InnerText, out isRequirePassword))
            {
                requirePassword = isRequirePassword;
            }

            // When both runas and group are present, group wins because it is read last; that
            // gives type Self with the group element's text.
            XmlElement runasListNode = element.SelectSingleNode("./runas") as XmlElement;
            if (runasListNode != null)
            {
                runAsType = WindowsRunAsType.User;
                sids = runasListNode.InnerText;
            }
            XmlElement groupListNode = element.SelectSingleNode("./group") as XmlElement;
            if (groupListNode != null)
            {
                runAsType = WindowsRunAsType.Self;
                sids = groupListNode.InnerText;
            }

            XmlElement priorityNode = element.SelectSingleNode("./priority") as XmlElement;
            int value;
            // A priority that does not parse as an integer is ignored, leaving the priority as
            // SetDefaultValues left it.
            if (priorityNode != null && !string.IsNullOrEmpty(priorityNode.InnerText) && int.TryParse(priorityNode.InnerText, out value))
            {
                priority = value;
            }

            // Every format check above has already passed or thrown before this reset. It clears
            // filter, source and args so that no criteria from the previous state survive the
            // import.
            SetDefaultValues();

            try
            {
                // The Name setter's validation error is rethrown as ApplicationException, prefixed
                // with the imported name.
                Name = name;
            }
            catch (ArgumentException e)
            {
                throw new ApplicationException(string.Format("{0} : {1}", name, e.Message));
            }

            if (description != null)
            {
                Description = description;
            }

            // A filter that is empty after resolving is treated as a legacy document, whether or
            // not a filter element exists.
            if (string.IsNullOrEmpty(applicationFilter))
            {
                bool legacyMatchCase = matchCase != null && matchCase.Value;
                // Builds a single EXE criterion from the legacy command, arguments and path, and
                // stores it as filter and source.
                SetLegacyValues(command, args, path, legacyMatchCase);
            }
            else
            {
                // The setter trims the filter and writes DEF_CMD to the cmd entry. The source is
                // set only when the document supplied one or resolution produced one.
                ApplicationFilter = applicationFilter;
                if (source != null)
                {
                    ApplicationSource = source;
                }
            }

            // A missing or unparseable requirepassword sets false. Run-as type and priority are
            // instead left unchanged when absent.
            RequirePassword = requirePassword != null && requirePassword.Value;
            if (runAsType != null)
            {
                RunAsType = runAsType.Value;
            }

            if (!string.IsNullOrEmpty(sids))
            {
                // Move all account with SID format to RunAsList
                List<string> runAsNames = sids.Split(PATH_SEPARATOR).ToList();
                // The ';'-separated names are split with empty entries kept and handed to
                // ConvertToSids.
                RunAsList = ConvertToSids(runAsNames);
            }

            if (priority != null)
            {
                Priority = priority.Value;
            }

            // Checked after all values are applied, so an unsupported filter throws with the
            // imported values already set on this object.
            if (!IsApplicationFilterSupported)
            {
                throw new ApplicationException(Resources.ErrorWindowsApplicationNotSupported);
            }
        }
        #endregion

        #region IRight Members
        /// <summary>
        /// Gets the DC Zone associated with the right.
        /// </summary>
        public String PreferredServer
        {
            get
            {
                // The server of the connection behind this right's store.
                return m_op.Store.Cims.Server;
            }
        }

        /// <summary>
        /// Gets the Key of the Right, where Key must be unique.
        /// </summary>
        public String Key
        {
            get
            {
                return m_op.Key;
            }
        }

        /// <summary>
        /// Gets or sets the name of the Right.
        /// </summary>
        public String Name
        {
            get
            {
                // Returns the stored operation name with the prefix stripped.
                return GetDisplayName(m_op.Name);
            }
            set
            {
                // Validation runs on the display name before the prefix is added. "Foo Bar" is
                // accepted and stored as "winapp-Foo Bar", while "" and " Foo" throw
                // ArgumentException.
                if (string.IsNullOrEmpty(value))
                {
                    throw (new ArgumentException(Resources.ErrorWindowsApplicationNameEmpty));
                }

                if (!CheckIfNameIsValid(value))
                {
                    throw (new ArgumentException(Resources.ErrorWindowsApplicationInvalidName));
                }

                m_op.Name = GetObjectName(value);
            }
        }

        /// <summary>
        /// Gets or sets the description of the Right.
        /// </summary>
        public String Description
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

        /// <summary>
        /// Gets the DC Zone associated with the Right.
        /// </summary>
        public IZone Zone
        {
            get
            {
                return m_op.Store.Zone;
            }
        }

        /// <summary>
        /// Gets whether or not the right is readable.
        /// </summary>
        public bool IsReadable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets Whether or not the right is writable.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Deletes the request right from DC zone.
        /// </summary>
        /// <exception cref="ApplicationException">Failed to delete this Windows application.</exception>
        public void Delete()
        {
            // Deletes the operation, records success in the audit trail, then updates the store's
            // right timestamp, in that order. A failure in any step is recorded as an audit
            // failure. Not-found and COM errors are rethrown as ApplicationException with the
            // original as inner exception; other exceptions are rethrown unchanged.
            try
            {
                m_op.Delete();
                new DcAuditTrail.AppOperation().Success(m_op.OperationType, Zone.FullName, Name);
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Azman.Operation> e)
            {
                // The display name comes from the exception's object because that object
                // identifies the operation that could not be found.
                string currentValue = GetDisplayName(e.Object.Name);
                string errorMessage = string.Format(Resources.ErrorWindowsApplicationCannotFindRightInZone, GetDisplayName(e.Object.Name), e.Object.Store.Zone.Name);
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, e.Object.Store.Zone.FullName, currentValue, errorMessage);
                throw (new ApplicationException(errorMessage, e));
            }
            catch (ObjectNotFoundException<Store> e)
            {
                // The message names the zone by the canonical form of its LDAP path.
                string errorMessage = string.Format(Resources.ErrorWindowsApplicationCannotFindDataInZone, DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath));
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, e.Object.Zone.FullName, Name, errorMessage);
                throw (new ApplicationException(errorMessage, e));
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw (new ApplicationException(string.Format(Resources.ErrorWindowsApplicationFailedToDelete, e.Message), e));
            }
            catch (Exception e)
            {
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Commit all the changes to the DC zone.
        /// </summary>
        /// <exception cref="ApplicationException">Failed to commit the Windows application.</exception>
        public void Commit()
        {
            // Basic validation check
            if (string.IsNullOrEmpty(Name))
            {
                // The checks up to the run-as validation run before the try block, so their
                // failures are not recorded in the audit trail. Order: empty name, name pattern,
                // filter presence, each criterion's Validate, run-as list.
                throw (new ApplicationException(Resources.ErrorWindowsApplicationNameEmpty));
            }

            if (!CheckIfNameIsValid(Name))
            {
                throw (new ApplicationException(Resources.ErrorWindowsApplicationInvalidName));
            }

            // App filter can not be empty
            if (string.IsNullOrEmpty(ApplicationFilter))
            {
                // A missing filter throws ArgumentException, while the name checks above throw
                // ApplicationException.
                throw (new ArgumentException(Resources.ErrorWindowsApplicationFilterEmpty));
            }

            // Validate application criteria
            EnumerateCriteria(ApplicationFilter, ApplicationSource, criteria => criteria.Validate());

            // Validate run-as list
            ValidateRunAsList();

            try
            {
                // Norm run-as list
                PrepareRunAsList();

                // The commit comes first, so neither the success audit nor the timestamp update
                // happens when it fails.
                m_op.Commit();
                new DcAuditTrail.AppOperation().Success(m_op.OperationType, Zone.FullName, Name);
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Azman.Operation> e)
            {
                string currentValue = GetDisplayName(e.Object.Name);
                string errorMessage = string.Format(Resources.ErrorWindowsApplicationCannotFindRightInZone, GetDisplayName(e.Object.Name), e.Object.Store.Zone.Name);
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, e.Object.Store.Zone.FullName, currentValue, errorMessage);
                throw (new ApplicationException(errorMessage, e));
            }
            catch (ObjectNotFoundException<Store> e)
            {
                string errorMessage = string.Format(Resources.ErrorWindowsApplicationCannotFindDataInZone, DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath));
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, e.Object.Zone.FullName, Name, errorMessage);
                throw (new ApplicationException(errorMessage, e));
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw (new ApplicationException(string.Format(Resources.ErrorWindowsApplicationFailedToCommit, e.Message), e));
            }
            catch (Exception e)
            {
                new DcAuditTrail.AppOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw;
            }
        }
        #endregion

        #region IWindowsApplication Members
        #region Backwards Compatibility Properties
        /// <summary>
        /// [OBSOLETE] Gets or sets the command to execute the Windows application.
        /// </summary>
        /// <remarks>
        /// This property only supports a single criteria. Please use the new @ApplicationCriteriaList property instead.
        /// </remarks>
        [Obsolete("This property is no longer used.")]
        public string Command
        {
            get
            {
                // Reads FileName from the single criterion. Two or more criteria throw; with none,
                // the empty legacy criterion gives null.
                return GetLegacyProperty<string>("Command", c => c.FileName);
            }
            set
            {
                // The value is trimmed and checked for invalid file-name characters; null and
                // empty pass. SetLegacyProperty then replaces the whole criteria list with one
                // criterion.
                string cmd = value == null ? null : value.Trim();
                if (!IsCommandValid(cmd))
                {
                    throw (new ArgumentException(Resources.ErrorWindowsApplicationInvalidCommand));
                }
                // With exactly one criterion, that criterion is edited in place. With none or
                // several, a fresh EXE criterion carrying only this file name replaces them all.
                SetLegacyProperty(c => c.FileName = cmd);
            }
        }

        /// <summary>
        /// [OBSOLETE] Gets or sets the arguments for the command.
        /// </summary>
        /// <remarks>
        /// This property only supports a single criteria. Please use the new @ApplicationCriteriaList property instead.
        /// </remarks>
        [Obsolete("This property is no longer used.")]
        public string CommandArguments
        {
            get
            {
                // Returns null when no criterion has an argument.
                return GetLegacyProperty<string>("CommandArguments", c => c.Argument);
            }
            set
            {
                string args = value == null ? null : value.Trim();
                SetLegacyProperty(c =>
                {
                    c.Argument = args;
                    // Setting an argument always switches it to exact matching, so a
                    // contains-match argument becomes exact when written through this property.
                    c.IsArgumentExactMatch = true; // for legacy compatibility
                });
            }
        }

        /// <summary>
        /// [OBSOLETE] Gets or sets the value indicates whether considering case sensitive.
        /// </summary>
        /// <remarks>
        /// This property only supports a single criteria. Please use the new @ApplicationCriteriaList property instead.
        /// </remarks>
        [Obsolete("This property is no longer used.")]
        public bool MatchCase
        {
            get
            {
                return GetLegacyProperty("MatchCase", c => c.IsArgumentCaseSensitive);
            }
            set
            {
                // Maps to IsArgumentCaseSensitive on the single criterion.
                SetLegacyProperty(c => c.IsArgumentCaseSensitive = value);
            }
        }

        /// <summary>
        /// [OBSOLETE] Gets or sets the path to the command.
        /// </summary>
        /// <remarks>
        /// This property only supports a single criteria. Please use the new @ApplicationCriteriaList property instead.
        /// </remarks>
        [Obsolete("This property is no longer used.")]
        public string Path
        {
            get
            {
                // Returns the empty string rather than null when the criterion has no path. The
                // setter likewise stores null as the empty string.
                return GetLegacyProperty(MACRO_PATH, c => c.Path ?? string.Empty);
            }
            set
            {
                SetLegacyProperty(c => c.Path = value ?? string.Empty);
            }
        }
        #endregion

        /// <summary>
        /// Gets or sets the application criteria list of the Windows application.
        /// </summary>
        public IEnumerable<IWindowsApplicationCriteria> ApplicationCriteriaList
        {
            get
            {
                // The stored strings are parsed on every access and a new list is returned.
                // Changes to the returned criteria are not kept unless a list is assigned back. An
                // unparseable filter throws ApplicationException.
                var retval = new List<IWindowsApplicationCriteria>();
                EnumerateCriteria(ApplicationFilter, ApplicationSource, retval.Add);
                return retval;
            }
            set
            {
                // Store as filter
                string filter;
                string source;
                // A null list yields an empty filter, which the ApplicationFilter setter rejects
                // with ArgumentException. Because the filter is assigned first, the source is left
                // unchanged in that case.
                ConvertToFilter(value, out filter, out source);
                ApplicationFilter = filter;
                ApplicationSource = source;
            }
        }

        /// <summary>
        /// Create a new Windows application criteria instance.
        /// </summary>
        /// <returns>the new created Windows application criteria instance.</returns>
        public IWindowsApplicationCriteria CreateApplicationCriteria()
        {
            // Returns a detached criterion. It takes effect only when it is part of a list
            // assigned to ApplicationCriteriaList.
            return new WindowsApplicationCriteria();
        }
        #endregion

        #region IWindowsApplication Private Members
        /// <summary>
        /// Gets the application property value from a single criteria. If there is more than
        /// one such criteria, an exception is thrown.
        /// </summary>
        private T GetLegacyProperty<T>(string propertyName, Func<IWindowsApplicationCriteria, T> getPropertyFunc)
        {
            // The property name only appears in the error raised when there are two or more
            // criteria. With zero criteria, an empty legacy criterion (EXE, no name, path or
            // argument) is read instead, so Command returns null and MatchCase returns false.
            var criteriaList = ApplicationCriteriaList;
            if (criteriaList.Any() && criteriaList.Skip(1).Any())
            {
                throw new ApplicationException(string.Format(Resources.ErrorWindowsApplicationPropertyNotSupported, propertyName));
            }

            var criteria = criteriaList.FirstOrDefault() ?? WindowsApplicationCriteria.CreateFromLegacy(null, null, null, false);
            // A null getter function yields the default value of T.
            return getPropertyFunc == null ? default(T) : getPropertyFunc(criteria);
        }

        /// <summary>
        /// Sets the application property value on a single criteria. If there is more than
        /// one such criteria or there are no criteria, a new one is created. The new criteria
        /// will replace any other one.
        /// </summary>
        private void SetLegacyProperty(Action<IWindowsApplicationCriteria> setPropertyAction)
        {
            if (setPropertyAction == null)
            {
                return;
            }

            var criteriaList = ApplicationCriteriaList;
            // Exactly one criterion is edited in place; zero, or two or more, are replaced by a
            // fresh legacy criterion.
            var criteria = criteriaList.Any() && !criteriaList.Skip(1).Any() ?
                            criteriaList.First() : WindowsApplicationCriteria.CreateFromLegacy(null, null, null, false);
            setPropertyAction(criteria);
            // Writing the one-element list back rebuilds both filter and source from the edited
            // criterion.
            ApplicationCriteriaList = Enumerable.Repeat(criteria, 1);
        }
        #endregion

        /// <summary>
        /// Split the application data from DC Object and assigned to properties.
        /// </summary>
        private void InitializeCriteria()
        {
            // First try to resolve app filter
            string filter;
            string source;
            // The source is read first because resolving a legacy filter can change it through the
            // ref parameter.
            m_op.ApplicationData.TryGetValue(APPDATA_APP_SRC, out source);
            if (m_op.ApplicationData.TryGetValue(APPDATA_FILTER, out filter))
            {
                // Resolution runs only when a filter key exists. Otherwise filter stays null and
                // the legacy conversion below runs.
                filter = ExpressionParser.ResolveLegacyApplicationFilter(filter, ref source);
            }

            if (!string.IsNullOrEmpty(filter))
            {
                // Re-storing through the setters trims the filter and writes DEF_CMD to cmd. The
                // return leaves any legacy keys untouched.
                ApplicationFilter = filter;
                ApplicationSource = source;
                return;
            }

            // Try to resolve cmd, args and path
            string val;
            string cmd = null;
            // The cmd entry is read but left in the application data, while path, args and
            // matchcase are removed after reading.
            if (m_op.ApplicationData.TryGetValue(LEGACY_APPDATA_CMD, out val))
            {
                cmd = val;
            }

            string path = null;
            if (m_op.ApplicationData.TryGetValue(LEGACY_APPDATA_PATH, out val))
            {
                path = val;
                m_op.ApplicationData.Remove(LEGACY_APPDATA_PATH);
            }

            string args = null;
            if (m_op.ApplicationData.TryGetValue(LEGACY_APPDATA_ARGS, out val))
            {
                args = val;
                m_op.ApplicationData.Remove(LEGACY_APPDATA_ARGS);
            }

            bool matchCase = false;
            if (m_op.ApplicationData.TryGetValue(LEGACY_APPDATA_MATCH_CASE, out val))
            {
                // A matchcase value that does not parse is logged; TryParse then leaves matchCase
                // false.
                if (!bool.TryParse(val, out matchCase))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", LEGACY_APPDATA_MATCH_CASE, val);
                }
                m_op.ApplicationData.Remove(LEGACY_APPDATA_MATCH_CASE);
            }

            // Assigns through ApplicationCriteriaList, which writes filter and source in place of
            // the legacy representation.
            SetLegacyValues(cmd, args, path, matchCase);
        }

        private void SetLegacyValues(string cmd, string args, string path, bool matchCase)
        {
            // Always a single EXE criterion. When args is given, it is case-sensitive per
            // matchCase and exact-matching.
            ApplicationCriteriaList = new IWindowsApplicationCriteria[]
            {
                WindowsApplicationCriteria.CreateFromLegacy(cmd, path, args, matchCase)
            };
        }

        #region Static Private Methods
        /// <summary>
        /// Converts the file type macro string to file type enum.
        /// </summary>
        static bool TryGetFileType(string val, out WindowsFileType retval)
        {
            // Upper-cases with the current culture, then maps the eleven known names. Anything
            // else, "Unknown" included, returns false and leaves Unknown in retval. A null value
            // throws.
            retval = WindowsFileType.Unknown;

            switch (val.ToUpper())
            {
                case FILE_TYPE_BAT:
                    retval = WindowsFileType.BAT;
                    return true;
                case FILE_TYPE_CMD:
                    retval = WindowsFileType.CMD;
                    return true;
                case FILE_TYPE_COM:
                    retval = WindowsFileType.COM;
                    return true;
                case FILE_TYPE_CPL:
                    retval = WindowsFileType.CPL;
                    return true;
                case FILE_TYPE_EXE:
                    retval = WindowsFileType.EXE;
                    return true;
                case FILE_TYPE_MSC:
                    retval = WindowsFileType.MSC;
                    return true;
                case FILE_TYPE_MSI:
                    retval = WindowsFileType.MSI;
                    return true;
                case FILE_TYPE_MSP:
                    retval = WindowsFileType.MSP;
                    return true;
                case FILE_TYPE_PS1:
                    retval = WindowsFileType.PS1;
                    return true;
                case FILE_TYPE_VBS:
                    retval = WindowsFileType.VBS;
                    return true;
                case FILE_TYPE_WSF:
                    retval = WindowsFileType.WSF;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Converts the file type enum to macro string.
        /// </summary>
        static bool TryGetFileTypeString(WindowsFileType fileType, out string retval)
        {
            // Inverse of TryGetFileType. Enum values without a case return false and leave
            // "Unknown" in retval; GetFilterDictionary ignores the return value and writes that
            // string.
            retval = FILE_TYPE_UNKNOWN;

            switch (fileType)
            {
                case WindowsFileType.BAT:
                    retval = FILE_TYPE_BAT;
                    return true;
                case WindowsFileType.CMD:
                    retval = FILE_TYPE_CMD;
                    return true;
                case WindowsFileType.COM:
                    retval = FILE_TYPE_COM;
                    return true;
                case WindowsFileType.CPL:
                    retval = FILE_TYPE_CPL;
                    return true;
                case WindowsFileType.EXE:
                    retval = FILE_TYPE_EXE;
                    return true;
                case WindowsFileType.MSC:
                    retval = FILE_TYPE_MSC;
                    return true;
                case WindowsFileType.MSI:
                    retval = FILE_TYPE_MSI;
                    return true;
                case WindowsFileType.MSP:
                    retval = FILE_TYPE_MSP;
                    return true;
                case WindowsFileType.PS1:
                    retval = FILE_TYPE_PS1;
                    return true;
                case WindowsFileType.VBS:
                    retval = FILE_TYPE_VBS;
                    return true;
                case WindowsFileType.WSF:
                    retval = FILE_TYPE_WSF;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks whether the execution level is require administrator.
        /// </summary>
        static bool IsRequireAdministrator(string val)
        {
            bool retval = false;
            // Ordinal comparison ignoring case, so "RequireAdministrator" is true and "asInvoker"
            // or null is false.
            if (string.Equals(val, EXECUTION_LEVEL_REQUIRE_ADMINISTRATOR, StringComparison.OrdinalIgnoreCase))
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Converts the string macro to string match option.
        /// </summary>
        static StringMatchOption? GetStringMatchOption(string val)
        {
            StringMatchOption? retval = null;

            // Only "==" (exact) and "~~" (contains) are recognised, compared exactly, so " =="
            // gives null. Used for product name, company name and file description.
            switch (val)
            {
                case "==":
                    retval = StringMatchOption.ExactMatch;
                    break;
                case "~~":
                    retval = StringMatchOption.Contains;
                    break;
                default:
                    retval = null;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Converts the string macro to extended string match option.
        /// </summary>
        static StringMatchOption? GetExtendedStringMatchOption(string val)
        {
            StringMatchOption? retval = null;

            // Adds "@=" (starts with) and "%=" (ends with) to the basic set. Used for publisher
            // and serial number.
            switch (val)
            {
                case "==":
                    retval = StringMatchOption.ExactMatch;
                    break;
                case "~~":
                    retval = StringMatchOption.Contains;
                    break;
                case "@=":
                    retval = StringMatchOption.StartsWith;
                    break;
                case "%=":
                    retval = StringMatchOption.EndsWith;
                    break;
                default:
                    retval = null;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Gets the string match operator string.
        /// </summary>
        static string GetStringMatchOperatorString(StringMatchOption option)
        {
            string retval = null;

            // StartsWith and EndsWith map to null here. GetFilterDictionary then omits the
            // property, and Validate reports an invalid match option.
            switch (option)
            {
                case StringMatchOption.ExactMatch:
                    retval = "==";
                    break;
                case StringMatchOption.Contains:
                    retval = "~~";
                    break;
                default:
                    retval = null;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Gets the extended string match operator string.
        /// </summary>
        static string GetExtendedStringMatchOperatorString(StringMatchOption option)
        {
            string retval = null;

            // Inverse of GetExtendedStringMatchOption for all four options; any other value gives
            // null.
            switch (option)
            {
                case StringMatchOption.ExactMatch:
                    retval = "==";
                    break;
                case StringMatchOption.Contains:
                    retval = "~~";
                    break;
                case StringMatchOption.StartsWith:
                    retval = "@=";
                    break;
                case StringMatchOption.EndsWith:
                    retval = "%=";
                    break;
                default:
                    retval = null;
                    break;
            }
            return retval;
        }
        /// <summary>
        /// Converts the string returned from multi-value attribute to version match option.
        /// </summary>
        static VersionMatchOption? GetVersionMatchOption(string val)
        {
            VersionMatchOption? retval = null;

            // Recognises "==", ">=" and "<=". Any other operator, such as "<", is read as EqualTo,
            // so this method never returns null.
            switch (val)
            {
                case "==":
                    retval = VersionMatchOption.EqualTo;
                    break;
                case ">=":
                    retval = VersionMatchOption.LaterThanOrEqualTo;
                    break;
                case "<=":
                    retval = VersionMatchOption.EarlierThanOrEqualTo;
                    break;
                default:
                    retval = VersionMatchOption.EqualTo; // misconfigured, default value
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Gets the version match operator string.
        /// </summary>
        static string GetVersionMatchOperatorString(VersionMatchOption option)
        {
            string retval = null;

            // Inverse of GetVersionMatchOption; enum values outside the three give null.
            switch (option)
            {
                case VersionMatchOption.EqualTo:
                    retval = "==";
                    break;
                case VersionMatchOption.LaterThanOrEqualTo:
                    retval = ">=";
                    break;
                case VersionMatchOption.EarlierThanOrEqualTo:
                    retval = "<=";
                    break;
                default:
                    retval = null;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Gets the owner string from owner values.
        /// </summary>
        static bool TryGetOwner(WindowsFileOwnerType ownerType, string localOwner, SecurityIdentifier ownerSid, out string retval)
        {
            retval = null;

            // LocalUser "bob" gives "u:bob" and LocalGroup "admins" gives "g:admins". Sid gives
            // the SID's string form. The method returns false when the value needed for the type
            // is null or empty.
            switch (ownerType)
            {
                case WindowsFileOwnerType.LocalUser:
                    if (!string.IsNullOrEmpty(localOwner))
                    {
                        retval = string.Format(LOCAL_OWNER_FORMAT, PREFIX_LOCAL_USER, localOwner);
                        return true;
                    }
                    break;
                case WindowsFileOwnerType.LocalGroup:
                    if (!string.IsNullOrEmpty(localOwner))
                    {
                        retval = string.Format(LOCAL_OWNER_FORMAT, PREFIX_LOCAL_GROUP, localOwner);
                        return true;
                    }
                    break;
                case WindowsFileOwnerType.Sid:
                    if (ownerSid != null)
                    {
                        retval = ownerSid.ToString();
                        return true;
                    }
                    break;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Gets the owner values from the owner string.
        /// </summary>
        static bool TryGetOwnerValues(string owner, out WindowsFileOwnerType ownerType, out string localOwner, out SecurityIdentifier ownerSid)
        {
            ownerType = WindowsFileOwnerType.Sid;
            localOwner = null;
            ownerSid = null;

            // Null or empty returns false, with type Sid and no values.
            if (string.IsNullOrEmpty(owner))
            {
                return false;
            }

            // The prefixes are matched case-sensitively, so "U:bob" falls through to SID parsing
            // and fails.
            if (owner.StartsWith(PREFIX_LOCAL_USER, StringComparison.Ordinal))
            {
                ownerType = WindowsFileOwnerType.LocalUser;
                localOwner = owner.Substring(PREFIX_LOCAL_USER.Length);
            }
            else if (owner.StartsWith(PREFIX_LOCAL_GROUP, StringComparison.Ordinal))
            {
                ownerType = WindowsFileOwnerType.LocalGroup;
                localOwner = owner.Substring(PREFIX_LOCAL_GROUP.Length);
            }
            else
            {
                ownerType = WindowsFileOwnerType.Sid;

                try
                {
                    // The SecurityIdentifier constructor throws ArgumentException for text that is
                    // not a valid SID string; that exception is caught and turned into a false
                    // return.
                    ownerSid = new SecurityIdentifier(owner);
                }
                catch (ArgumentException)
                {
                    Trace.Warning("The owner is not in a valid SID format: {0}", owner);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Normalizes the version string.
        /// </summary>
        static string NormalizeVersionString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            string normalized = input;
            try
            {
                // Round-trips through Version, so "01.2" becomes "1.2". A single number such as
                // "5" fails Version parsing and is retried as an integer, giving "5.0". "-1" fails
                // both steps and is returned unchanged.
                normalized = (new Version(input)).ToString();
            }
            catch (Exception)
            {
                Trace.Warning("Invalid version format, try to parse for integer: {0}", input);

                int intValue;
                if (int.TryParse(input, out intValue))
                {
                    try
                    {
                        normalized = (new Version(intValue, 0)).ToString();
                    }
                    catch (Exception)
                    {
                        Trace.Warning("Invalid value for a version, return the original string: {0}", input);
                    }
                }
                else
                {
                    Trace.Warning("Not a integer, return the original string: {0}", input);
                }
            }
            return normalized;
        }

        /// <summary>
        /// Determines whether the specified version string is valid.
        /// </summary>
        static bool ValidateVersionString(string versionString)
        {
            try
            {
                // Version requires two to four numeric components, so "1.2" is valid and "5" or
                // "1.x" is not. A null string throws inside the try and returns false.
                new Version(versionString);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Normalizes the serial number.
        /// </summary>
        static string NormalizeSerialNumber(string input)
        {
            // Only values of exactly eight hex digits, with an optional hyphen in the middle, are
            // changed. "1a2b-3c4d" becomes "1a2b3c4d", while "1a2b-3c4d-5" and "" are returned as
            // given.
            if (input == null)
            {
                return input;
            }

            // Remove the hyphen for serial number if it is parsed from '1234-5678' format.
            // This is just a protect action to avoid adding more hyphens, so it doesn't break anything.
            if (!Regex.IsMatch(input, @"^[0-9A-Fa-f]{4}[-]?[0-9A-Fa-f]{4}$"))
            {
                return input;
            }
            return input.Replace("-", "");
        }

        /// <summary>
        /// Gets the trimmed string or null value if it has not been initialized.
        /// </summary>
        static string GetTrimmedOrNull(string val)
        {
            // Every string property goes through this, so stored values are trimmed while null
            // stays null. That keeps "unset" (null) distinct from "empty" ("").
            return val == null ? null : val.Trim();
        }

        /// <summary>
        /// Parses the filter and source expressions and calls the action for each resulting criteria.
        /// </summary>
        private static void EnumerateCriteria(string filter, string source, Action<IWindowsApplicationCriteria> criteriaAction)
        {
            // Parses the filter and source expressions into per-criterion property dictionaries.
            var filterList = ExpressionParser.GetCriteriaList<CriteriaProperties<Dictionary<string, KeyValuePair<string, string>>>>(filter,
                                properties => new CriteriaProperties<Dictionary<string, KeyValuePair<string, string>>>(properties));
            var sourceList = ExpressionParser.GetCriteriaList<CriteriaProperties<Dictionary<string, KeyValuePair<string, string>>>>(source,
                                properties => new CriteriaProperties<Dictionary<string, KeyValuePair<string, string>>>(properties));

            // Equal counts pair each filter criterion with the source criterion at the same
            // position. A source with no criteria pairs each filter criterion with null. Any other
            // mismatch, such as two filter criteria and one source criterion, throws
            // ApplicationException.
            if (filterList.Count == sourceList.Count)
            {
                for (int index = 0; index < filterList.Count; index++)
                {
                    IWindowsApplicationCriteria criteria = WindowsApplicationCriteria.Create(filterList[index].PropDict, sourceList[index].PropDict);
                    if (criteria != null)
                    {
                        criteriaAction(criteria);
                    }
                }
            }
            else if (sourceList.Count == 0)
            {
                // No source information, use the filter only
                foreach (var item in filterList)
                {
                    IWindowsApplicationCriteria criteria = WindowsApplicationCriteria.Create(item.PropDict, null);
                    if (criteria != null)
                    {
                        criteriaAction(criteria);
                    }
                }
            }
            else
            {
                throw new ApplicationException(Resources.ErrorWindowsApplicationCriteriaNotValid);
            }
        }

        /// <summary>
        /// Escapes the quotes and backslashes in the value.
        /// </summary>
        private static string GetEscapedString(string value)
        {
            // Backslash-escapes quotes and backslashes so the value fits inside the quotes of
            // PROPERTY_FORMAT. For example, a"b\c becomes a\"b\\c.
            if (value == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '"')
                {
                    builder.Append('\\').Append('"');
                }
                else if (c == '\\')
                {
                    builder.Append('\\').Append('\\');
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Converts the criteria list to the filter and source expressions.
        /// </summary>
        private static void ConvertToFilter(IEnumerable<IWindowsApplicationCriteria> criteriaList, out string filter, out string source)
        {
            // Each criterion's dictionary becomes ($(Key)op"value") terms joined with &&, in the
            // dictionary's enumeration order. Criteria are joined with || using the first and
            // general formats, and both strings get the "#1#" prefix. One criterion with EXE and
            // notepad.exe gives #1#($(FileType)=="EXE")&&($(FileName)=="notepad.exe").
            filter = string.Empty;
            source = string.Empty;

            // A null list returns two empty strings, without the "#1#" prefix.
            if (criteriaList == null)
            {
                return;
            }

            Func<string, KeyValuePair<string, KeyValuePair<string, string>>, string> combineProperties = (a, b) =>
            {
                string property = string.Format(PROPERTY_FORMAT, b.Key, b.Value.Key, GetEscapedString(b.Value.Value));
                return string.IsNullOrEmpty(a) ? property : string.Format(COMBINE_PROPERIES_FORMAT, a, property);
            };

            int index = 0;
            foreach (IWindowsApplicationCriteria item in criteriaList)
            {
                WindowsApplicationCriteria criteria = item as WindowsApplicationCriteria;
                // Only this nested implementation is accepted; any other
                // IWindowsApplicationCriteria throws.
                if (criteria == null)
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationCriteriaNotValid);
                }

                string filterExpression = criteria.GetFilterDictionary().Aggregate(string.Empty, combineProperties);
                // GetSourceDictionary always includes FileType, so every source expression is
                // non-empty and stays aligned with its filter expression when parsed back.
                string sourceExpression = criteria.GetSourceDictionary().Aggregate(string.Empty, combineProperties);

                if (index == 0)
                {
                    filter = filterExpression;
                    source = sourceExpression;
                }
                else if (index == 1)
                {
                    filter = string.Format(COMBINE_CRITERION_FORMAT_FIRST, filter, filterExpression);
                    source = string.Format(COMBINE_CRITERION_FORMAT_FIRST, source, sourceExpression);
                }
                else
                {
                    filter = string.Format(COMBINE_CRITERION_FORMAT_GENERAL, filter, filterExpression);
                    source = string.Format(COMBINE_CRITERION_FORMAT_GENERAL, source, sourceExpression);
                }
                index++;
            }

            filter = string.Format(FILTER_FORMAT, 1, filter);
            source = string.Format(FILTER_FORMAT, 1, source);
        }

        private static string ExpandPathVariables(string stringValue)
        {
            // Null stays null. Each of the five variables is replaced with DUMMY_PATH ignoring
            // case, and the result is trimmed, so "  %SystemRoot%\x " becomes "c:\dummyroot\x".
            if (stringValue == null)
            {
                return null;
            }

            // Replace each path variable to dummy root path here. Due to the OS version, the real value would a little different, 
            // but the length seldom could be bigger than that of the dummy path.
            stringValue = Replace(stringValue, PATH_SYSTEM32, DUMMY_PATH, StringComparison.OrdinalIgnoreCase);
            stringValue = Replace(stringValue, PATH_SYSTEMROOT, DUMMY_PATH, StringComparison.OrdinalIgnoreCase);
            stringValue = Replace(stringValue, PATH_SYSWOW64, DUMMY_PATH, StringComparison.OrdinalIgnoreCase);
            stringValue = Replace(stringValue, PATH_PROGRAM_FILES, DUMMY_PATH, StringComparison.OrdinalIgnoreCase);
            stringValue = Replace(stringValue, PATH_PROGRAM_FILES_X86, DUMMY_PATH, StringComparison.OrdinalIgnoreCase);
            return stringValue.Trim();
        }

        /// <summary>
        /// Repalces the old value to new value in item string
        /// </summary>
        static string Replace(string item, string oldValue, string newValue, StringComparison comparisonType)
        {
            // Replaces every occurrence from left to right under the given comparison, never
            // rescanning inserted text. Replace("A%SYSTEM32%b", "%system32%", "X",
            // OrdinalIgnoreCase) gives "AXb"; with no match, the input is copied unchanged.
            StringBuilder builder = new StringBuilder();
            int start = 0;
            int found = item.IndexOf(oldValue, comparisonType);
            while (found >= 0)
            {
                builder.Append(item.Substring(start, found - start));
                builder.Append(newValue);
                start = found + oldValue.Length;
                found = item.IndexOf(oldValue, start, item.Length - start, comparisonType);
            }
            builder.Append(item.Substring(start));
            return builder.ToString();
        }
        #endregion

        #region Nested Classes
        /// <summary>
        /// Windows application criteria internal implementation.
        /// </summary>
        internal class WindowsApplicationCriteria : IWindowsApplicationCriteria
        {
            /// <summary>
            /// Parses the filter terms, then the source terms. Any NotSupportedException from
            /// either is logged and rethrown as ApplicationException, so callers deal with one
            /// exception type.
            /// </summary>
            public static IWindowsApplicationCriteria Create(Dictionary<string, KeyValuePair<string, string>> filter, Dictionary<string, KeyValuePair<string, string>> source)
            {
                try
                {
                    var retval = new WindowsApplicationCriteria();
                    retval.InitializeApplicationFilter(filter);
                    retval.InitializeApplicationSource(source);
                    return retval;
                }
                catch (NotSupportedException e)
                {
                    Trace.Verbose("Failed to initialize the application criteria.", e);
                    throw new ApplicationException(Resources.ErrorWindowsApplicationNotSupported, e);
                }
            }

            /// <summary>
            /// The legacy form is always an EXE criterion. When args is null, the argument stays
            /// unset and both argument flags stay false. ("notepad.exe", "C:\Windows", "/a", false)
            /// gives an exact, case-insensitive "/a".
            /// </summary>
            public static IWindowsApplicationCriteria CreateFromLegacy(string cmd, string path, string args, bool matchCase)
            {
                var retval = new WindowsApplicationCriteria();
                retval.FileType = WindowsFileType.EXE;
                retval.FileName = cmd;
                retval.Path = path;
                if (args != null)
                {
                    retval.Argument = args;
                    retval.IsArgumentCaseSensitive = matchCase;
                    retval.IsArgumentExactMatch = true;
                }
                return retval;
            }

            /// <summary>
            /// FileType is always included. Every other property is added only when it is non-null
            /// and, where applicable, its match option has an operator.
            /// </summary>
            public Dictionary<string, KeyValuePair<string, string>> GetFilterDictionary()
            {
                var retval = new Dictionary<string, KeyValuePair<string, string>>();

                // File type
                string fileTypeString;
                TryGetFileTypeString(FileType, out fileTypeString);

                retval.Add(MACRO_FILE_TYPE, new KeyValuePair<string, string>("==", fileTypeString));

                if (FileName != null)
                {
                    retval.Add(MACRO_FILE_NAME, new KeyValuePair<string, string>("==", FileName));
                }

                if (Path != null)
                {
                    retval.Add(MACRO_PATH, new KeyValuePair<string, string>("==", Path)); // Always use '==' instead of '~~'
                }

                if (Argument != null)
                {
                    // Argument "==" (default) means that the value of the command line argument must
                    // exactly match the value specified. Set exact match for argument always.
                    string op;
                    // Argument operators: a leading ':' means case-sensitive, "==" means exact and
                    // "~~" means contains. Case-sensitive exact gives ":==", case-sensitive
                    // contains ":~~", exact alone "==", neither "~~". InitializeApplicationFilter
                    // decodes the same four.
                    if (IsArgumentCaseSensitive && IsArgumentExactMatch)
                    {
                        op = ":==";
                    }
                    else if (IsArgumentCaseSensitive)
                    {
                        op = ":~~";
                    }
                    else if (IsArgumentExactMatch)
                    {
                        op = "==";
                    }
                    else
                    {
                        op = "~~";
                    }

                    retval.Add(MACRO_ARGUMENT, new KeyValuePair<string, string>(op, Argument));
                }

                // Only true writes the execution level. A filter carrying any other level reads
                // back as false and is omitted when written again.
                if (RequireAdministrator)
                {
                    retval.Add(MACRO_REQUEST_EXECUTION_LEVEL, new KeyValuePair<string, string>("==", EXECUTION_LEVEL_REQUIRE_ADMINISTRATOR));
                }

                if (ProductName != null)
                {
                    // A match option with no basic operator, such as StartsWith, drops the
                    // property from the filter.
                    string op = GetStringMatchOperatorString(ProductNameMatchOption);
                    if (!string.IsNullOrEmpty(op))
                    {
                        retval.Add(MACRO_PRODUCT_NAME, new KeyValuePair<string, string>(op, ProductName));
                    }
                }

                if (CompanyName != null)
                {
                    string op = GetStringMatchOperatorString(CompanyNameMatchOption);
                    if (!string.IsNullOrEmpty(op))
                    {
                        retval.Add(MACRO_COMPANY_NAME, new KeyValuePair<string, string>(op, CompanyName));
                    }
                }

                if (FileDescription != null)
                {
                    string op = GetStringMatchOperatorString(FileDescriptionMatchOption);
                    if (!string.IsNullOrEmpty(op))
                    {
                        retval.Add(MACRO_FILE_DESCRIPTION, new KeyValuePair<string, string>(op, FileDescription));
                    }
                }

                // Multi-value or no-op attributes
                if (OwnerType != null)
                {
                    string owner;
                    // The owner is written only when TryGetOwner can build a string for the chosen
                    // type.
                    if (TryGetOwner(OwnerType.Value, LocalOwner, OwnerSid, out owner))
                    {
                        retval.Add(MACRO_FILE_OWNER, new KeyValuePair<string, string>("==", owner));
                    }
                }

                if (ProductVersion != null)
                {
                    string op = GetVersionMatchOperatorString(ProductVersionMatchOption);
                    if (!string.IsNullOrEmpty(op))
                    {
                        retval.Add(MACRO_PRODUCT_VERSION, new KeyValuePair<string, string>(op, ProductVersion));
                    }
                }

                if (FileVersion != null)
                {
                    string op = GetVersionMatchOperatorString(FileVersionMatchOption);
                    if (!string.IsNullOrEmpty(op))
                    {
                        retval.Add(MACRO_FILE_VERSION, new KeyValuePair<string, string>(op, FileVersion));
                    }
                }

                if (FileHash != null)
                {
                    // The file hash always uses "==".
                    retval.Add(MACRO_FILE_HASH, new KeyValuePair<string, string>("==", FileHash));
                }

                if (Publisher != null)
                {
                    string op = GetExtendedStringMatchOperatorString(PublisherMatchOption);
                    if (!string.IsNullOrEmpty(op))
                    {
                        retval.Add(MACRO_PUBLISHER, new KeyValuePair<string, string>(op, Publisher));
                    }
                }

                if (SerialNumber != null)
                {
                    string op = GetExtendedStringMatchOperatorString(SerialNumberMatchOption);
                    if (!string.IsNullOrEmpty(op))
                    {
                        retval.Add(MACRO_SERIAL_NUMBER, new KeyValuePair<string, string>(op, SerialNumber));
                    }
                }

                return retval;
            }

            public Dictionary<string, KeyValuePair<string, string>> GetSourceDictionary()
            {
                // Every source property uses "==", and null or empty values are skipped. The
                // filter side, by contrast, keeps non-null empty values.
                var retval = new Dictionary<string, KeyValuePair<string, string>>();

                // Description
                if (!string.IsNullOrEmpty(Description))
                {
                    retval.Add(MACRO_DESCRIPTION, new KeyValuePair<string, string>("==", Description));
                }

                // File type
                string fileTypeString;
                // A source file type without a name is written as "Unknown", which
                // InitializeApplicationSource reads back as Unknown.
                if (!TryGetFileTypeString(SourceFileType, out fileTypeString))
                {
                    fileTypeString = FILE_TYPE_UNKNOWN;
                }
                retval.Add(MACRO_FILE_TYPE, new KeyValuePair<string, string>("==", fileTypeString));

                // Single-value
                if (!string.IsNullOrEmpty(SourceFileName))
                {
                    retval.Add(MACRO_FILE_NAME, new KeyValuePair<string, string>("==", SourceFileName));
                }

                if (!string.IsNullOrEmpty(SourcePath))
                {
                    retval.Add(MACRO_PATH, new KeyValuePair<string, string>("==", SourcePath));
                }

                if (!string.IsNullOrEmpty(SourceArgument))
                {
                    retval.Add(MACRO_ARGUMENT, new KeyValuePair<string, string>("==", SourceArgument));
                }

                if (!string.IsNullOrEmpty(SourceProductName))
                {
                    retval.Add(MACRO_PRODUCT_NAME, new KeyValuePair<string, string>("==", SourceProductName));
                }

                if (!string.IsNullOrEmpty(SourceCompanyName))
                {
                    retval.Add(MACRO_COMPANY_NAME, new KeyValuePair<string, string>("==", SourceCompanyName));
                }

                if (!string.IsNullOrEmpty(SourceFileDescription))
                {
                    retval.Add(MACRO_FILE_DESCRIPTION, new KeyValuePair<string, string>("==", SourceFileDescription));
                }

                // Multi-value or no-op attributes
                if (SourceOwnerType != null)
                {
                    string owner;
                    if (TryGetOwner(SourceOwnerType.Value, SourceLocalOwner, SourceOwnerSid, out owner))
                    {
                        retval.Add(MACRO_FILE_OWNER, new KeyValuePair<string, string>("==", owner));
                    }
                }

                if (!string.IsNullOrEmpty(SourceProductVersion))
                {
                    retval.Add(MACRO_PRODUCT_VERSION, new KeyValuePair<string, string>("==", SourceProductVersion));
                }

                if (!string.IsNullOrEmpty(SourceFileVersion))
                {
                    retval.Add(MACRO_FILE_VERSION, new KeyValuePair<string, string>("==", SourceFileVersion));
                }

                if (!string.IsNullOrEmpty(SourceFileHash))
                {
                    retval.Add(MACRO_FILE_HASH, new KeyValuePair<string, string>("==", SourceFileHash));
                }

                if (!string.IsNullOrEmpty(SourcePublisher))
                {
                    retval.Add(MACRO_PUBLISHER, new KeyValuePair<string, string>("==", SourcePublisher));
                }

                if (!string.IsNullOrEmpty(SourceSerialNumber))
                {
                    retval.Add(MACRO_SERIAL_NUMBER, new KeyValuePair<string, string>("==", SourceSerialNumber));
                }

                return retval;
            }

            /// <summary>
            /// Each macro key maps to one property with its allowed operators. An unknown macro or
            /// operator throws NotSupportedException, which Create turns into ApplicationException.
            /// </summary>
            private void InitializeApplicationFilter(Dictionary<string, KeyValuePair<string, string>> properties)
            {
                foreach (var kvp in properties)
                {
                    var key = kvp.Key;
                    var val = kvp.Value;

                    if (string.Equals(key, MACRO_FILE_TYPE, StringComparison.OrdinalIgnoreCase))
                    {
                        // File type, file name, path, file hash, owner and execution level accept
                        // only "==".
                        if (val.Key != "==")
                        {
                            throw new NotSupportedException("Invalid file type operator.");
                        }
                        WindowsFileType fileType;
                        if (!TryGetFileType(val.Value, out fileType))
                        {
                            throw new NotSupportedException("Invalid file type.");
                        }
                        FileType = fileType;
                    }
                    else if (string.Equals(key, MACRO_FILE_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        if (val.Key != "==")
                        {
                            throw new NotSupportedException("Invalid file name operator.");
                        }
                        FileName = val.Value; // We can validate the command in check in, so save it here
                    }
                    else if (string.Equals(key, MACRO_PATH, StringComparison.OrdinalIgnoreCase))
                    {
                        if (val.Key != "==")
                        {
                            throw new NotSupportedException("Invalid path operator.");
                        }
                        Path = val.Value; // We can validate the path in check in, so save it here
                    }
                    else if (string.Equals(key, MACRO_ARGUMENT, StringComparison.OrdinalIgnoreCase))
                    {
                        // The flags are only ever set to true here, which works because Create
                        // always starts from a fresh criterion where both are false.
                        switch (val.Key)
                        {
                            case "==":
                                IsArgumentExactMatch = true;
                                break;
                            case ":==":
                                IsArgumentExactMatch = true;
                                IsArgumentCaseSensitive = true;
                                break;
                            case ":~~":
                                IsArgumentCaseSensitive = true;
                                break;
                            case "~~":
                                break;
                            default:
                                throw new NotSupportedException("Invalid argument operator.");
                        }

                        Argument = val.Value;
                    }
                    else if (string.Equals(key, MACRO_COMPANY_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        var option = GetStringMatchOption(val.Key);
                        if (option == null)
                        {
                            throw new NotSupportedException("Invalid company name operator.");
                        }
                        CompanyNameMatchOption = option.Value;
                        CompanyName = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_DESCRIPTION, StringComparison.OrdinalIgnoreCase))
                    {
                        var option = GetStringMatchOption(val.Key);
                        if (option == null)
                        {
                            throw new NotSupportedException("Invalid file description operator.");
                        }
                        FileDescriptionMatchOption = option.Value;
                        FileDescription = val.Value;
                    }
                    else if (string.Equals(key, MACRO_PRODUCT_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        var option = GetStringMatchOption(val.Key);
                        if (option == null)
                        {
                            throw new NotSupportedException("Invalid product name operator.");
                        }
                        ProductNameMatchOption = option.Value;
                        ProductName = val.Value;
                    }
                    else if (string.Equals(key, MACRO_PRODUCT_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        // GetVersionMatchOption reads unrecognised operators as EqualTo, so a
                        // version term is not rejected for its operator.
                        var option = GetVersionMatchOption(val.Key);
                        if (option == null)
                        {
                            throw new NotSupportedException("Invalid product version operator.");
                        }
                        ProductVersionMatchOption = option.Value;
                        ProductVersion = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        var option = GetVersionMatchOption(val.Key);
                        if (option == null)
                        {
                            throw new NotSupportedException("Invalid file version operator.");
                        }
                        FileVersionMatchOption = option.Value;
                        FileVersion = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_HASH, StringComparison.OrdinalIgnoreCase))
                    {
                        if (val.Key != "==")
                        {
                            throw new NotSupportedException("Invalid file hash operator.");
                        }
                        FileHash = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_OWNER, StringComparison.OrdinalIgnoreCase))
                    {
                        if (val.Key != "==")
                        {
                            throw new NotSupportedException("Invalid owner operator.");
                        }
                        WindowsFileOwnerType ownerType;
                        string localOwner;
                        SecurityIdentifier ownerSid;
                        // On the filter side, an owner string that does not parse throws. The
                        // source side only logs it.
                        if (!TryGetOwnerValues(val.Value, out ownerType, out localOwner, out ownerSid))
                        {
                            throw new NotSupportedException("Invalid owner values.");
                        }
                        OwnerType = ownerType;
                        LocalOwner = localOwner;
                        OwnerSid = ownerSid;
                    }
                    else if (string.Equals(key, MACRO_PUBLISHER, StringComparison.OrdinalIgnoreCase))
                    {
                        var option = GetExtendedStringMatchOption(val.Key);
                        if (option == null)
                        {
                            throw new NotSupportedException("Invalid publisher operator.");
                        }
                        PublisherMatchOption = option.Value;
                        Publisher = val.Value;
                    }
                    else if (string.Equals(key, MACRO_SERIAL_NUMBER, StringComparison.OrdinalIgnoreCase))
                    {
                        var option = GetExtendedStringMatchOption(val.Key);
                        if (option == null)
                        {
                            throw new NotSupportedException("Invalid serial number operator.");
                        }
                        SerialNumberMatchOption = option.Value;
                        SerialNumber = val.Value;
                    }
                    else if (string.Equals(key, MACRO_REQUEST_EXECUTION_LEVEL, StringComparison.OrdinalIgnoreCase))
                    {
                        if (val.Key != "==")
                        {
                            throw new NotSupportedException("Invalid execution level operator.");
                        }
                        // Any value other than requireAdministrator, ignoring case, reads as
                        // false.
                        RequireAdministrator = WindowsApplication.IsRequireAdministrator(val.Value);
                    }
                    else
                    {
                        throw new NotSupportedException(string.Format("The macro is not supported: {0}", key));
                    }
                }

                // Check if all file type is defined.
                if (FileType == WindowsFileType.Unknown)
                {
                    // A filter without a valid FileType term leaves the type Unknown and is
                    // rejected.
                    throw new NotSupportedException("No file type is defined.");
                }
            }

            private void InitializeApplicationSource(Dictionary<string, KeyValuePair<string, string>> properties)
            {
                // A null source dictionary means the filter had no paired source; nothing is set.
                if (properties == null)
                {
                    return;
                }

                // Operators are ignored and only values are kept. An unknown macro still throws
                // NotSupportedException.
                foreach (var kvp in properties)
                {
                    var key = kvp.Key;
                    var val = kvp.Value;

                    if (string.Equals(key, MACRO_DESCRIPTION, StringComparison.OrdinalIgnoreCase))
                    {
                        Description = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_TYPE, StringComparison.OrdinalIgnoreCase))
                    {
                        WindowsFileType fileType;
                        if (!TryGetFileType(val.Value, out fileType))
                        {
                            // An unrecognised source file type becomes Unknown instead of raising
                            // an error.
                            fileType = WindowsFileType.Unknown;
                        }
                        SourceFileType = fileType;
                    }
                    else if (string.Equals(key, MACRO_FILE_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceFileName = val.Value;
                    }
                    else if (string.Equals(key, MACRO_PATH, StringComparison.OrdinalIgnoreCase))
                    {
                        SourcePath = val.Value;
                    }
                    else if (string.Equals(key, MACRO_ARGUMENT, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceArgument = val.Value;
                    }
                    else if (string.Equals(key, MACRO_COMPANY_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceCompanyName = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_DESCRIPTION, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceFileDescription = val.Value;
                    }
                    else if (string.Equals(key, MACRO_PRODUCT_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceProductName = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceFileVersion = val.Value;
                    }
                    else if (string.Equals(key, MACRO_PRODUCT_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceProductVersion = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_HASH, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceFileHash = val.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_OWNER, StringComparison.OrdinalIgnoreCase))
                    {
                        WindowsFileOwnerType ownerType;
                        string localOwner;
                        SecurityIdentifier ownerSid;
                        // An owner string that does not parse is logged, and the source owner
                        // properties stay unset.
                        if (!TryGetOwnerValues(val.Value, out ownerType, out localOwner, out ownerSid))
                        {
                            // We do not accept an invalid source owner, because DC does a basic validation.
                            Trace.Verbose("Invalid owner values, use default values.");
                        }
                        else
                        {
                            SourceOwnerType = ownerType;
                            SourceLocalOwner = localOwner;
                            SourceOwnerSid = ownerSid;
                        }
                    }
                    else if (string.Equals(key, MACRO_PUBLISHER, StringComparison.OrdinalIgnoreCase))
                    {
                        SourcePublisher = val.Value;
                    }
                    else if (string.Equals(key, MACRO_SERIAL_NUMBER, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceSerialNumber = val.Value;
                    }
                    else
                    {
                        throw new NotSupportedException(string.Format("The macro is not supported: {0}", key));
                    }
                }
            }

            private void ValidateFileName()
            {
                // The file name must be non-empty and must contain no invalid file-name
                // characters, so it cannot include a directory part.
                if (string.IsNullOrEmpty(FileName))
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationFileNameEmpty);
                }

                if (!IsCommandValid(FileName))
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationInvalidFileName);
                }
            }

            private void ValidatePath()
            {
                // Path may list several ';'-separated entries. Each must be SYSTEMPATH (any case)
                // or absolute after variable expansion, at most 259 characters, and free of
                // invalid path characters. "%system32%;SYSTEMPATH" expands to "c:\dummyroot" and
                // "SYSTEMPATH" and passes.
                if (string.IsNullOrEmpty(Path))
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationPathEmpty);
                }
               
                var paths = WindowsApplication.GetPaths(Path);
                if (!paths.Any())
                {
                    // A path made only of separators and blanks, such as " ; ", yields no entries
                    // and is rejected.
                    throw new ApplicationException(Resources.ErrorWindowsApplicationPathNotValid);
                }

                foreach (var p in paths)
                {
                    var aPath = p.Trim();

                    // Path can be an absolute path or "SYSTEMPATH"
                    if (!string.Equals(aPath, SYSTEM_PATH, StringComparison.OrdinalIgnoreCase)
                        && !(IsAbsolutePath(aPath)))
                    {
                        throw (new ApplicationException(Resources.ErrorWindowsApplicationNotFullPath));
                    }

                    if ( !string.Equals(aPath, SYSTEM_PATH, StringComparison.OrdinalIgnoreCase) 
                        && IsPathExceedLengthLimit(aPath, FileName))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationPathExceedLengthLimit);
                    }
                    if (!string.Equals(aPath, SYSTEM_PATH, StringComparison.OrdinalIgnoreCase) 
                        && !CheckInvalidPathChars(aPath))
                    {
                        throw (new ApplicationException(Resources.ErrorWindowsApplicationInvalidPath));
                    }
                }
            }

            private void ValidateArgument()
            {
                // An MSC criterion must carry an argument, though an empty exact-match argument is
                // accepted. Any criterion with a contains-match argument must have a non-empty
                // argument.
                if (FileType == WindowsFileType.MSC && Argument == null)
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationArgumentNotDefined);
                }

                if (Argument != null && !IsArgumentExactMatch && string.IsNullOrEmpty(Argument))
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationArgumentEmpty);
                }
            }

            /// <summary>
            /// A null SID yields null. Otherwise it connects to the forest on the given server with
            /// the stored credentials and returns the object's DN. A SID with no existing object
            /// throws ApplicationException.
            /// </summary>
            static string GetDistinguishedNameFromSid(VbsCims cims, SecurityIdentifier sid)
            {
                if (sid == null)
                {
                    return null;
                }

                using (ADForest forest = ADForest.CreateInstance(cims.Server))
                {
                    forest.Connect(cims.UserName, cims.Password);
                    using (var adEntry = forest.GetDirectoryObject(sid))
                    {
                        if (adEntry != null && adEntry.IsExists)
                        {
                            return adEntry.DN.ToString();
                        }
                    }
                }
                throw new ApplicationException(string.Format("Failed to get the run as account: {0}", sid));
            }

            /// <summary>
            /// A null DN yields null. Otherwise it binds to the DN's LDAP path with the stored
            /// credentials and reads its SID; when no entry is returned, it throws
            /// ApplicationException.
            /// </summary>
            static SecurityIdentifier GetSidFromDistinguishedName(VbsCims cims, string dn)
            {
                if (dn == null)
                {
                    return null;
                }

                using (DirectoryEntry sidEntry = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(cims.Server, dn),
                                                                    cims.UserName, cims.Password))
                {
                    if (sidEntry != null)
                    {
                        return new SecurityIdentifier(DirectoryServices.GetStringSid(sidEntry));
                    }
                }
                throw new ApplicationException(string.Format("Failed to get the SID: {0}", dn));
            }

            /// <summary>
            /// Gets the owner dn.
            /// </summary>
            internal string GetOwnerDNString(VbsCims cims)
            {
                return GetDistinguishedNameFromSid(cims, OwnerSid);
            }

            /// <summary>
            /// Sets the owner dn.
            /// </summary>
            internal void SetOwnerDNString(VbsCims cims, string ownerDn)
            {

                // A null DN yields null, and OwnerSid is then left as it was rather than cleared.
                var value = GetSidFromDistinguishedName(cims, ownerDn);
                if (value != null)
                {
                    OwnerSid = value;
                }
            }

            /// <summary>
            /// Gets the source owner dn.
            /// </summary>
            internal string GetSourceOwnerDNString(VbsCims cims)
            {
                return GetDistinguishedNameFromSid(cims, SourceOwnerSid);
            }

            /// <summary>
            /// Sets the source owner dn.
            /// </summary>
            internal void SetSourceOwnerDNString(VbsCims cims, string ownerDn)
            {
                // Same handling as SetOwnerDNString, applied to the source owner.
                var value = GetSidFromDistinguishedName(cims, ownerDn);
                if (value != null)
                {
                    SourceOwnerSid = value;
                }
            }

            #region IWindowsApplicationCriteria Members
            public WindowsFileType FileType { get; set; }

            public string FileName
            {
                get
                {
                    // File name, path, argument and the other string properties below store and
                    // return trimmed values, so "  a.exe " is kept as "a.exe".
                    return GetTrimmedOrNull(m_fileName);
                }
                set
                {
                    m_fileName = GetTrimmedOrNull(value);
                }
            }

            public string Path
            {
                get
                {
                    return GetTrimmedOrNull(m_path);
                }
                set
                {
                    m_path = GetTrimmedOrNull(value);
                }
            }

            public string Argument
            {
                get
                {
                    return GetTrimmedOrNull(m_argument);
                }
                set
                {
                    m_argument = GetTrimmedOrNull(value);
                }
            }

            public bool IsArgumentCaseSensitive { get; set; }

            public bool IsArgumentExactMatch { get; set; }

            public string ProductName
            {
                get
                {
                    return GetTrimmedOrNull(m_productName);
                }
                set
                {
                    m_productName = GetTrimmedOrNull(value);
                }
            }

            public StringMatchOption ProductNameMatchOption { get; set; }

            public string CompanyName
            {
                get
                {
                    return GetTrimmedOrNull(m_companyName);
                }
                set
                {
                    m_companyName = GetTrimmedOrNull(value);
                }
            }

            public StringMatchOption CompanyNameMatchOption { get; set; }

            public string FileDescription
            {
                get
                {
                    return GetTrimmedOrNull(m_fileDescription);
                }
                set
                {
                    m_fileDescription = GetTrimmedOrNull(value);
                }
            }

            public StringMatchOption FileDescriptionMatchOption { get; set; }

            public WindowsFileOwnerType? OwnerType { get; set; }

            public string LocalOwner
            {
                get
                {
                    return GetTrimmedOrNull(m_localOwner);
                }
                set
                {
                    m_localOwner = GetTrimmedOrNull(value);
                }
            }

            public SecurityIdentifier OwnerSid { get; set; }

            public string ProductVersion
            {
                get
                {
                    return GetTrimmedOrNull(m_productVersion);
                }
                set
                {
                    // Normalised on set, so "1.02" is stored as "1.2" and "5" as "5.0". Validate
                    // checks the stored form.
                    m_productVersion = NormalizeVersionString(GetTrimmedOrNull(value));
                }
            }

            public VersionMatchOption ProductVersionMatchOption { get; set; }

            public string FileVersion
            {
                get
                {
                    return GetTrimmedOrNull(m_fileVersion);
                }
                set
                {
                    m_fileVersion = NormalizeVersionString(GetTrimmedOrNull(value));
                }
            }

            public VersionMatchOption FileVersionMatchOption { get; set; }

            public string FileHash
            {
                get
                {
                    return GetTrimmedOrNull(m_fileHash);
                }
                set
                {
                    m_fileHash = GetTrimmedOrNull(value);
                }
            }

            public string Publisher
            {
                get
                {
                    return GetTrimmedOrNull(m_publisher);
                }
                set
                {
                    m_publisher = GetTrimmedOrNull(value);
                }
            }

            public StringMatchOption PublisherMatchOption { get; set; }

            public string SerialNumber
            {
                get
                {
                    return GetTrimmedOrNull(m_serialNumber);
                }
                set
                {
                    // Normalised on set, so "1a2b-3c4d" is stored as "1a2b3c4d".
                    m_serialNumber = NormalizeSerialNumber(GetTrimmedOrNull(value));
                }
            }

            public StringMatchOption SerialNumberMatchOption { get; set; }

            public bool RequireAdministrator { get; set; }



            /// <summary>
            /// Source-side description, written under the Description macro in the source
            /// expression only.
            /// </summary>
            public string Description
            {
                get
                {
                    return GetTrimmedOrNull(m_description);
                }
                set
                {
                    m_description = GetTrimmedOrNull(value);
                }
            }

            public WindowsFileType SourceFileType { get; set; }

            public string SourceFileName
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceFileName);
                }
                set
                {
                    m_sourceFileName = GetTrimmedOrNull(value);
                }
            }

            public string SourcePath
            {
                get
                {
                    return GetTrimmedOrNull(m_sourcePath);
                }
                set
                {
                    m_sourcePath = GetTrimmedOrNull(value);
                }
            }

            public string SourceArgument
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceArgument);
                }
                set
                {
                    m_sourceArgument = GetTrimmedOrNull(value);
                }
            }

            public string SourceProductName
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceProductName);
                }
                set
                {
                    m_sourceProductName = GetTrimmedOrNull(value);
                }
            }

            public string SourceCompanyName
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceCompanyName);
                }
                set
                {
                    m_sourceCompanyName = GetTrimmedOrNull(value);
                }
            }

            public string SourceFileDescription
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceFileDescription);
                }
                set
                {
                    m_sourceFileDescription = GetTrimmedOrNull(value);
                }
            }

            public WindowsFileOwnerType? SourceOwnerType { get; set; }

            public string SourceLocalOwner
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceLocalOwner);
                }
                set
                {
                    m_sourceLocalOwner = GetTrimmedOrNull(value);
                }
            }

            public SecurityIdentifier SourceOwnerSid { get; set; }

            public string SourceProductVersion
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceProductVersion);
                }
                set
                {
                    m_sourceProductVersion = NormalizeVersionString(GetTrimmedOrNull(value));
                }
            }

            public string SourceFileVersion
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceFileVersion);
                }
                set
                {
                    m_sourceFileVersion = NormalizeVersionString(GetTrimmedOrNull(value));
                }
            }

            public string SourceFileHash
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceFileHash);
                }
                set
                {
                    m_sourceFileHash = GetTrimmedOrNull(value);
                }
            }

            public string SourcePublisher
            {
                get
                {
                    return GetTrimmedOrNull(m_sourcePublisher);
                }
                set
                {
                    m_sourcePublisher = GetTrimmedOrNull(value);
                }
            }

            public string SourceSerialNumber
            {
                get
                {
                    return GetTrimmedOrNull(m_sourceSerialNumber);
                }
                set
                {
                    m_sourceSerialNumber = NormalizeSerialNumber(GetTrimmedOrNull(value));
                }
            }

            /// <summary>
            /// Checks only filter-side properties; source-side values are not validated. FileName
            /// and Path are checked together when either is set, so a path alone still requires a
            /// file name. A whitespace-only string was trimmed to "" on set and fails its non-empty
            /// check here.
            /// </summary>
            public void Validate()
            {
                // Validate file type is set, the path values could be unknown (for server side web application for example)
                if (FileType == WindowsFileType.Unknown)
                {
                    throw new ApplicationException(Resources.ErrorWindowsApplicationInvalidFileType);
                }

                // Validate file name and path if is set
                if (FileName != null || Path != null)
                {
                    // The possible value is "SYSTEMPATH"
                    ValidateFileName(); // file name is not empty if it is set
                    ValidatePath(); // path is not empty if it is set
                }

                // Validate other properties
                ValidateArgument();

                if (ProductName != null)
                {
                    if (string.IsNullOrEmpty(ProductName))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationProductNameEmpty);
                    }

                    // A match option without an operator, such as StartsWith for product name, is
                    // rejected here. GetFilterDictionary would otherwise drop the property when
                    // writing.
                    if (GetStringMatchOperatorString(ProductNameMatchOption) == null)
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationProductNameInvalidMatchOption);
                    }
                }

                if (CompanyName != null)
                {
                    if (string.IsNullOrEmpty(CompanyName))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationCompanyNameEmpty);
                    }

                    if (GetStringMatchOperatorString(CompanyNameMatchOption) == null)
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationCompanyNameInvalidMatchOption);
                    }
                }

                if (FileDescription != null)
                {
                    if (string.IsNullOrEmpty(FileDescription))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationFileDescriptionEmpty);
                    }

                    if (GetStringMatchOperatorString(FileDescriptionMatchOption) == null)
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationFileDescriptionInvalidMatchOption);
                    }
                }

                // Validate multi-value or no-op attributes
                if (OwnerType != null)
                {
                    // Local owners need a non-empty name and SID owners need a SID. Any other
                    // owner type passes.
                    switch (OwnerType.Value)
                    {
                        case WindowsFileOwnerType.LocalUser:
                        case WindowsFileOwnerType.LocalGroup:
                            if (string.IsNullOrEmpty(LocalOwner))
                            {
                                throw new ApplicationException(Resources.ErrorWindowsApplicationOwnerEmpty);
                            }
                            break;
                        case WindowsFileOwnerType.Sid:
                            if (OwnerSid == null)
                            {
                                throw new ApplicationException(Resources.ErrorWindowsApplicationOwnerEmpty);
                            }
                            break;
                        default:
                            break;
                    }
                }

                if (ProductVersion != null)
                {
                    if (string.IsNullOrEmpty(ProductVersion))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationProductVersionEmpty);
                    }

                    // Normalisation on set has already turned values like "5" into "5.0", so only
                    // forms such as "1.x" or "1.2.3.4.5" reach this error.
                    if (!ValidateVersionString(ProductVersion))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationProductVersionIncorrectFormat);
                    }

                    if (GetVersionMatchOperatorString(ProductVersionMatchOption) == null)
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationProductVersionInvalidMatchOption);
                    }
                }

                if (FileVersion != null)
                {
                    if (string.IsNullOrEmpty(FileVersion))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationFileVersionEmpty);
                    }

                    if (!ValidateVersionString(FileVersion))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationFileVersionIncorrectFormat);
                    }

                    if (GetVersionMatchOperatorString(FileVersionMatchOption) == null)
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationFileVersionInvalidMatchOption);
                    }
                }

                if (FileHash != null)
                {
                    if (string.IsNullOrEmpty(FileHash))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationFileHashEmpty);
                    }
                }

                if (Publisher != null)
                {
                    if (string.IsNullOrEmpty(Publisher))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationPublisherEmpty);
                    }

                    if (GetExtendedStringMatchOperatorString(PublisherMatchOption) == null)
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationPublisherInvalidMatchOption);
                    }
                }

                if (SerialNumber != null)
                {
                    if (string.IsNullOrEmpty(SerialNumber))
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationSerialNumberEmpty);
                    }

                    if (GetExtendedStringMatchOperatorString(SerialNumberMatchOption) == null)
                    {
                        throw new ApplicationException(Resources.ErrorWindowsApplicationSerialNumberInvalidMatchOption);
                    }
                }
            }
            #endregion

            #region Private Variables
            /// <summary>
            /// Backing fields for the filter-side strings. They hold trimmed values, or null when
            /// unset.
            /// </summary>
            private string m_fileName;
            private string m_path;
            private string m_argument;
            private string m_productName;
            private string m_companyName;
            private string m_fileDescription;
            private string m_localOwner;
            private string m_productVersion;
            private string m_fileVersion;
            private string m_fileHash;
            private string m_publisher;
            private string m_serialNumber;

            /// <summary>
            /// Backing fields for the source-side strings, following the same trimmed-or-null rule.
            /// </summary>
            private string m_description;
            private string m_sourceFileName;
            private string m_sourcePath;
            private string m_sourceArgument;
            private string m_sourceProductName;
            private string m_sourceCompanyName;
            private string m_sourceFileDescription;
            private string m_sourceLocalOwner;
            private string m_sourceProductVersion;
            private string m_sourceFileVersion;
            private string m_sourceFileHash;
            private string m_sourcePublisher;
            private string m_sourceSerialNumber;
            #endregion
        }
        #endregion
    }
}
