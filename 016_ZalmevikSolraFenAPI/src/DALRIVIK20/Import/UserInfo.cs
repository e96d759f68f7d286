/*
 * Builds pending-import user records, either from a directory search result whose "keywords"
 * attribute is unpacked through CimsData, or from an XML node. It looks up a matching AD candidate
 * account by gecos and name, rates the record through a chain of checks, and writes it back to a
 * serviceConnectionPoint entry. On import it turns that entry into a Unix profile linked to the
 * candidate user. GroupInfos is a collection that hands searching and instance creation to
 * GroupInfoSchema and GroupInfo, passing the cims and zone it was built with.
 */
using Zalmevik.SolraFen.API.Import;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zalmevik.SolraFen.API.DALRIVIK20.Import
{
	// User info for new DALRIVIK API
	[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
	public class UserInfo : Zalmevik.SolraFen.API.Import.UserInfoBase
	{
		#region constructors and factories
		// Constructor
		private UserInfo(Cims cims, Zone zone)
			: base(cims, zone)
		{
		}

		// Create a new user for import
		internal static UserInfo Create(Cims cims, Zone zone, string source, DateTime timestamp)
		{
			// Only the import source and timestamp are set here; every other field keeps whatever
			// the base constructor leaves, so the caller fills in the Unix attributes afterwards.
			UserInfo user = new UserInfo(cims, zone);
			user.m_importSource = source;
			user.m_importTime = timestamp;
			return user;
		}

		// Retrieve a user from AD
		internal static UserInfo Retrieve(Cims cims, Zone zone, SearchResult result)
		{
			UserInfo user = new UserInfo(cims, zone);
			// The DN is kept so that the duplicate checks in GetStatus can skip this same entry
			// when a search finds it.
			user.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
			// GetID throws ApplicationException when no byte[] objectGuid value is present, so
			// Retrieve fails for such entries instead of returning a user without an id.
			user.m_id = user.GetID(DirectoryEntryEx.GetProperties(result, "objectGuid"));
			// Unpack custom attribute
			CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
			user.m_name = GetStringFromProperty(cimsData["name"], null);
			// Missing uid or gid values default to -1, which GetStatus later reports as a
			// negative-ID conflict.
			user.m_uid = GetUnsignedIntFromProperty(cimsData["uid"], -1);
			user.m_shell = GetStringFromProperty(cimsData["shell"], null);
			user.m_homeDirectory = GetStringFromProperty(cimsData["home"], null);
			user.m_gid = GetUnsignedIntFromProperty(cimsData["gid"], -1);
			user.m_gecos = GetStringFromProperty(cimsData["gecos"], null);
			user.m_importSource = GetStringFromProperty(cimsData["src"], null);
			// A bad or missing timestamp is only logged; the user is still returned with whatever
			// import time it already had.
			try
			{
				user.m_importTime = GetDateTimeFromProperty(cimsData["ts"], DateTime.MinValue);
			}
			catch (ApplicationException ex)
			{
				Trace.Warning(string.Format("Time stamp is not defined for pending user '{0}' in zone '{1}' [Data='{2}']", user.m_name, zone, cimsData["ts"].Value as string), ex);
			}
			// The candidate can be stored two ways: "candidateId" as "guid@domain", or the older
			// "candidate" DN. Split with a limit of 2 keeps any further '@' in the domain part, so
			// "g@a@b" gives the GUID text "g" and the domain "a@b".
			bool v3CandidateFormat = false;
			string strCandidateId = GetStringFromProperty(cimsData["candidateId"], null);
			if (!string.IsNullOrEmpty(strCandidateId))
			{
				string[] items = strCandidateId.Split(new char[] { '@' }, 2);
				// Text without any '@' gives one item and falls through to the DN format below.
				if (items.Length == 2)
				{
					try
					{
						user.m_candidateGuid = new Guid(items[0]);
						user.m_candidateDomain = items[1];
						user.m_candidateDN = null;
						v3CandidateFormat = true;
					}
					catch (FormatException)
					{
						Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']", user.m_name, zone, items[0]);
					}
					catch (OverflowException)
					{
						Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']", user.m_name, zone, items[0]);
					}
				}
			}
			// This runs when candidateId is absent, has no '@', or holds an unparsable GUID. It
			// resets the GUID and domain so that the two formats are never set at once.
			if (!v3CandidateFormat)
			{
				user.m_candidateGuid = Guid.Empty;
				user.m_candidateDomain = null;
				user.m_candidateDN = GetStringFromProperty(cimsData["candidate"], null);
			}
			// A missing statusId reads as 0 and a missing status text as null.
			user.m_statusId = GetIntFromProperty(cimsData["statusId"], 0);
			user.m_statusDesc = GetStringFromProperty(cimsData["status"], null);
			return user;
		}

		// Retrieve a user stored in XML
		internal static UserInfo Retrieve(Cims cims, Zone zone, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
		{
			// No DN is set for XML users, so in GetStatus any directory match on name or uid
			// differs from m_dn and counts as another object.
			UserInfo user = new UserInfo(cims, zone);
			user.m_dn = null;
			// The id is taken from the node's first attribute, whatever that attribute is named.
			user.m_id = xmlNode.Attributes.Item(0).Value.ToString();
			// Name, uid, Gecos, Shell, HomeDirectory, PrimaryGroupID, ts, src, statusId and status
			// are required: a missing element throws NullReferenceException and bad numbers or
			// dates throw FormatException. Only candidateId and candidate are optional.
			user.m_name = xmlNode["Name"].InnerText;
			user.m_uid = long.Parse(xmlNode["uid"].InnerText);
			user.m_gecos = xmlNode["Gecos"].InnerText;
			user.m_shell = xmlNode["Shell"].InnerText;
			user.m_homeDirectory = xmlNode["HomeDirectory"].InnerText;
			user.m_gid = long.Parse(xmlNode["PrimaryGroupID"].InnerText);
			user.m_importTime = DateTime.Parse(xmlNode["ts"].InnerText);
			user.m_importSource = xmlNode["src"].InnerText;
			user.m_statusId = int.Parse(xmlNode["statusId"].InnerText);
			user.m_statusDesc = xmlNode["status"].InnerText;
			bool v3CandidateFormat = false;
			XmlElement xmlCandidateId = xmlNode["candidateId"];
			// Same two-format candidate parsing as the directory overload. An empty candidateId
			// element is treated as absent.
			if (xmlCandidateId != null && !string.IsNullOrEmpty(xmlCandidateId.InnerText))
			{
				string[] items = xmlCandidateId.InnerText.Split(new char[] { '@' }, 2);
				if (items.Length == 2)
				{
					try
					{
						user.m_candidateGuid = new Guid(items[0]);
						user.m_candidateDomain = items[1];
						user.m_candidateDN = null;
						v3CandidateFormat = true;
					}
					catch (FormatException)
					{
						Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']", user.m_name, zone, items[0]);
					}
					catch (OverflowException)
					{
						Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']", user.m_name, zone, items[0]);
					}
				}
			}
			if (!v3CandidateFormat)
			{
				user.m_candidateGuid = Guid.Empty;
				user.m_candidateDomain = null;
				XmlElement candidate = xmlNode["candidate"];
				user.m_candidateDN = (candidate == null) ? null : candidate.InnerText;
			}
			// The XML path is kept only when the caller stores pending XML; UpdateObject then
			// skips writing the legacy candidate DN.
			user.m_pendingXmlFilePath = isStorePendingXml ? storePendingXmlPath : null;
			return user;
		}
		#endregion

		#region implementation of virtual methods
		// Get object id from a cims directory entry
		private string GetID(ICollection propertyValues)
		{
			// The first byte[] value wins; an all-zero GUID is treated the same as no value and
			// raises an error.
			Guid id = Guid.Empty;
			foreach (var entry in propertyValues)
			{
				byte[] objectGuid = entry as byte[];
				if (objectGuid != null)
				{
					id = new Guid(objectGuid);
					break;
				}
			}
			if (id == Guid.Empty)
			{
				Trace.Error("Failed to access the objectGuid to retrieve pending user info.");
				throw new ApplicationException("Failed to access the object ID.");
			}
			return id.ToString();
		}

		// Check if candidate already has a unix profile in current zone
		private bool IsCandidateOnZone(IZone zone)
		{
			// Only the legacy DN format is checked here, so a candidate stored as guid@domain
			// always yields false.
			string candidateDN = m_candidateDN;
			if (candidateDN != null && candidateDN.Length > 0)
			{
				Connection conn = zone.Cims.GetConnection();
				DirectoryEntry candidateDE = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(conn, candidateDN), conn.UserName, conn.Password);
				IUser candidate = zone.Cims.GetUser(candidateDE);
				return zone.UserUnixProfileExists(candidate);
			}
			return false;
		}

		// Check if we can find the candidate
		private SearchResult FindCandidate(bool exactMatch, DirectoryEntry searchRoot)
		{
			// The gecos is tried as written and, when it holds two or more word runs, also joined
			// by '.', '_' and '-'. For example "Alpha Beta" adds "Alpha.Beta", "Alpha_Beta" and
			// "Alpha-Beta"; a single-word gecos adds only itself.
			List<string> queryList = new List<string>();
			if (!string.IsNullOrEmpty(this.Gecos))
			{
				queryList.Add(this.Gecos);
				MatchCollection matches = Regex.Matches(this.Gecos, @"\w+");
				if (matches.Count > 1)
				{
					List<string> items = new List<string>();
					foreach (Match match in matches)
					{
						items.Add(match.Value);
					}
					queryList.Add(string.Join(".", items.ToArray()));
					queryList.Add(string.Join("_", items.ToArray()));
					queryList.Add(string.Join("-", items.ToArray()));
				}
			}
			// Gecos-based filters are added before the name-based one, and each search stops at
			// its first hit, so a gecos match takes precedence over a name match.
			List<ISearchFilter> filters = new List<ISearchFilter>();
			if (queryList.Count > 0)
			{
				List<ISearchFilter> orFilters = new List<ISearchFilter>();
				foreach (var cn in queryList)
				{
					orFilters.Add(exactMatch ? SearchFilter.EqualityMatch("CN", cn) : SearchFilter.Contains("CN", cn));
					orFilters.Add(exactMatch ? SearchFilter.EqualityMatch("displayName", cn) : SearchFilter.Contains("displayName", cn));
					// In exact mode the UPN must begin with the whole query followed by '@'. In
					// loose mode any prefix matches, so "ab" also finds "abc@…".
					orFilters.Add(exactMatch ? SearchFilter.StartsWith("userPrincipalName", cn + "@") : SearchFilter.StartsWith("userPrincipalName", cn));
					orFilters.Add(exactMatch ? SearchFilter.EqualityMatch("sAMAccountName", cn) : SearchFilter.Contains("sAMAccountName", cn));
				}
				// Each OR group is ANDed with the AD user schema filter, so only user objects can
				// match.
				filters.Add(SearchFilter.And(ADUserSchema.GetSearchFilter(), SearchFilter.Or(orFilters.ToArray())));
			}
			if (!string.IsNullOrEmpty(this.Name))
			{
				List<ISearchFilter> orFilters = new List<ISearchFilter>();
				orFilters.Add(exactMatch ? SearchFilter.EqualityMatch("CN", this.Name) : SearchFilter.Contains("CN", this.Name));
				orFilters.Add(exactMatch ? SearchFilter.EqualityMatch("displayName", this.Name) : SearchFilter.Contains("displayName", this.Name));
				orFilters.Add(exactMatch ? SearchFilter.StartsWith("userPrincipalName", this.Name + "@") : SearchFilter.StartsWith("userPrincipalName", this.Name));
				orFilters.Add(exactMatch ? SearchFilter.EqualityMatch("sAMAccountName", this.Name) : SearchFilter.Contains("sAMAccountName", this.Name));
				filters.Add(SearchFilter.And(ADUserSchema.GetSearchFilter(), SearchFilter.Or(orFilters.ToArray())));
			}
			// With no search root, the connected server is searched first and the global catalog
			// is used as a fallback. With a root, only that root is searched and there is no
			// fallback. When neither gecos nor name is set, no filters exist and the result is
			// null.
			SearchResult result = null;
			if (searchRoot == null)
			{
				using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
				{
					searcher.PropertiesToLoad.Add("distinguishedName");
					searcher.PropertiesToLoad.Add("objectGUID");
					foreach (ISearchFilter filter in filters)
					{
						searcher.SearchFilter = filter;
						result = searcher.FindOne();
						if (result != null)
						{
							break;
						}
					}
				}
				// GC lookup failures are logged and leave the result null rather than failing the
				// caller. A NoGcException is logged only when it is flagged as the first one.
				if (result == null)
				{
					// No user on current server, let's go search global catalog
					DirectoryEntry globalCatalog = null;
					try
					{
						if (m_cims.Gc != null)
						{
							globalCatalog = DirectoryServices.GetGCDirectoryEntry(m_cims.Gc);
						}
						else
						{
							globalCatalog = DirectoryServices.GetGCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password);
						}
						using (DirectorySearcherEx searcher = new DirectorySearcherEx(globalCatalog))
						{
							searcher.PropertiesToLoad.Add("distinguishedName");
							searcher.PropertiesToLoad.Add("objectGUID");
							foreach (ISearchFilter filter in filters)
							{
								searcher.SearchFilter = filter;
								result = searcher.FindOne();
								if (result != null)
								{
									break;
								}
							}
						}
					}
					catch (NoGcException gcEx)
					{
						if (gcEx.IsFirstException)
						{
							Trace.Warning("GC is not available when searching for import candidate: {0}", gcEx.Message);
						}
					}
					catch (COMException ex) 
                    {
						Trace.Warning("GC is not available when searching for import candidate", ex);
					}
					catch (ApplicationException ex)
					{
						Trace.Warning("GC is not available when searching for import candidate", ex);
					}
					finally
					{
						// Always make sure that globalCatalog is disposed
						if (globalCatalog != null)
						{
							globalCatalog.Dispose();
						}
					}
				}
			}
			else
			{
				using (DirectorySearcherEx searcher = new DirectorySearcherEx(searchRoot))
				{
					searcher.PropertiesToLoad.Add("distinguishedName");
					searcher.PropertiesToLoad.Add("objectGUID");
					foreach (ISearchFilter filter in filters)
					{
						searcher.SearchFilter = filter;
						result = searcher.FindOne();
						if (result != null)
						{
							break;
						}
					}
				}
			}
			return result;
		}

		// Get ID of a user
		protected override string GetID(DirectoryEntry de)
		{
			return this.GetID(DirectoryEntryEx.GetProperties(de, "objectGuid"));
		}

		// Find the AD candidate for the pending user.
		protected override SearchResult FindCandidate(DirectoryEntry searchRoot)
		{
			SearchResult result = null;
			// Exact matching is always tried first; the looser Contains/prefix search runs only
			// when exact finds nothing and the registry setting allows it.
			if (Registry.IsExactMatchOnly)
			{
				result = FindCandidate(true, searchRoot);
			}
			else
			{
				result = FindCandidate(true, searchRoot);
				if (result == null)
				{
					result = FindCandidate(false, searchRoot);
				}
			}
			return result;
		}

		// Get the user status.
		protected override void GetStatus(Zone zone, DirectoryEntry searchRoot, out StatusType status, out string statusDesc)
		{
			// Each check runs only while the status is at or below Warning, so the first Conflict
			// skips most later checks. This relies on Unknown ordering at or below Warning and
			// Conflict above it. Messages pile up across the checks that run.
			StatusType newStatus = StatusType.Unknown;
			List<string> messages = new List<string>();
			try
			{
				// Check whether the user login name length exceed 64 charactors
				if (newStatus <= StatusType.Warning)
				{
					// A null Name throws here; the outer catch turns that into a Conflict.
					if (this.Name.Length > 64)
					{
						newStatus = StatusType.Conflict;
						messages.Add("The length of name cannot exceed 64 characters.");
					}
				}
				// Check whether the UID is a negative value
				if (newStatus <= StatusType.Warning)
				{
					if (this.UserId < 0)
					{
						newStatus = StatusType.Conflict;
						messages.Add(string.Format("Invalid UID:{0}. UID cannot be negative", this.UserId));
					}
				}
				// Check whether the primary GID is a negative value
				if (newStatus <= StatusType.Warning)
				{
					if (this.GroupId < 0)
					{
						newStatus = StatusType.Conflict;
						messages.Add(string.Format("Invalid GID:{0}. Primary group GID cannot be negative.", this.GroupId));
					}
				}

				// Check whether the user login name conflicts
				if (newStatus <= StatusType.Warning)
				{
					bool exists = false;
					try
					{
						// An ApplicationException from the lookup, for example when several
						// profiles share the name, is counted as a clash.
						exists = null != zone.GetUserUnixProfileByName(this.Name);
					}
					catch (ApplicationException ex)
					{
						Trace.Warning("Duplicated user name found", ex);
						exists = true;
					}
					if (exists)
					{
						newStatus = StatusType.Conflict;
						messages.Add(string.Format("There is another AD User with the Unix Login Name:'{0}' in this Zone.", this.Name));
					}
				}
				// Check whether the common name conflicts
				if (newStatus <= StatusType.Conflict)
				{
					// This check uses "<= Conflict", so it still runs after an earlier conflict
					// and can add a second message. It searches only the direct children of the
					// users container, and any result whose DN differs from this entry counts.
					using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()))
					{
						searcher.SearchScope = SearchScope.OneLevel;
						searcher.SearchFilter = SearchFilter.EqualityMatch("name", this.Name);
						bool exists = false;
						using (SearchResultCollection results = searcher.FindAll())
						{
							foreach (SearchResult result in results)
							{
								string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
								// Once exists is true it stays true and the loop stops.
								exists = exists || (dn != this.m_dn);
								if (exists)
									break;
							}
						}
						if (exists)
						{
							// Conflict if there is another object that has the same name
							newStatus = StatusType.Conflict;
							messages.Add("There is another object using the same common name.");
						}
					}
				}
				// Check whether the uid conflicts
				if (newStatus <= StatusType.Warning)
				{
					bool exists = false;
					IUserUnixProfile uidProfile = null;
					try
					{
						uidProfile = zone.GetUserUnixProfileByUid(this.UserId);
						exists = (uidProfile != null);
					}
					catch (ApplicationException ex)
					{
						Trace.Warning("Duplicated uid found", ex);
						exists = true;
					}
					if (exists)
					{
						// A uid clash is only a Warning. It does not block import the way a name
						// clash does, and an orphaned owner of that uid gets a different message.
						newStatus = StatusType.Warning;
						bool bIsOrphan = false;
						if (null != uidProfile)
						{
							 bIsOrphan = uidProfile.IsOrphan;
						}
						if (bIsOrphan)
						{
							messages.Add(string.Format("User with UID:{0} already exists in Active Directory as an Orphan.", this.UserId));
						}
						else
						{
							messages.Add(string.Format("User with UID:{0} already exists in Active Directory.", this.UserId));
						}
					}
				}
				// Check whether the gid has a corresponding group
				IGroupUnixProfile groupPrfile = null;
				// This uses strict "<", so the GID check is skipped as soon as any Warning has
				// been raised, for example by the uid clash above.
				if (newStatus < StatusType.Warning)
				{
					try
					{
						groupPrfile = zone.GetGroupUnixProfileByGid(this.GroupId);
					}
					catch (ApplicationException ex)
					{
						Trace.Warning("Error getting group profile", ex);
					}
					if (groupPrfile == null)
					{
						newStatus = StatusType.Warning;
						messages.Add("No group with the corresponding GID found in Active Directory.");
					}
				}
				// Check whether the candidate already has a unix profile in the zone
				if (newStatus <= StatusType.Warning)
				{
					if (IsCandidateOnZone(zone))
					{
						newStatus = StatusType.Warning;
						messages.Add("The candidate already has a Unix profile on this zone.");
					}
				}
				// Check whether the candidate exists in AD
				if (newStatus <= StatusType.Warning)
				{
					// A candidate counts as missing only when neither the guid@domain pair nor the
					// legacy DN is present.
					if (m_candidateGuid == Guid.Empty || string.IsNullOrEmpty(m_candidateDomain))
					{
						if (string.IsNullOrEmpty(m_candidateDN))
						{
							newStatus = StatusType.Warning;
							messages.Add("No import candidate found.");
						}
					}
				}
				// Check whether the uid conflicts with other pending import
				if (newStatus <= StatusType.Warning)
				{
					using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
					{
						searcher.SearchScope = SearchScope.Subtree;
						// The filter expects "key:value" entries in keywords; uid 1005 is matched
						// as "uid:1005" against other pending users anywhere under the zone.
						searcher.SearchFilter = SearchFilter.And(UserInfoSchema.GetSearchFilter(), SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "uid", this.UserId)));
						bool exists = false;
						using (SearchResultCollection results = searcher.FindAll())
						{
							foreach (SearchResult result in results)
							{
								string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
								exists = exists || (dn != this.m_dn);
								if (exists)
									break;
							}
						}
						if (exists)
						{
							newStatus = StatusType.Warning;
							messages.Add("There is another pending imported user using the same UID.");
						}
					}
				}
				// Check whether the name conflicts with other pending import
				if (newStatus <= StatusType.Warning)
				{
					using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
					{
						searcher.SearchScope = SearchScope.Subtree;
						// Same "key:value" match as above, here "name:<user name>", again
						// excluding this entry by DN.
						searcher.SearchFilter = SearchFilter.And(UserInfoSchema.GetSearchFilter(), SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "name", this.Name)));
						bool exists = false;
						using (SearchResultCollection results = searcher.FindAll())
						{
							foreach (SearchResult result in results)
							{
								string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
								exists = exists || (dn != this.m_dn);
								if (exists)
									break;
							}
						}
						if (exists)
						{
							newStatus = StatusType.Warning;
							messages.Add("There is another pending imported user using the same user name.");
						}
					}
				}
			}
			catch(Exception ex)
			{
				// Termination exceptions from the worker thread are passed on; any other failure
				// is logged and reported as a conflict, so the user is not marked ready to import.
				WorkerThread.RethrowTerminationException(ex);
				Trace.Error("Failed checking status of a pending imported user", ex);
				newStatus = StatusType.Conflict;
				messages.Add("Failed to check the status of this user.");
			}
			finally
			{
				// Assigned in finally, so the out values are set even when a termination exception
				// is rethrown. A status still at Unknown means no check fired and becomes Ready,
				// and messages are joined with newlines.
				status = (newStatus == StatusType.Unknown) ? StatusType.Ready : newStatus;
				statusDesc = (messages.Count == 0) ? "Ready to import." : string.Join("\n", messages.ToArray());
			}
		}

		// Add a directory entry to store the pending user
		protected override DirectoryEntry CreateNewDirectoryEntry()
		{
			// The entry is created under the zone's users container with a generated name and is
			// not committed here. The displayName marker labels it as pending, and ImportObject
			// later swaps it for the user marker.
			string name = DirectoryServices.GetCNFromName(UserInfoSchema.GetNewName());
			DirectoryEntry de = m_zone.GetUsersContainer().Children.Add(name, "serviceConnectionPoint");
			DirectoryEntryEx.GetProperties(de, "displayName").Value = "$CimsPendingUserVersion2"; 
			return de;
		}

		// Update a directory entry to store the pending user
		protected override void UpdateObject(DirectoryEntry de, bool isDirty)
		{
			// All fields are rewritten as strings into the existing keywords data, so keys not set
			// here are kept.
			CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
			cimsData["name"].Value = m_name;
			cimsData["uid"].Value = m_uid.ToString();
			cimsData["shell"].Value = m_shell;
			cimsData["home"].Value = m_homeDirectory;
			cimsData["gid"].Value = m_gid.ToString();
			cimsData["gecos"].Value = m_gecos;
			cimsData["src"].Value = m_importSource;
			cimsData["ts"].Value = m_importTime.ToString();
			cimsData["statusId"].Value = m_statusId.ToString();
			cimsData["status"].Value = m_statusDesc;
			// Only one candidate format is kept. When the guid@domain pair is complete, any legacy
			// DN key is removed; otherwise candidateId is removed.
			if (m_candidateGuid != Guid.Empty && !string.IsNullOrEmpty(m_candidateDomain))
			{
				cimsData["candidateId"].Value = string.Format("{0}@{1}", m_candidateGuid.ToString(), m_candidateDomain);
				if (cimsData.Contains("candidate"))
				{
					cimsData.Remove("candidate");
				}
			}
			else
			{
				if (cimsData.Contains("candidateId"))
				{
					cimsData.Remove("candidateId");
				}
				// The legacy DN is written only when no pending XML path is recorded; otherwise
				// the existing "candidate" key is left as it is.
				if (m_pendingXmlFilePath == null || m_pendingXmlFilePath.Length == 0)
				{
					cimsData["candidate"].Value = m_candidateDN;
				}
			}
			// SetProperty takes isDirty by ref, and the entry is committed only when it ends up
			// true.
			ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);
			if (isDirty)
			{
				DirectoryEntryEx.CommitChanges(de);
			}
		}

		// Trigger import of this user
		protected override void ImportObject(DirectoryEntry de, IUser user, bool isDirty)
		{
			// The entry is renamed to the Unix name when its Name differs. The 64-character limit
			// matches the one in GetStatus, and here it throws instead of reporting.
			if (!object.Equals(DirectoryEntryEx.GetProperties(de, "Name").Value, this.m_name))
			{
				if (m_name.Length > 64)
				{
					throw new ArgumentException(string.Format("The length of name {0} exceed 64 characters already.", this.Name));
				}
				string name = DirectoryServices.GetCNFromName(this.m_name);
				de.Rename(name);

			}
			// Switching the displayName marker from the pending value to the user value is what
			// turns this entry into a user profile.
			ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "displayName"), "$CimsUserVersion2", ref isDirty);
			CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
			// The pending-only keys are cleared, while uid, shell, home and gid stay as the
			// profile's Unix data.
			cimsData["name"].Clear();
			cimsData["gecos"].Clear();
			cimsData["src"].Clear();
			cimsData["ts"].Clear();
			cimsData["candidate"].Clear();
			cimsData["candidateId"].Clear();
			cimsData["statusId"].Clear();
			cimsData["status"].Clear();
			DirectoryEntry userEntry = user.GetDirectoryEntry();
			if (userEntry == null)
			{
				throw new ApplicationException(string.Format("AD candidate object {0} is missing when importing {1}", user.ADsPath, this.m_name));
			}
			// parentLink ties the profile to the candidate AD user, and unix_enabled is stored as
			// the text of true.
			cimsData["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(userEntry);
			cimsData["unix_enabled"].Value = true.ToString();

			string serverCD = DirectoryServices.GetServer(de);
			string serverP = DirectoryServices.GetServer(userEntry);
			Connection connCD = m_cims.GetConnection(serverCD);
			Connection connP = m_cims.GetConnection(serverP);
			// The forest test uses a connection for each entry's server. When the user lives in
			// another forest, the foreign flag and its UPN are stored as well.
			bool isForeign = DirectoryServices.IsOnDifferentForest(serverCD, connCD, serverP, connP);
			if (isForeign)
			{
				cimsData["foreign"].Value = isForeign.ToString();
				cimsData["upn"].Value = CimsDataObject.GetUpn(userEntry);
			}
			// A positive alt index means another profile already uses this name for the same user.
			// A fresh GUID is stored along with the index as plain decimal text.
			int nAltIndex = m_cims.GetAvailableAltIndex(m_zone, this.m_name, CimsDataObject.GetDirectoryObjectIdentifier(userEntry));
			if (nAltIndex > 0)
			{
				cimsData["altGuid"].Value = Guid.NewGuid().ToString();
				cimsData["altIndex"].Value = nAltIndex.ToString("D");
			}

			ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);
			if (isDirty)
			{
				DirectoryEntryEx.CommitChanges(de);
			}
			// Update managedBy
			if (!isForeign && m_zone.Schema == ZoneSchema.Dynamic_Schema_2_0)
			{
				string ePDN = DirectoryEntryEx.GetProperties(userEntry, "distinguishedName").Value as string;
				ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "managedBy"), ePDN, ref isDirty);
				if (isDirty)
				{
					try
					{
						DirectoryEntryEx.CommitChanges(de);
					}
					catch (COMException ex)
					{
						if (ex.ErrorCode == unchecked((int)0x8007202F))
						{
                            // The managed by object might not be in the zone, error code is "A constraint violation occurred"
                            Trace.Warning("ManagedBy is not set for {0} : {1}", de.Path, ex);
							// Clear this property as it is already set with the error
							DirectoryEntryEx.GetProperties(de, "managedBy").Clear();
						}
						else
						{
							throw;
						}
					}
				}
			}
		}
		#endregion
	}

	// Group infos for new DALRIVIK API
	[ComVisible(true), ClassInterface(ClassInterfaceType.None), CLSCompliant(false)]
	public class GroupInfos : ObjectCollection<IGroupInfo>, IGroupInfosImportXml
	{
		#region constructors and factories
		// Constructor
		internal GroupInfos(Cims cims, Zone zone)
		{
			// Every search and retrieval below uses these two values, so both must be set before
			// the collection is used.
			m_cims = cims;
			m_zone = zone;
		}
		#endregion

		#region implementation of virtual methods
		// Retrieve the searcher to search for groups
		protected override DirectorySearcherEx GetSearcher()
		{
			// The schema helper decides the search base and settings from the zone; this class
			// adds nothing to them.
			return GroupInfoSchema.GetSearcher(m_zone);
		}

		// Retrieve the filter to search for a specified group
		protected override ISearchFilter GetSearchFilter(string id)
		{
			return GroupInfoSchema.GetSearchFilter(id);
		}

		// Retrieve a group from an AD search
		protected override IGroupInfo RetrieveInstance(SearchResult result)
		{
			// Each search hit is turned into a GroupInfo with the same cims and zone as the
			// collection.
			return GroupInfo.Retrieve(m_cims, m_zone, result);
		}

		// Retrieve a group from a XmlNode
		protected override IGroupInfo RetrieveInstance(XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
		{
			// The pending-XML flag and path go straight to GroupInfo, as UserInfo does with its
			// own XML overload.
			return GroupInfo.Retrieve(m_cims, m_zone, xmlNode, isStorePendingXml, storePendingXmlPath);
		}
		#endregion

		#region some IGroupInfos methods to help managed code better


		// Provide GetEnumerator() to managed
		IEnumerator IGroupInfos.GetEnumerator()
		{
			// The explicit interface member forwards to the non-generic IEnumerable enumerator, so
			// COM and managed callers see the same items.
			return ((IEnumerable)this).GetEnumerator();
		}
		#endregion
		#region fields
		private readonly Cims m_cims;										// The cims instance
		private readonly Zone m_zone;										// The zone instance
		#endregion
	}
}
