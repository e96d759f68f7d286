using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using System.Xml;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Dz
{
    public class Ssh : ISsh, IRight
    {
        #region Define
        /// <summary>
        /// The max length of display name for SSH rights.
        /// The length limitation comes from two aspects, 1. <example>App</example> node of <example>SSH</example> must be less than 64(MAX_CN_LENGTH) characters;
        /// 2. The length of SSH name + "xxx_{" must be less than 64(MAX_CN_LENGTH) characters;
        /// 56(MAX_NAME_LENGTH) is the minimum value of these two limitations
        /// </summary>
        public static readonly int MAX_NAME_LENGTH = 56;

        internal const string NAME_PREFIX = "pam-";
        private const int MAX_CN_LENGTH = 64;
        private const string APPDATA_NAME = "app";

        /// <summary>
        /// Operations outside this inclusive range are never returned as SSH rights by
        /// Filter.FindAll.
        /// </summary>
        private const int MIN_OPERATION_ID = 33554432;
        private const int MAX_OPERATION_ID = 50331647;
        #endregion

        #region Attribute
        private Operation m_op = null;
        #endregion

        private Ssh()
        {
        }

        #region Internal Functions
        /// <summary>
        /// Create a new SSH right.
        /// </summary>
        /// <param name="zone">The zone which system results the right.</param>
        /// <param name="name">The name of the right.</param>
        /// <returns></returns>
        internal static Ssh Create(Zone zone, string name)
        {
            Ssh right = new Ssh();
            Store zoneStore = zone.GetDzStore(true);
            // MIN_OPERATION_ID is passed as the lowest ID to use; IDs between MIN_OPERATION_ID and
            // MAX_OPERATION_ID (33554432 to 50331647) are what FindAll treats as SSH rights.
            right.m_op = zoneStore.CreateOperation(GetObjectName(name), MIN_OPERATION_ID);

            return right;
        }

        /// <summary>
        /// Create an SSH right object using a Operation object.
        /// </summary>
        /// <param name="azOp">The Operation object that associates with the SSH right.</param>
        /// <returns>The created SSH right object.</returns>
        internal static Ssh Create(Operation azOp)
        {
            return new Ssh() { m_op = azOp };
        }

        /// <summary>
        /// Make a display name formatted for SSH right.
        /// </summary>
        /// <param name="displayName">The display name of the SSH right.</param>
        /// <returns>A display name formatted for SSH right.</returns>
        internal static string GetObjectName(string displayName)
        {
            // A null display name yields just the prefix, e.g. null gives "pam-" and "deploy"
            // gives "pam-deploy".
            return (NAME_PREFIX + (displayName ?? string.Empty));
        }

        /// <summary>
        /// Get the display name for the SSH right.
        /// </summary>
        /// <param name="objectName">The object name of the SSH right.</param>
        /// <returns>A display name for SSH right.</returns>
        internal static string GetDisplayName(string objectName)
        {
            string displayName;

            // The prefix match ignores case, so "PAM-deploy" gives "deploy"; a name without the
            // prefix is returned unchanged, and "pam-" alone gives an empty string.
            if (objectName.StartsWith(NAME_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                displayName = (objectName.Length > NAME_PREFIX.Length) ? objectName.Substring(NAME_PREFIX.Length) : string.Empty;
            }
            else
            {
                displayName = objectName;
            }

            return displayName;
        }

        /// <summary>
        /// Create a filter to get SSH rights from the store.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        internal static Filter GetFilter(Store store)
        {
            return new Filter(store);
        }

        #endregion

        #region Name Helper

        /// <summary>
        /// Get a value indicating whether the name exceed the max length.
        /// </summary>
        /// <param name="name">The name to be verified.</param>
        /// <returns>A value indicating whether the name exceed the max length.</returns>
        public static bool IsNameExceedMaxLength(string name)
        {
            bool isExceed = false;

            // Throws NullReferenceException on null; the limit of 56 is checked against the
            // display name, before the 4-character prefix is added.
            if (name.Length > MAX_NAME_LENGTH)
            {
                isExceed = true;
            }

            return isExceed;
        }

        /// <summary>
        /// Get a value indicating whether the name is valid.
        /// </summary>
        /// <param name="name">The name to be verified.</param>
        /// <returns>A value indicating whether the name is valid.</returns>
        public static bool IsValidName(string name)
        {
            bool isValid = false;

            if (!string.IsNullOrEmpty(name))
            {
                // Word characters and hyphens only, with spaces allowed inside but not at either
                // end: "a", "my right" and "x-y" pass, " a" and "a " fail.
                isValid = Regex.IsMatch(name, @"(^[\w-]$)|(^[\w-][\w -]*[\w-]$)");
            }

            return isValid;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Get the internal Operation object.
        /// </summary>
        internal Operation InternalOperation
        {
            get { return m_op; }
        }

        /// <summary>
        /// Get a key which uniquely identify the object.
        /// </summary>
        public string Key
        {
            get { return m_op.Key; }
        }

        /// <summary>
        /// Get the preferred server.
        /// </summary>
        public string PreferredServer
        {
            get { return m_op.Store.Cims.Server; }
        }

        /// <summary>
        /// Get or set the name of the right.
        /// </summary>
        public string Name
        {
            get { return GetDisplayName(m_op.Name); }
            set
            {
                // Validation runs before the prefix is added, so the stored object name is always
                // "pam-" plus a valid display name.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Name cannot be null or empty");
                }

                if (!IsValidName(value))
                {
                    throw new ArgumentException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-) and underscore(_).");
                }

                m_op.Name = GetObjectName(value);
            }
        }

        /// <summary>
        /// Get or set the description of the right.
        /// </summary>
        public string Description
        {
            get { return m_op.Description; }
            set { m_op.Description = value; }
        }

        /// <summary>
        /// Get a zone where the right is defined.
        /// </summary>
        public IZone Zone
        {
            get { return m_op.Store.Zone; }
        }

        /// <summary>
        /// Get a value indicating whether the name of the rights can be read.
        /// </summary>
        public bool IsReadable
        {
            get { return true; }
        }

        /// <summary>
        /// Get a value indicating whether the rights can be modified.
        /// </summary>
        public bool IsWritable
        {
            get { return true; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// delete the SSH right.
        /// </summary>
        public void Delete()
        {
            try
            {
                m_op.Delete();
                // The time stamp is updated only after the delete succeeds, so a failed delete
                // does not mark rights as changed.
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Operation> ex)
            {
                throw new ApplicationException(string.Format("Cannot find the SSH right {0} in zone {1}. It may be deleted already.", GetDisplayName(ex.Object.Name), ex.Object.Store.Zone.Name), ex);
            }
            catch (ObjectNotFoundException<Store> ex)
            {
                throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)), ex);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new ApplicationException(string.Format("Failed to delete SSH right. Reason: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Commit the SSH right.
        /// </summary>
        public void Commit()
        {
            // Re-checks the name because an operation opened from the directory may carry a name
            // never set through the Name setter.
            if (string.IsNullOrEmpty(this.Name))
            {
                throw new ApplicationException("Name cannot be null or empty");
            }

            if (!IsValidName(this.Name))
            {
                throw new ApplicationException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-) and underscore(_).");
            }

            // An SSH right without app data would not pass the "dzssh-" check in FindAll.
            if (string.IsNullOrEmpty(this.Application))
            {
                throw new ApplicationException("Application cannot be null or empty");
            }

            try
            {
                m_op.Commit();
                // The time stamp is updated only after a successful commit.
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Operation> ex)
            {
                throw new ApplicationException(string.Format("Cannot find the SSH right {0} in zone {1}. It may be deleted already.", GetDisplayName(ex.Object.Name), ex.Object.Store.Zone.Name), ex);
            }
            catch (ObjectNotFoundException<Store> ex)
            {
                throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)), ex);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new ApplicationException(string.Format("Failed to commit SSH right. Reason: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Get or set the application string of the right.
        /// </summary>
        public string Application
        {
            get
            {
                string value;
                m_op.ApplicationData.TryGetValue(APPDATA_NAME, out value);

                // Never returns null, so callers and Commit can rely on string checks.
                return value ?? string.Empty;
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Application cannot be null or empty");
                }

                m_op.ApplicationData[APPDATA_NAME] = value;
            }
        }

        /// <summary>
        /// Two Ssh wrappers are equal when they wrap equal operations, so separate lookups of the
        /// same right compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool ret = false;
            if (obj is Ssh)
            {
                Ssh sh = (Ssh)obj;
                ret = this.m_op.Equals(sh.m_op);
            }
            return ret;
        }

        public override int GetHashCode()
        {
            return this.m_op.GetHashCode();
        }

        public string ExportToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ssh");
            root.SetAttribute("name", this.Name);
            root.SetAttribute("zone", DirectoryServices.GetDNFromLdapPath(this.Zone.ADsPath));
            doc.AppendChild(root);

            XmlElement app = doc.CreateElement(APPDATA_NAME);
            app.InnerText = this.Application;
            root.AppendChild(app);

            XmlElement desc = doc.CreateElement("desc");
            desc.InnerText = this.Description;
            root.AppendChild(desc);

            return doc.OuterXml;
        }

        public void ImportFromXml(XmlElement element)
        {
            // Anything other than an "ssh" element, or null, is ignored without error.
            if (element != null && element.Name == "ssh")
            {
                string name = null;
                string app = null;
                string desc = null;

                // Only the name is trimmed; the app text is used as read, and a missing desc
                // element sets Description to null.
                name = element.GetAttribute("name").Trim();
                if (string.IsNullOrEmpty(name))
                {
                    throw new ApplicationException(string.Format("Empty or missing {0} attribute in {1} element", "name", "ssh"));
                }

                XmlElement appElm = element.SelectSingleNode("./" + APPDATA_NAME) as XmlElement;
                if (appElm == null)
                {
                    throw new ApplicationException(string.Format("Missing {0} element", APPDATA_NAME));
                }
                app = appElm.InnerText;
                if (string.IsNullOrEmpty(app))
                {
                    throw new ApplicationException(string.Format("Empty {0} element", APPDATA_NAME));
                }

                XmlElement descElm = element.SelectSingleNode("./desc") as XmlElement;
                if (descElm != null)
                {
                    desc = descElm.InnerText;
                }

                // Assigned last, after all checks, so a bad document leaves the right unchanged;
                // the setters can still throw ArgumentException.
                this.Name = name;
                this.Application = app;
                this.Description = desc;
            }
        }

        public bool IsPredefined
        {
            get { return PredefinedRights.IsPredefinedSsh(this.Name); }
        }

        public void CopyTo(Ssh ssh)
        {
            try
            {
                // Name is copied first; if a later setter throws, the target keeps the new name
                // but its old application or description.
                ssh.Name = this.Name;
                ssh.Application = this.Application;
                ssh.Description = this.Description;
            }
            catch (System.ArgumentException ex)
            {
                Trace.Error("Failed to copy the SSH.", ex);
                // Only the message is kept; the ArgumentException is traced but not chained as the
                // inner exception.
                throw new System.ApplicationException(ex.Message);
            }
        }

        #endregion

        #region Helper classes

        internal class Filter : Store.OperationFilter
        {
            public Filter(Store store) : base(store)
            {
            }

            /// <summary>
            /// Specify the name of the right to get.
            /// </summary>
            /// <param name="name">The name of the right to get.</param>
            /// <returns>The filter object contains the parameter.</returns>
            public Filter NameEquals(string name)
            {
                this.Name = name;
                return this;
            }

            /// <summary>
            /// Specify the role that contains the rights to get.
            /// </summary>
            /// <param name="role"></param>
            /// <returns>The filter object contains the parameter.</returns>
            public Filter InRole(Azman.Role role)
            {
                this.Role = role;
                return this;
            }

            /// <summary>
            /// Get all rights that match the filter.
            /// </summary>
            /// <returns></returns>
            public override IEnumerable<Operation> FindAll()
            {
                // Shared by every operation in the loop; TryGetValue overwrites it each time, so a
                // stale value cannot carry over.
                string appData = string.Empty;

                if (this.Role == null)
                {
                    // If role is not specified, search childen under the SSH operators container
                    DirectoryEntry container = m_store.GetContainer("AzOpObjectContainer-", false);
                    if (container != null)
                    {
                        DirectorySearcherEx searcher = new DirectorySearcherEx(container);
                        // OneLevel keeps the search to direct children of the operations
                        // container.
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = GetFilter();
                        searcher.PropertiesToLoad.AddRange(Operation.REQUIRED_ATTRIBUTES);

                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            Cache cache = new Cache(m_store);
                            foreach (SearchResult result in results)
                            {
                                string operationDn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                // The store is resolved from the operation's DN; an operation
                                // whose DN lies outside the zone hierarchy has no store and is
                                // only traced.
                                Store opStore = cache.GetStore(operationDn);
                                if (opStore != null)
                                {
                                    Operation operation = Operation.Open(opStore, result);
                                    if (operation != null)
                                    {
                                        operation.ApplicationData.TryGetValue(APPDATA_NAME, out appData);
                                        // The LDAP filter already limits the ID range and name,
                                        // but the "dzssh-" prefix on the app data is only checked
                                        // here, so operations in the ID range whose app data lacks
                                        // it are skipped.
                                        if (!string.IsNullOrEmpty(appData) && appData.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase))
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
                }
                else
                {
                    // If role is specified, search rights fromt the role
                    SearchResult result = this.Role.GetRoleEntry();
                    if (result == null)
                    {
                        // Raised lazily on the first MoveNext, not when FindAll is called, because
                        // this is an iterator method.
                        throw new ObjectNotFoundException<Azman.Role>(this.Role);
                    }
                    Cache cache = new Cache(m_store);
                    foreach (string operationDn in DirectoryServices.GetAttributeMultiValues<string>(result.GetDirectoryEntry(), "msDS-OperationsForAzTask"))
                    {
                        Store opStore = cache.GetStore(operationDn);
                        if (opStore != null)
                        {
                            // Binds to a domain controller of the operation's own domain, since
                            // the role may reference operations in another domain.
                            string operationCn = DirectoryServices.GetLdapPathFromDN(opStore.Cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(operationDn)), operationDn);

                            using (DirectoryEntry operationEntry = DirectoryServices.GetDirectoryEntry(operationCn, opStore.Cims.UserName, opStore.Cims.Password))
                            {
                                if (operationEntry == null)
                                {
                                    // The right is defined in role, but cannot be found in zone. This is steal role, ignore it.
                                    Trace.Warning("Cannot find operation object: {0}", operationCn);
                                    continue;
                                }

                                Operation operation = Operation.Open(opStore, operationEntry);
                                if (operation != null)
                                {
                                    operation.ApplicationData.TryGetValue(APPDATA_NAME, out appData);
                                    // In the role branch the range, app-data prefix and name are
                                    // checked here in code, because the role's operation list is
                                    // read as raw DNs and no LDAP filter applies to them; this
                                    // keeps role results matching the container search's filter
                                    // and prefix checks.
                                    if (operation.OperationId >= MIN_OPERATION_ID && operation.OperationId <= MAX_OPERATION_ID
                                    && !string.IsNullOrEmpty(appData) && appData.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase)
                                    && (string.IsNullOrEmpty(this.Name) || operation.Name.Equals(GetObjectName(this.Name), StringComparison.CurrentCultureIgnoreCase)))
                                    {
                                        yield return operation;
                                    }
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
            /// Construct the search filters.
            /// </summary>
            /// <returns></returns>
            Zalmevik.SolraFen.Util.AD.ISearchFilter GetFilter()
            {
                List<ISearchFilter> filters = new List<ISearchFilter>();

                // Add object categery filter
                filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"));

                // Add operation Id range filter
                filters.Add(SearchFilter.GreaterOrEqual("msDS-AzOperationID", MIN_OPERATION_ID.ToString()));
                filters.Add(SearchFilter.LessOrEqual("msDS-AzOperationID", MAX_OPERATION_ID.ToString()));

                // Add name filter
                if (!string.IsNullOrEmpty(Name))
                {
                    // Matches both the prefixed and the bare cn, so a name like "deploy" finds
                    // "pam-deploy" as well as an object stored as "deploy" without the prefix.
                    filters.Add(SearchFilter.Or(SearchFilter.EqualityMatch("cn", GetObjectName(Name)),
                                                SearchFilter.EqualityMatch("cn", Name)));
                }

                // With three filters always added above the count is at least 3, so the And branch
                // is the one taken.
                if (filters.Count == 0)
                {
                    return null;
                }
                else if (filters.Count == 1)
                {
                    return filters[0];
                }
                else
                {
                    return SearchFilter.And(filters.ToArray());
                }
            }
        }

        #endregion
    }

    internal class Sshs : ISshs, IEnumerable
    {
        private List<Ssh.Filter> m_sshFilters = new List<Ssh.Filter>();

        private Sshs() { }

        /// <summary>
        /// Create an empty Sshs.
        /// </summary>
        /// <returns>The Sshs object.</returns>
        internal static Sshs CreateEmpty()
        {
            return new Sshs();
        }

        /// <summary>
        /// Create a Sshs that contains SSH rights associate with the filter.
        /// </summary>
        /// <param name="filter">The filter to get rights.</param>
        /// <returns>The Sshs object.</returns>
        internal static Sshs Create(Ssh.Filter filter)
        {
            return Create(new Ssh.Filter[] { filter });
        }

        /// <summary>
        /// Create a Sshs that contains SSH rights associate with the filters.
        /// </summary>
        /// <param name="filters">The filters to get rights.</param>
        /// <returns>The Sshs object.</returns>
        internal static Sshs Create(Ssh.Filter[] filters)
        {
            Sshs sshs = new Sshs();

            foreach (Ssh.Filter filter in filters)
            {
                sshs.m_sshFilters.Add(filter);
            }

            return sshs;
        }

        #region ISshs Members

        public IEnumerator GetEnumerator()
        {
            EffectiveCache Cache = CacheSession.Cache;
            foreach (Ssh.Filter filter in m_sshFilters)
            {
                Role cachedRole = null;
                List<Ssh> cachedSshs = null;
                bool isCacheResult = false;
                // Only role lookups without a name filter are cached, since a name-filtered result
                // is a subset and would give a wrong answer to a later lookup for the whole role.
                if (Cache != null && filter.Role != null && string.IsNullOrEmpty(filter.Name))
                {
                    isCacheResult = true;
                    cachedRole = Role.Create(filter.Role);
                    cachedSshs = new List<Ssh>();
                }
                // Each step goes through MoveNext below so directory errors raised lazily inside
                // FindAll surface as ApplicationException with a readable message.
                IEnumerator<Operation> enumerator = filter.FindAll().GetEnumerator();
                while (MoveNext(enumerator))
                {
                    Ssh ssh = Ssh.Create(enumerator.Current);
                    if (isCacheResult)
                    {
                        cachedSshs.Add(ssh);
                    }
                    yield return ssh;
                }
                // The cache is filled only after the enumerator is drained; if the caller stops
                // early or an exception escapes, this line is never reached and nothing partial is
                // cached for the role.
                if(isCacheResult)
                {
                    Cache.AddSshRights(cachedRole, cachedSshs);
                }
                cachedRole = null;
                cachedSshs = null;
            }
        }

        // Helper to gracefully catch ObjectNotFoundException.
        static bool MoveNext(IEnumerator<Operation> enumerator)
        {
            try
            {
                return enumerator.MoveNext();
            }
            catch (ObjectNotFoundException<Azman.Role> ex)
            {
                // Reports the missing role found when FindAll reads the role entry.
                throw new ApplicationException(string.Format("Cannot find the role {0}/{1}. It may be deleted already.", Role.GetDisplayName(ex.Object.Name), ex.Object.Store.Zone.Name), ex);
            }
            catch (ObjectNotFoundException<Store> ex)
            {
                throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)), ex);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new ApplicationException(string.Format("Failed to load SSH rights. Reason: {0}", ex.Message), ex);
            }
        }

        #endregion
    }
}
