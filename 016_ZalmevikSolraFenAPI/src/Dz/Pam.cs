/*
 * Wraps a directory authorization operation as a PAM access right. The display name is stored with
 * a "pam-" prefix, the application value sits in the operation's application data under "app", and
 * operation ids stay in a fixed range. Pam.Create either creates a new operation in the zone's
 * store or wraps an existing one. Setters validate and write into that operation, while Commit and
 * Delete push the change, record success or failure in the audit trail, and update the store's
 * right timestamp. Pam.Filter finds PAM operations by an LDAP search or through a role's granted
 * operations, skipping "dzssh-" rights, and Pams enumerates filters lazily, wrapping each result
 * and caching role-only searches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;
using DistributedAdSqlAudit = Zalmevik.SolraFen.API;

namespace Zalmevik.SolraFen.API.Dz {

	public class Pam : IPam, IRight {
		/// <summary>
		/// Checked only by IsNameExceedMaxLength. With the four-character prefix, a 56-character
		/// name becomes a 60-character object name.
		/// </summary>
		public static readonly int MAX_NAME_LENGTH = 56;
		
		#region Constants

		// operation name prefix, to avoid name conflict with other containers
		internal const string NAME_PREFIX = "pam-";
		
		private const int MAX_CN_LENGTH = 64;
        private const string APPDATA_NAME = "app";
		/// <summary>
		/// New PAM operations are created with MIN_OPERATION_ID. Both search paths in
		/// Filter.FindAll only treat operations whose id lies within this inclusive range as PAM
		/// rights.
		/// </summary>
		private const int MIN_OPERATION_ID	= 0x02000000;
		private const int MAX_OPERATION_ID	= 0x02FFFFFF;

		#endregion
	
		#region Constructor
	
		/// <summary>
		/// Instances come only from the two Create factories, and both set m_op.
		/// </summary>
		private Pam() {
		}

		#endregion
		
		#region Members
		
		/// <summary>
		/// The wrapped operation; every property, Commit, Delete, Equals and GetHashCode delegate
		/// to it.
		/// </summary>
		private Operation m_op;
		
		#endregion

		#region Internal methods

		/** Create a PAM from an operation
		 *
		 **/
		internal static Pam Create(Zone zone, string name) {
            // The name is not validated here; an invalid name is rejected only by the Name setter
            // or at Commit.
            Pam pam = new Pam();
			Store availableStore = zone.GetDzStore(true);
			pam.m_op = availableStore.CreateOperation(GetObjectName(name), MIN_OPERATION_ID);
			return pam;
		}

		internal static Pam Create(Operation azOp) {
			return new Pam() { m_op = azOp };
		}
		
		internal static string GetObjectName(string displayName) {
			// A null display name gives the object name "pam-", which GetDisplayName maps back to
			// an empty string.
			return NAME_PREFIX + (displayName ?? string.Empty);
		}
		
		internal static string GetDisplayName(string objectName) {
			string displayName;
			// The prefix test ignores case, so "PAM-web" gives "web". Names without the prefix,
			// such as plain cn values matched by the filter, are returned unchanged.
			if (objectName.StartsWith(Pam.NAME_PREFIX, StringComparison.OrdinalIgnoreCase)) {
				displayName = (objectName.Length > Pam.NAME_PREFIX.Length) ? objectName.Substring(Pam.NAME_PREFIX.Length) : string.Empty;
			} else {
				displayName = objectName;
			}
			return displayName;
		}
		
		internal static Filter GetFilter(Store store) {
			return new Filter(store);
		}

		public static bool IsNameExceedMaxLength(string name)
		{
			// name must not be null, because Length is read without a check.
			bool IsInvalid = false;
			if (name.Length > MAX_NAME_LENGTH)
			{
				IsInvalid = true;
			}
			return IsInvalid;
		}
		public static bool IsValidName(string name)
		{
			bool IsValid = false;
			if (!string.IsNullOrEmpty(name))
			{
				// Accepts either one word character, dot or hyphen, or a longer string whose first
				// and last characters are from that set and whose inner characters may also be
				// spaces. For example "a b" matches, while " ab" and "ab " do not.
				IsValid = Regex.IsMatch(name, @"(^[\w\.-]$)|(^[\w\.-][\w \.-]*[\w\.-]$)");
			}
			return IsValid;
		}

		public static bool IsValidApp(string app)
		{
			bool IsValid = false;
			if (!string.IsNullOrEmpty(app))
			{
				// Values starting with "dzssh-" in any case are rejected. FindAll skips operations
				// carrying that prefix.
				IsValid = !app.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase);
			}
			return IsValid;
		}
		internal Operation InternalOperation {
			get {
				return m_op;
			}
		}
		
		#endregion
		
		#region IPam Members
		
		public string Key {
			get {
				return m_op.Key;
			}
		}

		public string PreferredServer {
			get {
				return m_op.Store.Cims.Server;
			}
		}
		
		public string Name {
			get {
				return GetDisplayName(m_op.Name);
			}
			set {
				// Throws ArgumentException; ImportFromXml and CopyTo convert it to
				// ApplicationException.
				if (string.IsNullOrEmpty(value)) {
					throw new ArgumentException("Name cannot be null or empty");
				}
				if (!IsValidName(value))
				{
					throw new ArgumentException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
				}
				// Stored with the prefix; the getter strips it again.
				m_op.Name = GetObjectName(value);
			}
		}
		
		public string Description {
			get {
				return m_op.Description;
			}
			set {
				m_op.Description = value;
			}
		}
		
		public IZone Zone {
			get {
				// the store should be a zone store
				return m_op.Store.Zone;
			}
		}
		
		public bool IsReadable {
			get {
				// Both flags are constant true here, with no permission check.
				return true;
			}
		}

		public bool IsWritable {
			get {
				return true;
			}
		}
		
		public void Delete() {
			// Order: delete, audit success, then update the right timestamp. Not-found and COM
			// errors are audited and rethrown as ApplicationException with a readable message, and
			// any other exception is audited and rethrown unchanged.
			try {
				m_op.Delete();
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Success(m_op.OperationType, this.Zone.FullName, this.Name);

                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
			} catch (ObjectNotFoundException<Operation> e) {
				// Name and zone come from the exception's object rather than this instance.
				string displayName = GetDisplayName(e.Object.Name);
                string msg = string.Format("Cannot find the PAM access right {0} in zone {1}. It may be deleted already.",
                    displayName, e.Object.Store.Zone.FullName);
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, e.Object.Store.Zone.FullName, displayName, msg);

                throw new ApplicationException(msg, e);
			} catch (ObjectNotFoundException<Store> e) {
                string msg = string.Format("Cannot find authorization data for zone {0}. It may be deleted already.",
                    e.Object.Zone.FullName);
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, e.Object.Zone.FullName, this.Name, msg);

                throw new ApplicationException(msg, e);
			} catch (COMException ex) {
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, this.Zone.FullName, this.Name, ex.Message);

				throw new ApplicationException(string.Format("Failed to delete PAM access right. Reason: {0}", ex.Message), ex);
			} catch(Exception ex)
            {
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, this.Zone.FullName, this.Name, ex.Message);
                throw;
            }
        }
		
		public void Commit() {
            // Validates through the Name getter, which strips the prefix. An operation created
            // with a null name (object name "pam-") therefore fails here. Application must be set
            // before Commit.
            if (string.IsNullOrEmpty(Name))
            {
                throw new ApplicationException("Name cannot be null or empty");
            }
            if (!IsValidName(Name))
            {
                throw new ApplicationException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
            }
            if (string.IsNullOrEmpty(Application))
            {
                throw new ApplicationException("Application cannot be null or empty");
            }
			try {
				// Commit follows the same success and failure sequence as Delete: audit, then
				// timestamp.
				m_op.Commit();
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Success(m_op.OperationType, this.Zone.FullName, this.Name);

                m_op.Store.UpdateTimeStamp(Store.TimeStampType.Right);
			} catch (ObjectNotFoundException<Operation> e) {
				string displayName = GetDisplayName(e.Object.Name);
                string msg = string.Format("Cannot find the PAM access right {0} in zone {1}. It may be deleted already.",
                    displayName, e.Object.Store.Zone.FullName);
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, e.Object.Store.Zone.FullName, displayName, msg);

                throw new ApplicationException(msg, e);
			} catch (ObjectNotFoundException<Store> e) {
                string msg = string.Format("Cannot find authorization data for zone {0}. It may be deleted already.",
                    e.Object.Zone.FullName);
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, e.Object.Zone.FullName, this.Name, msg);

                throw new ApplicationException(msg, e);
			} catch (COMException ex) {
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, this.Zone.FullName, this.Name, ex.Message);

				throw new ApplicationException(string.Format("Failed to commit PAM access right. Reason: {0}", ex.Message), ex);
			} catch(Exception e)
            {
                (new DistributedAdSqlAudit.DcAuditTrail.PamOperation()).Failure(m_op.OperationType, this.Zone.FullName, this.Name, e.Message);
                throw;
            }
		}

        public string Application
        {
            get
            {
                string value;
                // When the key is missing, TryGetValue leaves value null, so the getter returns an
                // empty string.
                m_op.ApplicationData.TryGetValue(APPDATA_NAME, out value);
                return value ?? string.Empty;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Application cannot be null or empty");
                }
                // The indexer adds the key or replaces an existing value.
                m_op.ApplicationData[APPDATA_NAME] = value;
            }
        }
		#endregion

		/** Returns true if the passed object is equal
		  * 
		  **/
		public override bool Equals(Object obj) {
			bool res = false;
			// Equality and GetHashCode both delegate to the wrapped operation, so two Pam wrappers
			// of equal operations are interchangeable in hashed collections.
			if (obj is Pam)	{
				Pam p = (Pam)obj;
				res = m_op.Equals(p.m_op);
			}
			return res;
		}

		/** Returns the hash code
		 *
		 **/
		public override Int32 GetHashCode()
		{
			return m_op.GetHashCode();
		}

		public string ExportToXml() {
			XmlDocument doc = new XmlDocument();

			XmlElement el = doc.CreateElement("pam");
			el.SetAttribute("name", this.Name);
			// The zone is exported as a DN taken from its ADsPath.
			el.SetAttribute("zone", DirectoryServices.GetDNFromLdapPath(this.Zone.ADsPath));
			doc.AppendChild(el);

			// data element
			XmlElement de = doc.CreateElement(APPDATA_NAME);
			de.InnerText = this.Application;
			el.AppendChild(de);

			// desc element
			XmlElement desc = doc.CreateElement("desc");
			desc.InnerText = this.Description;
			el.AppendChild(desc);

			// all done
			return doc.OuterXml;
		}

		public void ImportFromXml(XmlElement element) {
			// A null element or one not named "pam" is ignored silently, with no exception.
			if (element != null && element.Name == "pam") {
				string pamName = null, pamData = null, pamDesc = null;

				// A missing attribute yields an empty string, which the next check rejects. The
				// message's leading name is then empty.
				pamName = element.GetAttribute("name").Trim();
				if (string.IsNullOrEmpty(pamName)) {
					throw new ApplicationException(string.Format("{0}: Empty or missing {1} attribute in {2} element", pamName, "name", "pam"));
				}

				// data is required
				XmlElement dataelement = element.SelectSingleNode("./" + APPDATA_NAME) as XmlElement;
				if (dataelement == null) {
					throw new ApplicationException(string.Format("{0}: Missing {1} element", pamName, APPDATA_NAME));
				}
				pamData = dataelement.InnerText;
				if (string.IsNullOrEmpty(pamData)) {
					throw new ApplicationException(string.Format("{0}: Empty {1} element", pamName, APPDATA_NAME));
				}

				// desc is optional
				XmlElement descelement = element.SelectSingleNode("./desc") as XmlElement;
				if (descelement != null) {
					pamDesc = descelement.InnerText;
				}

				// now create it
				try {
					// Name is set before Application, so a bad application value throws after Name
					// has already changed. Description is written only when both succeed, and it
					// becomes null when desc is absent.
					Name = pamName;
					Application = pamData;
				} catch (ArgumentException e) {
					throw new ApplicationException(string.Format("{0} : {1}", pamName, e.Message));
				}

				// and other fields
				Description = pamDesc;
			}
		}

		public bool IsPredefined
		{
			// Checked by display name, without the prefix.
			get { return PredefinedRights.IsPredefinedPam(Name); }
		}

		public void CopyTo(Pam pam)
		{
			try
			{
				// The target's setters validate each value. An ArgumentException is logged and
				// rethrown as ApplicationException with only its message. The target is not
				// committed here.
				pam.Name = Name;
				pam.Application = Application;
				pam.Description = Description;
			}
			catch (ArgumentException e)
			{
				Trace.Error("Failed to copy the PAM.", e);
				throw new ApplicationException(e.Message);
			}

		}


		#region Filter

		/// <summary>
		/// Name and Role are set through the chaining methods; FindAll picks its search path by
		/// whether Role is null.
		/// </summary>
		internal class Filter : Store.OperationFilter {
			public Filter(Store store)
				: base(store) {
			}

			public Filter NameEquals(string name) {
				this.Name = name;
				return this;
			}

			public Filter InRole(Azman.Role role) {
				this.Role = role;
				return this;
			}

			#region protected methods

			/** Return all PAM operations
			 */
			public override IEnumerable<Operation> FindAll() {
				string dztype = string.Empty;

				//get PAM operations from PAM operations container
				if (Role == null) {
					// Without a role, searches one level under the operation container. A missing
					// container yields an empty sequence.
					DirectoryEntry pamContainer = m_store.GetContainer("AzOpObjectContainer-", false);
					if (pamContainer == null) {
						yield break;
					}
					DirectorySearcherEx pamSearcher = new DirectorySearcherEx(pamContainer);
					pamSearcher.SearchScope = SearchScope.OneLevel;
					pamSearcher.SearchFilter = GetFilter();
					// note: the required operation properties are all single value
					pamSearcher.PropertiesToLoad.AddRange(Operation.REQUIRED_ATTRIBUTES);

					using (SearchResultCollection results = pamSearcher.FindAll()) {
						// The cache maps each operation DN to its zone store. A null result means
						// the object is outside the zone hierarchy; it is logged and skipped.
						Cache cache = new Cache(m_store);
						foreach (SearchResult result in results) {
							string operationDn = DirectoryServices.GetDNFromLdapPath(result.Path);

							// get store from zone store cache
							Store store = cache.GetStore(operationDn);
							if (store != null) {
								Operation op = Operation.Open(store, result);
								if (op != null) {
									op.ApplicationData.TryGetValue(Pam.APPDATA_NAME, out dztype);
									// skip ssh command&session rights
									if (string.IsNullOrEmpty(dztype) || !dztype.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase)) {
										yield return op;
									}
								}
							} else {
								Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
							}
						}
					}
				}
				//end if (Role == null) 
				else {
					// alternatively, search for any operations which are granted to the role
					SearchResult roleResult = this.Role.GetRoleEntry();
					if (roleResult == null) {
						throw new ObjectNotFoundException<Azman.Role>(this.Role);
					}

					// operations are stored as DNs of other objects in zone
					Cache cache = new Cache(m_store);
					// Each DN in msDS-OperationsForAzTask is bound through a DC of the DN's own
					// domain, using the store's credentials.
					foreach (string operationDn in DirectoryServices.GetAttributeMultiValues<string>(roleResult.GetDirectoryEntry(), "msDS-OperationsForAzTask")) {
						// get store from zone store cache
						Store store = cache.GetStore(operationDn);
						if (store != null) {
							string dcname = store.Cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(operationDn));
							string cn = DirectoryServices.GetLdapPathFromDN(dcname, operationDn);
							using (DirectoryEntry operationEntry = DirectoryServices.GetDirectoryEntry(cn, store.Cims.UserName, store.Cims.Password)) {
								if (operationEntry == null) {
									Trace.Warning("Cannot find operation object: {0}", cn);
									continue;
								}
								Operation operation = Operation.Open(store, operationEntry);
								if (operation != null) {
										operation.ApplicationData.TryGetValue(Pam.APPDATA_NAME, out dztype);
									//not in PAM group
									//or ssh
									//or object is filtered by another filter
									if ((operation.OperationId < MIN_OPERATION_ID) || (operation.OperationId > MAX_OPERATION_ID)
										|| (!string.IsNullOrEmpty(dztype) && dztype.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase))
										|| ((!string.IsNullOrEmpty(Name)) && (!operation.Name.Equals(Pam.GetObjectName(Name), StringComparison.CurrentCultureIgnoreCase)))) {
										continue;
									}

									yield return operation;
								}
							}
						} else {
							Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
						}
					}
				}// end else
			}

			#endregion protected methods

			#region private
			/** 
			 *
			 * only search for AzOperation objects with az-operation_ids in range of PAM operation id
			 *
			 **/
			private ISearchFilter GetFilter() {
				List<ISearchFilter> filters = new List<ISearchFilter>();
				// object type = AzOperation
				filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"));
				// PAM operation id range
				filters.Add(SearchFilter.GreaterOrEqual("msDS-AzOperationID", MIN_OPERATION_ID.ToString()));
				filters.Add(SearchFilter.LessOrEqual("msDS-AzOperationID", MAX_OPERATION_ID.ToString()));

				if (!string.IsNullOrEmpty(Name)) {
					// For Name "web" this adds (cn=pam-web) OR (cn=web), so unprefixed objects are
					// matched too.
					filters.Add( SearchFilter.Or(
						SearchFilter.EqualityMatch("cn", Pam.GetObjectName(this.Name)),
						// compatibility with V1
						SearchFilter.EqualityMatch("cn", this.Name)) );
				}

				if (filters.Count == 0) {
					return null;
				} else if (filters.Count == 1) {
					return filters[0];
				} else {
					// Category and both range bounds are always added, so this AND joins three or
					// four terms.
					return SearchFilter.And(filters.ToArray());
				}
			}
			#endregion private				
		}

		#endregion Filter
	}

	#region Pams

	/// <summary>
	/// Holds a list of filters and runs them in order during enumeration, yielding one Pam per
	/// found operation.
	/// </summary>
	internal class Pams : IPams, IEnumerable {
		private Pams() {}

		internal static Pams CreateEmpty() {
			return new Pams();
		}

		internal static Pams Create(Pam.Filter filter) {
			return Create(new Pam.Filter[] { filter });
		}

        internal static Pams Create(Pam.Filter[] filters) {
			Pams res = new Pams();
			foreach (Pam.Filter filter in filters) {
				res.m_pamFilters.Add(filter);
			}
			return res;
		}

		private List<Pam.Filter> m_pamFilters = new List<Pam.Filter>();

		public IEnumerator GetEnumerator() {
			// The session cache may be null, which disables caching.
			EffectiveCache cache = CacheSession.Cache;

			foreach (Pam.Filter pamFilter in m_pamFilters) {
				Role role = null;
				List<Pam> cachedPams = null;
				bool isCacheResult = false;
				// now we support cache for role-based search only
				if (cache != null && pamFilter.Role != null && string.IsNullOrEmpty(pamFilter.Name)) {
					isCacheResult = true;
					role = Role.Create(pamFilter.Role);
					cachedPams = new List<Pam>();
				}

				IEnumerator<Operation> ie = pamFilter.FindAll().GetEnumerator();
				// MoveNext wraps each step so lookup errors surface as ApplicationException.
				while (MoveNext(ie)) {
					Pam pam = Pam.Create(ie.Current);
					if (isCacheResult) {
						cachedPams.Add(pam);
					}
					yield return pam;
				}
				// Runs only after the filter's results are fully enumerated. If the caller stops
				// early, nothing is cached for that role.
				if (isCacheResult) {
					cache.AddPams(role, cachedPams);
				}
			}
		}

		/// <summary>
		/// Only role-not-found, store-not-found and COM errors are converted; any other exception
		/// propagates unchanged.
		/// </summary>
		private static bool MoveNext(IEnumerator<Operation> enumerator) {
			try {
				return enumerator.MoveNext();
			} catch (ObjectNotFoundException<Azman.Role> e) {
				string displayName = Role.GetDisplayName(e.Object.Name);
				throw new ApplicationException(string.Format("Cannot find the role {0}/{1}. It may be deleted already.",
					displayName, e.Object.Store.Zone.Name), e);
			} catch (ObjectNotFoundException<Store> e) {
				throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.",
					DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath)), e);
			} catch (COMException e) {
				throw new ApplicationException(string.Format("Failed to load PAM access rights. Reason: {0}", e.Message), e);
			}
		}
	}

	#endregion Pams

}
