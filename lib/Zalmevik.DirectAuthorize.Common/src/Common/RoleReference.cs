using System;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Names a role: its name and the distinguished name of its zone, written "role/zoneDn". A
    /// local role (or a reference in the older form) carries a zone name instead of a DN, so its
    /// ZoneName equals its ZoneDn.
    /// </summary>
    [Serializable]
    public class RoleReference : IEquatable<RoleReference>
    {
        public RoleReference()
        {
        }

        public RoleReference(string reference)
        {
            if (string.IsNullOrEmpty(reference)) throw new ArgumentNullException("reference");
            var index = reference.IndexOf('/');
            RoleName = index < 0 ? reference : reference.Substring(0, index);
            ZoneDn = index < 0 ? string.Empty : reference.Substring(index + 1);
        }

        public string RoleName { get; set; }

        public string ZoneDn { get; set; }

        /// <summary>
        /// The value of the first RDN of ZoneDn ("CN=Zone1,CN=Zones,..." gives "Zone1"), or ZoneDn
        /// itself when it is no DN.
        /// </summary>
        public string ZoneName
        {
            get { return GetZoneName(ZoneDn); }
        }

        public static string GetZoneName(string zoneDn)
        {
            if (string.IsNullOrEmpty(zoneDn)) return zoneDn;
            var equals = zoneDn.IndexOf('=');
            if (equals < 0) return zoneDn;
            var comma = zoneDn.IndexOf(',', equals);
            return comma < 0 ? zoneDn.Substring(equals + 1) : zoneDn.Substring(equals + 1, comma - equals - 1);
        }

        public string ToShortString()
        {
            return SafeFormat.Format("{0}/{1}", RoleName, ZoneName);
        }

        public bool Equals(RoleReference other)
        {
            return other != null
                && string.Equals(RoleName, other.RoleName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ZoneDn, other.ZoneDn, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RoleReference);
        }

        public override int GetHashCode()
        {
            return ToString().ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return SafeFormat.Format("{0}/{1}", RoleName, ZoneDn);
        }
    }
}
