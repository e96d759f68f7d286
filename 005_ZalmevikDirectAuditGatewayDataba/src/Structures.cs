/*
 * Serializable value types that carry access-control entries (trustee SID bytes, trustee type,
 * username, access right), site name and type pairs, and trusted computer ids. Each constructor
 * only copies its arguments into public fields.
 */
using System;
using System.Xml.Serialization;
using System.Security.Permissions;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;


namespace  Zalmevik.DirectAudit.GatewayDatabase
{
    [Serializable]
    public struct AceEntry
    {
        /// <summary>
        /// Copies of the struct share this array by reference, so a change to its bytes through one
        /// copy shows in every copy.
        /// </summary>
        public byte[] TrusteeSid;
        public int TrusteeType;
        public string TrusteeUsername;
        public int AccessRight;

        public AceEntry(byte[] trusteeSid, int trusteeType, string trusteeUsername, int accessRight)
        {
            this.TrusteeSid = trusteeSid;
            this.TrusteeType = trusteeType;
            this.TrusteeUsername = trusteeUsername;
            this.AccessRight = accessRight;
        }
    }

    [Serializable]
    public struct SiteEntry
    {
        public string Name;
        public int Type;

        public SiteEntry(string name, int type)
        {
            this.Name = name;
            this.Type = type;
        }
    }

    [Serializable]
    public struct TrustedComputerEntry
    {
        public string Id;

        public TrustedComputerEntry(string id)
        {
            this.Id = id;
        }
    }
}
