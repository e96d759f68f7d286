/*
 * Wraps one directory object identified by its ADSI path and gives lazy, cached access to its
 * entry, distinguished name, class type, parent and attributes. The underlying DirectoryEntry is
 * created only after an existence check succeeds, so a missing object simply has no entry.
 * Attribute reads go through the nested PropertiesList, which caches each value on first read;
 * writes wait there as dirty values until Commit pushes them to the entry, saves, and applies any
 * RDN change as a rename. COM errors from directory calls pass through HandleCOMException, which
 * turns known codes into typed exceptions, and callers rethrow anything else unchanged.
 */
using System;
using System.DirectoryServices;
using ADAM = Zalmevik.SolraFen.Util.AD;
using UtilProperties = Zalmevik.SolraFen.Util.Properties;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Collections.Generic;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
public class DirectoryObject : IDisposable
{
    /// <summary>
    /// HRESULTs in the Win32 facility, compared against COMException.ErrorCode in
    /// HandleCOMException.
    /// </summary>
    const int ERROR_LOGON_FAILURE = unchecked((int)0x8007052EL);
    const int ERROR_NO_SUCH_DOMAIN = unchecked((int)0x8007054BL);
    const int ERROR_DS_SERVER_DOWN = unchecked((int)0x8007203AL);
    const int ERROR_DS_OPERATIONS_ERROR = unchecked((int)0x80072020L);
    const int ERROR_DS_REFERRAL = unchecked((int)0x8007202BL);

    DirectoryService m_ds;

    string m_path;
    DirectoryEntry m_de;

    /// <summary>
    /// ClassType is an enum with no empty value, so this flag records whether m_classType has been
    /// filled yet.
    /// </summary>
    bool m_isClassTypeDefined;
    SchemaClass.ClassType m_classType;

    DirectoryObject m_parent;

    PropertiesList m_properties;

    DistinguishedName m_dn;

    bool m_hasDisposed;

    private DirectoryObject()
    {
    }

    internal static DirectoryObject CreateInstance(DirectoryService ds, string path)
    {
        DirectoryObject newObj = new DirectoryObject();
        newObj.m_ds = ds;
        newObj.m_path = path;

        return newObj;
    }

    /// <summary>
    /// This overload and the DirectoryEntry one set m_de up front, so InternalDirectoryEntry
    /// returns it without the existence check.
    /// </summary>
    internal static DirectoryObject CreateInstance(DirectoryService ds, SearchResult result)
    {
        DirectoryObject newObj = new DirectoryObject();
        newObj.m_ds = ds;
        newObj.m_path = result.Path;
        newObj.m_de = result.GetDirectoryEntry();

        return newObj;
    }

    internal static DirectoryObject CreateInstance(DirectoryService ds, DirectoryEntry de)
    {
        DirectoryObject newObj = new DirectoryObject();
        newObj.m_ds = ds;
        newObj.m_path = de.Path;
        newObj.m_de = de;

        return newObj;
    }

    #region IDisposable Members

