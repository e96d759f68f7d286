/*
 * Holds one zone read from the directory: its DN, GUID, optional display name, and its description
 * values parsed as CimsData. The SFU domain, NIS domain, schema and parent link are read from that
 * data on each access. The API Zone object is created on first request and cached.
 */
using Zalmevik.SolraFen.Util.AD;
using System;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    internal class ZoneInfo
    {
        /// <summary>
        /// Returns a new array on every call. Create reads the attributes by index, so the order
        /// description, displayName, objectGUID must not change.
        /// </summary>
        internal static string[] RequiredAttributes { get { return new string[] { "description", "displayName", "objectGUID" }; } }
        internal static ZoneInfo Create(DirectoryEntry entry)
        {
            var zone = new ZoneInfo();
            var props = entry.GetProperties(RequiredAttributes[0]);
            zone.Data = new CimsData(props);
            zone.Dn = DirectoryServices.GetDNFromLdapPath(entry.Path);
            // Ignore displayName when not present
            props = entry.GetProperties(RequiredAttributes[1]);
            zone.DisplayName = (props != null && props.Count > 0) ? props[0] as string : null;
            props = entry.GetProperties(RequiredAttributes[2]);
            // objectGUID is read without a presence check, so every entry passed in must carry it;
            // only displayName is treated as optional.
            zone.Id = new Guid((byte[])props[0]);

            return zone;
        }

        internal static ZoneInfo Create(SearchResult result)
        {
            var zone = new ZoneInfo();
            var props = result.GetProperties(RequiredAttributes[0]);
            zone.Data = new CimsData(props);
            zone.Dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            // Ignore displayName when not present
            props = result.GetProperties(RequiredAttributes[1]);
            zone.DisplayName = (props != null && props.Count > 0) ? props[0] as string : null;
            props = result.GetProperties(RequiredAttributes[2]);
            zone.Id = new Guid((byte[]) props[0]);
            return zone;
        }
        public string Dn { get; private set; }

        public Guid Id { get; private set; }

        public string DisplayName { get; private set; }

        public string SfuDomain { 
            get
            {
                return Data["sfudomain"].Value as string;
            }
        }

        public string NisDomain
        {
            get
            {
                return Data["nisdomain"].Value as string;
            }
        }

        public CimsData Data { get; set; }

        public ZoneSchema Schema
        {
            get
            {
                // The display name is passed as the second argument to GetZoneSchema, and the
                // result is recomputed on every read.
                return Zone.GetZoneSchema(Data["schema"].Value as string, DisplayName);
            }
        }

        public String ParentId
        {
            // Returned as the raw string from the data, not parsed into a SID.
            get { return Data["parentLink"].Value as string; }
        }

        public StoreInfo Store { get; set; }

        /// <summary>
        /// Created once with the first caller's Cims and reused; later searchers get the same Zone.
        /// </summary>
        public Zone GetApiZone(EffectiveUserSearcher searcher)
        {            
            if(m_apiZone == null)
            {
                m_apiZone = new Zone(this, searcher.Cims);
            }
            return m_apiZone;
        }

        private Zone m_apiZone;
    }
}
