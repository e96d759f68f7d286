using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Carries the per-source search results for one computer lookup; each source may be null when
    /// it returned nothing.
    /// </summary>
    internal class ComputerSearcherResult
    {
        // Return bool value to check if any one of SCP, CmpZone or ComputerRoleName returned result
        public bool IsReturned { get; set; }

        // From CmpZone object will get proper ManagedBy object
        public string ManagedByPath { get; set; }

        public SearchResult ScpResult { get; set; }

        public SearchResult CmpZoneResult { get; set; }

        public SearchResult AdResult { get; set; }
    }

    /// <summary>
    /// Used to search for roles under the specified zone using filters specific to role object.
    /// </summary>
    public class RoleSearcher
    {
        private Session m_session;
        private Guid m_idGuid = Guid.Empty;
        private string m_idDomain;
        private string m_name;
        private Zone m_zone;

        private RoleSearcher()
        {
        }

        public static RoleSearcher Create(Session session)
        {
            return new RoleSearcher() { m_session = session };
        }

        /// <summary>
        ///  Limits the search to roles with the specified key (e.g. GUID@domain).
        /// </summary>
        /// <param name="key">Value of the "key" property on the role object </param>
        /// <returns>RoleSearcher object</returns>
        public RoleSearcher KeyEquals(string key)
        {
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Role key cannot be null or empty");
            }
            // Splitting into at most two parts means only the first '@' separates the GUID from
            // the domain.
            string[] keyParts = key.Split(new char[] { '@' }, 2);
            if (keyParts.Length != 2)
            {
                throw new ArgumentException("Invalid role key");
            }
            try
            {
                m_idGuid = new Guid(keyParts[0]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid role key");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid role key");
            }
            // The domain part keeps everything after the first '@', so "guid@a@b" yields the
            // domain "a@b"; an empty domain is accepted here.
            m_idDomain = keyParts[1];
            return this;
        }

        /// <summary>
        /// Limits the search to roles with the specified name (e.g. root).
        /// </summary>
        /// <param name="roleName">Name of the role</param>
        /// <returns>RoleSearcher object</returns>
        public RoleSearcher NameEquals(string roleName)
        {
            if (String.IsNullOrEmpty(roleName))
            {
                throw new ArgumentException("Role name cannot be null or empty");
            }
            // The stored name is the converted object name, not the raw role name, so the filter
            // compares against the directory form.
            m_name = Dz.Role.GetObjectName(roleName);
            return this;
        }

        /// <summary>
        /// Limits the search to roles in the specified zone.
        /// </summary>
        /// <param name="zone">Zone to which this role belongs</param>
        /// <returns>RoleSearcher object</returns>
        public RoleSearcher InZone(Zone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone cannot be null");
            }
            // Only hierarchical zones are accepted; classic zones are rejected before any search
            // is built.
            if (zone.IsHierarchical == false)
            {
                throw new ArgumentException("PowerShell module does not support classic zone DirectAuthorize.");
            }
            m_zone = zone;
            return this;
        }

        private void SetSearcherFilter(Store.RoleFilter roleFilter)
        {
            if (!String.IsNullOrEmpty(m_name))
            {
                roleFilter.NameEquals(m_name);
            }
            // Guid.Empty doubles as "no key set", so a key whose GUID part is all zeros adds no id
            // filter and matches by name or zone alone.
            if (m_idGuid != Guid.Empty)
            {
                roleFilter.ExplicitlyToRoleId(m_idGuid);
            }
        }

        /// <summary>
        /// Iteration is deferred: the zone check and the directory calls run only when the caller
        /// starts enumerating, not when FindAll is called.
        /// </summary>
        public IEnumerable<Dz.Role> FindAll()
        {
            // InZone is the only way to set the zone, so a search without it fails here at first
            // enumeration.
            if (m_zone == null)
            {
                throw new InvalidOperationException("Zone cannot be null.");
            }

            Cims cims = new Cims(m_session);
            Store store = cims.GetZone(m_zone.GetDirectoryEntry()).GetDzStore(false);
            // A zone with no store yields an empty sequence rather than an error.
            if (store != null)
            {
                Store.RoleFilter roleFilter = new Store.RoleFilter(store);
                this.SetSearcherFilter(roleFilter);
                IEnumerable<Azman.Role> roles = roleFilter.FindAll();
                foreach (Azman.Role role in roles)
                {
                    yield return Dz.Role.Create(role);
                }
            }
        }

        /// <summary>
        /// Convenience method of FindAll to get the first entry matching a user
        /// </summary>
        /// <returns>The first object found matching the search criteria</returns>
        public Dz.Role FindOne()
        {
            return this.FindAll().FirstOrDefault();
        }
    }

    /// <summary>
    /// Searcher for computer role object
    /// </summary>
    public class ComputerRoleSearcher
    {
        private Session m_session;

        /// <summary>Zone containing the role Rule</summary>
        private Zone m_zone;

        private string m_key;
        private string m_name;

        private ComputerRoleSearcher()
        {
        }

        public static ComputerRoleSearcher Create(Session session)
        {
            return new ComputerRoleSearcher() { m_session = session };
        }

        /// <summary>
        /// Limits the search to computer role with the specified key.
        /// </summary>
        /// <param name="key">Key used to search</param>
        /// <returns>ComputerRoleSearcher object</returns>
        public ComputerRoleSearcher KeyEquals(string key)
        {
            // Unlike the other setters, the key is not validated; null or empty simply leaves the
            // key filter off.
            m_key = key;
            return this;
        }

        /// <summary>
        /// Limits the search to computer role with the specified name.
        /// </summary>
        /// <param name="computerRoleName">Computer role's name</param>
        /// <returns>ComputerRoleSearcher object</returns>
        public ComputerRoleSearcher NameEquals(string computerRoleName)
        {
            if (String.IsNullOrEmpty(computerRoleName))
            {
                throw new ArgumentException("Computer role name cannot be null or empty");
            }
            m_name = computerRoleName;
            return this;
        }

        /// <summary>
        /// Limits the search to computer roles in the specified Zone
        /// </summary>
        /// <param name="zone">Zone to search computer roles in</param>
        /// <returns>ComputerRoleSearcher object</returns>
        public ComputerRoleSearcher InZone(Zone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone object cannot be null");
            }
            if (zone.IsHierarchical == false)
            {
                throw new ArgumentException("PowerShell module does not support classic zone DirectAuthorize.");
            }
            m_zone = zone;
            return this;
        }

        private void SetScopeFilter(Azman.Store.ScopeFilter scopeFilter)
        {
            // The display name prefix restricts matches to access-zone scopes, so other scopes in
            // the store are never returned as computer roles.
            scopeFilter.DisplayNameStartsWith(new string[] { "$CimsAccessZone" });
            if (!String.IsNullOrEmpty(m_name))
            {
                scopeFilter.NameEquals(m_name);
            }
            if (!String.IsNullOrEmpty(m_key))
            {
                scopeFilter.KeyEquals(m_key);
            }
            // A key alone can locate a computer role across stores, so the zone is required only
            // when no key was given.
            if (m_zone != null)
            {
                scopeFilter.InStore(m_zone.GetDzStore(false));
            }
            else
            {
                // This check runs during enumeration, so the exception surfaces from FindAll's
                // first MoveNext, not from the builder calls.
                if (String.IsNullOrEmpty(m_key))
                {
                    throw new InvalidOperationException("Zone object cannot be null");
                }
            }
        }

        public IEnumerable<DALRIVIK50.ComputerRole> FindAll()
        {
            Cims cims = new Cims(m_session);
            Azman.Store.ScopeFilter scopeFilter = new Azman.Store.ScopeFilter(cims);
            this.SetScopeFilter(scopeFilter);
            IEnumerable<Azman.Scope> scopes = scopeFilter.FindAll();

            foreach (var scope in scopes)
            {
                // The zone comes from each scope's own store, so roles found by key outside a
                // given zone still get their correct zone.
                var computerRole = DALRIVIK50.ComputerRole.CreateInstance(scope.Store.Zone, scope);
                yield return computerRole;
            }
        }

        /// <summary>
        /// Convenience method of FindAll to get the first entry matching a user
        /// </summary>
        /// <returns>The first object found matching the search criteria</returns>
        public DALRIVIK50.ComputerRole FindOne()
        {
            return this.FindAll().FirstOrDefault();
        }
    }
}
