/*
 * Builds a record of one managed computer from its service connection point (SCP), its zone
 * computer container, or both, read from either a SearchResult or a DirectoryEntry. Each factory
 * sets the computer type and attaches one source. The other Attach method can then be called on
 * the same instance to merge in the second source. Each Attach call sets the flag, DN and raw
 * value array for its source, parses those values as CimsData, and fills the computer SID. The
 * host name is derived from whichever DN is present, and the API scope and computer objects are
 * built on first use and cached per instance.
 */
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util.AD;
using System;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    internal class ManagedComputerInfo
    {
        /// <summary>
        /// The Unix and Windows SCP lists return the same array; containers use a separate list.
        /// </summary>
        internal static string[] UnixScpRequiredAttributes { get { return CimsDataObject.REQUIRED_ATTRIBUTES; } }
        internal static string[] ContainerRequiredAttributes { get { return HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES; } }
        internal static string[] WindowsScpRequiredAttributes { get { return CimsDataObject.REQUIRED_ATTRIBUTES; } }

        internal static ManagedComputerInfo CreateFromUnixScp(SearchResult result)
        {
            var mc = new ManagedComputerInfo() { Type = ManagedComputerType.Unix };
            mc.AttachScp(result);
            return mc;
        }

        internal static ManagedComputerInfo CreateFromWindowsScp(SearchResult result)
        {
            var mc = new ManagedComputerInfo() { Type = ManagedComputerType.Windows };
            mc.AttachScp(result);
            return mc;
        }

        /// <summary>
        /// Container-based records are typed Unix; a Windows record comes only from
        /// CreateFromWindowsScp.
        /// </summary>
        internal static ManagedComputerInfo CreateFromContainer(SearchResult result)
        {
            var mc = new ManagedComputerInfo() { Type = ManagedComputerType.Unix };
            mc.AttachContainer(result);
            return mc;
        }

        internal static ManagedComputerInfo CreateFromUnixScp(DirectoryEntry entry)
        {
            var mc = new ManagedComputerInfo() { Type = ManagedComputerType.Unix };
            mc.AttachScp(entry);
            return mc;
        }

        internal static ManagedComputerInfo CreateFromWindowsScp(DirectoryEntry entry)
        {
            var mc = new ManagedComputerInfo() { Type = ManagedComputerType.Windows };
            mc.AttachScp(entry);
            return mc;
        }

        internal static ManagedComputerInfo CreateFromContainer(DirectoryEntry entry)
        {
            var mc = new ManagedComputerInfo() { Type = ManagedComputerType.Unix };
            mc.AttachContainer(entry);
            return mc;
        }

        /// <summary>
        /// Fills the SCP side. ComputerSid is replaced unconditionally, even with null, while
        /// AttachContainer fills it only when it is still null. So the order of the two Attach
        /// calls decides which SID is kept.
        /// </summary>
        internal void AttachScp(SearchResult result)
        {
            HasProfile = true;
            ScpDn = DirectoryServices.GetDNFromLdapPath(result.Path);
            var props = result.GetProperties("objectGUID");
            // A missing objectGUID leaves ScpGuid as Guid.Empty rather than failing.
            ScpGuid = (props != null && props.Count > 0) ? new Guid((byte[])props[0]) : Guid.Empty;
            props = result.GetProperties("managedBy");
            ScpManagedBy = (props != null && props.Count > 0) ? props[0] as string : null;
            // From here props holds the keywords values; the same collection is copied into
            // ScpCram and parsed below for parentLink.
            props = result.GetProperties("keywords");
            if (props != null && props.Count > 0)
            {
                int index = 0;
                ScpCram = new string[props.Count];
                // Each value is cast to string. An absent keywords attribute gives an empty array,
                // never null, so callers can enumerate ScpCram without a check.
                foreach (string s in props)
                {
                    ScpCram[index] = s;
                    index++;
                }
            }
            else
            {
                ScpCram = new string[0];
            }

            // get the computer SID
            var scpData = new CimsData(props);
            // parentLink holds the SID in string form; an empty or missing value leaves
            // ComputerSid null.
            var computerSid = scpData["parentLink"].Value as string;
            ComputerSid = string.IsNullOrEmpty(computerSid) ? null : new SecurityIdentifier(computerSid);
        }

        /// <summary>
        /// Fills the container side. Here the computer's data comes from the description attribute,
        /// where the SCP uses keywords.
        /// </summary>
        internal void AttachContainer(SearchResult result)
        {
            HasContainer = true;

            ContainerDn = DirectoryServices.GetDNFromLdapPath(result.Path);
            var props = result.GetProperties("description");
            
            if (props != null && props.Count > 0)
            {
                int index = 0;
                ContainerCram = new string[props.Count];
                foreach (string s in props)
                {
                    ContainerCram[index] = s;
                    index++;
                }
            }
            else
            {
                ContainerCram = new string[0];
            }

            // set container schema
            var zoneData = new CimsData(props);
            var zoneSchemaStr = zoneData["schema"].Value as string;
            // A blank schema string maps to ZoneSchema.Unknown without calling GetZoneSchema.
            // Otherwise the fixed name "$CimsComputerZoneVersion1" is passed as the second
            // argument, where ZoneInfo.Schema passes the zone's display name.
            ContainerSchema = string.IsNullOrEmpty(zoneSchemaStr) ? ZoneSchema.Unknown : Zalmevik.SolraFen.API.Zone.GetZoneSchema(zoneSchemaStr, "$CimsComputerZoneVersion1");

            // get the computer SID
            if (ComputerSid == null)
            {
                // Reached only when no SID was set earlier, so a SID already taken from an
                // attached SCP is kept.
                var computerSid = zoneData["parentLink"].Value as string;
                ComputerSid = string.IsNullOrEmpty(computerSid) ? null : new SecurityIdentifier(computerSid);
            }
        }

        /// <summary>
        /// Same steps as the SearchResult overload, reading from a DirectoryEntry; keep both
        /// overloads in step when changing either.
        /// </summary>
        internal void AttachScp(DirectoryEntry entry)
        {
            HasProfile = true;
            ScpDn = DirectoryServices.GetDNFromLdapPath(entry.Path);
            var props = entry.GetProperties("objectGUID");
            ScpGuid = (props != null && props.Count > 0) ? new Guid((byte[])props[0]) : Guid.Empty;
            props = entry.GetProperties("managedBy");
            ScpManagedBy = (props != null && props.Count > 0) ? props[0] as string : null;
            props = entry.GetProperties("keywords");
            if (props != null && props.Count > 0)
            {
                int index = 0;
                ScpCram = new string[props.Count];
                foreach (string s in props)
                {
                    ScpCram[index] = s;
                    index++;
                }
            }
            else
            {
                ScpCram = new string[0];
            }

            // get the computer SID
            var scpData = new CimsData(props);
            var computerSid = scpData["parentLink"].Value as string;
            ComputerSid = string.IsNullOrEmpty(computerSid) ? null : new SecurityIdentifier(computerSid);
        }

        /// <summary>
        /// Same steps as the SearchResult container overload, reading from a DirectoryEntry.
        /// </summary>
        internal void AttachContainer(DirectoryEntry entry)
        {
            HasContainer = true;

            ContainerDn = DirectoryServices.GetDNFromLdapPath(entry.Path);
            var props = entry.GetProperties("description");

            if (props != null && props.Count > 0)
            {
                int index = 0;
                ContainerCram = new string[props.Count];
                foreach (string s in props)
                {
                    ContainerCram[index] = s;
                    index++;
                }
            }
            else
            {
                ContainerCram = new string[0];
            }

            // set container schema
            var zoneData = new CimsData(props);
            var zoneSchemaStr = zoneData["schema"].Value as string;
            this.ContainerSchema = string.IsNullOrEmpty(zoneSchemaStr) ? ZoneSchema.Unknown : Zalmevik.SolraFen.API.Zone.GetZoneSchema(zoneSchemaStr, "$CimsComputerZoneVersion1");

            // As in the SearchResult overload, a SID that is already set is not replaced here.
            if (ComputerSid == null)
            {
                // get the computer SID from the entry's details
                var computerSid = zoneData["parentLink"].Value as string;
                ComputerSid = string.IsNullOrEmpty(computerSid) ? null : new SecurityIdentifier(computerSid);
            }
        }

        public ManagedComputerType Type { get; private set; }

        public bool HasProfile { get; private set; }

        public bool HasContainer { get; private set; }
        
        public SecurityIdentifier ComputerSid { get; private set; }

        /// <summary>
        /// Takes the value of the first RDN of the SCP DN when a profile exists, else of the
        /// container DN, else returns null. A container value ending in ":zone" is cut at its first
        /// colon, so "host7:zone" yields "host7".
        /// </summary>
        public string DnsHostName 
        { 
            get
            {
                string dnsHostName = null;

                if(HasProfile)
                {
                    dnsHostName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(ScpDn));
                }
                else if(HasContainer)
                {
                    dnsHostName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(ContainerDn));
                    if(dnsHostName.EndsWith(":zone", StringComparison.OrdinalIgnoreCase))
                    {
                        // A split limit of 2 keeps everything before the first colon, so
                        // "a:b:zone" yields "a".
                        var parts = dnsHostName.Split(new char[] { ':' }, 2);
                        dnsHostName = parts.Length > 0 ? parts[0] : null;
                    }
                }

                return dnsHostName;
            }
        }

        /// <summary>
        /// Scope and Zone are assigned from outside this class. Zone must be set before
        /// GetApiScope, which calls through it; Scope is passed on to Scope.Open.
        /// </summary>
        public ComputerScopeInfo Scope { get; internal set; }

        public ZoneInfo Zone { get; internal set; }

        public Guid ScpGuid { get; private set; }

        public string ScpDn { get; private set; }

        public string ScpManagedBy { get; private set; }

        public string[] ScpCram { get; private set; }

        public ZoneSchema ContainerSchema { get; private set; }

        public string ContainerDn { get; private set; }

        public string[] ContainerCram { get; private set; }
        
        /// <summary>
        /// Opens the API scope through the zone's store once and caches it. Later calls return the
        /// cached object and ignore their searcher argument.
        /// </summary>
        public Scope GetApiScope(EffectiveUserSearcher searcher)
        {
            if(m_scope == null)
            {
                // GetApiZone is cached on the ZoneInfo, so records sharing one ZoneInfo instance
                // share its API zone.
                var store = this.Zone.GetApiZone(searcher).GetDzStore(false);
                m_scope = Zalmevik.SolraFen.API.Azman.Scope.Open(store, this.Scope);
            }
            return m_scope;
        }

        /// <summary>
        /// Builds the API computer once and caches it, pairing this record with the matching AD
        /// computer from the searcher's cache, looked up by ComputerSid.
        /// </summary>
        internal IHierarchicalZoneComputer GetApiComputer(EffectiveUserSearcher searcher)
        {
            if(m_api == null)
            {
                // yep.  look alike names, yep very confusing due to legacy class names not being updated
                // to match DALRIVIK 5.0+ structure.
                if (Type == ManagedComputerType.Windows)
                {
                    ComputerInfo ciWin;
                    // When no cached entry matches, TryGetValue leaves ciWin null, and the
                    // computer is built with a null ComputerInfo.
                    searcher.InternalCache.AdComputers.TryGetValue(ComputerSid, out ciWin);
                    m_api = new HierarchicalZoneComputer(this, ciWin, searcher.Cims);
                }
                else
                {
                    ComputerInfo ciLegacy;
                    searcher.InternalCache.AdComputers.TryGetValue(ComputerSid, out ciLegacy);
                    // Any Type other than Windows lands here.
                    m_api = new WindowsComputer(this, ciLegacy, searcher.Cims);
                }
            }
            return m_api;
        }

        /// <summary>
        /// Lazy caches for GetApiScope and GetApiComputer; each stays null until its first call.
        /// </summary>
        private Scope m_scope;
        private IHierarchicalZoneComputer m_api;
    }
}
