/*
 * Represents one authorization operation (directory class msDS-AzOperation) inside a store. It is
 * either built in memory by Create or loaded by Open from a search result, a directory entry or a
 * precomputed right record. Loaded objects carry a reference of the form "objectGUID@domain", and
 * GetOperationEntry, Commit's update path, Delete, Equals, GetHashCode and Guid all work from it.
 * Name, description, operation ID and application data live in fields and reach the directory only
 * when Commit runs. After the first successful Commit a new object switches to the existing-object
 * path and gains its reference.
 */
namespace Zalmevik.SolraFen.API.Azman
{
    using Zalmevik.SolraFen.API;
    using Zalmevik.SolraFen.Util;
    using Zalmevik.SolraFen.Util.AD;
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;

    internal class Operation
    {
        /// <summary>
        /// Application data as key/value pairs with case-insensitive keys. Open fills it through
        /// Helper.ParseApplicationData and Commit serializes it through
        /// Helper.ComposeApplicationData. ApplicationData returns this same instance, so callers
        /// edit it in place.
        /// </summary>
        private Dictionary<string, string> m_appdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal const string CLASS = "msDS-AzOperation";
        internal const string ATTRIBUTE_APPDATA = "msDS-AzApplicationData";
        internal const string ATTRIBUTE_OPERATIONID = "msDS-AzOperationID";
        internal const string ATTRIBUTE_DESC = "description";
        internal const string ATTRIBUTE_GUID = "objectGUID";
        internal const string ATTRIBUTE_CN = "cn";
        private Store m_store;
        /// <summary>
        /// Stays true until the first successful Commit. It selects the create or update path in
        /// Commit, turns Delete into a no-op and is the only state in which OperationId may be set.
        /// </summary>
        private bool m_isNewObject;
        /// <summary>
        /// The "guid@domain" reference, which is null for objects made by Create. GetOperationEntry
        /// splits it without a null check, so it must only run once the reference is set; Commit
        /// and Delete call it only for existing objects.
        /// </summary>
        private string m_opRef;
        /// <summary>
        /// The name as last stored. Commit compares it with m_name to decide whether to rename the
        /// entry.
        /// </summary>
        private string m_oldname;
        private string m_name;
        private string m_desc;
        private int m_opId;

        /// <summary>
        /// The private constructor forces every instance through Create or Open.
        /// </summary>
        private Operation()
        {
        }

        /// <summary>
        /// The name starts empty, so Name must be set to a non-empty value before Commit, or Commit
        /// throws ArgumentException.
        /// </summary>
        internal static Operation Create(Store store, int operationId)
        {
            return Operation.Create(store, string.Empty, operationId);
        }

        /// <summary>
        /// Nothing is validated or written here. Both name fields start equal, so the first Commit
        /// never renames.
        /// </summary>
        internal static Operation Create(Store store, string name, int operationId)
        {
            return new Operation
            {
                m_store = store,
                m_isNewObject = true,
                m_opRef = null,
                m_oldname = name,
                m_name = name,
                m_desc = string.Empty,
                m_opId = operationId
            };
        }

        internal static Operation Open(Store store, SearchResult opResult)
        {
            Operation operation = null;
            // All three of cn, objectGUID and operation ID are required. If any is missing, a
            // warning is logged and null is returned, so callers must handle a null result.
            if (opResult.Properties.Contains(ATTRIBUTE_CN) && opResult.Properties.Contains(ATTRIBUTE_GUID) && opResult.Properties.Contains(ATTRIBUTE_OPERATIONID))
            {
                // Each multi-valued property contributes only its first value.
                int operationId = (int) DirectoryEntryEx.GetProperties(opResult, ATTRIBUTE_OPERATIONID)[0];
                Guid objId = new Guid((byte[]) DirectoryEntryEx.GetProperties(opResult, ATTRIBUTE_GUID)[0]);
                string domainDns = DirectoryServices.GetDomainNameFromLdapPath(opResult.Path);
                operation = new Operation();
                operation.m_store = store;
                operation.m_isNewObject = false;
                // Builds the same reference format that Commit produces for new objects: the GUID
                // text, "@", then the domain DNS name taken from the LDAP path.
                operation.m_opRef = objId.ToString() + "@" + domainDns;
                operation.m_name = (string) DirectoryEntryEx.GetProperties(opResult, ATTRIBUTE_CN)[0];
                operation.m_oldname = operation.m_name;
                operation.m_opId = operationId;
                if (opResult.Properties.Contains(ATTRIBUTE_DESC))
                {
                    operation.m_desc = (string) DirectoryEntryEx.GetProperties(opResult, ATTRIBUTE_DESC)[0];
                }
                if (opResult.Properties.Contains(ATTRIBUTE_APPDATA))
                {
                    Helper.ParseApplicationData(operation.m_appdata, (string) DirectoryEntryEx.GetProperties(opResult, ATTRIBUTE_APPDATA)[0]);
                }
            }
            else
            {
                Trace.Warning("Corrupted DZ role: missing rdn/objectGUID/msDS-AzOperationID,\n\tpath: {0}", new object[] { opResult.Path });
            }
            return operation;
        }

