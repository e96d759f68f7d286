/*
 * Enumerates the effective members of a directory group by expanding nested security groups and
 * foreign security principals, and answers whether a given principal belongs to a group. The
 * public entry points find the group by entry, DN, name@domain or SID, consult the shared
 * group-info cache and this instance's member cache, and otherwise fall through to
 * InternalGetMembers, which yields principals lazily. That method expands the group either through
 * an attribute-scoped query over "member" or by walking member DNs, and both routes queue foreign
 * SIDs for one batch resolve after the direct members. Skip sets, a per-call recursion path and
 * the principal cache prevent repeated or circular lookups. Subclasses supply the principal
 * filter, their required attributes and the factories that build T.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
	/// <summary>
	/// The subclass decides which directory objects count as members, through Filter and the
	/// CreatePrincipal/TryCreatePrincipal factories, while this base class owns traversal and
	/// caching. An instance keeps its member cache and skip sets across calls, so what one call
	/// learns changes how later calls on the same instance run.
	/// </summary>
	internal abstract class GroupMemberSearcher<T> where T:PrincipalInfo
	{
		/// <summary>
		/// This filter is OR-ed into the attribute-scoped member query and AND-ed with
		/// primaryGroupID in the primary-group search, so it should match only objects that can
		/// become a T.
		/// </summary>
		protected abstract ISearchFilter Filter { get; }
		/// <summary>
		/// These names are merged into both lazily built member attribute arrays, and they are the
		/// only attributes loaded by SearchPrimaryGroupId, so they must include objectSid for that
		/// search to yield anything.
		/// </summary>
		protected abstract string[] GetReuiredAttributes();
		protected abstract T CreatePrincipal(SearchResult result);
		/// <summary>
		/// A false result makes the caller add the member's DN or SID to a skip set, so an object
		/// that is not a T is not fetched again by this instance.
		/// </summary>
		protected abstract bool TryCreatePrincipal(SearchResult result, out T item);
		protected abstract bool TryCreatePrincipal(DirectoryEntry entry, out T user);

		/// <summary>
		/// A null adCache or tokenGroups is replaced by an empty instance. The member cache and
		/// both skip sets always start empty for each searcher. isTokenGroupsCached switches the
		/// IsMemberOf family to a lookup in tokenGroups instead of expanding members.
		/// </summary>
		protected GroupMemberSearcher(Session session, EffectiveUserSearcher.Cache cache, PrincipalCache<T> adCache, bool isTokenGroupsCached, HashSet<SecurityIdentifier> tokenGroups)
		{
			m_session = session;
			m_cache = cache;
			m_members = new GroupMemberCache();
			m_adCache = adCache ?? new PrincipalCache<T>();
			m_isTokenGroupsCached = isTokenGroupsCached;
			m_tokenGroups = tokenGroups ?? new HashSet<SecurityIdentifier>();
			// DNs are compared case-insensitively here, as in RecursiveGroups and
			// GroupMemberCache, so a DN that differs only in letter case still matches.
			m_dnToSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			m_sidToSkip = new HashSet<SecurityIdentifier>();
		}

		/// <summary>
		/// Properties for group searching
		/// </summary>
		protected string[] GroupSearchResultAttributes
		{
			get
			{
				// A new array is built on each read, so a caller that changes it affects nothing
				// else.
				return new string[] { "groupType", "objectSid" };
			}
		}
		protected string[] GroupDirectoryEntryAttributes
		{
			get
			{
				// InternalGetMembers reads objectSid, sAMAccountName, groupType and member, and
				// SearchPrimaryGroupId reads primaryGroupToken, so a group entry must have these
				// loaded before it is expanded.
				return new string[] { "groupType", "objectSid", "sAMAccountName", "member", "primaryGroupToken" };
			}
		}

		/// <summary>
		/// Properties for group member searching
		/// </summary>
		protected string[] GroupMemberSearchResultAttributes
		{
			get
			{
				// The array is built on first read and then reused. The case-insensitive set
				// removes duplicates: if GetReuiredAttributes returns objectSid and mail, the
				// result holds objectClass, objectSid, groupType and mail, four names.
				if (m_groupMemberSearchResultAttributes == null)
				{
					HashSet<string> attrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					attrs.Add("objectClass");
					attrs.Add("objectSid");
					foreach (string attr in GroupSearchResultAttributes)
					{
						attrs.Add(attr);
					}
					foreach (string attr in GetReuiredAttributes())
					{
						attrs.Add(attr);
					}
					m_groupMemberSearchResultAttributes = attrs.ToArray();
				}

				return m_groupMemberSearchResultAttributes;
			}
		}
		protected string[] GroupMemberDirectoryEntryAttributes
		{
			get
			{
				// Same construction as above, but it starts from the group entry attributes, so a
				// member fetched with this list can be handed straight to InternalGetMembers if it
				// turns out to be a nested group.
				if (m_groupMemberDirectoryEntryAttributes == null)
				{
					HashSet<string> attrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					attrs.Add("objectClass");
					attrs.Add("objectSid");
					foreach (string attr in GroupDirectoryEntryAttributes)
					{
						attrs.Add(attr);
					}
					foreach (string attr in GetReuiredAttributes())
					{
						attrs.Add(attr);
					}
					m_groupMemberDirectoryEntryAttributes = attrs.ToArray();
				}

				return m_groupMemberDirectoryEntryAttributes;
			}
		}

		/// <summary>
		/// Get the groups' members. This returns all members of type T. Result items must be unique per Sid.
		/// </summary>
		public IEnumerable<T> GetMembers(DirectoryEntry groupEntry)
		{
			// The member cache is keyed by the DN taken from the LDAP path. A hit answers without
			// any directory query.
			string tmpDn = DirectoryServices.GetDNFromLdapPath(groupEntry.Path);
			// Check group cache first
			HashSet<SecurityIdentifier> memberSids;
			if (m_members.TryGetValueByDn(tmpDn, out memberSids))
			{
				// ConvertToPrincpals yields only SIDs that are present in m_adCache, so a cached
				// set can yield fewer principals than it holds SIDs.
				return ConvertToPrincpals(memberSids);
			}

			// The group's attributes are reloaded so the properties that InternalGetMembers and
			// SearchPrimaryGroupId read are present on this entry.
			groupEntry.RefreshCache(GroupDirectoryEntryAttributes);
			// Each top-level call gets a fresh recursion path. Because InternalGetMembers is an
			// iterator, nothing is queried and nothing is cached until the caller enumerates the
			// result, and the member set is stored only when the enumeration runs to the end.
			return InternalGetMembers(new RecursiveGroups(), groupEntry);
		}

		public IEnumerable<T> GetMembersByDn(string dn, string computerDomain)
		{
			GroupInfo tmpGroupInfo;
			DirectoryEntry tmpEntry = null;

			// check cache first
			if (!m_cache.AdGroups.TryGetValue(dn, out tmpGroupInfo))
			{
				// The entry fetched on a group-info miss is kept in tmpEntry and reused below. On
				// a hit, tmpEntry stays null and is fetched only if the member cache also misses.
				tmpEntry = m_session.GetDirectoryEntry(dn, GroupDirectoryEntryAttributes);
				tmpGroupInfo = GroupInfo.Create(tmpEntry);
				// A null GroupInfo means the object is not handled as a group, so the result is
				// empty and nothing is cached.
				if (tmpGroupInfo == null)
				{
					return Enumerable.Empty<T>();
				}
				m_cache.AdGroups.Add(tmpGroupInfo);
			}

			// if it is a local group for another domain return empty
			if (!string.IsNullOrEmpty(computerDomain)
				&& ((tmpGroupInfo.Type & GroupType.GroupScope.DomainLocal) != 0)
				&& !computerDomain.Equals(DirectoryServices.GetDomainNameFromDN(tmpGroupInfo.Dn), System.StringComparison.CurrentCultureIgnoreCase))
			{
				// A domain-local group is expanded only when computerDomain is empty or matches,
				// ignoring case, the domain name derived from the group's DN. Otherwise the group
				// yields no members at all.
				return Enumerable.Empty<T>();
			}

			// Check group cache
			HashSet<SecurityIdentifier> memberSids;
			// The member cache is checked only after the scope test, so a cached set is never
			// returned for a domain-local group of another domain.
			if (m_members.TryGetValueByDn(dn, out memberSids))
			{
				return ConvertToPrincpals(memberSids);
			}

			if (tmpEntry == null)
			{
				tmpEntry = m_session.GetDirectoryEntry(dn, GroupDirectoryEntryAttributes);
			}
			return InternalGetMembers(new RecursiveGroups(), tmpEntry);
		}

		public IEnumerable<T> GetMembersByNameAtDomain(string nameAtDomain, string computerDomain)
		{
			GroupInfo tmpGroupInfo;
			DirectoryEntry tmpEntry = null;

			// check cache first
			if (!m_cache.AdGroups.TryGetValueByNameAtDomain(nameAtDomain, out tmpGroupInfo))
			{
				string dn;
				string[] partStrs = nameAtDomain.Split(new char[] { '@' }, 2);
				if (partStrs.Length >= 2)
				{
					Domain domain = m_session.GetDomain(partStrs[1]);
					DirectorySearcherEx tmpSearcher = new DirectorySearcherEx(m_session, domain);
					tmpSearcher.SearchScope = SearchScope.Subtree;
					tmpSearcher.SearchFilter = SearchFilter.And(
						SearchFilter.EqualityMatch("sAMAccountName", partStrs[0]),
						SearchFilter.EqualityMatch("objectCategory", "group"));
					// The search covers the whole named domain and matches sAMAccountName among
					// group objects. FindOne takes the first hit, and no hit raises an exception
					// rather than returning an empty result.
					SearchResult entry = tmpSearcher.FindOne();
					if (entry == null)
						throw new System.ApplicationException(string.Format("Cannot find the group {0}", nameAtDomain));
					else
					{
						dn = DirectoryServices.GetDNFromLdapPath(entry.Path);
					}
				}
				else
				{
					throw new System.ApplicationException(string.Format("Invalid group {0}", nameAtDomain));
				}
				tmpEntry = m_session.GetDirectoryEntry(dn, GroupDirectoryEntryAttributes);
				tmpGroupInfo = GroupInfo.Create(tmpEntry);
				if (tmpGroupInfo == null)
				{
					return Enumerable.Empty<T>();
				}
				m_cache.AdGroups.Add(tmpGroupInfo);
			}

			// if it is a local group for another domain return empty
			if (!string.IsNullOrEmpty(computerDomain)
				&& ((tmpGroupInfo.Type & GroupType.GroupScope.DomainLocal) != 0)
				&& !computerDomain.Equals(DirectoryServices.GetDomainNameFromDN(tmpGroupInfo.Dn), System.StringComparison.CurrentCultureIgnoreCase))
			{
				return Enumerable.Empty<T>();
			}

			// Check group cache
			HashSet<SecurityIdentifier> memberSids;
			// The member cache stores this key as sAMAccountName@domain-from-DN, built in
			// InternalGetMembers. A hit needs the caller's string to equal that key, ignoring
			// case; a miss simply expands the group again.
			if (m_members.TryGetValueByNameAtDomain(nameAtDomain, out memberSids))
			{
				return ConvertToPrincpals(memberSids);
			}

			if (tmpEntry == null)
			{
				// When the group info came from the cache, the entry is fetched by its cached DN.
				tmpEntry = m_session.GetDirectoryEntry(tmpGroupInfo.Dn, GroupDirectoryEntryAttributes);
			}
			return InternalGetMembers(new RecursiveGroups(), tmpEntry);
		}

		public IEnumerable<T> GetMembersBySid(SecurityIdentifier sid, string computerDomain)
		{
			GroupInfo tmpGroupInfo;
			DirectoryEntry tmpEntry = null;
			// check cache first
			if (!m_cache.AdGroups.TryGetValue(sid, out tmpGroupInfo))
			{
				// A SID that cannot be found raises an exception, while a found object that
				// GroupInfo.Create rejects gives an empty result.
				SearchResult entry = m_session.SearchBySid(sid, null);
				if (entry == null)
					throw new System.ApplicationException(string.Format("Cannot find the sid {0}", sid));
				string dn = DirectoryServices.GetDNFromLdapPath(entry.Path);
				tmpEntry = m_session.GetDirectoryEntry(dn, GroupDirectoryEntryAttributes);
				tmpGroupInfo = GroupInfo.Create(tmpEntry);
				if (tmpGroupInfo == null)
				{
					return Enumerable.Empty<T>();
				}
				m_cache.AdGroups.Add(tmpGroupInfo);
			}

			// if it is a local group for another domain return empty
			if (!string.IsNullOrEmpty(computerDomain)
				&& ((tmpGroupInfo.Type & GroupType.GroupScope.DomainLocal) != 0)
				&& !computerDomain.Equals(DirectoryServices.GetDomainNameFromDN(tmpGroupInfo.Dn), System.StringComparison.CurrentCultureIgnoreCase))
			{
				return Enumerable.Empty<T>();
			}

			// Check group cache
			HashSet<SecurityIdentifier> memberSids;
			if (m_members.TryGetValueBySid(sid, out memberSids))
			{
				return ConvertToPrincpals(memberSids);
			}

			if (tmpEntry == null)
			{
				tmpEntry = m_session.GetDirectoryEntry(tmpGroupInfo.Dn, GroupDirectoryEntryAttributes);
			}
			return InternalGetMembers(new RecursiveGroups(), tmpEntry);
		}

		/// <summary>
		/// When token groups are cached, the answer depends only on whether this group's SID is in
		/// the token-group set; the member argument is not consulted.
		/// </summary>
		public bool IsMemberOf(DirectoryEntry groupEntry, T member)
		{
			// Check whether any item in token-groups is the same with the given group    
			if (m_isTokenGroupsCached)
			{
				return CheckTokenGroups(groupEntry);
			}

			// Check group cache first
			string tmpDn = DirectoryServices.GetDNFromLdapPath(groupEntry.Path);
			HashSet<SecurityIdentifier> memberSids;
			if (!m_members.TryGetValueByDn(tmpDn, out memberSids))
			{
				foreach (T principal in GetMembers(groupEntry))
				{
					;/* Just wanted to have a state where the members are cached */
				}
				// The second lookup reads the set that the drained enumeration just stored. If
				// expansion ended early, for example because GroupInfo.Create returned null,
				// memberSids stays null and the result is false.
				m_members.TryGetValueByDn(tmpDn, out memberSids);
			}

			// The set holds every principal reached through nested groups, so indirect membership
			// counts.
			return memberSids != null && memberSids.Contains(member.Sid);
		}

		/// <summary>
		/// Unlike IsMemberOf, the domain-local scope test runs before the token-group shortcut, so
		/// a domain-local group of another domain yields false even if the token groups contain it.
		/// </summary>
		public bool IsMemberOfByDn(string groupDn, T member, string computerDomain)
		{
			GroupInfo tmpGroupInfo;
			if (!m_cache.AdGroups.TryGetValue(groupDn, out tmpGroupInfo))
			{
				DirectoryEntry tmpEntry = m_session.GetDirectoryEntry(groupDn, GroupDirectoryEntryAttributes);
				tmpGroupInfo = GroupInfo.Create(tmpEntry);
				if (tmpGroupInfo == null)
				{
					return false;
				}
				m_cache.AdGroups.Add(tmpGroupInfo);
			}

			// if it is a local group for another domain return empty
			if (!string.IsNullOrEmpty(computerDomain)
				&& ((tmpGroupInfo.Type & GroupType.GroupScope.DomainLocal) != 0)
				&& !computerDomain.Equals(DirectoryServices.GetDomainNameFromDN(tmpGroupInfo.Dn), System.StringComparison.CurrentCultureIgnoreCase))
			{
				return false;
			}

			// Check whether any item in token-groups is the same with the given group
			if (m_isTokenGroupsCached)
			{
				// This fetches the group entry again to read its SID, and a directory error makes
				// the answer false rather than throwing.
				return CheckTokenGroupsByDn(groupDn);
			}

			HashSet<SecurityIdentifier> memberSids;
			if (!m_members.TryGetValueByDn(groupDn, out memberSids))
			{
				foreach (T principal in GetMembersByDn(groupDn, computerDomain))
				{
					;/* Just wanted to have a state where the members are cached */
				}
                // GetMembersByDn repeats the scope test with the same computerDomain. It passes
                // because the same test just passed here, so draining it fills the member cache
                // under groupDn.
                m_members.TryGetValueByDn(groupDn, out memberSids);
			}

			return memberSids != null && memberSids.Contains(member.Sid);
		}

		public bool IsMemberOfByNameAtDomain(string nameAtDomain, T member, string computerDomain)
		{
			GroupInfo tmpGroupInfo;
			if (!m_cache.AdGroups.TryGetValueByNameAtDomain(nameAtDomain, out tmpGroupInfo))
			{
				string dn;
				string[] partStrs = nameAtDomain.Split(new char[] { '@' }, 2);
				if (partStrs.Length >= 2)
				{
					Domain domain = m_session.GetDomain(partStrs[1]);
					DirectorySearcherEx tmpSearcher = new DirectorySearcherEx(m_session, domain);
					tmpSearcher.SearchScope = SearchScope.Subtree;
					tmpSearcher.SearchFilter = SearchFilter.And(
						SearchFilter.EqualityMatch("sAMAccountName", partStrs[0]),
						SearchFilter.EqualityMatch("objectCategory", "group"));
					SearchResult item = tmpSearcher.FindOne();
					if (item == null)
						throw new System.ApplicationException(string.Format("Cannot find the group {0}", nameAtDomain));
					else
					{
						dn = DirectoryServices.GetDNFromLdapPath(item.Path);
					}
				}
				else
				{
					throw new System.ApplicationException(string.Format("Invalid group {0}", nameAtDomain));
				}
				DirectoryEntry tmpEntry = m_session.GetDirectoryEntry(dn, GroupDirectoryEntryAttributes);
				tmpGroupInfo = GroupInfo.Create(tmpEntry);
				if (tmpGroupInfo == null)
				{
					return false;
				}
				m_cache.AdGroups.Add(tmpGroupInfo);
			}
			
			// if it is a local group for another domain return empty
			if (!string.IsNullOrEmpty(computerDomain)
				&& ((tmpGroupInfo.Type & GroupType.GroupScope.DomainLocal) != 0)
				&& !computerDomain.Equals(DirectoryServices.GetDomainNameFromDN(tmpGroupInfo.Dn), System.StringComparison.CurrentCultureIgnoreCase))
			{
				return false;
			}

			// Check whether any item in token-groups is the same with the given group
			if (m_isTokenGroupsCached)
			{
				// The name is searched again inside CheckTokenGroupsByNameAtDomain to obtain the
				// SID, even when the group info was cached.
				return CheckTokenGroupsByNameAtDomain(nameAtDomain);
			}

			HashSet<SecurityIdentifier> memberSids;
			// The member cache is read by the group's DN, not by the name string, so a set stored
			// by any earlier expansion of this group is found whatever name form the caller used.
			if (!m_members.TryGetValueByDn(tmpGroupInfo.Dn, out memberSids))
			{
				foreach (T principal in GetMembersByNameAtDomain(nameAtDomain, computerDomain))
				{
					;/* Just wanted to have a state where the members are cached */
				}
                m_members.TryGetValueByDn(tmpGroupInfo.Dn, out memberSids);
			}

			return memberSids != null && memberSids.Contains(member.Sid);
		}

		public bool IsMemberOfBySid(SecurityIdentifier groupSid, T member, string computerDomain)
		{
			GroupInfo tmpGroupInfo;
			if (!m_cache.AdGroups.TryGetValue(groupSid, out tmpGroupInfo))
			{
				SearchResult item = m_session.SearchBySid(groupSid, null);
				if (item == null)
					throw new System.ApplicationException(string.Format("Cannot find the sid {0}", groupSid));
				string dn = DirectoryServices.GetDNFromLdapPath(item.Path);
				DirectoryEntry tmpEntry = m_session.GetDirectoryEntry(dn, GroupDirectoryEntryAttributes);
				tmpGroupInfo = GroupInfo.Create(tmpEntry);
				if (tmpGroupInfo == null)
				{
					return false;
				}
				m_cache.AdGroups.Add(tmpGroupInfo);
			}

			// if it is a local group for another domain return empty
			if (!string.IsNullOrEmpty(computerDomain)
				&& ((tmpGroupInfo.Type & GroupType.GroupScope.DomainLocal) != 0)
				&& !computerDomain.Equals(DirectoryServices.GetDomainNameFromDN(tmpGroupInfo.Dn), System.StringComparison.CurrentCultureIgnoreCase))
			{
				return false;
			}

			// Check whether any item in token-groups is the same with the given group
			if (m_isTokenGroupsCached)
			{
				// The group SID is already known, so the token-group test needs no further
				// directory lookup.
				return m_tokenGroups.Contains(groupSid);
			}

			HashSet<SecurityIdentifier> memberSids;
			if (!m_members.TryGetValueBySid(groupSid, out memberSids))
			{
				foreach (T principal in GetMembersBySid(groupSid, computerDomain))
				{
					;/* Just wanted to have a state where the members are cached */
				}
                m_members.TryGetValueBySid(groupSid, out memberSids);
			}

			return memberSids != null && memberSids.Contains(member.Sid);
		}

		/// <summary>
		/// Yields each T that belongs to the group directly, through primaryGroupID, or through
		/// nested security groups and foreign principals. userMemberSids collects the SIDs already
		/// yielded, so each principal appears at most once for this group. recurGroups holds the
		/// groups on the current nesting path.
		/// </summary>
		IEnumerable<T> InternalGetMembers(RecursiveGroups recurGroups, DirectoryEntry groupEntry)
		{
			HashSet<SecurityIdentifier> userMemberSids = new HashSet<SecurityIdentifier>();
			string groupDn = DirectoryServices.GetDNFromLdapPath(groupEntry.Path);
			// objectSid is cast directly to byte[] and sAMAccountName is read directly, so the
			// entry must have been loaded with one of the group attribute lists.
			SecurityIdentifier groupSid = new SecurityIdentifier((byte[])groupEntry.GetProperties("objectSid").Value, 0);
			// The name key is built as sAMAccountName@domain: a group named Staff whose DN maps to
			// domain D is cached under "Staff@D".
			string groupNameAtDomain = string.Format("{0}@{1}", groupEntry.GetProperties("sAMAccountName").Value, DirectoryServices.GetDomainNameFromDN(groupDn));

			// Update the group cache
			GroupInfo tmpGroupInfo;
			if (!m_cache.AdGroups.TryGetValue(groupDn, out tmpGroupInfo))
			{
				tmpGroupInfo = GroupInfo.Create(groupEntry);
				if (tmpGroupInfo == null)
				{
					// yield break leaves before the group joins the path and before any member set
					// is stored, so a rejected object yields nothing and leaves no cache entry.
					yield break;
				}
				m_cache.AdGroups.Add(tmpGroupInfo);
			}

			// The group joins the path before any child is expanded. IsKnownDn and IsKnownSid then
			// treat it as a known group with no members, which ends a cycle such as A containing B
			// containing A.
			recurGroups.DNs.Add(groupDn);
			recurGroups.Sids.Add(groupSid);

			// Always expand the users with primaryGroupId pointing to this group.
			// The users are not listed in member attribute, and can not be detected from member range.
			foreach (T principal in SearchPrimaryGroupId(groupEntry))
			{
				// A principal found here and again through member is yielded only once.
				if (!userMemberSids.Contains(principal.Sid))
				{
					userMemberSids.Add(principal.Sid);
					yield return principal;
				}
			}

			// with domain forest level higher than 2003, 2008, and 2012 forest can do fast algorithm using "member:" dn
			Forest forest = m_session.GetForest(DirectoryServices.GetDomainNameFromDN(groupDn));
			// The attribute-scoped query is used only when the group's Global scope bit is set and
			// the forest functional level is at least FFL_WIN2003. Other groups, such as
			// domain-local ones, use the member DN walk below.
			if (((int)groupEntry.GetProperties("groupType").Value & (int)Zalmevik.SolraFen.Util.AD.GroupType.GroupScope.Global) != 0 && forest.Functionality >= Forest.FFL.FFL_WIN2003)
			{
				// Searches for users and groups in member attribute.
				DirectorySearcherEx searcher = null;
				SearchResultCollection results = null;
				try
				{
					// A base-scope search on the group with AttributeScopeQuery "member" evaluates
					// the filter against each object named in the group's member attribute and
					// returns those objects as results.
					searcher = new DirectorySearcherEx(m_session, groupEntry);
					searcher.SearchScope = SearchScope.Base;
					searcher.AttributeScopeQuery = "member";
					// The OR keeps subclass principals, security groups (the 0x80000000 bit
					// written as an unsigned decimal) and foreign security principals, so
					// distribution groups and other objects never come back from this query.
					searcher.SearchFilter = SearchFilter.Or(
						Filter,
						// Expands nested security groups.
						SearchFilter.And(SearchFilter.EqualityMatch("objectCategory", "group"), SearchFilter.BitwiseAnd("groupType", "2147483648")),
						// Expands the members from other domains.
						SearchFilter.EqualityMatch("objectCategory", "foreignSecurityPrincipal"));

					// The classification attributes are loaded with the results, so
					// ExpandMembersAsq can decide about each member without fetching it again.
					searcher.PropertiesToLoad.AddRange(GroupMemberSearchResultAttributes);
					results = searcher.FindAll();

					foreach (T principal in ExpandMembersAsq(recurGroups, results))
					{
						if (!userMemberSids.Contains(principal.Sid))
						{
							userMemberSids.Add(principal.Sid);
							yield return principal;
						}
					}
				}
				finally
				{
					// The finally block also runs when the caller stops enumerating early, because
					// disposing the iterator runs pending finally blocks, so the searcher and the
					// results are released in both cases.
					if (searcher != null)
					{
						searcher.Dispose();
					}

					if (results != null)
					{
						results.Dispose();
					}
				}
			}
			else
			{
				// Searches for users or groups in member dn (distinguished name).
				PropertyValueCollection memberDns = groupEntry.GetProperties("member");
				if (memberDns != null)
				{
					// If fewer values are loaded than the limit returned by
					// GetMaxValRangeMinValue, they are used as they are. At or above that limit,
					// the list is read again through GetAttributeMultiValues. For example, with a
					// limit of 1500, 1499 loaded values are used directly, while 1500 values cause
					// a re-read.
					int maxValRangeMinValue = forest.GetMaxValRangeMinValue(m_session);
					IEnumerable effective;
					if (memberDns.Count < maxValRangeMinValue)
					{
						effective = memberDns;
					}
					else
					{
						var getlist = groupEntry.GetAttributeMultiValues<string>("member");
						effective = getlist;
					}

					foreach (T principal in ExpandMembers(recurGroups, effective))
					{
						if (!userMemberSids.Contains(principal.Sid))
						{
							userMemberSids.Add(principal.Sid);
							yield return principal;
						}
					}
				}
			}

			// The group leaves the path once its children are done, so it can appear again under a
			// sibling branch. There the member cache, filled just below, answers for it.
			recurGroups.DNs.Remove(groupDn);
			recurGroups.Sids.Remove(groupSid);
			// One set is stored under SID, DN and name. The set holds the SIDs yielded from nested
			// groups too, so later lookups see transitive membership. This line is reached only by
			// full enumeration.
			m_members.Add(groupSid, groupDn, groupNameAtDomain, userMemberSids);
		}

		/// <summary>
		/// This method is required to find (1) All users which have group as their primary group and (2) All groups whose primaryGroupToken is set.       
		/// </summary>
		IEnumerable<T> SearchPrimaryGroupId(DirectoryEntry groupEntry)
		{
			// primaryGroupToken is the value that the group's members carry in primaryGroupID. The
			// direct int cast requires this attribute to have been loaded.
			int primaryGroupId = (int)groupEntry.GetProperties("primaryGroupToken").Value;

			string domainName = DirectoryServices.GetDomainNameFromDN(groupEntry.Path);
			Domain domain = m_session.GetDomain(domainName);

			DirectorySearcherEx searcher = null;
			SearchResultCollection results = null;
			try
			{
				searcher = new DirectorySearcherEx(m_session, domain);
				searcher.SearchScope = SearchScope.Subtree;
				// The AND with Filter restricts the primaryGroupID matches to objects the subclass
				// accepts.
				searcher.SearchFilter = SearchFilter.And(
					SearchFilter.EqualityMatch("primaryGroupID", primaryGroupId.ToString()),
					Filter);
				searcher.PropertiesToLoad.AddRange(GetReuiredAttributes());
				results = searcher.FindAll();
				foreach (SearchResult result in results)
				{
					ResultPropertyValueCollection sidValues = result.GetProperties("objectSid");
					// A result without a byte[] objectSid gives a null SID and is skipped, so
					// GetReuiredAttributes must list objectSid for this search to yield anything.
					byte[] valBytes = sidValues != null && sidValues.Count > 0 ? sidValues[0] as byte[] : null;
					SecurityIdentifier sid = valBytes != null ? new SecurityIdentifier(valBytes, 0) : null;

					if (sid == null)
					{
						continue;
					}

					T principal;
					// A cached principal is reused. A cached null counts as missing and is built
					// again from this result.
					if (!m_adCache.TryGetValue(sid, out principal) || principal == null)
					{
						principal = CreatePrincipal(result);
						if (principal == null)
						{
							continue;
						}
						// Caching the principal lets ConvertToPrincpals map this SID back to the
						// principal once the group's member set is stored.
						m_adCache.Add(principal);
					}

					yield return principal;
				}
			}
			finally
			{
				if (searcher != null)
				{
					searcher.Dispose();
				}
				if (results != null)
				{
					results.Dispose();
				}
			}
		}

		/// <summary>
		/// Classifies each attribute-scoped result as already known, a foreign principal, a group
		/// or a plain principal. Foreign SIDs are only queued during the loop and are resolved in a
		/// batch after every direct result has been handled.
		/// </summary>
		IEnumerable<T> ExpandMembersAsq(RecursiveGroups recurGroups, IEnumerable results)
		{
			// Queued SIDs are resolved with the member attributes, so resolved objects can be
			// classified by the same objectClass and groupType tests as the direct results.
			SidsResolve fspSidResolve = new SidsResolve(m_session, GroupMemberSearchResultAttributes);
			foreach (SearchResult memberResult in results)
			{
				string memberDn = DirectoryServices.GetDNFromLdapPath(memberResult.Path);
				// check cache first
				IEnumerable<T> members;
				T principal;

				// A true result from IsKnownDn covers skipped DNs, groups on the current path,
				// groups already expanded and principals already built, and no further directory
				// query is made for this member.
				if (IsKnownDn(recurGroups, memberDn, out members))
				{
					foreach (T each in members)
					{
						yield return each;
					}
					continue;
				}
				ResultPropertyValueCollection classes = memberResult.GetProperties("objectClass");

				// Distinguished foreign security principal and group from general users
				// For others, it is usually a user
				if (classes.Contains("foreignSecurityPrincipal"))
				{
					// A foreign security principal carries the SID of an object in another domain.
					// That SID, not the placeholder's DN, decides what the member is.
					byte[] valBytes = (byte[])memberResult.GetProperties("objectSid")[0];
					SecurityIdentifier sid = new SecurityIdentifier(valBytes, 0);
					// A null members value means the principal cache held a null for this SID, so
					// nothing is yielded and the SID is not queued.
					if (IsKnownSid(recurGroups, sid, out members))
					{
						if (members != null)
						{
							foreach (T each in members)
							{
								yield return each;
							}
						}
						continue;
					}
					else
					{
						fspSidResolve.AddSid(sid);
					}
				}
				else if (classes.Contains("group"))
				{
					// Expand nested security groups
					// Security group type = 0x80000000
					if (((int)memberResult.GetProperties("groupType")[0] & unchecked((int)Zalmevik.SolraFen.Util.AD.GroupType.GroupSecurity)) != 0)
					{
						// The security bit is 0x80000000, which as an int is negative, so the cast
						// is unchecked; if the bit is set the nested group is expanded.
						DirectoryEntry memberEntry;
						try
						{
							memberEntry = m_session.GetDirectoryEntry(memberDn, GroupMemberDirectoryEntryAttributes);
						}
						catch (System.Runtime.InteropServices.COMException)
						{
							// If it is group which we don't have permissions we will skip it
							// Or notfound, which could happened while domain replications across DCs
							// Add to unknown list to prevent search again
							m_dnToSkip.Add(memberDn);
							continue;
						}

						// The shared recurGroups carries the path into the nested call, so cycle
						// detection spans the whole nesting chain.
						foreach (T each in InternalGetMembers(recurGroups, memberEntry))
						{
							yield return each;
						}
						continue;
					}
					else
					{
						// dn of distribution groups are cached to skip next time
						m_dnToSkip.Add(memberDn);
					}
				}
				else if (TryCreatePrincipal(memberResult, out principal))
				{
					// A newly built principal goes into the principal cache, so later lookups
					// through m_adCache can return it without another fetch.
					m_adCache.Add(principal);
					yield return principal;
				}
				else
				{
					// Objects that are neither groups, foreign principals nor valid T are skipped
					// by DN from then on.
					m_dnToSkip.Add(memberDn);
				}
			}

			// Resolve the cached sids to user objects
			fspSidResolve.Flush();
			// HasResults false means nothing was queued or nothing came back, so there is no
			// second phase.
			if (!fspSidResolve.HasResults)
			{
				yield break;
			}

			foreach (SidsResolveResult fspSidResult in fspSidResolve.CollectResults())
			{
				if (fspSidResult.ResultType != ResultType.Success)
				{
					// A SID that failed to resolve is added to the skip set, so IsKnownSid returns
					// an empty result for it next time without queuing it again.
					m_sidToSkip.Add(fspSidResult.Sid);
					continue;
				}

				T principal;
				// Resolved foreign objects follow the same rules as direct members: security
				// groups are expanded, distribution groups and non-T objects are skipped by SID.
				if (fspSidResult.Result.GetProperties("objectClass").Contains("group"))
				{
					// Expand nested security groups
					// Security group type = 0x80000000
					string memberDn = DirectoryServices.GetDNFromLdapPath(fspSidResult.Result.Path);
					if (((int)fspSidResult.Result.GetProperties("groupType")[0] & unchecked((int)Zalmevik.SolraFen.Util.AD.GroupType.GroupSecurity)) != 0)
					{
						DirectoryEntry memberEntry;
						try
						{
							memberEntry = m_session.GetDirectoryEntry(memberDn, GroupMemberDirectoryEntryAttributes);
						}
						catch (System.Runtime.InteropServices.COMException)
						{
							// If it is group which we don't have permissions we will skip it
							// Or notfound, which could happened while domain replications across DCs
							// Add to unknown list to prevent search again
							m_sidToSkip.Add(fspSidResult.Sid);
							continue;
						}
						foreach (T each in InternalGetMembers(recurGroups, memberEntry))
						{
							yield return each;
						}
						continue;
					}
					else
					{
						// skip distribution groups
						m_sidToSkip.Add(fspSidResult.Sid);
					}
				}
				else if (TryCreatePrincipal(fspSidResult.Result, out principal))
				{
					m_adCache.Add(principal);
					yield return principal;
				}
				else
				{
					m_sidToSkip.Add(fspSidResult.Sid);
				}
			}
		}

		/// <summary>
		/// Handles the DN-list route: each member DN is fetched as a full entry and classified on
		/// the client, because no server-side filter was applied. Foreign SIDs are batched and
		/// resolved after the loop, as in ExpandMembersAsq.
		/// </summary>
		IEnumerable<T> ExpandMembers(RecursiveGroups recurGroups, IEnumerable memberDns)
		{
			SidsResolve fspSidResolve = new SidsResolve(m_session, GroupMemberSearchResultAttributes);
			foreach (string memberDn in memberDns)
			{
				IEnumerable<T> members;
				T principal;

				if (IsKnownDn(recurGroups, memberDn, out members))
				{
					foreach (T each in members)
					{
						yield return each;
					}
					continue;
				}

				DirectoryEntry memberEntry;
				try
				{
					// Fetching with the group attribute list lets a nested security group go
					// straight into InternalGetMembers without another refresh.
					memberEntry = m_session.GetDirectoryEntry(memberDn, GroupMemberDirectoryEntryAttributes);
				}
				catch (System.Runtime.InteropServices.COMException)
				{
					// If it is group which we don't have permissions we will skip it
					// Or notfound, which could happened while domain replications across DCs
					// Add to unknown list to prevent search again
					m_dnToSkip.Add(memberDn);
					continue;
				}

				// Distinguished foreign security principal and group from general users
				// For others, it is usually a user
				PropertyValueCollection classes = memberEntry.GetProperties("objectClass");
				if (classes.Contains("foreignSecurityPrincipal"))
				{
					// A directory entry exposes the SID through Value rather than an indexed
					// result collection; it is still cast to byte[].
					byte[] valBytes = (byte[])memberEntry.GetProperties("objectSid").Value;
					SecurityIdentifier sid = new SecurityIdentifier(valBytes, 0);
					if (IsKnownSid(recurGroups, sid, out members))
					{
						if (members != null)
						{
							foreach (T each in members)
							{
								yield return each;
							}
						}
						continue;
					}
					else
					{
						fspSidResolve.AddSid(sid);
					}
				}
				else if (classes.Contains("group"))
				{
					// Expand nested security groups
					if (((int)memberEntry.GetProperties("groupType").Value & unchecked((int)Zalmevik.SolraFen.Util.AD.GroupType.GroupSecurity)) != 0)
					{
						foreach (T each in InternalGetMembers(recurGroups, memberEntry))
						{
							yield return each;
						}
						continue;
					}
					else
					{
						// dn of distribution groups are cached to skip next time
						m_dnToSkip.Add(memberDn);
					}
				}
				else if (TryCreatePrincipal(memberEntry, out principal))
				{
					m_adCache.Add(principal);
					yield return principal;
				}
				else
				{
					m_dnToSkip.Add(memberDn);
				}
			}

			// Resolve the cached sids to user objects
			fspSidResolve.Flush();
			if (!fspSidResolve.HasResults)
			{
				yield break;
			}

			foreach (SidsResolveResult fspSidResult in fspSidResolve.CollectResults())
			{
				if (fspSidResult.ResultType != ResultType.Success)
				{
					m_sidToSkip.Add(fspSidResult.Sid);
					continue;
				}

				T principal;
				if (fspSidResult.Result.GetProperties("objectClass").Contains("group"))
				{
					// Expand nested security groups
					string memberDn = DirectoryServices.GetDNFromLdapPath(fspSidResult.Result.Path);
					if (((int)fspSidResult.Result.GetProperties("groupType")[0] & unchecked((int)Zalmevik.SolraFen.Util.AD.GroupType.GroupSecurity)) != 0)
					{
						DirectoryEntry memberEntry;
						try
						{
							memberEntry = m_session.GetDirectoryEntry(memberDn, GroupMemberDirectoryEntryAttributes);
						}
						catch (System.Runtime.InteropServices.COMException)
						{
							// If it is group which we don't have permissions we will skip it
							// Or notfound, which could happened while domain replications across DCs
							// Add to unknown list to prevent search again
							m_sidToSkip.Add(fspSidResult.Sid);
							continue;
						}

						foreach (T each in InternalGetMembers(recurGroups, memberEntry))
						{
							yield return each;
						}
						continue;
					}
					else
					{
						// skip distribution groups
						m_sidToSkip.Add(fspSidResult.Sid);
					}
				}
				else if (TryCreatePrincipal(fspSidResult.Result, out principal))
				{
					m_adCache.Add(principal);
					yield return principal;
				}
				else
				{
					m_sidToSkip.Add(fspSidResult.Sid);
				}
			}
		}

		/// <summary>
		/// A true result tells the caller not to fetch the DN. The checks run in this order: skip
		/// set, current path, member cache, principal cache. members is empty for skipped or
		/// circular DNs, holds the cached principals for an expanded group, or holds one principal.
		/// </summary>
		private bool IsKnownDn(RecursiveGroups recurGroups, string dn, out IEnumerable<T> members)
		{
			members = null;
			// Is tracked as the item to skip
			if (m_dnToSkip.Contains(dn))
			{
				members = new T[0];
				return true;
			}

			// Is a circular nested group
			if (recurGroups.DNs.Contains(dn))
			{
				members = new T[0];
				return true;
			}

			// Is known from our member cache
			HashSet<SecurityIdentifier> memberSids;
			if (m_members.TryGetValueByDn(dn, out memberSids))
			{
				members = ConvertToPrincpals(memberSids);
				return true;
			}

			// Is known from our principal cache
			T principal;
			// A principal-cache entry whose value is null still counts as known but leaves members
			// null.
			if (m_adCache.TryGetValue(dn, out principal))
			{
				if (principal != null)
				{
					members = new T[] { principal };
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Same contract as IsKnownDn but keyed by SID. It is used for foreign security principals,
		/// whose placeholder DN says nothing about the real object.
		/// </summary>
		private bool IsKnownSid(RecursiveGroups recurGroups, SecurityIdentifier sid, out IEnumerable<T> members)
		{
			members = null;
			// Is tracked as the item to skip
			if (m_sidToSkip.Contains(sid))
			{
				members = new T[0];
				return true;
			}

			// Is a circular nested group
			if (recurGroups.Sids.Contains(sid))
			{
				members = new T[0];
				return true;
			}

			// Is known from our member cache
			HashSet<SecurityIdentifier> memberSids;
			if (m_members.TryGetValueBySid(sid, out memberSids))
			{
				members = ConvertToPrincpals(memberSids);
				return true;
			}

			// Is known from our principal cache
			T principal;
			if (m_adCache.TryGetValue(sid, out principal))
			{
				if (principal != null)
				{
					members = new T[] { principal };
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// SIDs with no entry in m_adCache are silently dropped, and the conversion runs lazily as
		/// the caller enumerates.
		/// </summary>
		private IEnumerable<T> ConvertToPrincpals(IEnumerable<SecurityIdentifier> sids)
		{
			foreach (var sid in sids)
			{
				T principal;
				if (m_adCache.TryGetValue(sid, out principal))
				{
					yield return principal;
				}
			}
		}

		/// <summary>
		/// Uses the SID already loaded on the entry. A missing or non-byte[] objectSid gives false.
		/// </summary>
		private bool CheckTokenGroups(DirectoryEntry groupEntry)
		{
			bool isFound = false;

			PropertyValueCollection propertyValues = groupEntry.GetProperties("objectSid");
			if (propertyValues != null && propertyValues.Count > 0 && propertyValues[0] is byte[])
			{
				SecurityIdentifier sid = new SecurityIdentifier((byte[])propertyValues[0], 0);
				isFound = m_tokenGroups.Contains(sid);
			}

			return isFound;
		}

		/// <summary>
		/// The entry is disposed after its SID is read. A COM failure, such as a missing object or
		/// denied access, is logged as a warning and gives false.
		/// </summary>
		private bool CheckTokenGroupsByDn(string groupDn)
		{
			bool isFound = false;

			try
			{
				using (DirectoryEntry groupEntry = m_session.GetDirectoryEntry(groupDn, GroupDirectoryEntryAttributes))
				{
					PropertyValueCollection propertyValues = groupEntry.GetProperties("objectSid");
					if (propertyValues != null && propertyValues.Count > 0 && propertyValues[0] is byte[])
					{
						SecurityIdentifier sid = new SecurityIdentifier((byte[])propertyValues[0], 0);
						isFound = m_tokenGroups.Contains(sid);
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				Trace.Warning(
					string.Format("GroupMemberSearcher.CheckTokenGroupsByDn: Failed to get group {0}", groupDn),
					e);
			}

			return isFound;
		}

		/// <summary>
		/// Splits at the first '@', searches the named domain for a group with that sAMAccountName
		/// loading only objectSid, and tests the SID against the token groups. An invalid name, no
		/// match or a COM error is logged and gives false.
		/// </summary>
		private bool CheckTokenGroupsByNameAtDomain(string nameAtDomain)
		{
			bool isFound = false;

			string[] partStrs = nameAtDomain.Split(new char[] { '@' }, 2);
			if (partStrs.Length < 2)
			{
				Trace.Warning(
					string.Format("GroupMemberSearcher.CheckTokenGroupsByNameAtDomain: Invalid group name@domain '{0}'", nameAtDomain));
				return false;
			}

			try
			{
				Domain domain = m_session.GetDomain(partStrs[1]);
				DirectorySearcherEx searcher = new DirectorySearcherEx(m_session, domain);
				searcher.SearchScope = SearchScope.Subtree;
				searcher.SearchFilter = SearchFilter.And(
					SearchFilter.EqualityMatch("sAMAccountName", partStrs[0]),
					SearchFilter.EqualityMatch("objectCategory", "group"));
				searcher.PropertiesToLoad.Add("objectSid");
				SearchResult searchResult = searcher.FindOne();
				if (searchResult == null)
				{
					Trace.Warning(
						string.Format("GroupMemberSearcher.CheckTokenGroupsByNameAtDomain: Cannot find group for name@domain '{0}'", nameAtDomain));
					return false;
				}
				ResultPropertyValueCollection propertyValues = searchResult.GetProperties("objectSid");
				if (propertyValues != null && propertyValues.Count > 0 && propertyValues[0] is byte[])
				{
					SecurityIdentifier sid = new SecurityIdentifier((byte[])propertyValues[0], 0);
					isFound = m_tokenGroups.Contains(sid);
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				Trace.Warning(
					string.Format("GroupMemberSearcher.CheckTokenGroupsByNameAtDomain: Failed to search group using name@domain '{0}'", nameAtDomain),
					e);
			}

			return isFound;
		}

		/// <summary>
		/// Holds the DNs and SIDs of the groups currently being expanded along one nesting path.
		/// Entries are added on entry to InternalGetMembers and removed on completion, so cycles
		/// are detected without blocking siblings.
		/// </summary>
		class RecursiveGroups
		{
			public RecursiveGroups()
			{
				DNs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				Sids = new HashSet<SecurityIdentifier>();
			}

			public HashSet<string> DNs { get; private set; }
			public HashSet<SecurityIdentifier> Sids { get; private set; }
		}

        /// <summary>
        /// Indexes each expanded group's member SID set by SID, DN and name@domain. DN and name
        /// lookups ignore case.
        /// </summary>
        class GroupMemberCache
        {
            readonly Dictionary<SecurityIdentifier, HashSet<SecurityIdentifier>> m_sidMap = new Dictionary<SecurityIdentifier, HashSet<SecurityIdentifier>>();
            readonly Dictionary<string, HashSet<SecurityIdentifier>> m_dnMap = new Dictionary<string, HashSet<SecurityIdentifier>>(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string, HashSet<SecurityIdentifier>> m_nameDomainMap = new Dictionary<string, HashSet<SecurityIdentifier>>(StringComparer.OrdinalIgnoreCase);

            public bool TryGetValueBySid(SecurityIdentifier sid, out HashSet<SecurityIdentifier> item)
            {
                return m_sidMap.TryGetValue(sid, out item);
            }

            public bool TryGetValueByDn(string dn, out HashSet<SecurityIdentifier> item)
            {
                return m_dnMap.TryGetValue(dn, out item);
            }

            public bool TryGetValueByNameAtDomain(string nameAtDomain, out HashSet<SecurityIdentifier> item)
            {
                return m_nameDomainMap.TryGetValue(nameAtDomain, out item);
            }

            public void Add(SecurityIdentifier sid, string dn, string nameAtDomain, HashSet<SecurityIdentifier> item)
            {
                // One HashSet instance is stored under all three keys, and a later Add for the
                // same key replaces the earlier entry.
                m_sidMap[sid] = item;
                m_dnMap[dn] = item;
                m_nameDomainMap[nameAtDomain] = item;
            }
        }

		readonly Session m_session;
		/// <summary>
		/// Group-info cache passed in by the caller; its AdGroups is filled by every lookup path
		/// here, so it may be shared beyond this instance.
		/// </summary>
		readonly EffectiveUserSearcher.Cache m_cache;
		/// <summary>
		/// Member SID sets owned by this instance, filled only when an expansion finishes.
		/// </summary>
		private readonly GroupMemberCache m_members;
		readonly PrincipalCache<T> m_adCache;
		readonly bool m_isTokenGroupsCached;
		readonly HashSet<SecurityIdentifier> m_tokenGroups;
		/// <summary>
		/// The DN and SID skip sets are only ever added to in this class, so anything skipped stays
		/// skipped for the instance's lifetime.
		/// </summary>
		readonly HashSet<string> m_dnToSkip;
		readonly HashSet<SecurityIdentifier> m_sidToSkip;
		/// <summary>
		/// Lazily built attribute arrays; null until the matching property is first read.
		/// </summary>
		string[] m_groupMemberSearchResultAttributes;
		string[] m_groupMemberDirectoryEntryAttributes;
	}
}
