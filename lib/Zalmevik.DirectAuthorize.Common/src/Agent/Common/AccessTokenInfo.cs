using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using System.Linq;
using System.Text;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The user, groups, owner, primary group and default DACL of an access token the agent builds for a role.
    /// </summary>
    [Serializable]
    public class AccessTokenInfo : Serializable
    {
        public SerializableSid PrimarySid { get; set; }

        public List<SidAndAttributes> GroupSids { get; set; }

        public SamName SamName { get; set; }

        public SerializableSid Owner { get; set; }

        public SerializableSid PrimaryGroup { get; set; }

        public byte[] DefaultDacl { get; set; }

        public int SessionId { get; set; }

        public AccessTokenInfo()
        {
            // Starts with an empty group list so groups can be added without a null check. The
            // setter can still assign null, so readers check for it.
            GroupSids = new List<SidAndAttributes>();
        }

        /// <summary>
        /// The user and groups of a Windows identity (a logged on user or an S4U identity).
        /// </summary>
        public AccessTokenInfo(WindowsIdentity identity)
        {
            PrimarySid = new SerializableSid(identity.User);
            SamName = new SamName(identity.Name);
            // The owner is optional and stays null when the identity has none.
            Owner = identity.Owner == null ? null : new SerializableSid(identity.Owner);
            // Each group is translated to a SID and marked mandatory, enabled by default and
            // enabled, whatever attributes the identity's token gave it. PrimaryGroup and
            // DefaultDacl are left null.
            GroupSids = identity.Groups == null ? new List<SidAndAttributes>() : identity.Groups
                .Select(group => new SidAndAttributes { Sid = new SerializableSid((SecurityIdentifier)group.Translate(typeof(SecurityIdentifier))), Attributes = GroupAttributes.Mandatory | GroupAttributes.EnabledByDefault | GroupAttributes.Enabled })
                .ToList();
        }

        public AccessTokenInfo Clone()
        {
            // MemberwiseClone shares the SIDs, SamName and the DefaultDacl array with the
            // original. Only the group list and its entries are copied, so adding, removing or
            // changing groups on the clone leaves the original alone.
            var clone = (AccessTokenInfo)MemberwiseClone();
            clone.GroupSids = GroupSids == null ? null : GroupSids.Select(g => new SidAndAttributes { Sid = g.Sid, Attributes = g.Attributes }).ToList();
            return clone;
        }

        public string ToFormattedString()
        {
            var text = new StringBuilder();
            text.AppendLine(SafeFormat.Format("User: {0} ({1})", SamName, PrimarySid));
            text.AppendLine(SafeFormat.Format("Owner: {0}", Owner));
            text.AppendLine(SafeFormat.Format("Primary group: {0}", PrimaryGroup));
            if (GroupSids != null)
                foreach (var group in GroupSids)
                    text.AppendLine(SafeFormat.Format("Group: {0}", group));
            return text.ToString();
        }

        public override string ToString()
        {
            // Shows the number of groups instead of listing them. The count is zero when the list
            // is null.
            return SafeFormat.Format("AccessTokenInfo(SamName={0}, PrimarySid={1}, Groups={2})", SamName, PrimarySid, GroupSids == null ? 0 : GroupSids.Count);
        }
    }
}
