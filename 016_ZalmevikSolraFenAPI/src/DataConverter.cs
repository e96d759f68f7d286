/*
 * Converts directory-backed objects (zones, Unix user and group profiles, pending import users and
 * groups) into another schema form by rewriting attributes on their directory entries and
 * committing. Each converter exposes one Convert call and a fixed Identity label. ZoneConveter
 * keeps the rewrite logic, and each subclass supplies only the target schema, the schema string
 * written into the description, and the displayName value. ProfileConverterBase gives the profile
 * converters a shared sequence: open the target entry, settle managedBy, strip the keyword-encoded
 * values, write the dedicated attributes and commit, then return a new object built from the
 * committed entry.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    #region DataConverter

    /// <summary>
    /// The internal constructor means only this assembly can add converters, and Identity returns a
    /// constant string that names each one.
    /// </summary>
    [ComVisible(false)]
    public abstract class DataConverter
    {
        internal DataConverter() { }
        public abstract object Convert(object input);
        internal abstract string Identity { get; }
    }
    [ComVisible(false)]
    internal abstract class ZoneConveter : DataConverter
    {
        /// <summary>
        /// Any description value that begins with this prefix counts as the zone's schema marker
        /// and is replaced on conversion.
        /// </summary>
        private const string SCHEMA_PREFIX = "schema:";
        protected abstract ZoneSchema TargetSchema { get; }
        protected abstract string TargetSchemaString { get; }
        protected abstract string ZoneType { get; }

        /// <summary>
        /// Returns the same zone untouched when it already has TargetSchema and its displayName
        /// equals ZoneType exactly (an invariant-culture, case-sensitive comparison). Otherwise it
        /// rewrites displayName and the description marker, commits, and returns a freshly fetched
        /// zone. A null input or a non-IZone input throws before any directory access.
        /// </summary>
        public override object Convert(object input)
        {
            if (input == null) throw new ArgumentNullException();
            if (!(input is IZone))
                throw new ArgumentException("ZoneConverter can only convert IZone objects");

            IZone zone = (IZone)input;
            IZone target = null;
            Cims cims = zone.Cims;
            DirectoryEntry sourceEntry = zone.GetDirectoryEntry();
            // This check reads displayName from whatever the entry already holds, because the
            // cache is refreshed only on the rewriting path below.
            if(zone.Schema == TargetSchema && 
                string.Equals(ZoneType, sourceEntry.GetProperties("displayName").Value as string, StringComparison.InvariantCulture))
            {
                target = zone;
            }
            else
            {
                // Reloads displayName and description so that the description values copied below
                // are the directory's current ones.
                sourceEntry.RefreshCache(new string[] { "displayName", "description" });
                DirectoryEntry targetEntry;
                List<string> newDescriptionValues = new List<string>();
                foreach (string s in sourceEntry.GetProperties("description"))
                {
                    // For example, description {"schema:X", "note"} with TargetSchemaString
                    // "DALRIVIK_RFC_2307" becomes {"schema:DALRIVIK_RFC_2307", "note"}. Order is
                    // kept, and every value carrying the prefix is replaced, not only the first.
                    newDescriptionValues.Add(s.StartsWith(SCHEMA_PREFIX) ? string.Format("{0}{1}", SCHEMA_PREFIX, TargetSchemaString) : s);
                }
                // The writes go through a second entry bound at the same path with the Cims
                // credentials, not through the zone's own entry.
                targetEntry = DirectoryServices.GetDirectoryEntry(sourceEntry.Path, cims.UserName, cims.Password);
                targetEntry.GetProperties("displayName").Value = ZoneType;
                targetEntry.GetProperties("description").Value = newDescriptionValues.ToArray();
                DirectoryEntryEx.CommitChanges(targetEntry);
                // Fetches the zone again from the committed entry, so the returned object reflects
                // the new type and schema.
                target = cims.GetZone(targetEntry);
            }
            return target;
        }
    }

    /// <summary>
    /// Converts a zone to DALRIVIK_RFC_2307 with displayName "$CimsZoneVersion3". The description
    /// marker uses the same schema name.
    /// </summary>
    [ComVisible(false)]
    internal class Rfc2307ZoneConverter30 : ZoneConveter
    {
        protected override ZoneSchema TargetSchema
        {
            get
            {
                return ZoneSchema.DALRIVIK_RFC_2307;
            }
        }
        protected override string TargetSchemaString
        {
            get
            {
                return ZoneSchema.DALRIVIK_RFC_2307.ToString();
            }
        }
        protected override string ZoneType
        {
            get
            {
                return "$CimsZoneVersion3";
            }
        }

        internal override string Identity
        {
            get { return "RFC-2307-Zone-Converter"; }
        }
    }

    /// <summary>
    /// Converts a zone to DALRIVIK_RFC_2307_2 with displayName "$CimsZoneVersion5".
    /// </summary>
    [ComVisible(false)]
    internal class Rfc2307ZoneConverter40 : ZoneConveter
    {
        protected override ZoneSchema TargetSchema
        {
            get
            {
                return ZoneSchema.DALRIVIK_RFC_2307_2;
            }
        }
        protected override string TargetSchemaString
        {
            get
            {
                // The description marker is written with the DALRIVIK_RFC_2307 name even though
                // TargetSchema is DALRIVIK_RFC_2307_2.
                return ZoneSchema.DALRIVIK_RFC_2307.ToString();
            }
        }
        protected override string ZoneType
        {
            get
            {
                return "$CimsZoneVersion5";
            }
        }

        internal override string Identity
        {
            get { return "RFC-2307-40-ZoneConveter"; }
        }
    }

    /// <summary>
    /// The skip test uses Dynamic_Schema_3_0, while the description marker is written from
    /// Dynamic_Schema_2_0's string form. The zone's displayName becomes "$CimsZoneVersion4".
    /// </summary>
    [ComVisible(false)]
    internal class StandardZoneConveter40 : ZoneConveter
    {
        protected override ZoneSchema TargetSchema
        {
            get
            {
                return ZoneSchema.Dynamic_Schema_3_0;
            }
        }
        protected override string TargetSchemaString
        {
            get
            {
                return ZoneSchema.Dynamic_Schema_2_0.ToString();
            }
        }
        protected override string ZoneType
        {
            get
            {
                return "$CimsZoneVersion4";
            }
        }

        internal override string Identity
        {
            get { return "Standard-40-ZoneConverter"; }
        }
    }

    /// <summary>
    /// Returns its input unchanged, null included, without touching the directory.
    /// </summary>
    [ComVisible(false)]
    internal class PassThroughConverter : DataConverter
    {
        public override object Convert(object input)
        {
            return input;
        }

        internal override string Identity
        {
            get { return "Pass-thru-converter"; }
        }
    }

    /// <summary>
    /// Clears managedBy on the entry of a Unix user or group profile and commits at once. The user
    /// cast is tried first. Any other input, including null, is returned without directory access,
    /// and the same object is always returned.
    /// </summary>
    [ComVisible(false)]
    internal class DropManagedByConverter : DataConverter
    {
        public override object Convert(object input)
        {
            IUserUnixProfile user = input as IUserUnixProfile;
            IGroupUnixProfile group = input as IGroupUnixProfile;

            DirectoryEntry de = (user != null) ? user.GetDirectoryEntry() : ((group != null) ? group.GetDirectoryEntry() : null);
            if (de != null)
            {
                PropertyValueCollection Parent = de.GetProperties("managedBy");
                Parent.Clear();
                DirectoryEntryEx.CommitChanges(de);
            }
            return input;
        }

        internal override string Identity
        {
            get { return "Profile-40-Converter"; }
        }
    }

    [ComVisible(false)]
    internal abstract class ProfileConverterBase : DataConverter
    {
        /// <summary>
        /// Set only through the subclasses' DropManagedBy and RequireManagedBy factories. The
        /// default of false makes SetManagedBy clear any existing value.
        /// </summary>
        protected bool m_needManagedBy = false;
        /// <summary>
        /// There are four cases. If managedBy is needed and empty, dn is written and committed
        /// immediately. If it is needed and already set, it is left as is, even when it differs
        /// from dn. If it is not needed and set, it is cleared without a commit, so the caller's
        /// later CommitChanges persists the removal. If it is not needed and empty, nothing
        /// happens.
        /// </summary>
        protected void SetManagedBy(DirectoryEntry de, string dn)
        {
            PropertyValueCollection managedBy = de.GetProperties("managedBy");
            if (m_needManagedBy && string.IsNullOrEmpty(managedBy.Value as string))
            {
                try
                {
                    managedBy.Value = dn;
                    DirectoryEntryEx.CommitChanges(de);
                }
                catch (COMException ex)
                {
                    // If ManagedBy cannot be set, just bail,
                    // ManagedBy is an optional attribute.
                    if (ex.ErrorCode == unchecked((int)0x8007202F))
                    {
                        // Only this one COM error code is tolerated. The pending value is cleared
                        // so the caller's later commit does not try to write it again. Any other
                        // COMException propagates.
                        Trace.Warning("ManagedBy is not set for {0} : {1}", de.Path, ex);
                        managedBy.Clear();
                    }
                    else
                        throw;
                }
            }
            else if (!m_needManagedBy && !string.IsNullOrEmpty(managedBy.Value as string))
                managedBy.Clear();
        }

        /// <summary>
        /// Returns an entry at the source's path that uses the Cims credentials. It adds the
        /// posixAccount object class, with its own commit, when that class is missing and Cims
        /// reports no static RFC 2307 zone support.
        /// </summary>
        protected DirectoryEntry CreateDirectoryEntry(DirectoryEntry de, Cims cims)
        {
            DirectoryEntry entry = DirectoryServices.GetDirectoryEntryNoBind(de.Path, cims.UserName, cims.Password);
            // only support static rfc2307 zone for now, static rfc2307 zone will not set "objectClass" to posixAccount
            if (!entry.GetProperties("objectClass").Contains("posixAccount") && !cims.IsSupportStaticRFC2307Zone())
            {
                entry.GetProperties("objectClass").Add("posixAccount");
                DirectoryEntryEx.CommitChanges(entry);
            }
            return entry;
        }

        /// <summary>
        /// Keeps the values that start with none of the given prefixes, in their original order.
        /// For example, {"uid:bob", "gid:10", "note"} with prefixes "uid:" and "gid:" yields
        /// {"note"}.
        /// </summary>
        protected string[] RemoveAttributes(PropertyValueCollection property, params string[] attributes)
        {
            List<string> remain = new List<string>();
            foreach (string value in property)
            {
                if (!Array.Exists<string>(attributes, value.StartsWith))
                {
                    remain.Add(value);
                }
            }
            return remain.ToArray();
        }
    }

    [ComVisible(false)]
    internal class StandardToRfc2307UserConverter : ProfileConverterBase
    {
        /// <summary>
        /// DropManagedBy makes the converter clear managedBy on the converted profile.
        /// RequireManagedBy makes it fill an empty managedBy with the linked user's distinguished
        /// name.
        /// </summary>
        public static StandardToRfc2307UserConverter DropManagedBy()
        {
            return new StandardToRfc2307UserConverter() { m_needManagedBy = false };
        }

        public static StandardToRfc2307UserConverter RequireManagedBy()
        {
            return new StandardToRfc2307UserConverter() { m_needManagedBy = true };
        }

        /// <summary>
        /// Returns null for null input or input that is not an IUserUnixProfile. All source values
        /// are read before any write. The order is: open the target entry, settle managedBy, write
        /// the new attributes, then commit once.
        /// </summary>
        public override object Convert(object input)
        {
            IUserUnixProfile source = input as IUserUnixProfile;
            IUserUnixProfile target = null;
            if (source != null)
            {
                Cims cims = source.Cims;
                DirectoryEntry sourceEntry = source.GetDirectoryEntry();
                IUser user = source.User;
                IZone zone = source.Zone;
                string uid = source.Name;
                long userId = source.UserId;
                long gid = source.GID;
                string homeDirectory = source.HomeDirectory;
                string shell = source.Shell;
                DirectoryEntry targetEntry = CreateDirectoryEntry(sourceEntry, cims);
                string attributeValue = user.GetDirectoryEntry().GetProperties("distinguishedName").Value as string;
                SetManagedBy(targetEntry, attributeValue);
                // The uid, gid, home and shell values stored in keywords are removed, because the
                // same data is written to dedicated attributes below. Other keywords are kept.
                targetEntry.GetProperties("keywords").Value = RemoveAttributes(sourceEntry.GetProperties("keywords"), "uid:", "gid:", "home:", "shell:");
                targetEntry.GetProperties("displayName").Value = "$CimsUserVersion3";
                targetEntry.GetProperties("uid").Value = uid;
                // The unchecked casts keep only the low 32 bits. For example, a userId of
                // 4294967295 is stored as -1, and 2147483648 is stored as -2147483648.
                targetEntry.GetProperties("uidNumber").Value = unchecked((int)userId);
                targetEntry.GetProperties("gidNumber").Value = unchecked((int)gid);
                targetEntry.GetProperties("loginShell").Value = shell;
                targetEntry.GetProperties("unixHomeDirectory").Value = homeDirectory;
                DirectoryEntryEx.CommitChanges(targetEntry);
                // The returned object is a new DALRIVIK30 profile over the committed entry,
                // reusing the source's zone and user. It is not the input object.
                target = new DALRIVIK30.UserUnixProfile(cims, zone, user, targetEntry);
            }
            return target;
        }

        internal override string Identity
        {
            get { return "Rfc2307-UserConverter"; }
        }
    }

    [ComVisible(false)]
    internal class StandardToRfc2307GroupConverter : ProfileConverterBase
    {
        public static StandardToRfc2307GroupConverter DropManagedBy()
        {
            return new StandardToRfc2307GroupConverter() { m_needManagedBy = false };
        }
        public static StandardToRfc2307GroupConverter RequireManagedBy()
        {
            return new StandardToRfc2307GroupConverter() { m_needManagedBy = true };
        }

        /// <summary>
        /// Works the same way as the user conversion, but only the "gid:" keyword is removed and
        /// only gidNumber is written. managedBy takes the linked group's distinguished name.
        /// </summary>
        public override object Convert(object input)
        {
            IGroupUnixProfile source = input as IGroupUnixProfile;
            IGroupUnixProfile target = null;
            if (source != null)
            {
                Cims cims = source.Cims;
                DirectoryEntry sourceEntry = source.GetDirectoryEntry();
                IGroup group = source.Group;
                IZone zone = source.Zone;
                string gid = source.Name;
                long groupId = source.GroupId;
                DirectoryEntry targetEntry = CreateDirectoryEntry(sourceEntry, cims);
                string attributeValue = group.GetDirectoryEntry().GetProperties("distinguishedName").Value as string;
                SetManagedBy(targetEntry, attributeValue);
                targetEntry.GetProperties("keywords").Value = RemoveAttributes(sourceEntry.GetProperties("keywords"), "gid:");
                targetEntry.GetProperties("displayName").Value = "$CimsGroupVersion3";
                targetEntry.GetProperties("gidNumber").Value = unchecked((int)groupId);
                DirectoryEntryEx.CommitChanges(targetEntry);
                target = new DALRIVIK30.GroupUnixProfile(cims, zone, group, targetEntry);
            }
            return target;
        }

        internal override string Identity
        {
            get { return "Rfc2307-GroupConverter"; }
        }
    }
    [ComVisible(false)]
    internal class StandardToRfc2307PendingUserConverter : ProfileConverterBase
    {
        public static StandardToRfc2307PendingUserConverter DropManagedBy()
        {
            return new StandardToRfc2307PendingUserConverter() { m_needManagedBy = false };
        }

        public static StandardToRfc2307PendingUserConverter RequireManagedBy()
        {
            return new StandardToRfc2307PendingUserConverter() { m_needManagedBy = true };
        }

        /// <summary>
        /// Binds the pending user's entry from its DN through the Cims connection, rewrites it in
        /// the RFC 2307 form, and then looks the user up again through the zone by ID instead of
        /// constructing it. SetManagedBy is not called here, so the choice of factory does not
        /// affect this conversion.
        /// </summary>
        public override object Convert(object input)
        {
            if (input == null) throw new ArgumentNullException();
            // The input must be a UserInfoBase; if it is some other UserInfoBase than
            // DALRIVIK20.Import.UserInfo, nothing is written and null is returned.
            if (!(input is API.Import.UserInfoBase))
                throw new ArgumentException("PendingUserConverter can only convert IUserInfo objects");

            DALRIVIK20.Import.UserInfo import = (input as DALRIVIK20.Import.UserInfo);
            API.Import.IUserInfo target = null;
            if (import != null)
            {
                Cims cims = import.Cims;
                IZone zone = import.Zone;
                string id = import.ID;
                DirectoryEntry sourceEntry = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(cims.GetConnection(), import.DN), cims.UserName, cims.Password);
                // Stops the conversion when no entry could be obtained for the pending user's DN.
                if (sourceEntry == null) throw new ApplicationException("Pending user does not exist.");

                string uid = import.Name;
                long userId = import.UserId;
                long gid = import.GroupId;
                string homeDirectory = import.HomeDirectory;
                string shell = import.Shell;
                DirectoryEntry targetEntry = CreateDirectoryEntry(sourceEntry, cims);
                // "name:" is stripped as well, because the name is now written to uid.
                targetEntry.GetProperties("keywords").Value = RemoveAttributes(sourceEntry.GetProperties("keywords"), "name:", "uid:", "gid:", "home:", "shell:");
                targetEntry.GetProperties("displayName").Value = "$CimsPendingUserVersion3";
                targetEntry.GetProperties("uid").Value = uid;
                targetEntry.GetProperties("uidNumber").Value = unchecked((int)userId);
                targetEntry.GetProperties("gidNumber").Value = unchecked((int)gid);
                targetEntry.GetProperties("unixHomeDirectory").Value = homeDirectory;
                targetEntry.GetProperties("loginShell").Value = shell;
                DirectoryEntryEx.CommitChanges(targetEntry);
                target = zone.GetImportPendingUser(id);
            }
            return target;
        }

        internal override string Identity
        {
            get { return "Rfc2307-PendingUserConverter"; }
        }
    }

    [ComVisible(false)]
    internal class StandardToRfc2307PendingGroupConverter : ProfileConverterBase
    {
        public static StandardToRfc2307PendingGroupConverter DropManagedBy()
        {
            return new StandardToRfc2307PendingGroupConverter() { m_needManagedBy = false };
        }

        public static StandardToRfc2307PendingGroupConverter RequireManagedBy()
        {
            return new StandardToRfc2307PendingGroupConverter() { m_needManagedBy = true };
        }

        /// <summary>
        /// Follows the pending user conversion for groups. Only the "gid:" keyword is removed and
        /// gidNumber is written, and the result is re-read through the zone's GetImportPendingGroup
        /// by ID.
        /// </summary>
        public override object Convert(object input)
        {
            if (input == null) throw new ArgumentNullException();
            // The input must be a GroupInfoBase; if it is not a DALRIVIK20.Import.GroupInfo, nothing is
            // written and null is returned.
            if (!(input is API.Import.GroupInfoBase))
                throw new ArgumentException("PendingGroupConverter can only convert IGroupInfo objects");

            DALRIVIK20.Import.GroupInfo import = (input as DALRIVIK20.Import.GroupInfo);
            API.Import.IGroupInfo target = null;
            if (import != null)
            {
                Cims cims = import.Cims;
                IZone zone = import.Zone;
                string id = import.ID;
                DirectoryEntry sourceEntry = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(cims.GetConnection(), import.DN), cims.UserName, cims.Password);
                // Stops the conversion when no entry could be obtained for the pending group's DN.
                if (sourceEntry == null) throw new ApplicationException("Pending group does not exist.");

                long groupId = import.GroupId;
                DirectoryEntry targetEntry = CreateDirectoryEntry(sourceEntry, cims);
                targetEntry.GetProperties("keywords").Value = RemoveAttributes(sourceEntry.GetProperties("keywords"), "gid:");
                targetEntry.GetProperties("displayName").Value = "$CimsPendingGroupVersion3";
                targetEntry.GetProperties("gidNumber").Value = unchecked((int)groupId);
                DirectoryEntryEx.CommitChanges(targetEntry);
                target = zone.GetImportPendingGroup(id);
            }
            return target;
        }

        internal override string Identity
        {
            get { return "Rfc2307-PendingGroupConverter"; }
        }
    }
    #endregion
}
