 /*
  * Wraps an Authorization Manager operation as a Windows desktop right and translates between the
  * display name callers use and the stored cn, which carries the "desktop-" prefix. Instances come
  * from the two Create factories: one makes a new operation in a zone's store, the other wraps an
  * operation already read from the directory. Callers set properties and then call Commit, which
  * checks the name and run-as list before writing, auditing and updating the store time stamp;
  * Delete follows the same audit and time-stamp pattern. ExportToXml and ImportFromXml carry a
  * right through a <desktop> element. The nested Filter finds desktop operations, and
  * WindowsDesktops enumerates it lazily.
  */
 using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Azman;


namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Implementation of IWindowsDesktop using Azman operation object
    /// </summary>
    public class WindowsDesktop : WindowsRightBase, IWindowsDesktop
    {
        #region Instance management

        internal static WindowsDesktop Create(
            Zone zone, string name)
        {
            var windowsDesktop = new WindowsDesktop();

            // Create an Azman operation object inside the zone store.
            var store = zone.GetDzStore(true);
            // The operation is created under the prefixed cn and tagged with OPERATION_ID, the
            // same ID that Filter matches. Because of that tag, rights made here are found by
            // later searches. SetDefaultValues then fills the inherited settings before anything
            // is committed.
            windowsDesktop.m_op = store.CreateOperation(
                GetObjectName(name), OPERATION_ID);
            windowsDesktop.SetDefaultValues();
            return windowsDesktop;
        }

        /// <summary>
        /// Wraps an operation that Filter.FindAll has already loaded. SetDefaultValues is not
        /// called, so stored values are kept; only InitializeRunAsList runs, which prepares the
        /// inherited run-as list before any property is read.
        /// </summary>
        internal static WindowsDesktop Create(Azman.Operation azOperation)
        {
            var windowsDesktop = new WindowsDesktop{ m_op = azOperation };
            windowsDesktop.InitializeRunAsList();            

            return windowsDesktop;
        }

        /// <summary>
        /// Create a windows desktop filter
        /// </summary>
        /// <param name="store">The store that the filter operate on</param>
        /// <returns>A new filter object</returns>
        internal static Filter GetFilter(Store store)
        {
            // The filter starts with no name and no role; narrow it with NameEquals or InRole
            // before it is enumerated.
            return new Filter(store);
        }

        #endregion

        #region Untils
        
        // Right CN = "desktop-" + RightName
        internal const string NAME_PREFIX = "desktop-";

        private const int MAX_CN_LENGTH = 64;

        /// <summary>
        /// Marks an operation as a Windows desktop right. GetFilter's LDAP search and the role path
        /// in FindAll both skip operations that carry any other ID.
        /// </summary>
        private const int OPERATION_ID = 100663296;

        /// <summary>
        /// The prefix is 8 characters, which leaves 56 for a display name. A 56-character name
        /// makes a 64-character cn, while a 57-character name makes IsNameExceedMaxLength return
        /// true.
        /// </summary>
        private static readonly int MAX_NAME_LENGTH = MAX_CN_LENGTH - NAME_PREFIX.Length;

        /// <summary>
        /// Checks length only; the allowed characters are checked separately by CheckIfNameIsValid.
        /// </summary>
        public static bool IsNameExceedMaxLength(string name)
        {
            var ret = false;
            if (name.Length > MAX_NAME_LENGTH)
            {
                ret = true;
            }
            return ret;
        }
        
        public static bool CheckIfNameIsValid(string name)
        {
            // A null or empty name skips the regex and returns false.
            var ret = false;
            // Name cannot be null nor empty
            if(!string.IsNullOrEmpty(name))
            {
                // A one-character name must be a word character, dot or hyphen. A longer name may
                // hold spaces inside but must not start or end with one. So "a" and "my desk"
                // match, while " desk" and "desk " do not.
                var pattern = @"(^[\w\.-]$)|(^[\w\.-][\w \.-]*[\w\.-]$)";
                if (Regex.IsMatch(name, pattern))
                {
                    ret = true;
                }

            }

            return ret;
        }

        /// <summary>
        /// Convert cn to windows right display name.
        /// </summary>        
        private static string GetDisplayName(string objectName)
        {
            string ret;

            // The prefix is matched without regard to case, so "desktop-Dev" and "DESKTOP-Dev"
            // both give "Dev". A bare "desktop-" gives an empty string, and a cn without the
            // prefix is returned unchanged.
            if(objectName.StartsWith(
                NAME_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                ret = objectName.Length > NAME_PREFIX.Length ?
                    objectName.Substring(NAME_PREFIX.Length) : string.Empty;
            }
            else
            {
                ret = objectName;
            }

            return ret;
        }

        /// <summary>
        /// Convert windows right name to cn
        /// </summary>
        private static string GetObjectName(string displayName)
        {
            // A null display name yields just "desktop-", so the result is never null.
            return NAME_PREFIX + (displayName ?? string.Empty);
        }
        #endregion

        #region IWindowsDesktop interface

        /// <summary>
        /// Returns a hashCode for the Windows Desktop right instance.
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes the wrapped operation, which keeps GetHashCode consistent with Equals below.
            return m_op.GetHashCode();
        }

        /// <summary>
        /// check if the Window right instances are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var ret = false;
            if (obj is WindowsDesktop)
            {                
                var right = (WindowsDesktop)obj;
                // Two wrappers are equal when they wrap equal operations; an object of any other
                // type, or null, compares unequal.
                ret = m_op.Equals(right.m_op);
            }
            return ret;
        }

        /// <summary>
        /// Copy to another Windows desktop right.
        /// </summary>      
        public void CopyTo(WindowsDesktop windowsDesktop)
        {
            // Copies the name, description and application data into the target. The name goes
            // through the target's Name setter, so it is validated and given the prefix again.
            try
            {
                // Name
                windowsDesktop.Name = Name;
                // Description
                windowsDesktop.m_op.Description = m_op.Description;
                // ApplicationData
                windowsDesktop.m_op.ApplicationData.Clear();
                // The target's application data is cleared first so keys that exist only on the
                // target do not survive. Source entries are then added one by one.
                foreach (var appData in m_op.ApplicationData)
                {
                    windowsDesktop.m_op.ApplicationData.Add(
                        appData.Key, appData.Value);
                }
                // LegacyRunAsList
                // The owner of newly created rights must be current user.
                // Other users RunAs list might contains privilege user that
                // cause creating right failed.
                windowsDesktop.InitializeRunAsList();
            }
            catch (ArgumentException ae)
            {
                Trace.Error("Failed to copy the Windows desktop right.", ae);
                // ArgumentException here comes from the validation in the Name setter. It is
                // reported to callers as ApplicationException carrying the same message.
                throw new ApplicationException(ae.Message);
            }
        }

        public string ExportToXml()
        {
            var doc = new XmlDocument();

            var service = doc.CreateElement("desktop");
            service.SetAttribute("name", Name);
            // The zone attribute holds the zone's distinguished name taken from its LDAP path, not
            // its display name.
            service.SetAttribute("zone",
                DirectoryServices.GetDNFromLdapPath(Zone.ADsPath));
            doc.AppendChild(service);
            
            var desc = doc.CreateElement("desc");
            desc.InnerText = Description;
            service.AppendChild(desc);

            var priority = doc.CreateElement("priority");
            priority.InnerText = Priority.ToString();
            service.AppendChild(priority);

            var req = doc.CreateElement("requirepassword");
            req.InnerText = RequirePassword.ToString();
            service.AppendChild(req);

            var runAsAccountNames = GetRunasAccountNames();
            // A User run-as type is written as <runas> and every other type as <group>.
            // ImportFromXml reads <group> back as WindowsRunAsType.Self.
            var runAsTagName = RunAsType == WindowsRunAsType.User ? 
                "runas" : "group";
            var runas = doc.CreateElement(runAsTagName);
            if(runAsAccountNames.Any())
            {
                // Joins the account names with ';'. For names "acct1" and "acct2", the first step
                // gives "acct1" because the accumulator is empty, and the second gives
                // "acct1;acct2". ImportFromXml splits on the same separator.
                runas.InnerText = runAsAccountNames.Aggregate(string.Empty,
                    (a, b) => string.Format(
                        string.IsNullOrEmpty(a) ? "{0}{1}" : "{0};{1}", a, b));
            }
            // The run-as element is added even when it holds no names, so the exported element
            // always has it.
            service.AppendChild(runas);

            return doc.OuterXml;
        }

        public void ImportFromXml(XmlElement element)
        {
            // An element that is null or not named "desktop" is ignored without error and nothing
            // changes.
            if (element != null && element.Name == "desktop")
            {
                // As a design principle, parsing a element shouldn't have any
                // dependency or side affect, that is, parsing should be read
                // only and failure-free. So if errors occur during parsing,
                // throws and exception immediately and don't save attributes.

                string desc = null;
                WindowsRunAsType? runAsType = null;
                string runAsList = null;
                int? priority = null;
                bool? requirePassword = null;

                // GetAttribute returns an empty string for a missing attribute, so Trim does not
                // throw. Missing and blank names both reach the exception below.
                var name = element.GetAttribute("name").Trim();
                if (string.IsNullOrEmpty(name))
                {
                    throw new ApplicationException(string.Format(
                        "{0}: Empty or missing {1} attribute in {2} element",
                        name, "name", "desktop"));
                }

                // optional
                var descNode = element.SelectSingleNode("./desc") as XmlElement;
                if (descNode != null)
                {
                    desc = descNode.InnerText;
                }

                // valid one of the member filed, <runas> or <group>
                var runAsNode = element.SelectSingleNode(
                    "./runas") as XmlElement;
                if (runAsNode != null)
                {
                    runAsType = WindowsRunAsType.User;
                    runAsList = runAsNode.InnerText;
                }

                // <group> is read after <runas>, so when both are present the group type and its
                // list are used.
                var groupNode = element.SelectSingleNode(
                    "./group") as XmlElement;
                if (groupNode != null)
                {
                    runAsType = WindowsRunAsType.Self;
                    runAsList = groupNode.InnerText;
                }

                // optional
                var priorityNode = element.SelectSingleNode(
                    "./priority") as XmlElement;
                int prio;
                // A priority that is missing, empty or not an integer leaves priority null, and
                // the default from SetDefaultValues stays.
                if (priorityNode != null && !string.IsNullOrEmpty(
                    priorityNode.InnerText) && int.TryParse(
                    priorityNode.InnerText, out prio))
                {
                    priority = prio;
                }

                // optional, default is false
                var reqPasswordNode = element.SelectSingleNode(
                    "./requirepassword") as XmlElement;
                bool reqPassword;
                // bool.TryParse accepts "true" or "false" in any letter case. Any other text
                // counts as absent, and absence ends up false.
                if (reqPasswordNode != null && !string.IsNullOrEmpty(
                    reqPasswordNode.InnerText) && bool.TryParse(
                    reqPasswordNode.InnerText, out reqPassword))
                {
                    requirePassword = reqPassword;
                }

                // Now assign the members
                SetDefaultValues();
                // Defaults are reset right before the parsed values are assigned. Any setting
                // absent from the element therefore takes its default instead of keeping the
                // earlier value. A name the setter rejects is reported with that name in front of
                // the message.
                try
                {
                    Name = name;
                }
                catch (ArgumentException ae)
                {
                    throw new ApplicationException(
                        string.Format("{0} : {1}", name, ae.Message));
                }                

                // description can be empty
                if (desc != null)
                {
                    Description = desc;
                }

                if (runAsType.HasValue)
                {
                    RunAsType = runAsType.Value;
                }

                // But runas can not be empty
                if (!string.IsNullOrEmpty(runAsList))
                {
                    // Entries are split on ';' to match ExportToXml, and the account names are
                    // turned into SIDs before they are stored.
                    var accountNames = runAsList.Split(';').ToList();
                    RunAsList = ConvertToSids(accountNames);
                }


                if (priority.HasValue)
                {
                    Priority = priority.Value;
                }

                // Set on every import: only an explicit parsed true gives true.
                RequirePassword = requirePassword.HasValue &&
                    requirePassword.Value;
            }
        }

        public string PreferredServer
        {
            get
            {
                // Reports the server of the connection that the operation's store uses.
                return m_op.Store.Cims.Server;
            }
        }

        public string Key
        {
            get
            {
                return m_op.Key;
            }
        }

        public string Name
        {
            get
            {
                // The stored cn has its prefix removed, so callers never see "desktop-".
                return GetDisplayName(m_op.Name);
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Name cannot be null or empty");
                }
                // The checks here match the ones Commit makes, and they run before m_op changes,
                // so an invalid value leaves the cn as it was.
                if (!CheckIfNameIsValid(value))
                {
                    throw new ArgumentException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
                }

                // The value is stored with the prefix; setting "Dev" writes the cn "desktop-Dev".
                m_op.Name = GetObjectName(value);
            }
        }

        /// <summary>
        /// Description for windows desktop right
        /// </summary>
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
                // Both flags are constant true for this type.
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

        public void Delete()
        {
            // The success audit is written only after m_op.Delete returns, and the store time
            // stamp is updated after that.
            try
            {
                // result may be useful for audit
                m_op.Delete();

                new DcAuditTrail.DesktopOperation().Success(m_op.OperationType,
                    Zone.FullName, Name);

                // update azman timestamp (AZTimeStamp)
                // The time stamp property of the parent store is updated
                // whenever an object in this store is modified. To manually
                // update the time stamp property, call the updateTimeStamp
                // method.
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Azman.Operation> e)
            {
                // Each catch writes a failure audit before it throws. The not-found cases use
                // names taken from the exception's object, not from this instance.
                var name = GetDisplayName(e.Object.Name);
                var msg = string.Format(
                    "Cannot find the Windows desktop right {0} in zone {1}. It may be deleted already.",
                    GetDisplayName(e.Object.Name), e.Object.Store.Zone.Name);
                new DcAuditTrail.DesktopOperation().Failure(m_op.OperationType,
                    e.Object.Store.Zone.FullName, name, msg);
                throw new ApplicationException(msg, e);
            }
            catch (ObjectNotFoundException<Azman.Store> e)
            {
                var msg = string.Format(
                    "Cannot find authorization data for zone {0}. It may be deleted already.",
                    DirectoryServices.GetCanonicalNameFromLdapPath(
                        e.Object.Zone.ADsPath));
                new DcAuditTrail.DesktopOperation().Failure(m_op.OperationType,
                    e.Object.Zone.FullName, Name, msg);
                throw new ApplicationException(msg, e);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // COM errors from the directory are rethrown as ApplicationException with the
                // reason in the message. The COM exception is kept as the inner exception.
                new DcAuditTrail.DesktopOperation().Failure(m_op.OperationType, Zone.FullName, Name,
                    e.Message);
                throw new ApplicationException(string.Format(
                            "Failed to delete Windows desktop right. Reason: {0}", e.Message), e);
            }
            catch (Exception e)
            {
                new DcAuditTrail.DesktopOperation().Failure(m_op.OperationType, Zone.FullName, Name,
                    e.Message);
                // The bare throw keeps the original exception and its stack trace once the failure
                // is audited.
                throw;
            }
        }

        public void Commit()
        {
            // check for Name
            if (string.IsNullOrEmpty(Name))
            {
                // Name reads back the cn without its prefix, so a cn of exactly "desktop-" shows
                // as empty and fails here.
                throw new ApplicationException("Name cannot be null or empty");
            }
            if (!CheckIfNameIsValid(Name))
            {
                throw new ApplicationException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
            }

            // The name and run-as checks run before the try block, so their failures are thrown
            // without an audit record. Only errors from the steps inside the try are audited as
            // failures.
            ValidateRunAsList();

            try
            {
                // Runs before m_op.Commit so whatever it prepares is written in the same commit.
                PrepareRunAsList();

                // The success audit and the time-stamp update run only after this commit returns.
                m_op.Commit();

                new DcAuditTrail.DesktopOperation().Success(m_op.OperationType, Zone.FullName, Name);

                // update azman timestamp (AZTimeStamp)
                // The time stamp property of the parent store is updated
                // whenever an object in this store is modified. To manually
                // update the time stamp property, call the updateTimeStamp
                // method.
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Azman.Operation> e)
            {
                var name = GetDisplayName(e.Object.Name);
                var msg = string.Format(
                    "Cannot find the Windows desktop right {0} in zone {1}. It may be deleted already.",
                    GetDisplayName(e.Object.Name), e.Object.Store.Zone.Name);
                new DcAuditTrail.DesktopOperation().Failure(m_op.OperationType,
                    e.Object.Store.Zone.FullName, name, msg);
                throw new ApplicationException(msg, e);
            }
            catch (ObjectNotFoundException<Azman.Store> e)
            {
                var msg = string.Format(
                    "Cannot find authorization data for zone {0}. It may be deleted already.",
                    DirectoryServices.GetCanonicalNameFromLdapPath(
                        e.Object.Zone.ADsPath));
                new DcAuditTrail.DesktopOperation().Failure(m_op.OperationType,
                    e.Object.Zone.FullName, Name, msg);
                throw new ApplicationException(msg, e);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                new DcAuditTrail.DesktopOperation().Failure(
                    m_op.OperationType, Zone.FullName, Name, e.Message);
                throw new ApplicationException(string.Format(
                    "Failed to commit Windows desktop right. Reason: {0}", e.Message), e);
            }
            catch (Exception e)
            {
                new DcAuditTrail.DesktopOperation().Failure(m_op.OperationType,
                    Zone.FullName, Name, e.Message);
                // Any other exception is audited, then rethrown unchanged.
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Finds desktop operations: by one-level search of the store's operation container when no
        /// role is set, or through the role's operation links when one is. NameEquals and InRole
        /// return the filter itself so they can be chained.
        /// </summary>
        internal class Filter : Store.OperationFilter
        {
            public Filter(Store store) : base(store)
            { }

            /// <summary>
            /// Limit this filter to the given name
            /// </summary>
            /// <param name="name">Value of the attribute to match</param>
            /// <returns>modified filter</returns>
            public Filter NameEquals(string name)
            {
                Name = name;
                return this; // for chaining
            }

            /// <summary>
            /// Target a special role
            /// </summary>
            /// <param name="role">the target role object</param>
            /// <returns>modified filter</returns>
            public Filter InRole(Azman.Role role)
            {
                Role = role;
                return this; // for chaining
            }

            /// <summary>
            /// As an iterator, nothing runs until enumeration starts. A missing role or store
            /// therefore surfaces on MoveNext, which WindowsDesktops.MoveNext turns into
            /// ApplicationException.
            /// </summary>
            public override IEnumerable<Azman.Operation> FindAll()
            {
                if (Role == null)
                {
                    // When the container is missing the search is skipped and the sequence is
                    // empty.
                    var container = m_store.GetContainer(
                        "AzOpObjectContainer-", false);

                    if (container != null)
                    {
                        var searcher = new DirectorySearcherEx(container);
                        searcher.SearchScope = System.DirectoryServices.
                            SearchScope.OneLevel;
                        // The LDAP filter applies the ID and name rules on the server, so the loop
                        // only sees matching objects.
                        searcher.SearchFilter = GetFilter();
                        searcher.PropertiesToLoad.
                            AddRange(Azman.Operation.REQUIRED_ATTRIBUTES);

                        // Doing a blind OneLevel LDAP search on the Authorization Managerobject store 
                        // could match hundreds or thousands of objects, causing performance problems. 
                        using (var results = searcher.FindAll())
                        {
                            // Cache all store objects, which likely exist
                            // in zone creation hierarchy.
                            var storeCache = new Store.OperationFilter.Cache(m_store);
                            // The store cache maps each result's DN to its zone store. Results
                            // outside the zone hierarchy are logged and skipped rather than
                            // failing the whole enumeration.
                            foreach (System.DirectoryServices.SearchResult result in results)
                            {
                                var operationDn = DirectoryServices.
                                    GetDNFromLdapPath(result.Path);
                                var store = storeCache.GetStore(operationDn);
                                if (store == null)
                                {
                                    Trace.Warning(
                                        "Orphan operation (not in zone hierarchy): {0}", operationDn);
                                    continue;
                                }

                                // A result that Operation.Open cannot turn into an operation,
                                // returning null, is skipped.
                                var op = Azman.Operation.Open(store, result);
                                if (op != null)
                                {
                                    yield return op;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Find from operations for runas task
                    var roleEntry = Role.GetRoleEntry();
                    // Without a directory entry for the role there are no links to follow, so the
                    // missing role is reported as an exception.
                    if (roleEntry == null)
                    {
                        throw new ObjectNotFoundException<Azman.Role>(Role);
                    }

                    var storeCache = new Store.OperationFilter.Cache(m_store);

                    // Each value of msDS-OperationsForAzTask is the DN of an operation linked to
                    // the role's task; these are checked one at a time.
                    var operationDnList = DirectoryServices.
                        GetAttributeMultiValues<string>(
                        roleEntry.GetDirectoryEntry(), "msDS-OperationsForAzTask");

                    // Following part uses LdapPath because in the case
                    // Cloud zone in Cloud Management Service, the operation object
                    // can not find with the globle catlog server
                    foreach (var operationDn in operationDnList)
                    {
                        var store = storeCache.GetStore(operationDn);
                        if (store == null)
                        {
                            Trace.Warning(
                                "Orphan operation (not in zone hierarchy): {0}", operationDn);
                            continue;
                        }
                        
                        // The path names a domain controller of the DN's own domain, and the entry
                        // is opened with the store's credentials.
                        var ldapPath = DirectoryServices.GetLdapPathFromDN(
                            store.Cims.GetDcOnDomain(
                            DirectoryServices.GetDomainNameFromDN(operationDn)),
                            operationDn);

                        using (var operationEntry = DirectoryServices.
                            GetDirectoryEntry(ldapPath,
                                store.Cims.UserName, store.Cims.Password))
                        {
                            // An operation that cannot be opened is logged and skipped.
                            if (operationEntry == null)
                            {
                                Trace.Warning(
                                    "Cannot find operation object: {0}",
                                    ldapPath);
                                continue;
                            }
                            var op = Azman.Operation.Open(store, operationEntry);
                            if (op != null)
                            {
                                // Links may point at operations of other kinds, so the ID is
                                // checked here. When a name is set it must equal the prefixed cn,
                                // ignoring case; this path does not accept an unprefixed cn.
                                if (op.OperationId != OPERATION_ID ||
                                    (!string.IsNullOrEmpty(Name) && !op.Name.Equals(GetObjectName(Name),
                                    StringComparison.CurrentCultureIgnoreCase)))
                                {
                                    continue;
                                }
                                yield return op;
                            }
                        }                        
                    }
                }
            }

            private ISearchFilter GetFilter()
            {
                // For Name "Dev" the result is the And of objectCategory msDS-AzOperation,
                // msDS-AzOperationID equal to OPERATION_ID, and an Or of cn "desktop-Dev" or cn
                // "Dev". With no name only the first two conditions are combined.
                var filters = new List<ISearchFilter>();

                // objectCategory equals "msDS-AzOperation"
                filters.Add(SearchFilter.EqualityMatch(
                    "objectCategory", "msDS-AzOperation"));

                // msDS-AzOperationID equals OPERATION_ID
                filters.Add(SearchFilter.EqualityMatch(
                    "msDS-AzOperationID", OPERATION_ID.ToString()));

                // cn, with or without prefix
                if (!string.IsNullOrEmpty(Name))
                {
                    // Also match the cn without prefix for compatibility
                    filters.Add(SearchFilter.Or(
                        SearchFilter.EqualityMatch("cn", GetObjectName(Name)),
                        SearchFilter.EqualityMatch("cn", Name)));
                }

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
    }
}
