/*
 * Checks whether a profile's Unix name clashes with the sAMAccountName of a different AD user in
 * the domain that holds the profile's zone. It gets the domain name from the zone's ADs path and
 * runs a subtree search through the profile's session for user objects with that sAMAccountName.
 * It then reports the first hit whose DN is not the profile's own user.
 */
using System;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    public class Helpers
    {
        /// <summary>
        /// Returns false with an empty message when Name is null or empty, or when no clashing user
        /// is found. On a match the message names both the Unix name and the domain.
        /// </summary>
        public static bool IsSamAccountNameMatched(IUserUnixProfile apiUserProfile, out string message)
        {
            bool matched = false;
            message = string.Empty;

            if(!string.IsNullOrEmpty(apiUserProfile.Name))
            {
                string domainName = apiUserProfile.Zone.ADsPath.GetDomainNameFromLdapPath();
                using(var searcher = new DirectorySearcherEx(apiUserProfile.Cims.Session,
                    apiUserProfile.Cims.Session.GetDomain(domainName)))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectClass", "user"),
                        SearchFilter.EqualityMatch("sAMAccountName", apiUserProfile.Name));
                    using(var result = searcher.FindAll())
                    {
                        foreach(SearchResult r in result)
                        {
                            // A hit counts only when the profile has a User and the hit's DN
                            // differs, ignoring case, from that user's DN, so the user's own
                            // account is skipped. When User is null, no hit ever matches.
                            if(apiUserProfile.User != null && !string.Equals(
                               r.Path.GetDNFromLdapPath(),
                               apiUserProfile.User.ADsPath.GetDNFromLdapPath(),
                               StringComparison.OrdinalIgnoreCase))
                            {
                                matched = true;
                                // SFU-style profiles use the wording "UNIX name" in the message;
                                // all other profiles use "Username".
                                if(apiUserProfile is UserSfuProfile ||
                                   apiUserProfile is DALRIVIK50.SfuUserUnixProfile)
                                {
                                    message = string.Format("UNIX name '{0}' is the same as " +
                                        "another AD user's samAccountName in domain {1}.",
                                        apiUserProfile.Name, domainName);
                                }
                                else
                                {
                                    message = string.Format("Username '{0}' is the same as " +
                                        "another AD user's samAccountName in domain {1}.",
                                        apiUserProfile.Name, domainName);
                                }
                                // Stops at the first clashing account, since later hits would only
                                // produce the same message.
                                break;
                            }
                        }
                    }
                }
            }

            return matched;
        }
    }
}
