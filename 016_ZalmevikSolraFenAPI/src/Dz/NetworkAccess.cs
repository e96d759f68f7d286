/*
 * Wraps a directory authorization operation as a network access right. The operation is marked by
 * operation ID 134217728, and its name is stored with a "net-" prefix that the Name property
 * hides. The nested Filter finds these operations in one of two ways: a one-level search under the
 * store's operation container, or the operation list linked to a role. Each hit is mapped to its
 * owning store through a Cache, and hits with no store are skipped. Create either builds a new
 * operation in a zone's store or wraps an existing one. Commit and Delete record success or
 * failure in an audit trail and update the store's right timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

namespace Zalmevik.SolraFen.API.Dz
{
    public class NetworkAccess : WindowsRightBase, INetworkAccess
    {
        /// <summary>
        /// Upper bound on display-name length, tested only by IsNameExceedMaxLength; the Name
        /// setter and Commit do not apply it, so callers must check it themselves.
        /// </summary>
        static private readonly int MAX_NAME_LENGTH = 56;
        /// <summary>
        /// Prepended to every display name to form the stored object name, e.g. display name "web"
        /// is stored as "net-web".
        /// </summary>
        internal const string NAME_PREFIX = "net-"; 
        private const int MAX_CN_LENGTH = 64;
        /// <summary>
        /// Operation ID that marks an operation as a network access right. Create assigns it, and
        /// both Filter search paths require it.
        /// </summary>
        private const int OPERATION_ID = 134217728;

        /// <summary>
        /// Narrows a lookup by display name and/or role; the builder methods return the same
        /// instance so calls can be chained.
        /// </summary>
        internal class Filter : Store.OperationFilter
        {
            public Filter(Store store) : base(store)
            {
            }

            /// <summary>
            /// Takes the display name without the prefix; FindAll adds "net-" before comparing.
            /// </summary>
            public Filter NameEquals(string name)
            {
                Name = name;
                return this;
            }

            public Filter InRole(Azman.Role role)
            {
                this.Role = role;
                return this;
            }

            /// <summary>
            /// A lazy iterator: no directory access happens until enumeration starts, so exceptions
            /// such as the missing-role case surface from MoveNext, not from this call. Without a
            /// role it searches the store's operation container; with a role it follows the
            /// operation DNs stored on the role entry.
            /// </summary>
            override public IEnumerable<Operation> FindAll()
            {
                if (Role == null)
                {
                    var parent = this.m_store.GetContainer("AzOpObjectContainer-", false);
                    // No operation container in the store means there are no rights, so the
                    // enumeration is empty.
                    if (parent != null)
                    {
                        DirectorySearcherEx searcher = new DirectorySearcherEx(parent);
                        // Only direct children of the container are returned, not objects nested
                        // deeper.
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = GetFilter();
                        searcher.PropertiesToLoad.AddRange(Operation.REQUIRED_ATTRIBUTES);
                        // Disposing the result collection here releases the search results when
                        // enumeration finishes or the caller disposes the iterator early.
                        using (var results = searcher.FindAll())
                        {
                            // Resolves each operation DN to the Store that owns it. A null store
                            // marks an operation outside the zone hierarchy; it is logged and
                            // skipped, not yielded.
                            var cache = new Cache(this.m_store);
                            foreach (SearchResult result in results)
                            {
                                string operationDn = DirectoryServices.GetDNFromLdapPath(result.Path);

                                Store store = cache.GetStore(operationDn);
                                if (store != null)
                                {
                                    var operation = Operation.Open(store, result);
                                    if (operation != null)
                                    {
                                        yield return operation;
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
                    // A role whose directory entry cannot be found throws at the first MoveNext;
                    // NetworkAccesses turns this into an ApplicationException.
                    var roleEntry = this.Role.GetRoleEntry();
                    if (roleEntry == null)
                    {
                        throw new ObjectNotFoundException<Azman.Role>(Role);
                    }
                    // The role's linked DNs may point at any kind of operation, so the ID and name
                    // are checked for each one below rather than by a search filter.
                    var mvop = DirectoryServices.GetAttributeMultiValues<string>(roleEntry.GetDirectoryEntry(), "msDS-OperationsForAzTask");
                    var cache = new Cache(this.m_store);
                    foreach (string operationDn in mvop)
                    {
                        Store store = cache.GetStore(operationDn);
                        if (store != null)
                        {
                            // Binds through a domain controller of the operation's own domain,
                            // using the store's credentials, since the DN may belong to another
                            // domain.
                            string operationLp = DirectoryServices.GetLdapPathFromDN(store.Cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(operationDn)), operationDn);
                            using (DirectoryEntry operationEntry = DirectoryServices.GetDirectoryEntry(operationLp, store.Cims.UserName, store.Cims.Password))
                            {
                                // A linked DN that cannot be opened is logged and skipped, so one
                                // stale link does not stop the enumeration.
                                if (operationEntry == null)
                                {
                                    Trace.Warning("Cannot find operation object: {0}", operationLp);
                                    continue;
                                }
                                var operation = Operation.Open(store, operationEntry);
                                if (operation != null)
                                {
                                    // The name match is case-insensitive and uses only the
                                    // prefixed form, e.g. Name "web" matches an operation named
                                    // "NET-Web". A blank Name accepts every operation with the
                                    // right ID.
                                    if (operation.OperationId == OPERATION_ID && (string.IsNullOrEmpty(Name) || operation.Name.Equals(NetworkAccess.GetObjectName(Name), StringComparison.CurrentCultureIgnoreCase)))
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
            /// Builds an AND of the object category and the operation ID. When Name is set, it adds
            /// an OR on cn that accepts the prefixed or the raw form, e.g. Name "web" matches cn
            /// "net-web" or cn "web".
            /// </summary>
            private ISearchFilter GetFilter()
            {
                var filters = new List<ISearchFilter>();
                filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"));
                filters.Add(SearchFilter.EqualityMatch("msDS-AzOperationID", OPERATION_ID.ToString()));
                if(!string.IsNullOrEmpty(Name))
                {
                    filters.Add(SearchFilter.Or(SearchFilter.EqualityMatch("cn", GetObjectName(Name)),
                                                SearchFilter.EqualityMatch("cn", Name)));
                }
                return filters.Count != 0 ? (filters.Count == 1 ? filters[0] : SearchFilter.And(filters.ToArray())) : null;
            }
        }

        /// <summary>
        /// Creates the operation in the zone's store under the prefixed name and the network access
        /// ID, then applies defaults. The name is not validated here; Commit checks it later.
        /// </summary>
        internal static NetworkAccess Create(Zone zone, string name)
        {
            var ret = new NetworkAccess();
            var store = zone.GetDzStore(true);
            ret.m_op = store.CreateOperation(GetObjectName(name), OPERATION_ID);
            ret.SetDefaultValues();
            return ret;
        }

        /// <summary>
        /// Wraps an operation that already exists and loads its run-as list from it instead of
        /// applying defaults.
        /// </summary>
        internal static NetworkAccess Create(Operation azOperation)
        {
            var ret = new NetworkAccess();
            ret.m_op = azOperation;
            ret.InitializeRunAsList();
            return ret;
        }

        internal static Filter GetFilter(Store store)
        {
            return new Filter(store);
        }

        /// <summary>
        /// True when the name is longer than 56 characters, e.g. 57. A null name throws
        /// NullReferenceException.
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

        /// <summary>
        /// The pattern accepts one character from [\w.-], or two or more characters whose inner
        /// part may also contain spaces. For example, "my web" passes, while " web" and "web "
        /// fail; null or empty returns false.
        /// </summary>
        public static bool CheckIfNameIsValid(string name)
        {
            var ret = false;
            if (!string.IsNullOrEmpty(name))
            {
                // Ensure the first character is '_', '-', '.' or a character.
                // Ensure the last character is '_', '-', '.' or a character.
                ret = Regex.IsMatch(name, @"(^[\w\.-]$)|(^[\w\.-][\w \.-]*[\w\.-]$)");
            }
            return ret;
        }

        /// <summary>
        /// Strips the prefix in any letter case, e.g. "NET-web" gives "web" and "net-" alone gives
        /// an empty string; names without the prefix are returned unchanged.
        /// </summary>
        private static string GetDisplayName(string objectName)
        {
            string ret;
            
            if (objectName.StartsWith(NAME_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                ret = objectName.Length > NAME_PREFIX.Length ? objectName.Substring(NAME_PREFIX.Length) : string.Empty;
            }
            else
            {
                ret = objectName;
            }
            return ret;
        }

        /// <summary>
        /// A null display name yields the bare prefix "net-".
        /// </summary>
        private static string GetObjectName(string displayName)
        {
            return NAME_PREFIX + (displayName ?? string.Empty);
        }

        /// <summary>
        /// Two wrappers are equal when their wrapped operations are equal; GetHashCode delegates
        /// the same way so hashing stays consistent with this.
        /// </summary>
        public override bool Equals(object obj)
        {
            var ret = false;
            if (obj is NetworkAccess)
            {
                var other = (NetworkAccess)obj;
                ret = m_op.Equals(other.m_op);
            }
            return ret;
        }

        public override int GetHashCode()
        {
            return m_op.GetHashCode();
        }

        /// <summary>
        /// Overwrites the target's name, description and application data, then rebuilds the
        /// target's run-as list from the copied data; the target is not committed. An invalid name
        /// raises ArgumentException from the Name setter, which is rethrown as
        /// ApplicationException.
        /// </summary>
        public void CopyTo(NetworkAccess networkAccess)
        {
            try
            {
                networkAccess.Name = Name;
                networkAccess.m_op.Description = m_op.Description;
                networkAccess.m_op.ApplicationData.Clear();
                foreach (var keyValue in m_op.ApplicationData)
                {
                    networkAccess.m_op.ApplicationData.Add(keyValue.Key, keyValue.Value);
                }
                networkAccess.InitializeRunAsList();
            }
            catch (ArgumentException e)
            {
                Trace.Error("Failed to copy the network access right.", e);
                throw new ApplicationException(e.Message);
            }
        }

        /// <summary>
        /// Produces a "netaccess" element carrying name and zone DN attributes, with desc, priority
        /// and requirepassword children. Run-as accounts go in "runas" for the User run-as type and
        /// in "group" otherwise. ImportFromXml reads this same shape.
        /// </summary>
        public string ExportToXml()
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("netaccess");
            root.SetAttribute("name", Name);
            root.SetAttribute("zone", DirectoryServices.GetDNFromLdapPath(Zone.ADsPath));
            doc.AppendChild(root);

            var desc = doc.CreateElement("desc");
            desc.InnerText = Description;
            root.AppendChild(desc);

            var priority = doc.CreateElement("priority");
            priority.InnerText = Priority.ToString();
            root.AppendChild(priority);

            var requirePassword = doc.CreateElement("requirepassword");
            requirePassword.InnerText = RequirePassword.ToString();
            root.AppendChild(requirePassword);

            var runasAccountNames = GetRunasAccountNames();
            var elementName = RunAsType == WindowsRunAsType.User ? "runas" : "group";
            var runas = doc.CreateElement(elementName);
            // With no accounts the element is still written, but empty.
            if (runasAccountNames.Any())
            {
                // Joins names with ';' and no leading separator, e.g. ["a","b","c"] gives "a;b;c".
                runas.InnerText = runasAccountNames.Aggregate(string.Empty,
                    (a, b) => string.Format(string.IsNullOrEmpty(a) ? "{0}{1}" : "{0};{1}", a, b));
            }
            root.AppendChild(runas);

            return doc.OuterXml;
        }


        /// <summary>
        /// Elements not named "netaccess" are ignored without error. All values are read before any
        /// are applied, so a bad name fails before defaults overwrite the current state.
        /// </summary>
        public void ImportFromXml(XmlElement element)
        {
            if (element != null && element.Name == "netaccess")
            {
                string desc = null;
                int? priority = null;
                bool? requirepassword = null;
                WindowsRunAsType? runasType = null;
                string runas = null;

                var name = element.GetAttribute("name").Trim();
                if (string.IsNullOrEmpty(name))
                {
                    // The name is empty in this branch, so the message starts with an empty value.
                    throw new ApplicationException(
                        string.Format("{0}: Empty or missing {1} attribute in {2} element",
                        name, "name", "netaccess"));
                }

                var descElement = element.SelectSingleNode("./desc") as XmlElement;
                if (descElement != null)
                {
                    desc = descElement.InnerText;
                }

                var priorityElement = element.SelectSingleNode("./priority") as XmlElement;
                if (priorityElement != null && !string.IsNullOrEmpty(priorityElement.InnerText))
                {
                    int value;
                    // Unparseable priority text is ignored, so the default priority stays.
                    if (int.TryParse(priorityElement.InnerText, out value))
                    {
                        priority = value;
                    }
                }

                var requirePasswordElement = element.SelectSingleNode("./requirepassword") as XmlElement;
                if (requirePasswordElement != null && !string.IsNullOrEmpty(requirePasswordElement.InnerText))
                {
                    bool value;
                    if (bool.TryParse(requirePasswordElement.InnerText, out value))
                    {
                        requirepassword = value;
                    }
                }

                var runasElement = element.SelectSingleNode("./runas") as XmlElement;
                if (runasElement != null)
                {
                    runasType = WindowsRunAsType.User;
                    runas = runasElement.InnerText;
                }

                // Read after "runas", so when both elements are present the group type and text
                // win.
                var groupElement = element.SelectSingleNode("./group") as XmlElement;
                if (groupElement != null)
                {
                    runasType = WindowsRunAsType.Self;
                    runas = groupElement.InnerText;
                }

                // Resets everything to defaults first; any element missing from the XML therefore
                // ends up at its default value, not its previous value.
                SetDefaultValues();

                try
                {
                    Name = name;
                }
                catch (System.ArgumentException argException)
                {
                    throw new ApplicationException(string.Format("{0} : {1}", name, argException.Message));
                }
                if (desc != null)
                {
                    Description = desc;
                }
                if (priority != null)
                {
                    Priority = priority.Value;
                }

                // Missing or unparseable text gives false here, not the default.
                RequirePassword = requirepassword != null && requirepassword.Value;
                if (runasType != null)
                {
                    RunAsType = runasType.Value;
                }

                if (!string.IsNullOrEmpty(runas))
                {
                    // Splits on ';' to reverse the export format, then resolves each account name
                    // to a SID.
                    var runastKeyList = runas.Split(new char[] { ';' }).ToList();
                    RunAsList = ConvertToSids(runastKeyList);
                }
            }
        }

        public string Key
        {
            get
            {
                return m_op.Key;
            }
        }
        /// <summary>
        /// The server of the connection used by the operation's store.
        /// </summary>
        public string PreferredServer
        {
            get
            {
                return m_op.Store.Cims.Server;
            }
        }
        /// <summary>
        /// The getter strips the prefix. The setter rejects empty or non-matching names with
        /// ArgumentException and stores the prefixed form.
        /// </summary>
        public String Name
        {
            get
            {
                return GetDisplayName(m_op.Name);
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Name cannot be null or empty");
                }
                if(! CheckIfNameIsValid(value) )
                {
                    throw new ArgumentException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
                }
                m_op.Name = GetObjectName(value);
            }
        }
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

        /// <summary>
        /// Deletes the operation, then audits success and stamps the store. Each known failure is
        /// audited and rethrown as an ApplicationException with a readable message; other
        /// exceptions are audited and rethrown unchanged.
        /// </summary>
        public void Delete()
        {
            try
            {
                m_op.Delete();
                new DcAuditTrail.NetworkOperation().Success(m_op.OperationType, Zone.FullName, Name);
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Operation> e)
            {
                // Uses the name and zone carried by the exception object rather than this
                // instance's properties.
                string displayName = GetDisplayName(e.Object.Name);
                string message = string.Format("Cannot find the network access right {0} in zone {1}. It may be deleted already.",
                    GetDisplayName(e.Object.Name),
                    e.Object.Store.Zone.Name);
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, e.Object.Store.Zone.FullName, displayName, message);
                throw new ApplicationException(message, e);
            }
            catch (ObjectNotFoundException<Store> e)
            {
                string message = string.Format(
                    "Cannot find authorization data for zone {0}. It may be deleted already.",
                    DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath));
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, e.Object.Zone.FullName, Name, message);
                throw new ApplicationException(message, e);
            }
            catch (COMException e)
            {
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw new ApplicationException(
                    string.Format("Failed to delete network access right. Reason: {0}", e.Message),
                    e);
            }
            catch (Exception e)
            {
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Checks the name and run-as list before touching the directory. These checks sit outside
        /// the try, so their exceptions are not written to the audit trail.
        /// </summary>
        public void Commit()
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new ApplicationException("Name cannot be null or empty");
            }
            if (!CheckIfNameIsValid(Name))
            {
                throw new ApplicationException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
            }
            ValidateRunAsList();
            try
            {
                // Writes the run-as settings into the operation so they are included in the commit
                // that follows.
                PrepareRunAsList();
                m_op.Commit();
                new DcAuditTrail.NetworkOperation().Success(m_op.OperationType, Zone.FullName, Name);
                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
            }
            catch (ObjectNotFoundException<Operation> e)
            {
                var displayName = GetDisplayName(e.Object.Name);
                string message = string.Format("Cannot find the network access right {0} in zone {1}. It may be deleted already.",
                    GetDisplayName(e.Object.Name),
                    e.Object.Store.Zone.Name);
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, e.Object.Store.Zone.FullName, displayName, message);
                throw new ApplicationException(message, e);
            }
            catch (ObjectNotFoundException<Store> e)
            {
                string message = string.Format(
                    "Cannot find authorization data for zone {0}. It may be deleted already.",
                    DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath));
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, e.Object.Zone.FullName, Name, message);
                throw new ApplicationException(message, e);
            }
            catch (COMException e)
            {
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw new ApplicationException(
                    string.Format("Failed to commit network access right. Reason: {0}", e.Message),
                    e);
            }
            catch (Exception e)
            {
                new DcAuditTrail.NetworkOperation().Failure(m_op.OperationType, Zone.FullName, Name, e.Message);
                throw;
            }
        }
    }
}
