/*
 * Specializes GroupMemberSearcher for user and computer members. Each class hands its slice of
 * EffectiveUserSearcher.Cache to the base class and supplies an LDAP filter, the attributes to
 * load, and factories that build the principal from a search result or directory entry. The Try
 * factories check objectClass before building. Computer objects also carry the "user" class in
 * Active Directory, so the user side rejects anything with "computer".
 */
using System;
using System.DirectoryServices;
using System.Linq;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    internal class GroupUserMember : GroupMemberSearcher<UserInfo>
    {
        /// <summary>
        /// Passes the cached users, their token-group cache flag and the token groups to the base
        /// searcher.
        /// </summary>
        public GroupUserMember(Session session, EffectiveUserSearcher.Cache cache)
            : base(session, cache, cache.AdUsers, cache.IsUserTokenGroupsCached, cache.UserTokenGroups)
        {
        }

        /// <summary>
        /// Both clauses are required, which leaves out contacts (category person but not class
        /// user) and computers (category computer).
        /// </summary>
        override protected ISearchFilter Filter
        {
            get
            {
                return SearchFilter.And(
                    SearchFilter.EqualityMatch("objectCategory", "person"),
                    SearchFilter.EqualityMatch("objectClass", "user"));
            }
        }

        /// <summary>
        /// Unlike TryCreatePrincipal, this does no class check and relies on the search filter.
        /// </summary>
        override protected UserInfo CreatePrincipal(System.DirectoryServices.SearchResult result)
        {
            return UserInfo.Create(result);
        }

        /// <summary>
        /// Returns false, with user null, for computers, for non-user objects, or when
        /// UserInfo.Create returns null.
        /// </summary>
        override protected bool TryCreatePrincipal(SearchResult result, out UserInfo user)
        {
            var ret = false;
            user = null;
            var objectClassProps = result.GetProperties("objectClass");
            if (!objectClassProps.Contains("computer") && objectClassProps.Contains("user"))
            {
                user = UserInfo.Create(result);
                if (user != null)
                {
                    ret = true;
                }
            }
            return ret;
        }

        override protected bool TryCreatePrincipal(DirectoryEntry entry, out UserInfo user)
        {
            var ret = false;
            user = null;
            var objectClassProps = entry.GetProperties("objectClass");
            if (!objectClassProps.Contains("computer") && objectClassProps.Contains("user"))
            {
                user = UserInfo.Create(entry);
                if (user != null)
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// The attributes that UserInfo.Create needs, to be loaded by the base searcher.
        /// </summary>
        override protected string[] GetReuiredAttributes()
        {
             return UserInfo.RequiredAttributes;
        }
    }

    internal class GroupComputerMember : GroupMemberSearcher<ComputerInfo>
    {
        /// <summary>
        /// Same wiring as the user searcher, but with the computer caches.
        /// </summary>
        public GroupComputerMember(Session session, EffectiveUserSearcher.Cache cache)
            : base(session, cache, cache.AdComputers, cache.IsComputerTokenGroupsCached, cache.ComputerTokenGroups)
        {
        }

        override protected ISearchFilter Filter
        {
            get
            {
                return SearchFilter.EqualityMatch("objectCategory", "computer");
            }
        }

        override protected ComputerInfo CreatePrincipal(System.DirectoryServices.SearchResult result)
        {
            return ComputerInfo.Create(result);
        }

        /// <summary>
        /// Any object whose objectClass includes "computer" is accepted; false with comp null
        /// otherwise, or when ComputerInfo.Create returns null.
        /// </summary>
        override protected bool TryCreatePrincipal(SearchResult result, out ComputerInfo comp)
        {
            var ret = false;
            comp = null;
            var objectClassProps = result.GetProperties("objectClass");
            if (objectClassProps.Contains("computer"))
            {
                comp = ComputerInfo.Create(result);
                if (comp != null)
                {
                    ret = true;
                }
            }
            return ret;
        }

        override protected bool TryCreatePrincipal(DirectoryEntry entry, out ComputerInfo comp)
        {
            var ret = false;
            comp = null;
            var objectClassProps = entry.GetProperties("objectClass");
            if (objectClassProps.Contains("computer"))
            {
                comp = ComputerInfo.Create(entry);
                if (comp != null)
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// The attributes that ComputerInfo.Create needs, to be loaded by the base searcher.
        /// </summary>
        override protected string[] GetReuiredAttributes()
        {
            return ComputerInfo.RequiredAttributes;
        }
    }
}
