/*
 * Turns one directory search result for an authorization scope into a ComputerScopeInfo, or
 * returns null when the result lacks cn, objectGUID or msDS-AzScopeName. The cn value must be GUID
 * text and becomes Id. Ref joins the objectGUID with the domain taken from the result's LDAP path.
 * Description and AppData fall back to empty strings, RoleAssignments starts as an empty list, and
 * ManagedComputer is the only member that code outside the class can set afterwards.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Azman;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    class ComputerScopeInfo
    {
        /// <summary>
        /// Callers ask the directory for these attributes so that Get finds the values it reads.
        /// </summary>
        internal static string[] RequiredAttributes
        {
            get { return Scope.REQUIRED_ATTRIBUTES; }
        }

        internal static ComputerScopeInfo Get(SearchResult result)
        {
            ComputerScopeInfo csi = null;

            // All three attributes must be present; otherwise only a warning naming the path is
            // traced and null is returned, so callers must check for null.
            if (result.Properties.Contains("cn")
                && result.Properties.Contains("objectGUID")
                && result.Properties.Contains("msDS-AzScopeName"))
            {
                // new Guid(string) throws a FormatException if cn does not hold GUID text, so a
                // scope whose cn is not a GUID stops the whole call instead of returning null.
                Guid id = new Guid((String)DirectoryEntryEx.GetProperties(result, "cn")[0]);
                Guid objectGUID = new Guid((byte[])DirectoryEntryEx.GetProperties(result, "objectGUID")[0]);
                String domain = DirectoryServices.GetDomainNameFromLdapPath(result.Path);

                csi = new ComputerScopeInfo();
                csi.Id = id;
                // Ref has the form "<objectGUID>@<domain>", which identifies the object together
                // with the domain it lives in.
                csi.Ref = objectGUID.ToString() + "@" + domain;
                csi.Name = (String)DirectoryEntryEx.GetProperties(result, "msDS-AzScopeName")[0];
                ResultPropertyValueCollection values;
                values = DirectoryEntryEx.GetProperties(result, "description");
                // A missing attribute, an empty value collection or a null first value all give
                // String.Empty, so Description is never null.
                csi.Description = (values != null && values.Count > 0) ? (string)values[0] ?? String.Empty : String.Empty;
                values = DirectoryEntryEx.GetProperties(result, "msDS-AzApplicationData");
                csi.AppData = (values != null && values.Count > 0) ? (string)values[0] ?? String.Empty : String.Empty;
                // The list starts empty and is filled later by other code, because the search
                // result carries no role assignments.
                csi.RoleAssignments = new List<RoleAssignmentInfo>();
            }
            else
            {
                Trace.Warning("Corrupted DZ scope: missing rdn/objectGUID/msDS-AzScopeName,\n\tpath: {0}", result.Path);
            }

            return csi;
        }

        private ComputerScopeInfo()
        { }

        public Guid Id { get; private set; }
        public string Ref { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string AppData { get; private set; }
        public List<RoleAssignmentInfo> RoleAssignments { get; private set; }

        internal ManagedComputerInfo ManagedComputer { get; set; }
    }
}
