using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Membership of directory groups, nested groups included, read with the in-chain matching
    /// rule of the directory.
    /// </summary>
    public static class Group
    {
        /// <summary>
        /// This goes right after the attribute name, as in
        /// "(member:1.2.840.113556.1.4.1941:=CN=u,DC=a)".
        /// </summary>
        private const string InChain = ":1.2.840.113556.1.4.1941:=";

        public static bool HasMember(DirectoryObject group, DirectoryObject member)
        {
            // A base search of the group returns the group itself only if the member is in its
            // chain, so any result means membership.
            using (DirectorySearcher searcher = new DirectorySearcher(group.DirectoryEntry, "(member" + InChain + Escape(member.DN) + ")", new string[] { "distinguishedName" }, System.DirectoryServices.SearchScope.Base))
            {
                return Find(() => searcher.FindOne() != null);
            }
        }

        /// <summary>
        /// The members of a group and of the groups in it that are of one of the classes given.
        /// </summary>
        public static IEnumerable<DirectoryObject> GetMembers(DirectoryObject group, ClassType[] classTypes)
        {
            string classes = string.Join(string.Empty, Array.ConvertAll(classTypes, c => "(objectClass=" + c + ")"));
            string domain = DistinguishedName.Get(group.DN).Domain;
            string root = group.Path.Substring(0, group.Path.IndexOf('/', "LDAP://".Length) + 1);
            // The search covers only the group's own domain ("example.com" becomes
            // "DC=example,DC=com"), so members in other domains are not returned.
            using (DirectoryEntry domainEntry = new DirectoryEntry(root + string.Join(",", Array.ConvertAll(domain.Split('.'), l => "DC=" + l)),
                group.DirectoryEntry != null ? group.DirectoryEntry.Username : null, null))
            using (DirectorySearcher searcher = new DirectorySearcher(domainEntry, "(&(memberOf" + InChain + Escape(group.DN) + ")(|" + classes + "))", new string[] { "distinguishedName", "objectClass" }, System.DirectoryServices.SearchScope.Subtree))
            {
                List<DirectoryObject> members = new List<DirectoryObject>();
                Find(() =>
                {
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                            members.Add(new DirectoryObject(result.GetDirectoryEntry(), group.DirectoryService));
                    }
                    // The value only fits the signature of Find and is not used.
                    return true;
                });
                return members;
            }
        }

        /// <summary>
        /// Only the server-not-operational code is translated. Other COM errors pass through
        /// unchanged.
        /// </summary>
        private static bool Find(Func<bool> search)
        {
            try
            {
                return search();
            }
            catch (COMException e) when (e.ErrorCode == ServerNotOperationalException.ErrorCode)
            {
                throw new ServerNotOperationalException(e.Message, e);
            }
        }

        private static string Escape(string value)
        {
            // The backslash is replaced first, so the backslashes of later escapes are not escaped
            // again.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
        }
    }
}
