using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.DALRIVIK50;
using DALRIVIK20 = Zalmevik.SolraFen.API.DALRIVIK20;
using DALRIVIK30 = Zalmevik.SolraFen.API.DALRIVIK30;
using DALRIVIK50 = Zalmevik.SolraFen.API.DALRIVIK50;

namespace Zalmevik.SolraFen.API
{
	/// <summary>
	/// The object about Zone.
	/// </summary>
	public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
	{
		/// <summary>
		/// Obtains pairs of sid and it's corresponding unix profile, (for all level to env variable of this object)
		/// </summary>
		/// <param name="sids"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">sid object cannot be null</exception>
		protected internal Dictionary<string, IHierarchicalGroup> GetGroupUnixProfiles(params string[] sids)
		{
			// Keywords hold "key:value" strings split at the first colon only, so a value may
			// itself contain colons. An entry with no colon is kept under its whole text with an
			// empty value. Repeated keys collect every value, and only the first parent-link value
			// is used.
			Func<SearchResult, string> GetParentLink = (result) =>
			{
				var keywords = result.Properties["keywords"];
				var keywordValues = new Dictionary<string, List<string>>();
				foreach (var item in keywords)
				{
					var keyword = item as string;
					if (keyword != null)
					{
						var parts = keyword.Split(new char[] { ':' }, 2);
						var key = parts.Length > 0 ? parts[0] : string.Empty;
						var val = parts.Length > 1 ? parts[1] : string.Empty;

						if (!keywordValues.ContainsKey(key))
						{
							keywordValues.Add(key, new List<string>());
						}
						keywordValues[key].Add(val);
					}
				}

				string parentLinkDalrivik = null;
				List<string> parentLinkDalrivikString;
				keywordValues.TryGetValue(ATTRIBUTE_PARENT_LINK, out parentLinkDalrivikString);
				if (parentLinkDalrivikString != null)
				{
					parentLinkDalrivik = parentLinkDalrivikString.FirstOrDefault();
				}
				return parentLinkDalrivik;
			};

			// Each SID becomes one objectSid clause, and the clauses are OR'ed, so one query
			// covers every requested SID.
			Func<string, ISearchFilter> GetFilter = (sid) =>
			{
				return SearchFilter.EqualityMatch("objectSid", sid);
			};

			// An empty array is not rejected; it builds an OR with no clauses.
			if (sids == null)
			{
				throw new ArgumentNullException("sids", "SID object cannot be null");
			}

			var result = new Dictionary<string, IHierarchicalGroup>();

			SearchResultCollection results = null;

			// SFU results are keyed by the string SID read from the group's own objectSid. Groups
			// returned without objectSid are left out of the result.
			if (IsSFU)
			{
				///Here depend that for SFU schema the hierarchical zone
				///is a particular subclass of the regular SFU zone,
				///and they should use the same query filter for
				///group unix profile.
				using (var searcher = new DirectorySearcherEx(Cims.GetDcOnDomain(SFUDomain), Cims.UserName, Cims.Password))
				{
					searcher.PropertiesToLoad.AddRange(GroupSfuProfile.REQUIRED_ATTRIBUTES);
					searcher.Target = DirectorySearcherEx.TargetType.GC;
					searcher.SearchScope = SearchScope.Subtree;
					searcher.SearchFilter = SearchFilter.And(
						SearchFilter.EqualityMatch("objectCategory", "group"),
						SearchFilter.EqualityMatch("objectClass", "group"),
						SearchFilter.EqualityMatch("msSFU30NisDomain", NISDomain),
						SearchFilter.Or(sids.Select(sid => GetFilter(sid)).ToArray())
					);

					using (results = searcher.FindAll())
					{
						foreach (SearchResult sr in results)
						{
							var groupProfile = new SfuGroupUnixProfile(m_cims, sr);
							if (sr.Properties["objectSid"].Count > 0)
							{
								// objectSid comes back as its binary form and is converted so keys
								// match the string SIDs the caller passed in.
								byte[] sid = (byte[])sr.Properties["objectSid"][0];
								string stringSid = DirectoryServices.GetStringSid(sid);
								result[stringSid] = groupProfile;
							}
						}
					}
				}
			}
			else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3
				|| Schema == ZoneSchema.Dynamic_Schema_5_0)
			{
				// DALRIVIK profiles are separate objects that point back to the group through the
				// parent-link keyword. The input string SIDs are converted to binary for the
				// filter.
				var queryFilter = SearchFilter.Or(sids.Select(sid =>
						DALRIVIK50.GroupUnixProfile.GetSearchFilter(DirectoryServices.GetBinarySid(sid), Schema)).ToArray());

				// A missing groups container yields an empty dictionary rather than an error.
				using (var directoryEntry = GetGroupsContainer())
				{
					if (directoryEntry != null)
					{
						using (DirectorySearcherEx searcher = new DirectorySearcherEx(directoryEntry))
						{
							//Only load useful attributes
							searcher.PropertiesToLoad.Clear();
							searcher.PropertiesToLoad.AddRange(DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES);
							//Only get children directly
							searcher.SearchScope = SearchScope.OneLevel;
							searcher.SearchFilter = queryFilter;
							using (results = searcher.FindAll())
							{
								foreach (SearchResult sr in results)
								{
									DALRIVIK50.GroupUnixProfile dalrivikProfile = new DALRIVIK50.GroupUnixProfile(m_cims, this, null, sr);
									var parentLinkDalrivik = GetParentLink(sr);
									// Profiles without a parent link cannot be keyed and are
									// dropped. If two profiles carry the same link, the later one
									// overwrites the earlier.
									if (!string.IsNullOrEmpty(parentLinkDalrivik))
									{
										result[parentLinkDalrivik] = dalrivikProfile;
									}
								}
							}
						}
					}
				}
			}
			else
			{
				throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
			}

			return result;
		}

