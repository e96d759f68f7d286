/*
 * Builds a node's effective Active Directory user, local user and local group profiles by walking
 * from this node up its Parent chain and merging each node's profiles into this node's
 * dictionaries. The walk stops early at the first node whose results are already cached, taking
 * its merged dictionaries instead of visiting the rest of the chain. Nearer nodes are visited
 * first, so they create an entry and farther ancestors then feed it through InheritFromParent.
 * Each Cache method sets its flag so that later calls return at once. After the walk, a clean-up
 * step drops incomplete entries and, for directory users, SIDs that the Searcher's shared cache or
 * a SID lookup cannot turn into a user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
	internal abstract class TreeNode
	{
		/// <summary>
		/// Session is read through Searcher, so it can be used only while Searcher is set, and
		/// Clear sets it to null.
		/// </summary>
		public EffectiveUserSearcher Searcher { get; protected set; }
		public Util.ActiveDirectory.Session Session => Searcher.Session;

		public ZoneTreeNode Parent { get; internal set; }
		/// <summary>
		/// These flags are set once a node's walk has finished, and descendant nodes check them to
		/// stop their own walk at this node.
		/// </summary>
		public bool IsEffectiveUserProfilesCached { get; protected set; }
		public bool IsEffectiveLocalUserProfilesCached { get; protected set; }
		public bool IsEffectiveLocalGroupProfilesCached { get; protected set; }
		public Dictionary<SecurityIdentifier, AdUserEffectiveProfiles> EffectiveUserProfiles { get; private set; }
		public Dictionary<string, EffectivePrimaryUserProfile> EffectiveLocalUserProfiles { get; private set; }
		public Dictionary<string, EffectiveLocalGroupProfile> EffectiveLocalGroupProfiles { get; private set; }
		/// <summary>
		/// The first group profile to claim a Gid keeps that key, and later profiles with the same
		/// Gid are not indexed.
		/// </summary>
		public Dictionary<long, EffectiveLocalGroupProfile> EffectiveLocalGroupProfilesByGid { get; private set; }

		protected TreeNode()
		{
			EffectiveUserProfiles = new Dictionary<SecurityIdentifier, AdUserEffectiveProfiles>();
			// Names are compared ignoring case, so "Alice" and "alice" merge into one entry.
			EffectiveLocalUserProfiles = new Dictionary<string, EffectivePrimaryUserProfile>(StringComparer.OrdinalIgnoreCase);
			EffectiveLocalGroupProfiles = new Dictionary<string, EffectiveLocalGroupProfile>(StringComparer.OrdinalIgnoreCase);
			EffectiveLocalGroupProfilesByGid = new Dictionary<long, EffectiveLocalGroupProfile>();
		}

		protected abstract IEnumerable<UserProfile> GetUserProfiles(UserInfo targetUser);
		protected abstract IEnumerable<UserProfile> GetLocalUserProfiles();
		protected abstract IEnumerable<LocalGroupProfile> GetLocalGroupProfiles();

		/// <summary>
		/// A null targetUser gathers every user, while a given user limits both the node queries
		/// and the copy from a cached ancestor to that SID. The flag is set either way, so a later
		/// call with a different target returns early.
		/// </summary>
		public virtual void CacheEffectiveUserProfiles(UserInfo targetUser, bool removeIncomplete)
		{
			if (IsEffectiveUserProfilesCached)
				return;

			var treeNode = this;
			while (treeNode != null)
			{
				// A cached node's dictionaries already hold the merge of its own ancestors, so its
				// entries are copied and the walk ends.
				if (treeNode.IsEffectiveUserProfilesCached)
				{
					if (targetUser == null)
					{
						foreach (var item in treeNode.EffectiveUserProfiles)
						{
							if (!EffectiveUserProfiles.TryGetValue(item.Key, out var userEffectiveProfiles))
							{
								userEffectiveProfiles = new AdUserEffectiveProfiles();
								EffectiveUserProfiles.Add(item.Key, userEffectiveProfiles);
							}

							userEffectiveProfiles.InheritFromParent(item.Value);
						}
					}
					else
					{
						if (treeNode.EffectiveUserProfiles.TryGetValue(targetUser.Sid, out var userEffectiveProfiles))
						{
							if (!EffectiveUserProfiles.TryGetValue(targetUser.Sid, out var current))
							{
								current = new AdUserEffectiveProfiles();
								EffectiveUserProfiles.Add(targetUser.Sid, current);
							}

							current.InheritFromParent(userEffectiveProfiles);
						}
					}

					// Setting treeNode to null and continuing ends the while loop.
					treeNode = null;
					continue;
				}

				foreach (var userProfile in treeNode.GetUserProfiles(targetUser))
				{
					if (userProfile.UserSid == null)
					{
						// ignore profile with out of zone user.
						continue;
					}

					if (!EffectiveUserProfiles.TryGetValue(userProfile.UserSid, out var userEffectiveProfiles))
					{
						userEffectiveProfiles = new AdUserEffectiveProfiles();
						EffectiveUserProfiles.Add(userProfile.UserSid, userEffectiveProfiles);
					}

					// The nearest node with a primary profile creates it and farther nodes refine
					// it, while secondary profiles from every node on the path are added to the
					// list.
					if (userProfile.IsPrimary)
					{
						if (userEffectiveProfiles.PrimaryProfile == null)
						{
							userEffectiveProfiles.PrimaryProfile = new EffectivePrimaryUserProfile(treeNode, userProfile);
						}
						else
						{
							userEffectiveProfiles.PrimaryProfile.InheritFromParent(treeNode, userProfile);
						}
					}
					else
					{
						userEffectiveProfiles.SecondaryProfiles.Add(
							new EffectiveSecondaryUserProfile(treeNode, userProfile));
					}
				}

				treeNode = treeNode.Parent;
			}

			// The flag is set before clean-up, so the clean-up works on the finished merge.
			IsEffectiveUserProfilesCached = true;

			CleanUpEffectiveProfiles(removeIncomplete);
		}

		private void CleanUpEffectiveProfiles(bool removeIncomplete)
		{
			var badSids = new HashSet<SecurityIdentifier>();
			// SIDs missing from the shared cache are queued in this resolver and looked up in
			// batches.
			var resolver = new SidsResolve(Session, UserInfo.RequiredAttributes);

			foreach (var item in EffectiveUserProfiles)
			{
				if (removeIncomplete)
				{
					item.Value.RemoveIncompleteProfiles();
					if (item.Value.IsEmpty)
					{
						badSids.Add(item.Key);
						continue;
					}
				}

				// A cached null entry marks a SID that an earlier lookup already failed to
				// resolve, so it is dropped without a new query.
				if (Searcher.InternalCache.AdUsers.TryGetValue(item.Key, out var userInfo))
				{
					if (userInfo == null)
						badSids.Add(item.Key);
				}
				else
				{
					resolver.AddSid(item.Key);
					// Results can arrive while SIDs are still being added and may belong to
					// earlier items, which is why result.Sid is used rather than item.Key.
					if (resolver.HasResults)
					{
						foreach (var result in resolver.CollectResults())
						{
							if (result.ResultType == ResultType.Success)
							{
								userInfo = UserInfo.Create(result.Result);
								if (userInfo == null)
								{
									// Recording an empty entry lets later nodes reject this SID
									// from the cache without a new lookup.
									Searcher.InternalCache.AdUsers.AddEmpty(result.Sid);
									badSids.Add(result.Sid);
								}
								else
								{
									Searcher.InternalCache.AdUsers.Add(userInfo);
								}
							}
							else
							{
								Searcher.InternalCache.AdUsers.AddEmpty(result.Sid);
								badSids.Add(result.Sid);
							}
						}
					}
				}
			}

			// Flush forces the lookup of any SIDs still queued, and their results are handled
			// below in the same way.
			resolver.Flush();
			if (resolver.HasResults)
			{
				foreach (var result in resolver.CollectResults())
				{
					if (result.ResultType == ResultType.Success)
					{
						var userInfo = UserInfo.Create(result.Result);
						if (userInfo == null)
						{
							Searcher.InternalCache.AdUsers.AddEmpty(result.Sid);
							badSids.Add(result.Sid);
						}
						else
						{
							Searcher.InternalCache.AdUsers.Add(userInfo);
						}
					}
					else
					{
						Searcher.InternalCache.AdUsers.AddEmpty(result.Sid);
						badSids.Add(result.Sid);
					}
				}
			}

			// Removal waits until here because removing entries from the dictionary while it is
			// being enumerated would throw.
			foreach (var badSid in badSids)
				EffectiveUserProfiles.Remove(badSid);
		}

		public virtual void CacheEffectiveLocalUserProfiles(bool removeIncomplete)
		{
			if (IsEffectiveLocalUserProfilesCached)
				return;

			var treeNode = this;
			while (treeNode != null)
			{
				if (treeNode.IsEffectiveLocalUserProfilesCached)
				{
					foreach (var item in treeNode.EffectiveLocalUserProfiles)
					{
						if (!EffectiveLocalUserProfiles.TryGetValue(item.Key, out var effectiveLocalUserProfile))
						{
							// A name not yet seen takes the cached ancestor's entry through Clone,
							// while a name that nearer nodes already set inherits from it.
							effectiveLocalUserProfile = item.Value.Clone();
							EffectiveLocalUserProfiles.Add(item.Key, effectiveLocalUserProfile);
						}
						else
						{
							effectiveLocalUserProfile.InheritFromParent((EffectiveUserProfile)item.Value);
						}
					}

					treeNode = null;
					continue;
				}

				// Zones with the SFU_3_0_V5 schema add no local profiles, but the walk still moves
				// on to their parents.
				if (treeNode is ZoneTreeNode zoneNode && zoneNode.Zone.Schema == ZoneSchema.SFU_3_0_V5)
				{
					treeNode = treeNode.Parent;
					continue;
				}

				foreach (var userProfile in treeNode.GetLocalUserProfiles())
				{
					if (!EffectiveLocalUserProfiles.TryGetValue(userProfile.Name, out var effectiveLocalUserProfile))
					{
						effectiveLocalUserProfile = new EffectivePrimaryUserProfile(treeNode, userProfile);
						EffectiveLocalUserProfiles.Add(userProfile.Name, effectiveLocalUserProfile);
					}
					else
					{
						effectiveLocalUserProfile.InheritFromParent(treeNode, userProfile);
					}
				}

				treeNode = treeNode.Parent;
			}

			// Here the clean-up runs before the flag is set, the reverse of the order used for
			// directory users.
			CleanUpEffectiveLocalUserProfiles(removeIncomplete);
			IsEffectiveLocalUserProfilesCached = true;
		}

		private void CleanUpEffectiveLocalUserProfiles(bool removeIncomplete)
		{
			if (removeIncomplete)
			{
				// ToList gathers the keys first, so entries can be removed without changing the
				// collection being enumerated.
				foreach (var item in EffectiveLocalUserProfiles.Where(p => !p.Value.IsComplete).Select(p => p.Key).ToList())
					EffectiveLocalUserProfiles.Remove(item);
			}
		}

		public virtual void CacheEffectiveLocalGroupProfiles()
		{
			if (IsEffectiveLocalGroupProfilesCached)
				return;

			var treeNode = this;
			while (treeNode != null)
			{
				if (treeNode.IsEffectiveLocalGroupProfilesCached)
				{
					foreach (var item in treeNode.EffectiveLocalGroupProfiles)
					{
						if (!EffectiveLocalGroupProfiles.TryGetValue(item.Key, out var effectiveLocalGroupProfile))
						{
							effectiveLocalGroupProfile = new EffectiveLocalGroupProfile();
							EffectiveLocalGroupProfiles.Add(item.Key, effectiveLocalGroupProfile);
						}

						effectiveLocalGroupProfile.InheritFromParent(item.Value);
						// The Gid index is filled as soon as the merged entry carries a Gid.
						if (effectiveLocalGroupProfile.Gid != null)
						{
							if (!EffectiveLocalGroupProfilesByGid.ContainsKey(effectiveLocalGroupProfile.Gid.Value))
								EffectiveLocalGroupProfilesByGid.Add(effectiveLocalGroupProfile.Gid.Value, effectiveLocalGroupProfile);
						
						}
					}

					treeNode = null;
					continue;
				}

				if (treeNode is ZoneTreeNode zoneNode && zoneNode.Zone.Schema == ZoneSchema.SFU_3_0_V5)
				{
					treeNode = treeNode.Parent;
					continue;
				}

				foreach (var groupProfile in treeNode.GetLocalGroupProfiles())
				{
					if (!EffectiveLocalGroupProfiles.TryGetValue(groupProfile.Name, out var effectiveLocalGroupProfile))
					{
						effectiveLocalGroupProfile = new EffectiveLocalGroupProfile();
						EffectiveLocalGroupProfiles.Add(groupProfile.Name, effectiveLocalGroupProfile);
					}

					// Every group entry starts empty and takes its values only through
					// InheritFromParent, whether it comes from the nearest node or a farther one.
					effectiveLocalGroupProfile.InheritFromParent(treeNode, groupProfile);
					if (effectiveLocalGroupProfile.Gid != null)
					{
						if (!EffectiveLocalGroupProfilesByGid.ContainsKey(effectiveLocalGroupProfile.Gid.Value))
							EffectiveLocalGroupProfilesByGid.Add(effectiveLocalGroupProfile.Gid.Value, effectiveLocalGroupProfile);
						
					}
				}

				treeNode = treeNode.Parent;
			}

			CleanUpEffectiveLocalGroupProfiles();
			IsEffectiveLocalGroupProfilesCached = true;
		}

		private void CleanUpEffectiveLocalGroupProfiles()
		{
			// A group is dropped when it is incomplete or when its merged state is Remove.
			foreach (var item in EffectiveLocalGroupProfiles.Where(p =>
				!p.Value.IsComplete ||
				p.Value.ProfileState != null && p.Value.ProfileState == GroupProfileState.Remove).ToList())
			{
				EffectiveLocalGroupProfiles.Remove(item.Key);
				// The Gid entry is removed only when it points to this same object, so a group
				// that owns that Gid in the index keeps it.
				if (item.Value.Gid != null &&
					EffectiveLocalGroupProfilesByGid.TryGetValue(item.Value.Gid.Value, out var byGid) &&
					ReferenceEquals(byGid, item.Value))
					EffectiveLocalGroupProfilesByGid.Remove(item.Value.Gid.Value);
			}
		}

		public virtual void Clear()
		{
			// Clear detaches the node from its searcher and parent and empties three of its
			// dictionaries.
			Searcher = null;
			Parent = null;
			EffectiveUserProfiles.Clear();
			EffectiveLocalUserProfiles.Clear();
			EffectiveLocalGroupProfiles.Clear();
		}
	}
}
