/*
 * Determines, for one zone computer, which security principals are delegated each administrative
 * task, and answers this in two ways. The GetTrusteeOn methods gather candidate SIDs from the ACLs
 * of the relevant directory containers, and for some tasks from a schema class's default security
 * descriptor. They then ask the DelegationQuery built in the constructor whether each SID holds
 * the right. The GetEffectiveTrusteeOn methods take trustee entries instead and yield, for each
 * one that qualifies, the SIDs the query reports as the source of the grant. The CheckEffective
 * methods return a single yes or no for one trustee through static DelegationQuery calls on the
 * computer's connection. Two per-instance caches keep ACL and schema lookups from repeating, and
 * the domain SID is read once, on first need.
 */
using System.DirectoryServices;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.DALRIVIK50;

namespace Zalmevik.SolraFen.API
{
	/// <summary>
	/// Holds one computer and the objects derived from it. m_computer, m_session and m_query are
	/// set once in the constructor, while m_domainSid and the two caches fill in lazily as methods
	/// run.
	/// </summary>
	internal class ComputerGetDelegation
	{
		/// <summary>
		/// The computer being examined. The list and effective methods cast it directly to
		/// HierarchicalZoneComputer or WindowsComputer, so calling a method meant for the other
		/// type fails with an invalid cast once enumeration starts. The CheckEffective methods test
		/// the type with as and return false instead.
		/// </summary>
		private IComputer m_computer;
		/// <summary>
		/// Per-instance rights checker built on the session. Every GetTrusteeOn and
		/// GetEffectiveTrusteeOn method routes its rights test through it, and the CheckEffective
		/// methods use the static DelegationQuery members instead.
		/// </summary>
		private DelegationQuery m_query;
		/// <summary>
		/// Session taken from the computer's Cims. It is used to build m_query and, in
		/// GetAllTrusteesOnSecurityDescriptor, to read the domain object's objectSid.
		/// </summary>
		private Session m_session;

		/// <summary>
		/// Trustee SIDs per directory object, keyed by the object's Guid.
		/// GetAllTrusteesOnResourceEntry fills it on first sight of an object and reuses the list
		/// afterwards, so ACL changes made after that first read are not seen by this instance.
		/// </summary>
		private Dictionary<Guid, List<SecurityIdentifier>> m_cacheTrusteesOnResource;
		/// <summary>
		/// Trustee SIDs from a schema class's defaultSecurityDescriptor, keyed by the class name
		/// passed in (Service-Connection-Point, PosixAccount, PosixGroup or ms-DS-Az-Role in this
		/// class). The lists are stored after rebasing onto m_domainSid.
		/// </summary>
		private Dictionary<string, List<SecurityIdentifier>> m_cacheTrusteesOnSecurityDescriptor;

		/// <summary>
		/// Domain resolved in the constructor from the profile path or, failing that, the zone
		/// path. It stays null when both paths are empty, and is passed as it stands to every query
		/// method that takes a domain.
		/// </summary>
		private Domain m_domain;

		/// <summary>
		/// Domain SID read lazily from the domain object's objectSid on the first schema lookup,
		/// then kept for the instance's lifetime.
		/// </summary>
		private SecurityIdentifier m_domainSid;

		/// <summary>
		/// Attribute list passed to RefreshCache before any ACL is read. It loads the entry's
		/// ntSecurityDescriptor, so ObjectSecurity, GetAccessRules and the query methods see the
		/// ACL as it stands in the directory.
		/// </summary>
		private string[] ACL_REQUIRED_ATTRIBUTES = new string[] { "ntSecurityDescriptor" };
		/// <summary>
		/// Property loaded by the schema search in GetAllTrusteesOnSecurityDescriptor. Its value is
		/// the SDDL string of the class's default ACL.
		/// </summary>
		private string[] SDDL_REQUIRED_ATTRIBUTES = new string[] { "defaultSecurityDescriptor" };

		/// <summary>
		/// Sets up the session, two empty caches, the domain and the query object. No ACL or schema
		/// read happens here; all of that is deferred to the methods that need it.
		/// </summary>
		public ComputerGetDelegation(IComputer computer)
		{
			m_computer = computer;
			// Captured once; the domain lookup below and the query object both use this same
			// session.
			m_session = m_computer.Cims.Session;

			// Both caches start empty and live as long as this object. One instance can therefore
			// serve several task queries and share lookups between them. For example, the
			// Service-Connection-Point descriptor is used by eight of the list methods but
			// searched for only once.
			m_cacheTrusteesOnResource = new Dictionary<Guid, List<SecurityIdentifier>>();
			m_cacheTrusteesOnSecurityDescriptor = new Dictionary<string, List<SecurityIdentifier>>();

			// The profile path wins; the zone path is consulted only when the profile path is null
			// or empty. Example: a computer whose profile lies in one domain and whose zone lies
			// in another gets the profile's domain.
			if (! String.IsNullOrEmpty(m_computer.ProfileADsPath))
			{
				// The domain name is derived from the LDAP path and then resolved to a Domain
				// object through the session.
				m_domain = m_computer.Cims.Session.GetDomain(DirectoryServices.GetDomainNameFromLdapPath(m_computer.ProfileADsPath));
			}
			else if (! String.IsNullOrEmpty(m_computer.Zone.ADsPath))
			{
				m_domain = m_computer.Cims.Session.GetDomain(DirectoryServices.GetDomainNameFromLdapPath(m_computer.Zone.ADsPath));
			}
			
			// Built last, from the session alone. m_domain is not captured by the query; it is
			// passed to its methods on each call.
			m_query = new DelegationQuery(m_session);
		}

		public object wincomp { get; set; }

		#region Computer Delegation Get Task

		/// <summary>
		/// Lazily yields the SIDs named in the users container's ACL for which AddUsersRight holds.
		/// Because this is an iterator, nothing runs until the caller starts enumerating, including
		/// the cast, the ACL refresh and the Begin trace. Each fresh enumeration repeats the work,
		/// except for the cached trustee read.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnAddUsersToComputerTask()
		{
			// Logged on the first MoveNext, not when the method is called.
			Trace.Information("GetTrustee.AddUsersToComputerTask Begin...");
			// Per-enumeration guard: each SID is tested and yielded at most once, even if the
			// candidate sequence repeats it.
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			// Direct cast: a computer that is not a HierarchicalZoneComputer raises
			// InvalidCastException on the first MoveNext.
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			// Loads the ACL before both the trustee read below and the AddUsersRight check on this
			// same entry.
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			// Candidates are all SIDs with an allow or deny rule, explicit or inherited, on the
			// container. The query below narrows them to those that actually hold the right.
			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					// Only a true result yields; a SID whose rules do not grant the right is
					// skipped without any trace.
					if (m_query.AddUsersRight(usersEntry, sid) == true)
					{
						yield return sid;
					}
				}
			}