		/// <summary>
		/// Check if a group has unix profile defined.
		/// </summary>
		/// <param name="group">user added to the zone</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">group is null</exception>
		public bool GroupUnixProfileExists(IGroup group)
		{
			IList list = new ArrayList();
			if (group == null)
			{
				throw new ArgumentNullException("group", "Group object cannot be null");
			}

			if (IsSFU)
			{
				DirectoryEntry groupEntry = group.GetDirectoryEntry();
				// For SFU a profile exists only when both the group's NIS domain and the domain in
				// its path match this zone's, compared ignoring case.
				if (groupEntry != null
					&& string.Equals(groupEntry.GetProperties("msSFU30NisDomain").Value as string, NISDomain, StringComparison.InvariantCultureIgnoreCase)
					&& string.Equals(DirectoryServices.GetDomainNameFromDN(groupEntry.Path), SFUDomain, StringComparison.InvariantCultureIgnoreCase))
				{
					if (IsHierarchical)
					{
						list.Add(new SfuGroupUnixProfile(m_cims, group.GetDirectoryEntry()));
					}
					else
					{
						list.Add(new GroupSfuProfile(m_cims, group.GetDirectoryEntry()));
					}
				}
			}
			else if (Schema == ZoneSchema.DALRIVIK_RFC_2307
				|| Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
			{
				ISearchFilter filter = DALRIVIK30.GroupUnixProfile.GetSearchFilter(group);
				list = DALRIVIK30.GroupUnixProfile.Get(m_cims, this, filter);
			}
			else if (Schema == ZoneSchema.Dynamic_Schema_2_0
				|| Schema == ZoneSchema.Dynamic_Schema_3_0)
			{
				ISearchFilter filter = DALRIVIK20.GroupUnixProfile.GetSearchFilter(group);
				list = DALRIVIK20.GroupUnixProfile.Get(m_cims, this, filter);
			}
			else if (Schema == ZoneSchema.Dynamic_Schema_5_0
				|| Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
			{
				ISearchFilter filter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(group, Schema);
				list = DALRIVIK50.GroupUnixProfile.Get(m_cims, this, filter);
			}
			else
			{
				throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
			}

			return list.Count > 0;
		}

		/// <summary>
		/// Get a specified group unix profile through gid number.
		/// Cannot handle multi profiles with same id in one zone - first one will be used.
		/// </summary>
		/// <param name="gid">the gid number of the group.</param>
		/// <returns>In a dalrivik hierarchical zone, more than one profile may exist in all effective zones with the same gid.</returns>
		/// <exception cref="ArgumentException">gid value is out of range</exception>
		[Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
		public IGroupUnixProfile GetGroupUnixProfileByGid(int gid)
		{
			// The int goes through uint first so negative values map to the high unsigned range,
			// e.g. -1 becomes 4294967295, instead of being rejected.
			return GetGroupUnixProfileByGid((long)(uint)gid);
		}

		/// <summary>
		/// Get a specified group unix profile through gid number.
		/// Cannot handle multi profiles with same id in one zone - first one will be used.
		/// </summary>
		/// <param name="gid">the gid number of the group.</param>
		/// <exception cref="ArgumentException">gid value is out of range</exception>
		[Obsolete("Cannot handle multi profiles with same id in one zone - first one will be used.")]
		public IGroupUnixProfile GetGroupUnixProfileByGid(long gid)
		{
			IList list = new ArrayList();
			// Negative gids skip every lookup and return null.
			if (gid >= 0)
			{
				if (IsSFU)
				{
					if (IsHierarchical)
					{
						var profile = SfuGroupUnixProfile.Get(this, gid);
						if (profile != null)
						{
							list.Add(profile);
						}
					}
					else
					{
						var profile = GroupSfuProfile.Get(this, gid);
						if (profile != null)
						{
							list.Add(profile);
						}
					}
				}
				else if (Schema == ZoneSchema.DALRIVIK_RFC_2307
					|| Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
				{
					ISearchFilter filter = DALRIVIK30.GroupUnixProfile.GetSearchFilter(gid);
					list = DALRIVIK30.GroupUnixProfile.Get(m_cims, this, filter);
				}
				else if (Schema == ZoneSchema.Dynamic_Schema_2_0
					|| Schema == ZoneSchema.Dynamic_Schema_3_0)
				{
					ISearchFilter filter = DALRIVIK20.GroupUnixProfile.GetSearchFilter(gid);
					list = DALRIVIK20.GroupUnixProfile.Get(m_cims, this, filter);
				}
				else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3
					|| Schema == ZoneSchema.Dynamic_Schema_5_0)
				{
					ISearchFilter filter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(gid, Schema);
					list = DALRIVIK50.GroupUnixProfile.Get(m_cims, this, filter);
				}
				else
				{
					throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
				}
			}
			// When several profiles share the gid, only the first is returned.
			if (list.Count > 0)
			{
				return (IGroupUnixProfile)list[0];
			}
			return null;
		}

		/// <summary>
		/// Obtains a list of group unix profile from this and parent
		/// </summary>
		/// <param name="profiles">sidstring, profile</param>
		/// <param name="hasReturned">has returned</param>
		/// <returns></returns>
		internal IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfiles(Dictionary<string, IHierarchicalGroup> profiles, HashSet<string> hasReturned)
		{
			if (profiles == null)
			{
				profiles = new Dictionary<string, IHierarchicalGroup>();
			}

			if (hasReturned == null)
			{
				hasReturned = new HashSet<string>();
			}

			// Only hierarchical zones walk the chain; otherwise the loop is skipped and only the
			// profiles passed in are yielded.
			var hzone = IsHierarchical ? this as IHierarchicalZone : null;
			// hasVisited stops the walk if the parent chain loops back to a zone already searched.
			HashSet<string> hasVisited = new HashSet<string>();

			// The walk runs from this zone up through its parents, so a profile found first, in
			// the nearest zone, takes precedence and later zones only fill in what it inherits.
			while (hzone != null && !hasVisited.Contains(hzone.ID))
			{
				SearchResultCollection results = null;
				DirectorySearcherEx searcher = null;

				// This is an iterator, so the searches run lazily as the caller enumerates. The
				// finally block also runs when the caller stops early, releasing that zone's
				// searcher and results.
				try
				{
					if (hzone.IsSFU)
					{
						var dc = hzone.Cims.GetDcOnDomain(hzone.SFUDomain);
						searcher = new DirectorySearcherEx(dc, hzone.Cims.UserName, hzone.Cims.Password);
						searcher.PropertiesToLoad.AddRange(GroupSfuProfile.REQUIRED_ATTRIBUTES);
						searcher.Target = DirectorySearcherEx.TargetType.GC;
						searcher.SearchScope = SearchScope.Subtree;
						searcher.SearchFilter = SearchFilter.And(
							SearchFilter.EqualityMatch("objectCategory", "group"),
							SearchFilter.EqualityMatch("objectClass", "group"),
							SearchFilter.EqualityMatch("msSFU30NisDomain", hzone.NISDomain));
						results = searcher.FindAll();

						foreach (SearchResult sr in results)
						{
							var groupProfile = new SfuGroupUnixProfile(hzone.Cims, sr);
							if (sr.Properties["objectSid"].Count > 0)
							{
								byte[] sid = (byte[])sr.Properties["objectSid"][0];
								string stringSid = DirectoryServices.GetStringSid(sid);
								if (!string.IsNullOrEmpty(stringSid))
								{
									if (profiles.ContainsKey(stringSid))
									{
										((DALRIVIK50.GroupUnixProfile)profiles[stringSid]).InheritFromProfile(groupProfile);
									}
									else
									{
										profiles[stringSid] = groupProfile;
									}

									// A profile is yielded as soon as it has both an effective
									// name and gid. hasReturned makes sure each key is yielded at
									// most once even if later zones change it.
									if (!hasReturned.Contains(stringSid) && profiles[stringSid].IsEffectiveNameDefined && profiles[stringSid].IsEffectiveGidDefined)
									{
										hasReturned.Add(stringSid);
										yield return profiles[stringSid];
									}
								}
							}
						}
					}
					else if (hzone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3
						|| hzone.Schema == ZoneSchema.Dynamic_Schema_5_0)
					{
						ISearchFilter filter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(hzone.Schema);
						var directoryEntry = hzone.GetGroupsContainer();
						if (directoryEntry != null)
						{
							searcher = new DirectorySearcherEx(directoryEntry);
							//Only load useful attributes
							searcher.PropertiesToLoad.Clear();
							searcher.PropertiesToLoad.AddRange(DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES);
							//Only get children directly
							searcher.SearchScope = SearchScope.OneLevel;
							searcher.SearchFilter = filter;
							results = searcher.FindAll();
							foreach (SearchResult sr in results)
							{
								DALRIVIK50.GroupUnixProfile dalrivikProfile = new DALRIVIK50.GroupUnixProfile(hzone.Cims, hzone, null, sr);
								CimsData data = new CimsData(sr.Properties["keywords"]);
								// Keys are the parent-link values, so a group's profiles from
								// different zones merge under one key.
								string parentLink = data[ATTRIBUTE_PARENT_LINK].Value as string;
								if (!string.IsNullOrEmpty(parentLink))
								{
									if (profiles.ContainsKey(parentLink))
									{
										((DALRIVIK50.GroupUnixProfile)profiles[parentLink]).InheritFromProfile(dalrivikProfile);
									}
									else
									{
										profiles[parentLink] = dalrivikProfile;
									}

									if (!hasReturned.Contains(parentLink) && profiles[parentLink].IsEffectiveNameDefined && profiles[parentLink].IsEffectiveGidDefined)
									{
										hasReturned.Add(parentLink);
										yield return profiles[parentLink];
									}
								}
							}
						}
					}
					else
					{
						throw new NotSupportedException("Unsupport zone schema: " + hzone.Schema);
					}
				}
				finally
				{
					if (results != null)
					{
						results.Dispose();
						results = null;
					}
					if (searcher != null)
					{
						searcher.Dispose();
						searcher = null;
					}
				}

				hasVisited.Add(hzone.ID);
				hzone = hzone.Parent;
			}

			// Profiles still lacking an effective name or gid after the whole chain are yielded
			// last, along with any passed-in entries never returned.
			foreach (var profile in profiles.Where(pair => !hasReturned.Contains(pair.Key)).Select(pair => pair.Value))
			{
				yield return profile;
			}
		}

		/// <summary>
		/// Gets a list of group unix profile from this zone and parent zone.
		/// </summary>
		/// <returns>Yields all group or the one with highest precedence if multiple with the same gid existing</returns>
		public IEnumerable<IHierarchicalGroup> GetEffectiveGroupUnixProfiles()
		{
			// Fresh collections give each enumeration its own merge state.
			return GetEffectiveGroupUnixProfiles(new Dictionary<string, IHierarchicalGroup>(), new HashSet<string>());
		}

		/// <summary>
		/// Get all sids from groups which have specified gid in current zone
		/// </summary>
		/// <param name="gid">the specified gid</param>
		/// <returns>the sids list</returns>
		protected internal IList<string> GetSidsByGid(long gid)
		{
			Func<ISearchFilter, DirectorySearcherEx, SearchResultCollection> GetResults = (filter, searcher) =>
			{
				searcher.PropertiesToLoad.Clear();
				searcher.PropertiesToLoad.Add("keywords");
				searcher.SearchScope = SearchScope.OneLevel;
				searcher.SearchFilter = filter;
				return searcher.FindAll();
			};

			List<string> listSids = new List<string>();
			SearchResultCollection results = null;
			// A negative gid, or a missing groups container, leaves results null and returns an
			// empty list.
			if (gid >= 0)
			{
				if (IsSFU)
				{
					// SFU groups may carry the gid under either the msSFU30 attributes or the RFC
					// 2307 ones, so both forms are matched.
					ISearchFilter filter1 = SearchFilter.And(
						SearchFilter.EqualityMatch("msSFU30GidNumber", gid.ToString()),
						SearchFilter.Present("msSFU30Name"));
					ISearchFilter filter2 = SearchFilter.And(
						SearchFilter.EqualityMatch("gidNumber", gid.ToString()),
						SearchFilter.Present("cn"));
					using (var searcher = new DirectorySearcherEx(Cims.GetDcOnDomain(SFUDomain), Cims.UserName, Cims.Password))
					{
						searcher.PropertiesToLoad.Clear();
						searcher.PropertiesToLoad.Add("objectSid");
						searcher.Target = DirectorySearcherEx.TargetType.GC;
						searcher.SearchScope = SearchScope.Subtree;
						searcher.SearchFilter = SearchFilter.And(
							SearchFilter.EqualityMatch("objectCategory", "group"),
							SearchFilter.EqualityMatch("objectClass", "group"),
							SearchFilter.EqualityMatch("msSFU30NisDomain", NISDomain),
							SearchFilter.Or(filter1, filter2));
						results = searcher.FindAll();
					}
				}
				else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3
					|| Schema == ZoneSchema.Dynamic_Schema_5_0)
				{
					var filter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(gid, Schema);
					using (var directoryEntry = GetGroupsContainer())
					{
						if (directoryEntry != null)
						{
							using (DirectorySearcherEx searcher = new DirectorySearcherEx(directoryEntry))
							{
								results = GetResults(filter, searcher);
							}
						}
					}
				}
				else
				{
					throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
				}
			}

			// using on a null value is allowed, so this is valid when no search ran.
			using (results)
			{
				if (results != null)
				{
					foreach (SearchResult sr in results)
					{
						// DALRIVIK results yield the parent-link SID from keywords; SFU results yield
						// the string form of objectSid.
						if (!IsSFU)
						{
							CimsData data = new CimsData(sr.Properties["keywords"]);
							string parentLink = data[ATTRIBUTE_PARENT_LINK].Value as string;
							if (!string.IsNullOrEmpty(parentLink))
							{
								listSids.Add(parentLink);
							}
						}
						else if (IsSFU && sr.Properties["objectSid"].Count > 0)
						{
							listSids.Add(DirectoryServices.GetStringSid((byte[])sr.Properties["objectSid"][0]));
						}
					}
				}
			}
			return listSids;
		}

		/// <summary>
		/// Get a specific group unix profile with the name.
		/// </summary>
		/// <param name="name">The name of the group unix profile.</param>
		/// <returns>In a dalrivik hierarchical zone, more than one profile may exist in all effective zones with the same name.</returns>
		public IGroupUnixProfile GetGroupUnixProfileByName(string name)
		{
			IList list = new ArrayList();
			// A null or empty name skips the lookup and returns null.
			if (!string.IsNullOrEmpty(name))
			{
				if (IsSFU)
				{
					if (IsHierarchical)
					{
						var profile = SfuGroupUnixProfile.Get(this, name);
						if (profile != null)
						{
							list.Add(profile);
						}
					}
					else
					{
						var profile = GroupSfuProfile.Get(this, name);
						if (profile != null)
						{
							list.Add(profile);
						}
					}
				}
				else if (Schema == ZoneSchema.DALRIVIK_RFC_2307
					|| Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
				{
					ISearchFilter filter = DALRIVIK30.GroupUnixProfile.GetSearchFilter(name);
					list = DALRIVIK30.GroupUnixProfile.Get(m_cims, this, filter);
				}
				else if (Schema == ZoneSchema.Dynamic_Schema_2_0
					|| Schema == ZoneSchema.Dynamic_Schema_3_0)
				{
					ISearchFilter filter = DALRIVIK20.GroupUnixProfile.GetSearchFilter(name);
					list = DALRIVIK20.GroupUnixProfile.Get(m_cims, this, filter);
				}
				else if (Schema == ZoneSchema.Dynamic_Schema_5_0
					|| Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
				{
					ISearchFilter filter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(name, Schema);
					list = DALRIVIK50.GroupUnixProfile.Get(m_cims, this, filter);
				}
				else
				{
					throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
				}
			}
			// Unlike the gid lookup, a name must be unique in the zone; more than one match
			// throws.
			if (list.Count > 1)
			{
				string msg = string.Format("Duplicated group {0} found in zone {1}", name, FullName);
				throw new ApplicationException(msg);
			}
			else if (list.Count > 0)
			{
				return (IGroupUnixProfile)list[0];
			}
			return null;
		}

		/// <summary>
		/// Gets the group unix profile by DN.
		/// </summary>
		/// <param name="dn">The DN.</param>
		/// <returns>System.Collections.Specialized.IGroupUnixProfile.</returns>
		public IGroupUnixProfile GetGroupUnixProfileByDN(string dn)
		{
			IGroupUnixProfile groupUnixProfile = null;

			Connection connection = new Connection(DirectoryServices.GetServer(ADsPath), m_cims.UserName, m_cims.Password);
			// An empty DN is not resolved to a path and returns null.
			string path = string.IsNullOrEmpty(dn) ? string.Empty : DirectoryServices.GetLdapPathFromDN(connection, dn);
			if (string.IsNullOrEmpty(dn))
			{
				groupUnixProfile = null;
			}
			else if (IsSFU)
			{
				DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password);
				// Here the NIS domain must match exactly as an object value, unlike the
				// case-insensitive check in GroupUnixProfileExists.
				if (entry != null && object.Equals(entry.GetProperties("msSFU30NisDomain").Value, NISDomain))
				{
					if (IsHierarchical)
					{
						groupUnixProfile = new SfuGroupUnixProfile(m_cims, entry);
					}
					else
					{
						groupUnixProfile = new GroupSfuProfile(m_cims, entry);
					}
				}
			}
			else if (Schema == ZoneSchema.DALRIVIK_RFC_2307
				|| Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
			{
				groupUnixProfile = new DALRIVIK30.GroupUnixProfile(m_cims, this, path);
			}
			else if (Schema == ZoneSchema.Dynamic_Schema_2_0
				|| Schema == ZoneSchema.Dynamic_Schema_3_0)
			{
				groupUnixProfile = new DALRIVIK20.GroupUnixProfile(m_cims, this, path);
			}
			else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3
				|| Schema == ZoneSchema.Dynamic_Schema_5_0)
			{
				// A DN that does not point at a DALRIVIK group profile returns null after a warning.
				if (DALRIVIK50.GroupUnixProfile.IsGroupUnixProfile(path, m_cims.UserName, m_cims.Password))
				{
					groupUnixProfile = new DALRIVIK50.GroupUnixProfile(m_cims, this, path);
				}
				else
				{
					Trace.Warning("{0} is not presents a DALRIVIK group unix profile object", path);
				}
			}
			else
			{
				throw new NotSupportedException("Unsupport zone schema: " + Schema.ToString());
			}

			return groupUnixProfile;
		}

		/// <summary>
		/// Gets the computer by DN.
		/// </summary>
		/// <param name="dn">The DN.</param>
		/// <returns>IComputer.</returns>
		public IComputer GetComputerByDN(string dn)
		{
			IComputer computer = null;

			Connection connection = new Connection(DirectoryServices.GetServer(ADsPath), m_cims.UserName, m_cims.Password);
			string path = DirectoryServices.GetLdapPathFromDN(connection, dn);
			if (string.IsNullOrEmpty(dn))
			{
				computer = null;
			}
			else if (IsHierarchical)
			{
				using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password))
				{
					if (entry != null)
					{
						// Only these two schema versions produce a computer; any other version
						// returns null. The first is compared exactly, the second ignoring case.
						string schemaVersion = entry.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value.ToString();
						if (schemaVersion == "$CimsComputerVersion3")
						{
							computer = new HierarchicalZoneComputer(m_cims, path);
						}
						else if (schemaVersion.Equals("$CimsWindowsComputerVersion1", StringComparison.InvariantCultureIgnoreCase))
						{
							computer = new WindowsComputer(m_cims, path);
						}
					}
				}
			}
			else
			{
				// Non-hierarchical zones build the computer from the path without checking its
				// version.
				computer = new Computer(m_cims, path);
			}

			return computer;
		}

		/// <summary>
		/// Get UserUnixProfiles object of this zone to iterate all user unix profiles.
		/// </summary>
		/// <returns></returns>
		public IUserUnixProfiles GetUserUnixProfiles()
		{
			return new UserUnixProfiles(m_cims, this);
		}
		/// <summary>
		/// Get UserUnixProfiles object of this zone with a specified filter to iterate user unix profiles.
		/// </summary>
		/// <param name="filter">The filter for user unix profile.</param>
		/// <returns></returns>
		[CLSCompliant(false)]
		public IUserUnixProfiles GetUserUnixProfiles(ISearchFilter filter)
		{
			return new UserUnixProfiles(m_cims, this, filter);
		}
	}
}