        /// <summary>
        /// Mirrors the SearchResult overload but reads the entry's cached property values through
        /// Value.
        /// </summary>
        internal static Operation Open(Store store, DirectoryEntry opEntry)
        {
            Operation operation = null;
            if (opEntry.Properties.Contains(ATTRIBUTE_CN) && opEntry.Properties.Contains(ATTRIBUTE_GUID) && opEntry.Properties.Contains(ATTRIBUTE_OPERATIONID))
            {
                int operationId = (int) DirectoryEntryEx.GetProperties(opEntry, ATTRIBUTE_OPERATIONID).Value;
                Guid objId = new Guid((byte[]) DirectoryEntryEx.GetProperties(opEntry, ATTRIBUTE_GUID).Value);
                string domainDns = DirectoryServices.GetDomainNameFromLdapPath(opEntry.Path);
                operation = new Operation();
                operation.m_store = store;
                operation.m_isNewObject = false;
                operation.m_opRef = objId.ToString() + "@" + domainDns;
                operation.m_name = (string) DirectoryEntryEx.GetProperties(opEntry, ATTRIBUTE_CN).Value;
                operation.m_oldname = operation.m_name;
                operation.m_opId = operationId;
                if (opEntry.Properties.Contains(ATTRIBUTE_DESC))
                {
                    operation.m_desc = (string) DirectoryEntryEx.GetProperties(opEntry, ATTRIBUTE_DESC)[0];
                }
                if (opEntry.Properties.Contains(ATTRIBUTE_APPDATA))
                {
                    Helper.ParseApplicationData(operation.m_appdata, (string) DirectoryEntryEx.GetProperties(opEntry, ATTRIBUTE_APPDATA).Value);
                }
            }
            else
            {
                Trace.Warning("Corrupted DZ role: missing rdn/objectGUID/msDS-AzOperationID,\n\tpath: {0}", new object[] { opEntry.Path });
            }
            return operation;
        }

        /// <summary>
        /// Builds the object purely from the precomputed record, with no directory read and no
        /// check for required fields. A null description is later shown as empty by Description.
        /// </summary>
        internal static Operation Open(Store store, EffectiveUsers.RightInfo rightInfo)
        {
            Operation operation = new Operation();
            operation.m_store = store;
            operation.m_isNewObject = false;
            operation.m_opRef = rightInfo.Ref;
            operation.m_name = rightInfo.Cn;
            operation.m_oldname = operation.m_name;
            operation.m_opId = rightInfo.OperationId;
            operation.m_desc = rightInfo.Description;
            if (!string.IsNullOrEmpty(rightInfo.AppData))
            {
                Helper.ParseApplicationData(operation.m_appdata, rightInfo.AppData);
            }
            return operation;
        }

        /// <summary>
        /// Resolves the owning store from the operation's path, then delegates to the SearchResult
        /// overload.
        /// </summary>
        internal static Operation Open(Cims cims, SearchResult operationResult)
        {
            return Operation.Open(GetStoreFromOperation(cims, operationResult.Path), operationResult);
        }