    /// <summary>
    /// Only the managed DirectoryEntry is released, and only on an explicit Dispose; the finalizer
    /// path leaves it alone because it may already have been finalized.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
        if (!m_hasDisposed)
        {
            if (isDisposing)
            {
                if (m_de != null)
                {
                    m_de.Dispose();
                }
            }
        }
        m_hasDisposed = true;
    }

    ~DirectoryObject()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    #endregion

    #region DEBUG

    /// <summary>
    /// Conditional methods: every call to them is removed from builds that do not define DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void PrepareDirectoryAccess()
    {
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void EndDirectoryAccess()
    {
    }
    #endregion

    internal static bool HandleCOMException(System.Runtime.InteropServices.COMException e)
    {
        return HandleCOMException(e, string.Empty);
    }

    /// <summary>
    /// Either throws a typed exception for a recognised code or returns false; it never returns
    /// true, so each caller follows it with a bare throw that keeps the original stack. msg only
    /// goes into the trace output.
    /// </summary>
    internal static bool HandleCOMException(System.Runtime.InteropServices.COMException e, string msg)
    {
        bool handled = false;

        if (e.ErrorCode == ERROR_LOGON_FAILURE)
        {
            Trace.Warning("Unknown user name or bad password: {0}\n{1}", msg, e);
            throw new System.Security.Authentication.AuthenticationException(UtilProperties.Resources.ERROR_LOGON_FAILURE, e);
        }
        else if (e.ErrorCode == ERROR_DS_SERVER_DOWN)
        {
            Trace.Warning("The server is not operational: {0}\n{1}", msg, e);
            throw new ServerNotOperationalException(UtilProperties.Resources.ERROR_DS_SERVER_DOWN, e);
        }
        else if (e.ErrorCode == ERROR_NO_SUCH_DOMAIN)
        {
            Trace.Warning("The specified domain did not exist: {0}\n{1}", msg, e);
            throw new ServerNotOperationalException(UtilProperties.Resources.ERROR_NO_SUCH_DOMAIN, e);
        }
        else if (e.ErrorCode == ERROR_DS_REFERRAL)
        {
            Trace.Warning("Cannot resolve referral: {0}\n{1}", msg, e);
            throw new ReferralException(UtilProperties.Resources.ERROR_DS_REFERRAL, e);
        }

        // Otherwise don't know how to handle it.
        return handled;
    }

    /// <summary>
    /// PropertyValueCollection.Value yields null for no values, the value itself for one, and an
    /// object array for several, so callers must expect any of these shapes.
    /// </summary>
    internal static object RetrieveAttribute(
		DirectoryEntry directoryEntry,
		SchemaAttribute.AttributeType attributeType)
    {
        object value = null;

        SchemaAttribute info = SchemaAttribute.HardcodedSchemaAttribute.Get(attributeType);

        try
        {
            if (info.IsComputedValue)
            {
                // refresh the value of the attribute
                ADAM.DirectoryEntryEx.RefreshCache(directoryEntry, new string[] { info.Name });
            }
            value = directoryEntry.Properties[info.Name].Value;
        }
        catch (System.Runtime.InteropServices.COMException e)
        {
            if (!HandleCOMException(e, directoryEntry.Path))
            {
                throw;
            }
        }

        return value;
    }

    private object RetrieveAttribute(SchemaAttribute.AttributeType attributeType)
    {
        return RetrieveAttribute(this.InternalDirectoryEntry, attributeType);
    }

    internal static SearchResultCollection FindAll(DirectorySearcher searcher)
    {
        SearchResultCollection returnValue = null;
        try
        {
            returnValue = searcher.FindAll();
        }
        catch (System.Runtime.InteropServices.COMException e)
        {
            if (!HandleCOMException(e, "SearchRoot: " + searcher.SearchRoot.Path))
            {
                throw;
            }
        }

        return returnValue;
    }

    #region Public Properties

    /// <summary>
    /// Creates the entry only when the path exists; otherwise it returns null and leaves m_de null,
    /// so the existence check runs again on the next access. The entry is opened with no explicit
    /// credentials and ServerBind authentication.
    /// </summary>
    private DirectoryEntry InternalDirectoryEntry
    {
        get
        {
            if (m_de == null)
            {
                bool exists = false;
                try
                {
                    exists = ADAM.DirectoryEntryEx.Exists(m_path);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    if (!HandleCOMException(e, m_path))
                    {
                        throw;
                    }
                }
                if (exists)
                {
                    m_de = ADAM.DirectoryServices.GetDirectoryEntryNoBind(
						m_path, 
						null,
						null,
                        AuthenticationTypes.ServerBind);
                }
            }
            return m_de;
        }
    }

    /// <summary>
    /// Derived from DN, so reading it may create the entry and fill the DN cache.
    /// </summary>
    public virtual CanonicalName CanonicalName
    {
        get
        {
            return this.DN.CanonicalName;
        }
    }

    public SchemaClass.ClassType ClassType
    {
        get
        {
            // Reads objectCategory once and maps it through the hard-coded schema classes; the
            // result is kept even if the object changes later.
            if (!m_isClassTypeDefined)
            {
                string category = (string)this.RetrieveAttribute(SchemaAttribute.AttributeType.ObjectCategory);
                SchemaClass schemaClass = SchemaClass.HardcodedSchemaClass.Get(category);

                m_classType = schemaClass.SchemaClassType;
                m_isClassTypeDefined = true;
            }

            return m_classType;
        }
    }

    public DirectoryService DirectoryService
    {
        get { return m_ds; }
    }

    /// <summary>
    /// Cached until Commit renames the object, which clears it so the next read reflects the new
    /// name.
    /// </summary>
    public DistinguishedName DN
    {
        get
        {
            if (m_dn == null)
            {
                m_dn = DistinguishedName.CreateInstance(this.InternalDirectoryEntry);
            }
            return m_dn;
        }
    }

    /// <summary>
    /// True only once the entry could be created, which happens only after the path was found to
    /// exist.
    /// </summary>
    public bool IsExists
    {
        get
        {
            return this.InternalDirectoryEntry != null;
        }
    }

    public object NativeObject
    {
        get { return this.InternalDirectoryEntry.NativeObject; }
    }

    public Guid ObjectGuid
    {
        get
        {
            // We don't need to catch the exception if guid doesn't exist, just let it blow up
            return this.InternalDirectoryEntry.Guid;
        }
    }

    public DirectoryObjectSecurity ObjectSecurity
    {
        get
        {
            return this.InternalDirectoryEntry.ObjectSecurity;
        }
    }

    /// <summary>
    /// Wraps the entry's parent on the first call and returns that same wrapper afterwards.
    /// </summary>
    public DirectoryObject Parent
    {
        get
        {
            return
				this.m_parent == null ?
				m_parent = CreateInstance(this.m_ds, this.InternalDirectoryEntry.Parent) :
				m_parent;
        }
    }

    public IDictionary<SchemaAttribute.AttributeType, object> Properties
    {
        get
        {
            if (this.m_properties == null)
            {
                m_properties = new PropertiesList(this);
            }
            return m_properties;
        }
    }

    #endregion
    #region Public Methods

    /// <summary>
    /// Checks each given attribute against the object's allowedAttributes list, ignoring case, and
    /// stops at the first one that is missing. objectClass, allowedAttributes and
    /// allowedAttributesEffective are accepted without reading anything, which lets
    /// PropertiesList.IsValidKey accept those keys without touching the entry. The top-class check
    /// and the allowedAttributes fetch each run at most once per call, and an empty argument list
    /// gives true.
    /// </summary>
    public bool CanRead(params SchemaAttribute.AttributeType[] attributeType)
    {
        bool returnValue = true;

        bool hasFetchedAttributeCanSee = false;
        object[] attributeCanSee = null;
        foreach (SchemaAttribute.AttributeType attribute in attributeType)
        {
            if (attribute == SchemaAttribute.AttributeType.ObjectClass ||
				attribute == SchemaAttribute.AttributeType.AllowedAttributes ||
				attribute == SchemaAttribute.AttributeType.AllowedAttributesEffective)
            {
                // Any entry has objectClass and allowedAttribute
                // allowedAttributesEffective depends on access so it always understands.
            }
            else
            {
                if (!hasFetchedAttributeCanSee)
                {
                    // Top always has objectClass and allowedAttribute.
                    SchemaClass topClass = SchemaClass.HardcodedSchemaClass.Get(SchemaClass.ClassType.Top);
                    object[] objectClasses = (object[])this.Properties[SchemaAttribute.AttributeType.ObjectClass];
                    bool found = null != objectClasses;
                    found = found && (null !=
						Array.Find<object>(
						objectClasses,
						delegate(object target) 
						{
							string strTarget = target as string;
							return topClass.Name.Equals(strTarget, 
								StringComparison.InvariantCultureIgnoreCase);
						}));
                    if (!found)
                    {
                        break;
                    }
                    hasFetchedAttributeCanSee = true;
                }

                if (attributeCanSee == null)
                {
                    attributeCanSee = (object[])this.Properties[SchemaAttribute.AttributeType.AllowedAttributes];
                    // An object that returns no allowedAttributes value is treated as unreadable
                    // for the requested attribute, and the loop ends.
                    if (attributeCanSee == null)
                    {
                        returnValue = false;
                        break;
                    }
                }

                SchemaAttribute attr = SchemaAttribute.HardcodedSchemaAttribute.Get(attribute);
                returnValue = null != Array.Find<object>(
                    attributeCanSee, delegate(object target) 
					{
						string strTarget = target as string;
						return attr.Name.Equals(strTarget,
							StringComparison.InvariantCultureIgnoreCase);
					});

                if (!returnValue)
                {
                    break;
                }
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Requires objectClass to contain the top class name by exact, case-sensitive match, then
    /// checks each attribute name against allowedAttributesEffective, the attributes the bound
    /// account may modify; the first miss ends the loop and an empty argument list gives true.
    /// </summary>
    public bool CanWrite(params SchemaAttribute.AttributeType[] attributeType)
    {
        bool returnValue = true;

        bool hasTopProperties = false;
        SchemaClass topClass = SchemaClass.HardcodedSchemaClass.Get(SchemaClass.ClassType.Top);
        object[] objectClasses = (object[])this.Properties[SchemaAttribute.AttributeType.ObjectClass];
        hasTopProperties = (objectClasses != null) && (Array.IndexOf<object>(objectClasses, topClass.Name) >= 0);
        if (hasTopProperties)
        {
            foreach (SchemaAttribute.AttributeType attribute in attributeType)
            {
                SchemaAttribute attr = SchemaAttribute.HardcodedSchemaAttribute.Get(attribute);
                // Read through Properties, so after the first attribute the list comes from
                // PropertiesList's cache rather than the directory.
                object[] attributesCanModify = (object[])this.Properties[SchemaAttribute.AttributeType.AllowedAttributesEffective];
                returnValue = (attributesCanModify != null) && Array.IndexOf<object>(attributesCanModify, attr.Name) >= 0;
                if (!returnValue)
                {
                    break;
                }
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Builds the child's RDN from its class's RDN attribute, e.g. name "Sales, West" with an RDN
    /// attribute named cn gives cn=Sales\, West. DirectoryEntries.Add only stages the new entry; it
    /// reaches the directory when CommitChanges is called on it.
    /// </summary>
    public DirectoryObject CreateChild(string name, SchemaClass.ClassType classType)
    {
        SchemaClass schemaClass = SchemaClass.HardcodedSchemaClass.Get(classType);
        SchemaAttribute rdn = SchemaAttribute.HardcodedSchemaAttribute.Get(schemaClass.RdnAttribute);

        // Only the first RdnAttribute is used.
        string childRdn = String.Format("{0}={1}", rdn.Name, EscapeRdnValue(name));

        DirectoryEntry child = this.InternalDirectoryEntry.Children.Add(childRdn, schemaClass.Name);

        return DirectoryObject.CreateInstance(this.m_ds, child);
    }

    /// <summary>
    /// Backslash-escapes the RDN special characters wherever they occur, plus a leading # or space
    /// and a trailing space; e.g. " a;b " becomes "\ a\;b\ ". Null is returned unchanged.
    /// </summary>
    private static string EscapeRdnValue(string value)
    {
        if (value == null)
        {
            return value;
        }
        System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (",+\"\\<>;=".IndexOf(c) >= 0
                || (i == 0 && (c == '#' || c == ' '))
                || (i == value.Length - 1 && c == ' '))
            {
                sb.Append('\\');
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Does nothing without pending changes. The RDN attribute is never written as a property; its
    /// new value is collected and applied by Rename only after CommitChanges has saved the other
    /// attributes. Dirty values are cleared only after both steps succeed, so after a COM failure
    /// they stay pending for another Commit.
    /// </summary>
    public void Commit()
    {
        if (m_properties != null
			&& m_properties.DirtyValues.Count > 0)
        {
            SchemaClass schemaClass = SchemaClass.HardcodedSchemaClass.Get(this.ClassType);

            string rdn = null;
            foreach (SchemaAttribute.AttributeType attributeType in m_properties.DirtyValues.Keys)
            {
                SchemaAttribute attribute = SchemaAttribute.HardcodedSchemaAttribute.Get(attributeType);
                object value = this.Properties[attributeType];
                if (attributeType == schemaClass.RdnAttribute)
                {
                    rdn = value as string;
                    // An RDN set to null, a non-string or an empty string cannot name the object,
                    // so it is rejected before anything is written to the entry.
                    if ((rdn == null) || (rdn.Length <= 0))
                    {
                        throw new ArgumentException();
                    }
                    // Only the first RdnAttribute is used.
                    rdn = String.Format("{0}={1}", attribute.Name, EscapeRdnValue(rdn));
                }
                else if (value is Array)
                {
                    // Because DirectoryEntry.Add doesn't accept empty array, we need to clear field first.
                    Array valueArray = (Array)value;
                    this.InternalDirectoryEntry.Properties[attribute.Name].Clear();
                    // An empty array therefore leaves the attribute cleared instead of failing.
                    if (valueArray.Length > 0)
                    {
                        this.InternalDirectoryEntry.Properties[attribute.Name].Value = valueArray;
                    }
                }
                else
                {
                    this.InternalDirectoryEntry.Properties[attribute.Name].Value = value;
                }
            }

            try
            {
                ADAM.DirectoryEntryEx.CommitChanges(this.InternalDirectoryEntry);

                if (rdn != null)
                {
                    this.InternalDirectoryEntry.Rename(rdn);
                    // Rename changes the entry's path, so m_path, which Equals and GetHashCode
                    // use, follows it and the cached DN is dropped for rebuilding.
                    m_path = this.InternalDirectoryEntry.Path;
                    m_dn = null;
                }
                m_properties.DirtyValues.Clear();
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (!HandleCOMException(e, m_path))
                {
                    throw;
                }
            }
        }
    }

    public void Delete()
    {
        ADAM.DirectoryEntryEx.Remove(this.InternalDirectoryEntry);

        // Because the underlying DirectoryEntry has been removed, we need to new one whenever
        // we need it.
        this.Dispose();
        m_de = null;
    }

    public void DeleteTree()
    {
        ADAM.DirectoryEntryEx.DeleteTree(this.InternalDirectoryEntry);

        // Because the underlying DirectoryEntry has been removed, we need to new one whenever
        // we need it.
        this.Dispose();
        m_de = null;
    }

    /// <summary>
    /// The scope is converted by a plain cast, so this SearchScope must share numeric values with
    /// System.DirectoryServices.SearchScope. The searcher is disposed when the using block ends,
    /// and its result collection is handed on to FoundDirectoryObjects with this object's
    /// DirectoryService.
    /// </summary>
    public ICollection<DirectoryObject> Find(SearchScope scope, SearchFilter filter, params SchemaAttribute.AttributeType[] propertiesToLoad)
    {
        SearchResultCollection searchResult;
        using (DirectorySearcher searcher = new DirectorySearcher(this.InternalDirectoryEntry))
        {
            searcher.SearchScope = (System.DirectoryServices.SearchScope)scope;
            searcher.Filter = filter.ToString();
            foreach (SchemaAttribute.AttributeType attributeType in propertiesToLoad)
            {
                string attributeName = SchemaAttribute.HardcodedSchemaAttribute.Get(attributeType).Name;
                searcher.PropertiesToLoad.Add(attributeName);
            }
            searchResult = searcher.FindAll();
        }

        return new FoundDirectoryObjects(this.DirectoryService, searchResult); ;
    }

    #region Object overrides

    /// <summary>
    /// Two wrappers are equal when their path strings match ordinally; the cached entry and
    /// properties play no part, and a rename changes both equality and hash.
    /// </summary>
    public override bool Equals(object obj)
    {
        bool returnValue = false;
        DirectoryObject other = obj as DirectoryObject;
        if (other != null && other.m_path == this.m_path)
        {
            returnValue = true;
        }
        return returnValue;
    }

    public override int GetHashCode()
    {
        // Equality is based on the path, so the hash is too
        return m_path == null ? 0 : m_path.GetHashCode();
    }

    #endregion

    #endregion

    /// <summary>
    /// Dictionary view behind Properties: every AttributeType value is a candidate key, IsValidKey
    /// accepts a key when CanRead or CanWrite does, reads are cached per key, and writes go to both
    /// the cache and the dirty set that Commit consumes.
    /// </summary>
    private class PropertiesList : LateBindingDictionary<SchemaAttribute.AttributeType, object>
    {
        private DirectoryObject m_obj;
        private Dictionary<SchemaAttribute.AttributeType, object> m_cachedValues = new Dictionary<SchemaAttribute.AttributeType, object>();
        private Dictionary<SchemaAttribute.AttributeType, object> m_dirtyValues = new Dictionary<SchemaAttribute.AttributeType, object>();

        public PropertiesList(DirectoryObject obj)
        {
            m_obj = obj;
        }

        protected override System.Collections.IEnumerator GetKeysEnumerator()
        {
            SchemaAttribute.AttributeType[] supportedAttributes = (SchemaAttribute.AttributeType[])
			Enum.GetValues(typeof(SchemaAttribute.AttributeType));
            return supportedAttributes.GetEnumerator();
        }

        protected override bool IsValidKey(SchemaAttribute.AttributeType key)
        {
            // A value may be set whenever the key is readable.
            return m_obj.CanRead(key) || m_obj.CanWrite(key);
        }

        protected override object GetValue(SchemaAttribute.AttributeType key)
        {
            object value;
            // A cached null still counts as cached, so an attribute with no values is fetched from
            // the directory only once.
            if (m_cachedValues.ContainsKey(key))
            {
                value = this.m_cachedValues[key];
            }
            else
            {
                value = m_obj.RetrieveAttribute(key);
                m_cachedValues.Add(key, value);
            }
            return value;
        }

        /// <summary>
        /// Updating the cache as well means reads made before Commit return the pending value.
        /// </summary>
        protected override void SetValue(SchemaAttribute.AttributeType key, object value)
        {
            this.m_cachedValues[key] = value;
            this.m_dirtyValues[key] = value;
        }

        public IDictionary<SchemaAttribute.AttributeType, object> DirtyValues
        {
            get { return this.m_dirtyValues; }
        }
    }
}
}