			// Logged only if the caller enumerates to the end; a consumer that stops early, for
			// example with First, never reaches this line.
			Trace.Information("GetTrustee.AddUsersToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Same flow as the add-users list, but on the local users container, with a trailing true
		/// passed to AddUsersRight.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnAddLocalUsersToComputerTask()
		{
			Trace.Information("GetTrustee.AddLocalUsersToComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					// The trailing true is what separates this check from the non-local one; the
					// same flag appears as isLocalUser in the CheckEffective helpers.
					if (m_query.AddUsersRight(usersEntry, sid, true) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.AddLocalUsersToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Lists trustees of the groups container that pass AddGroupsRight, using the same lazy,
		/// once-per-SID pattern as the users variant. No schema defaults are merged for add tasks.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnAddGroupsToComputerTask()
		{
			Trace.Information("GetTrustee.AddGroupsToComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			// The ACL must be loaded before GetAllTrusteesOnResourceEntry reads ObjectSecurity; on
			// a later call the cached list is used, but AddGroupsRight still reads this fresh
			// entry.
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					if (m_query.AddGroupsRight(groupsEntry, sid) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.AddGroupsToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-groups counterpart: uses the local groups container and passes a trailing true to
		/// AddGroupsRight.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnAddLocalGroupsToComputerTask()
		{
			Trace.Information("GetTrustee.AddLocalGroupsToComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					// The same groups right, asked with the local flag; a SID that passes the
					// non-local check is not assumed to pass this one.
					if (m_query.AddGroupsRight(groupsEntry, sid, true) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.AddLocalGroupsToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Builds candidates from up to three sources before testing: the users container's ACL,
		/// the Service-Connection-Point default descriptor, and, for the RFC 2307 schema only, the
		/// PosixAccount default descriptor. Merging the schema defaults means a trustee that
		/// appears only in a class's default descriptor, and not on the container's ACL, is still
		/// tested.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyUsersInComputerTask()
		{
			Trace.Information("GetTrustee.ModifyUsersInComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			// Evaluated once per enumeration. It decides both which extra schema class is merged
			// and which query methods run.
			bool isRfc = hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			// Union is deferred and keeps each SID once. Example: container SIDs {S1,S2} and
			// descriptor SIDs {S2,S3} reach the loop as S1, S2, S3.
			sidList = sidList.Union(scpSidList);

			if (isRfc)
			{
				// PosixAccount defaults are fetched only on this branch, so the non-RFC path never
				// searches the schema for that class.
				IEnumerable<SecurityIdentifier> rfcSidList = GetAllTrusteesOnSecurityDescriptor("PosixAccount");
				sidList = sidList.Union(rfcSidList);

				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						// Short-circuit OR: the Posix check runs first, and the Scp check runs
						// only when it fails. A SID holding either right is yielded.
						if (m_query.ModifyRfcPosixUserRight(usersEntry, sid, m_domain) == true ||
							m_query.ModifyRfcScpUserRight(usersEntry, sid, m_domain) == true)
						{
							yield return sid;
						}
					}
				}
			}
			else
			{
				// Non-RFC schemas use the single ModifyNonRfcUserRight test, still over candidates
				// that include the Service-Connection-Point defaults.
				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						if (m_query.ModifyNonRfcUserRight(usersEntry, sid, m_domain) == true)
						{
							yield return sid;
						}
					}
				}
			}

			Trace.Information("GetTrustee.ModifyUsersInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-users twin of the modify-users list: it reads the local users container, and every
		/// rights test gets the trailing true.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyLocalUsersInComputerTask()
		{
			Trace.Information("GetTrustee.ModifyLocalUsersInComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			// Same schema test as the non-local method, so both list the same kinds of candidates
			// and differ only in container and flag.
			bool isRfc = hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			sidList = sidList.Union(scpSidList);

			if (isRfc)
			{
				IEnumerable<SecurityIdentifier> rfcSidList = GetAllTrusteesOnSecurityDescriptor("PosixAccount");
				sidList = sidList.Union(rfcSidList);

				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						// Posix first, Scp second, both with the local flag; either result is
						// enough to yield.
						if (m_query.ModifyRfcPosixUserRight(usersEntry, sid, m_domain, true) == true ||
							m_query.ModifyRfcScpUserRight(usersEntry, sid, m_domain, true) == true)
						{
							yield return sid;
						}
					}
				}
			}
			else
			{
				// On the non-RFC branch the local flag is passed to ModifyNonRfcUserRight as well.
				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						if (m_query.ModifyNonRfcUserRight(usersEntry, sid, m_domain, true) == true)
						{
							yield return sid;
						}
					}
				}
			}

			Trace.Information("GetTrustee.ModifyUsersInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Group counterpart of the modify-users list. Its RFC branch merges the PosixGroup
		/// defaults instead of PosixAccount.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyGroupsInComputerTask()
		{
			Trace.Information("GetTrustee.ModifyGroupsInComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			bool isRfc = hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			sidList = sidList.Union(scpSidList);

			if (isRfc)
			{
				// PosixGroup defaults are cached under their own key, separate from PosixAccount,
				// so users and groups lists do not share this lookup.
				IEnumerable<SecurityIdentifier> rfcSidList = GetAllTrusteesOnSecurityDescriptor("PosixGroup");
				sidList = sidList.Union(rfcSidList);

				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						// Here the Scp group right is tested first, and the Posix group right only
						// when it fails. The yield condition is the same OR either way.
						if (m_query.ModifyRfcScpGroupRight(groupsEntry, sid, m_domain) == true ||
							m_query.ModifyRfcPosixGroupRight(groupsEntry, sid, m_domain) == true)
						{
							yield return sid;
						}
					}
				}
			}
			else
			{
				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						// Non-RFC group check: one right decides, with m_domain passed along.
						if (m_query.ModifyNonRfcGroupRight(groupsEntry, sid, m_domain) == true)
						{
							yield return sid;
						}
					}
				}
			}

			Trace.Information("GetTrustee.ModifyGroupsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-groups modify list: local groups container, PosixGroup defaults on RFC schemas,
		/// and the trailing true on every test.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnModifyLocalGroupsInComputerTask()
		{
			Trace.Information("GetTrustee.ModifyLocalGroupsInComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			bool isRfc = hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3;

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			sidList = sidList.Union(scpSidList);

			if (isRfc)
			{
				IEnumerable<SecurityIdentifier> rfcSidList = GetAllTrusteesOnSecurityDescriptor("PosixGroup");
				sidList = sidList.Union(rfcSidList);

				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						// Scp then Posix, both with the local flag; a true from either yields the
						// SID.
						if (m_query.ModifyRfcScpGroupRight(groupsEntry, sid, m_domain, true) == true ||
							m_query.ModifyRfcPosixGroupRight(groupsEntry, sid, m_domain, true) == true)
						{
							yield return sid;
						}
					}
				}
			}
			else
			{
				foreach (SecurityIdentifier sid in sidList)
				{
					if (!cachedSidList.Contains(sid))
					{
						cachedSidList.Add(sid);

						if (m_query.ModifyNonRfcGroupRight(groupsEntry, sid, m_domain, true) == true)
						{
							yield return sid;
						}
					}
				}
			}

			Trace.Information("GetTrustee.ModifyLocalGroupsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Candidates are the users container's ACL plus the Service-Connection-Point defaults.
		/// Unlike the modify lists there is no schema branch, and RemoveUserRight receives
		/// m_domain.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveUsersFromComputerTask()
		{
			Trace.Information("GetTrustee.RemoveUsersFromComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			// The Service-Connection-Point list comes from the cache if any earlier list on this
			// instance already fetched it.
			sidList = sidList.Union(scpSidList);

			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					if (m_query.RemoveUserRight(usersEntry, sid, m_domain) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.RemoveUsersFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-users remove list: same candidates drawn from the local users container, with
		/// RemoveUserRight called with the trailing true.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveLocalUsersFromComputerTask()
		{
			Trace.Information("GetTrustee.RemoveLocalUsersFromComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { usersEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			sidList = sidList.Union(scpSidList);

			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					if (m_query.RemoveUserRight(usersEntry, sid, m_domain, true) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.RemoveLocalUsersFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Groups remove list: groups container ACL plus Service-Connection-Point defaults, tested
		/// with RemoveGroupRight.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveGroupsFromComputerTask()
		{
			Trace.Information("GetTrustee.RemoveGroupsFromComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			sidList = sidList.Union(scpSidList);

			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					if (m_query.RemoveGroupRight(groupsEntry, sid, m_domain) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.RemoveGroupsFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-groups remove list: local groups container, with RemoveGroupRight called with the
		/// trailing true.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveLocalGroupsFromComputerTask()
		{
			Trace.Information("GetTrustee.RemoveLocalGroupsFromComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { groupsEntry });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("Service-Connection-Point");
			sidList = sidList.Union(scpSidList);

			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					if (m_query.RemoveGroupRight(groupsEntry, sid, m_domain, true) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.RemoveLocalGroupsFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// A SID is yielded only when it holds the remove right on both the scope container and the
		/// computer zone entry. Candidates are the union of the two ACLs, with no schema defaults.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveComputerZoneTask()
		{
			Trace.Information("GetTrustee.RemoveComputerZoneTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry scopeEntry = hcomp.GetDzScopeContainer();
			DirectoryEntry computerZoneEntry = hcomp.GetComputerZoneEntry();

			// Both ACLs are loaded up front because the candidate read and both rights checks need
			// them.
			scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			computerZoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			// Example: the scope ACL names {S1,S2} and the zone entry names {S2,S3}; all three
			// SIDs are tested against both entries.
			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] {scopeEntry, computerZoneEntry});
			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					// Short-circuit AND: the zone entry is checked only when the scope check
					// passes.
					if (m_query.RemoveComputerZoneRight(scopeEntry, sid) == true &&
						m_query.RemoveComputerZoneRight(computerZoneEntry, sid) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.RemoveComputerZoneTask Complete.");
			yield break;
		}

		/// <summary>
		/// Needs two rights at once: ManageRoleAssignmentsRight on the computer's roles container
		/// and DzUpdateTimeRight on the zone's store container. Candidates come from both ACLs plus
		/// the ms-DS-Az-Role default descriptor.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnManageRoleAssignmentsInComputerTask()
		{
			Trace.Information("GetTrustee.ManageRoleAssignmentsInComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry roleContainer = hcomp.GetDzRolesContainer();
			// The store container is reached through the zone rather than the computer itself.
			DirectoryEntry storeContainer = hcomp.Zone.GetDzStoreContainer();
			roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { roleContainer, storeContainer });
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Role");
			sidList = sidList.Union(scpSidList);

			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					// Both rights must hold; DzUpdateTimeRight is asked only when the
					// roles-container check passes.
					if (m_query.ManageRoleAssignmentsRight(roleContainer, sid, m_domain) == true &&
						m_query.DzUpdateTimeRight(storeContainer, sid) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.ManageRoleAssignmentsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Windows-computer variant: only the scope container's ACL supplies candidates, and only
		/// RemoveWindowsComputerRight decides. The cast is to WindowsComputer, so a hierarchical
		/// zone computer fails here once enumeration starts.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnRemoveWindowsComputerTask()
		{
			Trace.Information("GetTrustee.RemoveWindowsComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			WindowsComputer wincomp = (WindowsComputer) m_computer;
			DirectoryEntry scopeEntry = wincomp.GetDzScopeContainer();
			scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { scopeEntry });
			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					// No domain is passed here, unlike the hierarchical remove checks.
					if (m_query.RemoveWindowsComputerRight(scopeEntry, sid) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.RemoveWindowsComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Same two-right test as the hierarchical version, reached through WindowsComputer's roles
		/// container and its zone's store container.
		/// </summary>
		public IEnumerable<SecurityIdentifier> GetTrusteeOnManageRoleAssignmentsInWindowsComputerTask()
		{
			Trace.Information("GetTrustee.ManageRoleAssignmentsInComputerTask Begin...");
			List<SecurityIdentifier> cachedSidList = new List<SecurityIdentifier>();
			WindowsComputer wincomp = (WindowsComputer)m_computer;
			DirectoryEntry roleContainer = wincomp.GetDzRolesContainer();
			DirectoryEntry storeContainer = wincomp.Zone.GetDzStoreContainer();
			roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			IEnumerable<SecurityIdentifier> sidList = GetAllTrusteesOnResourceEntry(new DirectoryEntry[] { roleContainer, storeContainer });
			// The ms-DS-Az-Role defaults are shared through the cache with the hierarchical
			// role-assignment list when both run on one instance.
			IEnumerable<SecurityIdentifier> scpSidList = GetAllTrusteesOnSecurityDescriptor("ms-DS-Az-Role");
			sidList = sidList.Union(scpSidList);

			foreach (SecurityIdentifier sid in sidList)
			{
				if (!cachedSidList.Contains(sid))
				{
					cachedSidList.Add(sid);

					if (m_query.ManageRoleAssignmentsRight(roleContainer, sid, m_domain) == true &&
						m_query.DzUpdateTimeRight(storeContainer, sid) == true)
					{
						yield return sid;
					}
				}
			}

			Trace.Information("GetTrustee.ManageRoleAssignmentsInComputerTask Complete.");
			yield break;
		}

		#endregion

		#region Computer Delegation Get Effective Task

		/// <summary>
		/// For each given trustee entry, asks AddUsersEffectiveRight whether it holds the right.
		/// When it does, yields the trustee with the SIDs returned through the out parameter as
		/// Source, tagged AddUsers. Trustees without the right are dropped, and the output keeps
		/// input order.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddUsersToComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.AddUsersToComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			// Refreshed once per enumeration, before the loop, so every trustee is judged against
			// the same loaded ACL.
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			// A null trustees array throws when enumeration reaches this loop; an empty array
			// yields nothing, though both trace lines still appear.
			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.AddUsersEffectiveRight(usersEntry, trustee, out ret))
				{
					// Source holds whatever array the query set for this trustee; its contents are
					// defined by DelegationQuery.
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.AddUsers};
				}
			}

			Trace.Information("GetEffectiveTrustee.AddUsersToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-users effective check: local users container, with the trailing true passed to
		/// AddUsersEffectiveRight and the AddLocalUsers tag.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddLocalUsersToComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.AddLocalUsersToComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.AddUsersEffectiveRight(usersEntry, trustee, out ret, true))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.AddLocalUsers};
				}
			}

			Trace.Information("GetEffectiveTrustee.AddLocalUsersToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Groups effective check against the groups container, tagged AddGroups.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddGroupsToComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.AddGroupsToComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.AddGroupsEffectiveRight(groupsEntry, trustee, out ret))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.AddGroups };
				}
			}

			Trace.Information("GetEffectiveTrustee.AddGroupsToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-groups effective check, with the trailing true and the AddLocalGroups tag.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnAddLocalGroupsToComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.AddLocalGroupsToComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.AddGroupsEffectiveRight(groupsEntry, trustee, out ret, true))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.AddLocalGroups };
				}
			}

			Trace.Information("GetEffectiveTrustee.AddLocalGroupsToComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// The schema is read once per enumeration. The RFC branch accepts either the Posix or the
		/// Scp user right, while the other branch accepts only the non-RFC right. The trailing
		/// false marks the non-local container; the local variant passes true.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyUsersInComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.ModifyGroupsInComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			if (hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					// Both calls write ret. When the Posix check succeeds, its sources are kept
					// and the Scp check never runs. When it fails, the Scp call overwrites ret, so
					// Source always comes from the check that decided.
					if (m_query.ModifyRfcPosixUserEffectiveRight(usersEntry, trustee, m_domain, out ret, false) ||
						m_query.ModifyRfcScpUserEffectiveRight(usersEntry, trustee, m_domain, out ret, false))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyUsers };
					}
				}
			}
			else
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					// Single test on non-RFC schemas; ret is yielded only on success.
					if (m_query.ModifyNonRfcUserEffectiveRight(usersEntry, trustee, m_domain, out ret, false))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyUsers };
					}
				}
			}

			Trace.Information("GetEffectiveTrustee.ModifyGroupsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-users modify effective check: same branches as the non-local method, with true as
		/// the final argument and the ModifyLocalUsers tag.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyLocalUsersInComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.ModifyLocalGroupsInComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			if (hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					// As in the non-local method, ret ends up holding the output of whichever call
					// returned the deciding result.
					if (m_query.ModifyRfcPosixUserEffectiveRight(usersEntry, trustee, m_domain, out ret, true) ||
						m_query.ModifyRfcScpUserEffectiveRight(usersEntry, trustee, m_domain, out ret, true))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyLocalUsers };
					}
				}
			}
			else
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					if (m_query.ModifyNonRfcUserEffectiveRight(usersEntry, trustee, m_domain, out ret, true))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyLocalUsers };
					}
				}
			}

			Trace.Information("GetEffectiveTrustee.ModifyLocalGroupsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Group counterpart: Posix or Scp group right on RFC schemas, the non-RFC group right
		/// otherwise, tagged ModifyGroups.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyGroupsInComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.ModifyGroupsInComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			if (hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					// Unlike the group list method, Posix is tried before Scp here; Source
					// reflects whichever call settled the OR.
					if (m_query.ModifyRfcPosixGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, false) ||
						m_query.ModifyRfcScpGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, false))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyGroups };
					}
				}
			}
			else
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					if (m_query.ModifyNonRfcGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, false))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyGroups };
					}
				}
			}

			Trace.Information("GetEffectiveTrustee.ModifyGroupsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local-groups modify effective check, with true as the final argument and the
		/// ModifyLocalGroups tag.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnModifyLocalGroupsInComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.ModifyLocalGroupsInComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			if (hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					if (m_query.ModifyRfcPosixGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, true) ||
						m_query.ModifyRfcScpGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, true))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyLocalGroups };
					}
				}
			}
			else
			{
				foreach (DirectoryEntry trustee in trustees)
				{
					SecurityIdentifier[] ret = null;
					if (m_query.ModifyNonRfcGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, true))
					{
						yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ModifyLocalGroups };
					}
				}
			}
			Trace.Information("GetEffectiveTrustee.ModifyLocalGroupsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Remove-users effective check: one query per trustee against the users container, with
		/// m_domain and a trailing false.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveUsersFromComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.RemoveUsersFromComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.RemoveUserEffectiveRight(usersEntry, trustee, m_domain, out ret, false))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.RemoveUsers};
				}
			}

			Trace.Information("GetEffectiveTrustee.RemoveUsersFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local variant: local users container, trailing true, RemoveLocalUsers tag.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveLocalUsersFromComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.RemoveLocalUsersFromComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.RemoveUserEffectiveRight(usersEntry, trustee, m_domain, out ret, true))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.RemoveLocalUsers};
				}
			}

			Trace.Information("GetEffectiveTrustee.RemoveLocalUsersFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Remove-groups effective check against the groups container, with a trailing false.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveGroupsFromComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.RemoveGroupsFromComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.RemoveGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, false))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.RemoveGroups};
				}
			}

			Trace.Information("GetEffectiveTrustee.RemoveGroupsFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Local variant against the local groups container, with a trailing true.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveLocalGroupsFromComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.RemoveLocalGroupsFromComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.RemoveGroupEffectiveRight(groupsEntry, trustee, m_domain, out ret, true))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.RemoveLocalGroups};
				}
			}

			Trace.Information("GetEffectiveTrustee.RemoveLocalGroupsFromComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// The trustee qualifies only when both entries grant the right, and Source is the
		/// intersection of the two source lists. Example: scopeRet {G1,G2} and computerZoneRet
		/// {G2,G3} give Source {G2}. Disjoint lists still yield the trustee, with an empty Source.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveComputerZoneTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.RemoveComputerZoneTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry scopeEntry = hcomp.GetDzScopeContainer();
			DirectoryEntry computerZoneEntry = hcomp.GetComputerZoneEntry();

			scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			computerZoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] scopeRet = null;
				SecurityIdentifier[] computerZoneRet = null;

				// computerZoneRet is set only if the scope check passes, which is enough because
				// the intersection is computed only inside the branch.
				if (m_query.RemoveComputerZoneEffectiveRight(scopeEntry, trustee, out scopeRet) &&
					m_query.RemoveComputerZoneEffectiveRight(computerZoneEntry, trustee, out computerZoneRet))
				{
					// Intersect keeps scopeRet's order and removes repeats before the result is
					// turned into an array.
					SecurityIdentifier[] ret = scopeRet.Intersect(computerZoneRet).ToArray();
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.RemoveComputerZone};
				}
			}

			Trace.Information("GetEffectiveTrustee.RemoveComputerZoneTask Complete.");
			yield break;
		}

		/// <summary>
		/// Effective role-assignment check: hasRight comes from the roles container and scpRight
		/// from the store container. Both must succeed, and Source keeps only the SIDs present in
		/// both.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnManageRoleAssignmentsInComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsInComputerTask Begin...");
			HierarchicalZoneComputer hcomp = (HierarchicalZoneComputer)m_computer;
			DirectoryEntry roleContainer = hcomp.GetDzRolesContainer();
			DirectoryEntry storeContainer = hcomp.Zone.GetDzStoreContainer();
			roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] hasRight = null;
				SecurityIdentifier[] scpRight = null;

				if (m_query.ManageRoleAssignmentsEffectiveRight(roleContainer, trustee, m_domain, out hasRight) &&
					m_query.DzUpdateTimeEffectiveRight(storeContainer, trustee, out scpRight))
				{
					// Example: hasRight {G1,G2} and scpRight {G2} give Source {G2}, so only
					// sources behind both rights remain.
					SecurityIdentifier[] ret = hasRight.Intersect(scpRight).ToArray();
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ManageRoleAssignments};
				}
			}

			Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Windows-computer effective remove check: one query per trustee against the scope
		/// container, with no domain argument.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnRemoveWindowsComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.RemoveWindowsComputerTask Begin...");
			WindowsComputer wincomp = (WindowsComputer) m_computer;
			DirectoryEntry scopeEntry = wincomp.GetDzScopeContainer();
			scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] ret = null;
				if (m_query.RemoveWindowsComputerEffectiveRight(scopeEntry, trustee, out ret))
				{
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.RemoveWindowsComputer};
				}
			}

			Trace.Information("GetEffectiveTrustee.RemoveWindowsComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Windows-computer role-assignment effective check, built the same way as the hierarchical
		/// one but tagged ManageRoleAssignmentsInWindowsComputer.
		/// </summary>
		public IEnumerable<ComputerDelegationEffectiveTrustee> GetEffectiveTrusteeOnManageRoleAssignmentsInWindowsComputerTask(DirectoryEntry[] trustees)
		{
			Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsInComputerTask Begin...");
			WindowsComputer wincomp = (WindowsComputer) m_computer;
			DirectoryEntry roleContainer = wincomp.GetDzRolesContainer();
			DirectoryEntry storeContainer = wincomp.Zone.GetDzStoreContainer();
			roleContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
			storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);

			foreach (DirectoryEntry trustee in trustees)
			{
				SecurityIdentifier[] hasRight = null;
				SecurityIdentifier[] scpRight = null;

				if (m_query.ManageRoleAssignmentsEffectiveRight(roleContainer, trustee, m_domain, out hasRight) &&
					m_query.DzUpdateTimeEffectiveRight(storeContainer, trustee, out scpRight))
				{
					SecurityIdentifier[] ret = hasRight.Intersect(scpRight).ToArray();
					yield return new ComputerDelegationEffectiveTrustee { TrusteeEntry = trustee, Source = ret, ComputerTask = ComputerDelegationTasks.ManageRoleAssignmentsInWindowsComputer};
				}
			}

			Trace.Information("GetEffectiveTrustee.ManageRoleAssignmentsInComputerTask Complete.");
			yield break;
		}

		/// <summary>
		/// Shared body for the users and local-users add checks. It returns false for a null
		/// container; otherwise it refreshes the container's ACL and lets DelegationQuery decide
		/// over the computer's connection. isLocalUser is passed straight through.
		/// </summary>
		private bool CheckEffectiveOnAddUsersTask(DirectoryEntry trustee, HierarchicalZoneComputer hcomp, DirectoryEntry usersEntry, bool isLocalUser = false)
		{
			bool ret = false;
			if (usersEntry != null)
			{
				usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				ret = DelegationQuery.AddUsersRightByTokenGroup(hcomp.Cims.GetConnection(), usersEntry, trustee, isLocalUser);
			}

			return ret;
		}

		/// <summary>
		/// Returns false rather than throwing when the computer is not a HierarchicalZoneComputer.
		/// Unlike the list methods, it runs eagerly and gives one answer for one trustee.
		/// </summary>
		public bool CheckEffectiveOnAddUsersTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			// The container is looked up here and null-checked in the helper, so a computer
			// without a users container answers false.
			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			return CheckEffectiveOnAddUsersTask(trustee, hcomp, usersEntry);
		}

		/// <summary>
		/// Local-users add check: same helper, with the local users container and isLocalUser set.
		/// </summary>
		public bool CheckEffectiveOnAddLocalUsersTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			return CheckEffectiveOnAddUsersTask(trustee, hcomp, usersEntry, true);
		}

		/// <summary>
		/// Group counterpart of the add-users helper: a null container gives false, otherwise
		/// DelegationQuery decides, with isLocalGroup passed through.
		/// </summary>
		private bool CheckEffectiveOnAddGroupsTask(DirectoryEntry trustee, HierarchicalZoneComputer hcomp, DirectoryEntry groupsEntry, bool isLocalGroup = false)
		{
			bool ret = false;
			if (groupsEntry != null)
			{
				groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				ret = DelegationQuery.AddGroupsRightByTokenGroup(hcomp.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup);
			}

			return ret;
		}

		/// <summary>
		/// Non-local groups add check, with the same type test and false fallback.
		/// </summary>
		public bool CheckEffectiveOnAddGroupsTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			return CheckEffectiveOnAddGroupsTask(trustee, hcomp, groupsEntry);
		}

		/// <summary>
		/// Local-groups add check, passing true for isLocalGroup.
		/// </summary>
		public bool CheckEffectiveOnAddLocalGroupsTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			return CheckEffectiveOnAddGroupsTask(trustee, hcomp, groupsEntry, true);
		}

		/// <summary>
		/// Both rights must hold: DzUpdateTime on the zone's store container, and role assignment
		/// on the computer's roles container. A missing container makes the answer false. Here the
		/// store container is tested first; the AND gives the same result in either order.
		/// </summary>
		public bool CheckEffectiveOnManageRoleAssignmentsTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			bool ret = false;
			DirectoryEntry storeContainer = hcomp.Zone.GetDzStoreContainer();
			DirectoryEntry computerEntry = hcomp.GetDzRolesContainer();

			if (storeContainer != null && computerEntry != null)
			{
				storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				computerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				// GetConnection is called once per check, so once when the first check fails and
				// twice when it passes.
				ret = (DelegationQuery.DzUpdateTimeRightByTokenGroup(hcomp.Cims.GetConnection(), storeContainer, trustee) &&
						DelegationQuery.ManageRoleAssignmentsRightByTokenGroup(hcomp.Cims.GetConnection(), computerEntry, trustee));
			}

			return ret;
		}

		/// <summary>
		/// Windows-computer counterpart of the role-assignment check, with the same type test, null
		/// handling and two-right AND.
		/// </summary>
		public bool GetManageRoleAssignmentsInWindowsComputerTask(DirectoryEntry trustee)
		{
			var winComp = m_computer as WindowsComputer;
			if (winComp == null)
				return false;

			bool ret = false;
			DirectoryEntry storeContainer = winComp.Zone.GetDzStoreContainer();
			DirectoryEntry computerEntry = winComp.GetDzRolesContainer();

			if (storeContainer != null && computerEntry != null)
			{
				storeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				computerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				ret = (DelegationQuery.DzUpdateTimeRightByTokenGroup(winComp.Cims.GetConnection(), storeContainer, trustee) &&
						DelegationQuery.ManageRoleAssignmentsRightByTokenGroup(winComp.Cims.GetConnection(), computerEntry, trustee));
			}

			return ret;
		}

		/// <summary>
		/// Modify-groups helper: on RFC 2307 schemas either the Posix or the Scp group right is
		/// enough, otherwise only the non-RFC group right counts. A null container gives false.
		/// </summary>
		private bool CheckEffectiveOnModifyGroupsTask(DirectoryEntry trustee, HierarchicalZoneComputer hcomp, DirectoryEntry groupsEntry, bool isLocalGroup = false)
		{
			bool ret = false;
			if (groupsEntry != null)
			{
				groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				if (hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
				{
					// Scp is tested only when Posix fails; each call makes its own GetConnection
					// request.
					ret = DelegationQuery.ModifyRfcPosixGroupRightByTokenGroup(hcomp.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup) ||
						DelegationQuery.ModifyRfcScpGroupRightByTokenGroup(hcomp.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup);
				}
				else
				{
					ret = DelegationQuery.ModifyNonRfcGroupRightByTokenGroup(hcomp.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup);
				}
			}

			return ret;
		}

		/// <summary>
		/// Non-local groups modify check through the helper.
		/// </summary>
		public bool CheckEffectiveOnModifyGroupsTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			return CheckEffectiveOnModifyGroupsTask(trustee, hcomp, groupsEntry);
		}

		/// <summary>
		/// Local-groups modify check, passing true for isLocalGroup.
		/// </summary>
		public bool CheckEffectiveOnModifyLocalGroupsTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			return CheckEffectiveOnModifyGroupsTask(trustee, hcomp, groupsEntry, true);
		}

		/// <summary>
		/// Modify-users helper, mirroring the groups helper: Posix or Scp user right on RFC 2307
		/// schemas, the non-RFC user right otherwise.
		/// </summary>
		private bool CheckEffectiveOnModifyUsersTask(DirectoryEntry trustee, HierarchicalZoneComputer hcomp, DirectoryEntry usersEntry, bool isLocalUser = false)
		{
			bool ret = false;
			if (usersEntry != null)
			{
				usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				if (hcomp.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
				{
					ret = DelegationQuery.ModifyRfcPosixUserRightByTokenGroup(hcomp.Cims.GetConnection(), usersEntry, trustee, isLocalUser) ||
						DelegationQuery.ModifyRfcScpUserRightByTokenGroup(hcomp.Cims.GetConnection(), usersEntry, trustee, isLocalUser);
				}
				else
				{
					ret = DelegationQuery.ModifyNonRfcUserRightByTokenGroup(hcomp.Cims.GetConnection(), usersEntry, trustee, isLocalUser);
				}
			}

			return ret;
		}

		/// <summary>
		/// Non-local users modify check through the helper.
		/// </summary>
		public bool CheckEffectiveOnModifyUsersTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			return CheckEffectiveOnModifyUsersTask(trustee, hcomp, usersEntry);
		}

		/// <summary>
		/// Local-users modify check, passing true for isLocalUser.
		/// </summary>
		public bool CheckEffectiveOnModifyLocalUsersTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			return CheckEffectiveOnModifyUsersTask(trustee, hcomp, usersEntry, true);
		}

		/// <summary>
		/// True only when the trustee holds the remove-zone right on both the scope container and
		/// the computer zone entry. Either entry being null gives false without any query.
		/// </summary>
		public bool CheckEffectiveOnRemoveComputerZoneTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			bool ret = false;
			DirectoryEntry scopeEntry = hcomp.GetDzScopeContainer();
			DirectoryEntry computerZoneEntry = hcomp.GetComputerZoneEntry();

			if (scopeEntry != null && computerZoneEntry != null)
			{
				scopeEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				computerZoneEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				ret = (DelegationQuery.RemoveComputerZoneRightByTokenGroup(hcomp.Cims.GetConnection(), scopeEntry, trustee) &&
						DelegationQuery.RemoveComputerZoneRightByTokenGroup(hcomp.Cims.GetConnection(), computerZoneEntry, trustee));
			}

			return ret;
		}

		/// <summary>
		/// Remove-groups helper: a null container gives false, otherwise one DelegationQuery call
		/// decides.
		/// </summary>
		private bool CheckEffectiveOnRemoveGroupsTask(DirectoryEntry trustee, HierarchicalZoneComputer hcomp, DirectoryEntry groupsEntry, bool isLocalGroup = false)
		{
			bool ret = false;
			if (groupsEntry != null)
			{
				groupsEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				ret = DelegationQuery.RemoveGroupRightByTokenGroup(hcomp.Cims.GetConnection(), groupsEntry, trustee, isLocalGroup);
			}

			return ret;
		}

		/// <summary>
		/// Non-local groups remove check.
		/// </summary>
		public bool CheckEffectiveOnRemoveGroupsTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry groupsEntry = hcomp.GetGroupsContainer();
			return CheckEffectiveOnRemoveGroupsTask(trustee, hcomp, groupsEntry);
		}

		/// <summary>
		/// Local-groups remove check, passing true for isLocalGroup.
		/// </summary>
		public bool CheckEffectiveOnRemoveLocalGroupsTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry groupsEntry = hcomp.GetLocalGroupsContainer();
			return CheckEffectiveOnRemoveGroupsTask(trustee, hcomp, groupsEntry, true);
		}

		/// <summary>
		/// Remove-users helper with the same null handling.
		/// </summary>
		private bool CheckEffectiveOnRemoveUsersTask(DirectoryEntry trustee, HierarchicalZoneComputer hcomp, DirectoryEntry usersEntry, bool isLocalUser = false)
		{
			bool ret = false;
			if (usersEntry != null)
			{
				usersEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				ret = DelegationQuery.RemoveUserRightByTokenGroup(hcomp.Cims.GetConnection(), usersEntry, trustee, isLocalUser);
			}

			return ret;
		}

		/// <summary>
		/// Non-local users remove check.
		/// </summary>
		public bool CheckEffectiveOnRemoveUsersTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry usersEntry = hcomp.GetUsersContainer();
			return CheckEffectiveOnRemoveUsersTask(trustee, hcomp, usersEntry);
		}

		/// <summary>
		/// Local-users remove check, passing true for isLocalUser.
		/// </summary>
		public bool CheckEffectiveOnRemoveLocalUsersTask(DirectoryEntry trustee)
		{
			HierarchicalZoneComputer hcomp = m_computer as HierarchicalZoneComputer;
			if (hcomp == null)
				return false;

			DirectoryEntry usersEntry = hcomp.GetLocalUsersContainer();
			return CheckEffectiveOnRemoveUsersTask(trustee, hcomp, usersEntry, true);
		}

		/// <summary>
		/// Two-stage check. First it tests the computer object itself, opened from ProfileADsPath;
		/// the scope container is checked only when that first test passes.
		/// </summary>
		public bool CheckEffectiveOnRemoveWindowsComputerTask(DirectoryEntry trustee)
		{
			WindowsComputer wincomp = m_computer as WindowsComputer;
			if (wincomp == null)
				return false;

			bool ret = false;
			// The entry is opened with the Cims user name and password rather than through the
			// session.
			DirectoryEntry computerEntry = DirectoryServices.GetDirectoryEntry(wincomp.ProfileADsPath, wincomp.Cims.UserName, wincomp.Cims.Password);
			if (computerEntry != null)
			{
				computerEntry.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
				ret = DelegationQuery.RemoveWindowsComputerRightByTokenGroup(wincomp.Cims.GetConnection(), computerEntry, trustee);
			}

			// When the scope container is null, the first result stands, so a trustee can pass on
			// the computer object alone. When computerEntry is null, ret stays false and the scope
			// container is never looked at.
			if (ret == true)
			{
				DirectoryEntry scopeContainer = wincomp.GetDzScopeContainer();
				if (scopeContainer != null)
				{
					scopeContainer.RefreshCache(ACL_REQUIRED_ATTRIBUTES);
					ret = DelegationQuery.RemoveWindowsComputerRightByTokenGroup(wincomp.Cims.GetConnection(), scopeContainer, trustee);
				}
			}

			return ret;
		}
		#endregion

		#region Util

		/// <summary>
		/// Returns the distinct SIDs named by access rules on any of the given entries. Each
		/// entry's list is read once per instance and cached by its Guid. Callers must load
		/// ntSecurityDescriptor first, and every caller in this class does so with RefreshCache.
		/// </summary>
		private IEnumerable<SecurityIdentifier> GetAllTrusteesOnResourceEntry(DirectoryEntry[] resources)
		{
			List<SecurityIdentifier> sidList = new List<SecurityIdentifier>();
			for (int i = 0; i < resources.Length; i++)
			{
				List<SecurityIdentifier> entryList = null;
				// Guid is the directory object's GUID, so separate DirectoryEntry objects for the
				// same directory object share one cache slot.
				if (!m_cacheTrusteesOnResource.TryGetValue(resources[i].Guid, out entryList))
				{
					List<SecurityIdentifier> ret = new List<SecurityIdentifier>();
					// Both explicit and inherited rules are included, and only rules typed as
					// ActiveDirectoryAccessRule are kept. Deny rules count too, because only the
					// identity is collected here.
					foreach (AuthorizationRule entry in resources[i].ObjectSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
					{
						ActiveDirectoryAccessRule ace = entry as ActiveDirectoryAccessRule;
						if (ace != null)
						{
							// The rules were requested with SecurityIdentifier identities, so this
							// translation leaves the SID as it is.
							SecurityIdentifier sid = (SecurityIdentifier)ace.IdentityReference.Translate(typeof(SecurityIdentifier));
							// Removes repeats within one entry: a SID named by several rules, for
							// instance an allow and a deny, is listed once.
							if (!ret.Contains(sid))
							{
								ret.Add(sid);
							}
						}
					}
					// Stored even when empty, so an ACL with no matching rules is not re-read on
					// later calls.
					m_cacheTrusteesOnResource.Add(resources[i].Guid, ret);
					entryList = ret;
				}
				// Union across entries keeps first-seen order and drops repeats: {S1,S2} followed
				// by {S2,S3} gives {S1,S2,S3}.
				sidList = sidList.Union(entryList).ToList();
			}
			return sidList;
		}

		/// <summary>
		/// Returns the trustee SIDs in the named class's schema default descriptor, rebased onto
		/// the zone's domain, and caches the result by class name. The first call also reads the
		/// domain SID, which uses m_domain.Dn.
		/// </summary>
		private IEnumerable<SecurityIdentifier> GetAllTrusteesOnSecurityDescriptor(string className)
		{
			List<SecurityIdentifier> sidList = null;
			if (!m_cacheTrusteesOnSecurityDescriptor.TryGetValue(className, out sidList))
			{
				string defaultSecurityDescriptor = string.Empty;

				// Read only once; later calls for other classes reuse the same domain SID.
				if (m_domainSid == null)
				{
					DirectoryEntry domainEntry = m_session.GetDirectoryEntry(m_domain.Dn, new string[] { "objectSid" });
					// objectSid is held as a binary SID, and the byte array is parsed starting at
					// offset 0.
					m_domainSid = new SecurityIdentifier(DirectoryEntryEx.GetProperties(domainEntry, "objectSid").Value as byte[], 0);
				}

				// The schema container and searcher are disposed after the single lookup; only the
				// descriptor string leaves this block.
				using (DirectoryEntry schemaContainer = m_computer.Cims.GetConnection().GetSchemaContainer())
				{
					using (DirectorySearcherEx ds = new DirectorySearcherEx(schemaContainer))
					{
						// Matches the class by its Name attribute, then takes the first hit's
						// first defaultSecurityDescriptor value as an SDDL string.
						ds.SearchFilter = SearchFilter.EqualityMatch("Name", className);
						ds.PropertiesToLoad.AddRange(SDDL_REQUIRED_ATTRIBUTES);
						defaultSecurityDescriptor = DirectoryEntryEx.GetProperties(ds.FindOne(), "defaultSecurityDescriptor")[0] as string;
					}
				}

				// Analyze the acl from schema
				ActiveDirectorySecurity acl = new ActiveDirectorySecurity();
				List<SecurityIdentifier> ret = new List<SecurityIdentifier>();

				// Parsing the SDDL into a fresh ActiveDirectorySecurity yields rule objects for
				// the class's default ACL without touching any real directory object.
				acl.SetSecurityDescriptorSddlForm(defaultSecurityDescriptor);
				// Unlike the resource reader, repeats are not removed here; the callers' Union and
				// cachedSidList ensure each SID is still tested once.
				foreach (AuthorizationRule anAce in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
				{
					ActiveDirectoryAccessRule entry = anAce as ActiveDirectoryAccessRule;
					if (entry != null)
					{
						// PosixSchemaCheck sid need replaced to the current domain
						SecurityIdentifier sid = (SecurityIdentifier)entry.IdentityReference.Translate(typeof(SecurityIdentifier));
						ret.Add(UpdateDomainSid(sid, m_domainSid));
					}
				}

				sidList = ret;
				// Cached after rebasing, so later calls return the rebased SIDs without another
				// schema search.
				m_cacheTrusteesOnSecurityDescriptor.Add(className, ret);
			}

			return sidList;
		}

		/// <summary>
		/// Rebuilds a SID as the same well-known type under domainSid. Only SIDs that have an
		/// account domain part enter the chain. Any other SID, and any SID that matches none of the
		/// listed types, is returned unchanged. Example: a Domain Admins SID from another domain
		/// comes back as Domain Admins of domainSid.
		/// </summary>
		private SecurityIdentifier UpdateDomainSid(SecurityIdentifier sid, SecurityIdentifier domainSid)
		{
			SecurityIdentifier ret = sid;

			// AccountDomainSid is null for SIDs outside an account domain, such as World or
			// Builtin ones, so those skip the chain entirely.
			if (sid.AccountDomainSid != null)
			{
				// Tests run top to bottom and the first match wins. For types that are not
				// domain-relative, the constructor ignores domainSid, so those branches rebuild
				// the same SID.
				if (sid.IsWellKnown(WellKnownSidType.NullSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.NullSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.WorldSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.WorldSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.LocalSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.LocalSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.CreatorGroupSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.CreatorGroupSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerServerSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.CreatorOwnerServerSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.CreatorGroupServerSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.CreatorGroupServerSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.NTAuthoritySid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.NTAuthoritySid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.DialupSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.DialupSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.NetworkSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.NetworkSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BatchSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BatchSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.InteractiveSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.InteractiveSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.ServiceSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.ServiceSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AnonymousSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AnonymousSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.ProxySid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.ProxySid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.EnterpriseControllersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.EnterpriseControllersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.SelfSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.SelfSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.RestrictedCodeSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.RestrictedCodeSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.TerminalServerSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.TerminalServerSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.RemoteLogonIdSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.RemoteLogonIdSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.LogonIdsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.LogonIdsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.LocalServiceSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.NetworkServiceSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinDomainSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinDomainSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinGuestsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinGuestsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinPowerUsersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinPowerUsersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinAccountOperatorsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinAccountOperatorsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinSystemOperatorsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinSystemOperatorsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinPrintOperatorsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinPrintOperatorsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinBackupOperatorsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinBackupOperatorsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinReplicatorSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinReplicatorSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinRemoteDesktopUsersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinRemoteDesktopUsersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid))
				{
					// From here on the types are domain-relative: the RID of the matched type is
					// kept, and the domain part becomes domainSid.
					ret = new SecurityIdentifier(WellKnownSidType.AccountAdministratorSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountGuestSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountGuestSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountKrbtgtSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountKrbtgtSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountDomainUsersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountDomainGuestsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountDomainGuestsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountComputersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountComputersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountControllersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountControllersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountCertAdminsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountCertAdminsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountSchemaAdminsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountSchemaAdminsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountEnterpriseAdminsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountPolicyAdminsSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountPolicyAdminsSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.AccountRasAndIasServersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.AccountRasAndIasServersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.NtlmAuthenticationSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.NtlmAuthenticationSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.DigestAuthenticationSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.DigestAuthenticationSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.SChannelAuthenticationSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.SChannelAuthenticationSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.ThisOrganizationSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.ThisOrganizationSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.OtherOrganizationSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.OtherOrganizationSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinIncomingForestTrustBuildersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinIncomingForestTrustBuildersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceLoggingUsersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceLoggingUsersSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.BuiltinAuthorizationAccessSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.BuiltinAuthorizationAccessSid, domainSid);
				}
				else if (sid.IsWellKnown(WellKnownSidType.WinBuiltinTerminalServerLicenseServersSid))
				{
					ret = new SecurityIdentifier(WellKnownSidType.WinBuiltinTerminalServerLicenseServersSid, domainSid);
				}
			}

			// Either the input object or a newly built SID; the input is never modified.
			return ret;
		}

		#endregion
	}
}