        private static Store GetStoreFromOperation(Cims cims, string operationPath)
        {
            Store store1;
            try
            {
                // Four GetParentDN calls strip the four leftmost components. For example,
                // CN=Op,CN=a,CN=b,CN=c,CN=Zone,DC=x becomes CN=Zone,DC=x, which is then looked up
                // as the zone.
                string zoneDn = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(operationPath))));
                IZone zone = cims.GetZoneByPath(zoneDn);
                store1 = Store.Open((Zone) zone, zone.GetDirectoryEntry());
            }
            catch (InvalidOperationException exception)
            {
                Trace.Warning("Invalid Operation path: " + operationPath, exception);
                // Both caught exception types are logged and rethrown as ApplicationException
                // carrying the DN. Any other exception type propagates unchanged.
                throw new ApplicationException("Failed to get DZ store from Operation DN: " + DirectoryServices.GetDNFromLdapPath(operationPath), exception);
            }
            catch (ApplicationException exception2)
            {
                Trace.Warning("Failed to get DZ store from Operation DN: " + operationPath, exception2);
                throw new ApplicationException("Failed to get DZ store from Operation DN: " + DirectoryServices.GetDNFromLdapPath(operationPath), exception2);
            }
            return store1;
        }

        public void Commit()
        {
            DirectoryEntry directoryEntry = null;
            // This check is needed here because Create accepts an empty name.
            if (string.IsNullOrEmpty(this.m_name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }
            // The audit type is recorded before any directory work, so it is set even if a later
            // step throws.
            OperationType = m_isNewObject ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update;
            if (this.m_isNewObject)
            {
                using (DirectoryEntry container = this.m_store.GetContainer("AzOpObjectContainer-", true))
                {
                    directoryEntry = container.Children.Add(DirectoryServices.GetCNFromName(this.m_name), "msDS-AzOperation");
                    // The operation ID is written only when the entry is created; afterwards the
                    // OperationId setter refuses changes.
                    DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzOperationID").Value = this.m_opId;
                }
            }
            else
            {
                SearchResult operationEntry = this.GetOperationEntry();
                if (operationEntry == null)
                {
                    throw new ObjectNotFoundException<Operation>(this);
                }
                directoryEntry = operationEntry.GetDirectoryEntry();
                // Reloads the required attributes so the Value != null checks below reflect the
                // stored state.
                directoryEntry.RefreshCache(REQUIRED_ATTRIBUTES);
            }
            if (directoryEntry != null)
            {
                using (directoryEntry)
                {
                    bool keepsName;
                    if (!this.m_isNewObject)
                    {
                        // The comparison is ordinal and case-sensitive, so a change in letter case
                        // alone also triggers Rename.
                        keepsName = this.m_name.Equals(this.m_oldname, StringComparison.Ordinal);
                    }
                    else
                    {
                        keepsName = true;
                    }
                    if (!keepsName)
                    {
                        directoryEntry.Rename(DirectoryServices.GetCNFromName(this.m_name));
                    }
                    // An empty description clears the attribute, but only when a value is
                    // currently stored.
                    if (string.IsNullOrEmpty(this.m_desc))
                    {
                        if (DirectoryEntryEx.GetProperties(directoryEntry, "description").Value != null)
                        {
                            DirectoryEntryEx.GetProperties(directoryEntry, "description").Clear();
                        }
                    }
                    else
                    {
                        DirectoryEntryEx.GetProperties(directoryEntry, "description").Value = this.m_desc;
                    }
                    string applicationData = Helper.ComposeApplicationData(this.m_appdata);
                    // When the composed text is empty, the stored attribute is cleared if present;
                    // otherwise it is overwritten.
                    if (string.IsNullOrEmpty(applicationData))
                    {
                        if (DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzApplicationData").Value != null)
                        {
                            DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzApplicationData").Clear();
                        }
                    }
                    else
                    {
                        DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzApplicationData").Value = applicationData;
                    }
                    DirectoryEntryEx.CommitChanges(directoryEntry);
                    // After saving, the current name becomes the baseline, so the next Commit only
                    // renames if Name changes again.
                    this.m_oldname = this.m_name;
                    if (this.m_isNewObject)
                    {
                        // A new object takes its reference from the GUID the directory assigned
                        // and from the domain in its path. Equals, Guid and later updates then
                        // work on it.
                        this.m_opRef = directoryEntry.Guid.ToString() + "@" + DirectoryServices.GetDomainNameFromLdapPath(directoryEntry.Path);
                        this.m_isNewObject = false;
                    }
                }
            }
        }

        public void Delete()
        {
            // The audit type is set even for an unsaved object, for which nothing is removed.
            this.OperationType = DcAuditTrail.OpType.Delete;
            if (!this.m_isNewObject)
            {
                SearchResult operationEntry = this.GetOperationEntry();
                if (operationEntry == null)
                {
                    throw new ObjectNotFoundException<Operation>(this);
                }
                using (DirectoryEntry entry = operationEntry.GetDirectoryEntry())
                {
                    DirectoryEntryEx.Remove(entry);
                }
            }
        }

        /// <summary>
        /// Searches the global catalog by objectGUID only, so the domain part of the reference is
        /// ignored. It uses the store's Cims server and credentials and returns null when no entry
        /// matches.
        /// </summary>
        internal SearchResult GetOperationEntry()
        {
            SearchResult result = null;
            string[] refParts = this.m_opRef.Split(new char[] { '@' });
            Guid guid = new Guid(refParts[0]);
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(this.m_store.Cims.Server, this.m_store.Cims.UserName, this.m_store.Cims.Password))
            {
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                // The GUID is matched by its byte form from ToByteArray, which fits the binary
                // objectGUID attribute.
                searcher.SearchFilter = SearchFilter.EqualityMatch("objectGUID", guid.ToByteArray());
                searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                result = searcher.FindOne();
            }
            return result;
        }

        /// <summary>
        /// Two operations are equal only when both have references and these match ignoring case.
        /// An unsaved object is therefore not equal to anything, including itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool isEqual = false;
            if (obj is Operation)
            {
                Operation operation = (Operation) obj;
                isEqual = !string.IsNullOrEmpty(this.m_opRef) && (!string.IsNullOrEmpty(operation.m_opRef) && this.m_opRef.Equals(operation.m_opRef, StringComparison.OrdinalIgnoreCase));
            }
            return isEqual;
        }

        /// <summary>
        /// The hash comes from the reference when present, otherwise from object identity. It
        /// therefore changes when Commit assigns a reference, so unsaved objects should not be keys
        /// in hash collections across a Commit.
        /// </summary>
        public override int GetHashCode()
        {
            if (!string.IsNullOrEmpty(this.m_opRef))
            {
                return this.m_opRef.GetHashCode();
            }
            return base.GetHashCode();
        }

        public Store Store =>
            this.m_store;

        /// <summary>
        /// The setter rejects empty names. A rename reaches the directory only on Commit.
        /// </summary>
        public string Name
        {
            get =>
                this.m_name;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Name cannot be null or empty");
                }
                this.m_name = value;
            }
        }

        public string Key =>
            this.m_opRef;

        /// <summary>
        /// Parsed from the GUID part of the reference. It is Guid.Empty for an unsaved object.
        /// </summary>
        public Guid Guid
        {
            get
            {
                Guid result = Guid.Empty;
                if (!string.IsNullOrEmpty(this.m_opRef))
                {
                    string[] refParts = this.m_opRef.Split(new char[] { '@' });
                    result = new Guid(refParts[0]);
                }
                return result;
            }
        }

        /// <summary>
        /// Null is stored and returned as empty, so Commit treats it as "clear the description".
        /// </summary>
        public string Description
        {
            get =>
                (this.m_desc ?? string.Empty);
            set =>
                this.m_desc = value ?? string.Empty;
        }

        /// <summary>
        /// The ID can be changed only while the object is new; once saved, the setter throws
        /// ApplicationException.
        /// </summary>
        public int OperationId
        {
            get =>
                this.m_opId;
            set
            {
                if (!this.m_isNewObject)
                {
                    throw new ApplicationException("Operation ID can be updated only before save to AD.");
                }
                this.m_opId = value;
            }
        }

        public Dictionary<string, string> ApplicationData =>
            this.m_appdata;

        /// <summary>
        /// Set by Commit (create or update) and Delete to the kind of change last attempted.
        /// </summary>
        internal DcAuditTrail.OpType OperationType { get; private set; }

        /// <summary>
        /// The attributes loaded by GetOperationEntry and refreshed by Commit before an update.
        /// </summary>
        internal static string[] REQUIRED_ATTRIBUTES =
        {
            "msDS-AzApplicationData",
            "msDS-AzOperationID",
            "description",
            "objectGUID",
            "cn"
        };
    }
}
