/*
 * Creates and looks up import-pending users and groups, commits, deletes and reloads the zone's
 * directory object, builds MIT user profiles, picks schema converters, resolves the zone's license
 * container and loads Unix profiles for users and groups. Almost every member branches on Schema
 * and sends the work to one implementation family (DALRIVIK20, DALRIVIK30, DALRIVIK50 or the SFU
 * types), all bound to the shared m_cims connection and this zone. Commit serializes Data into the
 * description attribute and commits the entry. For a new hierarchical zone it then creates the
 * store, the predefined rights and the predefined roles, and it records every outcome in the audit
 * trail. Refresh clears cached fields and reloads Data, schema version and id from the entry, so
 * it is the way to pick up changes made elsewhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Import;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
    {
        /////////////////////////////////////////
        // Public methods
        /////////////////////////////////////////
        public IUserInfo GetImportPendingUser(string id)
        {
            // Uses the schema-specific pending-user collection as returned, without setting its
            // storage flags, and returns whatever its Find gives for the id.
            return this.GetImportPendingUsers().Find(id);
        }

        /// <summary>
        /// Same lookup as the one-argument overload, but first chooses whether the pending
        /// collection reads from the directory or from an XML file.
        /// </summary>
        public IUserInfo GetImportPendingUser(string id, bool storePendingAD, string storePendingFilePath)
        {
            // The cast throws InvalidCastException if the schema's collection does not implement
            // IUserInfosImportXml.
            IUserInfosImportXml pendingUsers = (IUserInfosImportXml)this.GetImportPendingUsers();
            // The flag is inverted: storePendingAD true turns XML storage off; false turns it on
            // and uses storePendingFilePath as the file.
            pendingUsers.IsStoreXml = !storePendingAD;
            pendingUsers.StoreXmlFilePath =storePendingFilePath;
            // Find runs only after both settings are made, so the lookup uses the chosen store.
            return pendingUsers.Find(id);
        }

        public IUserInfo CreateImportPendingUser(string source, DateTime timestamp)
        {
            IUserInfo userInfo;
            // Schemas are matched in pairs: both RFC 2307 variants use DALRIVIK30, RFC_2307_3 and
            // Dynamic_Schema_5_0 use DALRIVIK50, Dynamic 2.0 and 3.0 use DALRIVIK20, and both SFU
            // schemas use the plain UserInfo.
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307 || this.Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                userInfo = DALRIVIK30.Import.UserInfo.Create(m_cims, this, source, timestamp);
            }
            else if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                userInfo = DALRIVIK50.Import.UserInfo.Create(m_cims, this, source, timestamp);
            }
            else if (this.Schema == ZoneSchema.Dynamic_Schema_2_0 || this.Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                userInfo = DALRIVIK20.Import.UserInfo.Create(m_cims, this, source, timestamp);
            }
            else if (this.Schema == ZoneSchema.SFU_3_0_V5 || this.Schema == ZoneSchema.SFU_3_0)
            {
                userInfo = UserInfo.Create(m_cims, this, source, timestamp);
            }
            else
            {
                // Any schema outside these pairs gives null rather than an exception, so callers
                // must check the result.
                userInfo = null;
            }
            return userInfo;
        }

        public IGroupInfos GetImportPendingGroups()
        {
            IGroupInfos groupInfos;
            // Uses the same schema-to-family mapping as CreateImportPendingUser and returns a
            // collection bound to m_cims and this zone.
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307 || this.Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                groupInfos = new DALRIVIK30.Import.GroupInfos(m_cims, this);
            }
            else if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                groupInfos = new DALRIVIK50.Import.GroupInfos(m_cims, this);
            }
            else if (this.Schema == ZoneSchema.Dynamic_Schema_2_0 || this.Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                groupInfos = new DALRIVIK20.Import.GroupInfos(m_cims, this);
            }
            else if (this.Schema == ZoneSchema.SFU_3_0_V5 || this.Schema == ZoneSchema.SFU_3_0)
            {
                groupInfos = new GroupInfos(m_cims, this);
            }
            else
            {
                // Other schemas give a null collection.
                groupInfos = null;
            }
            return groupInfos;
        }
       
        public string GetPendingGroupID(string unixName)
        {
            string groupID = null;
            // Searches only the direct children of the groups container, loads only objectGuid,
            // and matches on the schema-specific filter built for unixName.
            SearchResult searchResult = new DirectorySearcherEx(GetGroupsContainer())
            {
                PropertiesToLoad = { "objectGuid" },
                SearchScope = SearchScope.OneLevel,
                SearchFilter = GetPendingGroupFilter(Schema, unixName)
            }.FindOne();
            // Unlike the pending factories, a missing group is an error here, not a null result.
            if (searchResult == null)
            {
                throw new ApplicationException("The pending group doesnot exist.");
            }
            ResultPropertyValueCollection objectGuid = DirectoryEntryEx.GetProperties(searchResult, "objectGuid");
            // If the match has no objectGuid value, the method returns null.
            if (objectGuid.Count > 0)
            {
                // objectGuid comes back as its binary form, and new Guid(byte[]) reads those
                // bytes, so ToString gives the hyphenated 32-digit text form.
                Guid checkGuid = new Guid(objectGuid[0] as byte[]);
                groupID = checkGuid.ToString();
            }
            return groupID;
        }

        public IGroupInfo GetImportPendingGroup(string id)
        {
            // Same as GetImportPendingUser(id), applied to the schema's pending-group collection.
            return this.GetImportPendingGroups().Find(id);
        }
        
        public IGroupInfo GetImportPendingGroup(string id, bool storePendingAD, string storePendingFilePath)
        {
            // The cast throws if the collection does not implement IGroupInfosImportXml.
            IGroupInfosImportXml pendingGroups = (IGroupInfosImportXml)this.GetImportPendingGroups();
            // Inverted as for users: storePendingAD false switches the collection to XML storage
            // at storePendingFilePath.
            pendingGroups.IsStoreXml = !storePendingAD;
            pendingGroups.StoreXmlFilePath = storePendingFilePath;
            // Find comes last so the lookup uses the store chosen above.
            return pendingGroups.Find(id);
        }

        public IGroupInfo CreateImportPendingGroup(string source, DateTime timestamp)
        {
            IGroupInfo groupInfo;
            // The branches appear in a different order from CreateImportPendingUser, but each
            // schema maps to the same family.
            if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307 || this.Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                groupInfo = DALRIVIK30.Import.GroupInfo.Create(m_cims, this, source, timestamp);
            }
            else if (this.Schema == ZoneSchema.Dynamic_Schema_2_0 || this.Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                groupInfo = DALRIVIK20.Import.GroupInfo.Create(m_cims, this, source, timestamp);
            }
            else if (this.Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || this.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                groupInfo = DALRIVIK50.Import.GroupInfo.Create(m_cims, this, source, timestamp);
            }
            else if (this.Schema == ZoneSchema.SFU_3_0_V5 || this.Schema == ZoneSchema.SFU_3_0)
            {
                groupInfo = GroupInfo.Create(m_cims, this, source, timestamp);
            }
            else
            {
                // Unlisted schemas give null.
                groupInfo = null;
            }
            return groupInfo;
        }

        public IList Collectors
        {
            get
            {
                // Returns the list held in Data under ATTRIBUTE_COLLECTOR; Data is what Commit
                // serializes into the zone's description attribute.
                return Data[ATTRIBUTE_COLLECTOR];
            }
        }

        public void Commit()
        {
            Trace.Information("Start committing of zone '{0}' at '{1}'", Name, m_path);
            // The entry is fetched outside the try, so a failure here reaches the caller without
            // an audit record.
            DirectoryEntry de = GetDirectoryEntry();
            // Defaults to Update, so a failure raised before isNew is known is audited as an
            // update.
            DcAuditTrail.OpType operation = DcAuditTrail.OpType.Update;
            try
            {
                // Binds again to the same path with the stored credentials; a null result means
                // the object does not exist in the directory yet, so this commit creates it.
                bool isNew = (DirectoryServices.GetDirectoryEntry(de.Path, this.Cims.UserName, this.Cims.Password) == null);
                operation = isNew ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update;

                // Rename the zone
                if (!isNew && !object.Equals(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_NAME).Value, m_name))
                {
                    // Renaming applies only to an existing object whose stored name attribute
                    // differs from m_name, and the new name is validated before anything changes.
                    if (!Validation.IsValidZoneName(this.Name))
                    {
                        throw new ArgumentException("Invalid zone name");
                    }
                    string newCN;
                    // The class name is compared case-insensitively, and the relative name is
                    // built in the CN or OU form that matches the zone's object class; any other
                    // class aborts the commit.
                    if (String.Compare(de.SchemaClassName, ZoneObjectType.Container.ToString(), true) == 0)
                    {
                        newCN = DirectoryServices.GetCNFromName(m_name);
                    }
                    else if (String.Compare(de.SchemaClassName, ZoneObjectType.OrganizationalUnit.ToString(), true) == 0)
                    {
                        newCN = DirectoryServices.GetOUFromName(m_name);
                    }
                    else
                    {
                        throw new ApplicationException("Unknown zone object schema: " + de.SchemaClassName);
                    }
                    de.Rename(newCN);
                    // After the rename, cached values and m_path must follow the new path;
                    // otherwise the audit and later DN-derived names would still point at the old
                    // one.
                    this.ClearCache();
                    m_path = de.Path;
                }

                // NSS variables are written into m_data before Data is serialized, so they are
                // part of the description written below.
                SaveNssVariables(ref m_data);

                // Empty serialized data clears the description instead of storing an empty value,
                // and Clear runs only when the attribute has values.
                if (Data.GetData().Length > 0)
                {
                    DirectoryEntryEx.GetProperties(de, "description").Value = Data.GetData();
                }
                else if (DirectoryEntryEx.GetProperties(de, "description").Count > 0)
                {
                    DirectoryEntryEx.GetProperties(de, "description").Clear();
                }
                // The schema version is assigned only when it differs from the stored value, so an
                // unchanged zone gets no extra modification for it.
                if ( DirectoryEntryEx.GetProperties ( de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION ).Value as string != SchemaVersion )
                {
                    DirectoryEntryEx.GetProperties ( de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION ).Value = SchemaVersion;
                }

                DirectoryEntryEx.CommitChanges(de);
                // Success is audited as soon as the entry itself is committed. A later failure
                // while creating the follow-up objects is still caught below and audited as a
                // failure too, so one Commit can log both.
                new DcAuditTrail.ZoneOperation().Success(operation, DirectoryServices.GetCanonicalNameFromDN(m_path));

                // Reloads the required attributes so the cached values match what the server now
                // holds.
                DirectoryEntryEx.RefreshCache(de, REQUIRED_ATTRIBUTES);

                // The owner permission and the NIS servers group are set up only when a new zone
                // is created outside the system container.
                if (isNew && !IsZoneUnderSystemContainer())
                {
                    SetDefaultPermissionForOwner();
                    m_nisServersGroup = null;
                    // The new group is kept in m_nisServersGroup.
                    m_nisServersGroup = CreateNisServersGroup();
                }
                // Runs on every commit, for new and existing zones alike.
                CreateContainer();

                // Only a newly created zone with a hierarchical schema (see IsHierarchical) gets
                // the store, the predefined rights and the roles.
                if (isNew && IsHierarchical)
                {
                    CreateDzStore();

                    // Zone implements IHierarchicalZone, so this cast always succeeds.
                    IHierarchicalZone hierZone = (IHierarchicalZone)this;

                    // create all the predefined pam, ssh and windows application rights
                    foreach (IPam pamRight in PredefinedRights.GetPamRights(this))
                    {
                        // All predefined PAM, SSH and Windows rights are committed before any role
                        // is built; the roles below fetch rights by name, such as "login-all",
                        // "ssh", "sshd" and "dzssh-scp".
                        pamRight.Commit();
                    }

                    foreach (ISsh sshRight in PredefinedRights.GetSshRights(this))
                    {
                        sshRight.Commit();
                    }
                    foreach (IWindowsApplication winRight in PredefinedRights.GetWindowsApplicationRights(this))
                    {
                        winRight.Commit();
                    }

                    // create UNIX login right
                    IRole roleUnixLogin;

                    // Each role is committed on its own, so a failure partway leaves the roles
                    // already committed in place.
                    roleUnixLogin = hierZone.CreateRole("UNIX Login");
                    roleUnixLogin.Description = "Predefined system role for general UNIX login users.";
                    // Allows login with and without password plus an unrestricted shell, gated by
                    // the "login-all" PAM right.
                    roleUnixLogin.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    roleUnixLogin.AddPamAccess(hierZone.GetPamAccess("login-all"));
                    roleUnixLogin.Commit();

                    // create Listed
                    IRole roleListed;
                    roleListed = hierZone.CreateRole("listed");
                    roleListed.Description = "Predefined system role for visible but non-login users.";
                    // No system rights: the user is listed but cannot log in.
                    roleListed.SystemRights = SystemRight.None;
                    roleListed.Commit();

                    // The local listed role is created between "listed" and the rescue role.
                    CreatePredefinedLocalListedRole();

                    // create Rescue
                    IRole roleRescue;

                    roleRescue = hierZone.CreateRole("Rescue - always permit login");
                    roleRescue.Description = "Predefined role to allow users to log on if there are problems with authentication, authorization or auditing services.";
                    roleRescue.SystemRights = SystemRight.Rescue;
                    // Unlike the UNIX login roles, rescue also applies to local users.
                    roleRescue.AllowLocalUser = true;
                    roleRescue.Commit();

                    // create scp
                    IRole roleSCP;

                    roleSCP = hierZone.CreateRole("scp");
                    roleSCP.Description = "Predefined system role for granting scp right without explicit SSH login.";
                    // scp, sftp and winscp share the same system rights and the "ssh" and "sshd"
                    // PAM rights; they differ only in the SSH right added ("dzssh-scp",
                    // "dzssh-sftp" and "dzssh-shell").
                    roleSCP.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    roleSCP.AddPamAccess(hierZone.GetPamAccess("ssh"));
                    roleSCP.AddPamAccess(hierZone.GetPamAccess("sshd"));
                    roleSCP.AddSsh(hierZone.GetSshRight("dzssh-scp"));
                    roleSCP.Commit();

                    // create sftp
                    IRole roleSFTP;

                    roleSFTP = hierZone.CreateRole("sftp");
                    roleSFTP.Description = "Predefined system role for granting sftp right without explicit SSH login.";
                    roleSFTP.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    roleSFTP.AddPamAccess(hierZone.GetPamAccess("ssh"));
                    roleSFTP.AddPamAccess(hierZone.GetPamAccess("sshd"));
                    roleSFTP.AddSsh(hierZone.GetSshRight("dzssh-sftp"));
                    roleSFTP.Commit();

                    // create winscp
                    IRole roleWinscp;

                    roleWinscp = hierZone.CreateRole("winscp");
                    roleWinscp.Description = "Predefined system role for granting winscp right.";
                    roleWinscp.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    roleWinscp.AddPamAccess(hierZone.GetPamAccess("ssh"));
                    roleWinscp.AddPamAccess(hierZone.GetPamAccess("sshd"));
                    roleWinscp.AddSsh(hierZone.GetSshRight("dzssh-shell"));
                    roleWinscp.Commit();

                    // create windows login
                    IRole roleWL;
                    roleWL = hierZone.CreateRole("Windows Login");
                    roleWL.Description = "Predefined system role for general Windows login users.";
                    // Grants console and remote logon and, like rescue, allows local users.
                    roleWL.SystemRights = SystemRight.ConsoleLogon | SystemRight.RemoteLogon;
                    roleWL.AllowLocalUser = true;
                    roleWL.Commit();

                    IRole roleMFARequire;
                    roleMFARequire = hierZone.CreateRole("require MFA for login");
                    roleMFARequire.Description = "Predefined system role for multi-factor authentication of users during login. Users must be enrolled in the Zalmevik Identity Platform.";
                    // Carries only the RequireMfa right.
                    roleMFARequire.SystemRights = SystemRight.RequireMfa;
                    roleMFARequire.Commit();
                }

            }
            catch (System.UnauthorizedAccessException unauthException)
            {
                // The audit record uses the canonical name, while the message shown to the user
                // decodes the DN.
                Trace.Warning("Access denied when create a zone", unauthException);
                string CN = DirectoryServices.GetCanonicalNameFromDN(m_path);
                new DcAuditTrail.ZoneOperation().Failure(operation, CN, string.Format("Insufficient access rights to create or modify the zone '{0}'.", CN));
                throw new ApplicationException(
                    string.Format("Insufficient access rights to create or modify the zone '{0}'.\nPlease contact administrator.",
                    DirectoryServices.DecodeFromDN(this.m_path)), unauthException);
            }
            catch (ApplicationException appException)
            {
                // Wraps every ApplicationException from the try block, for example "Unknown zone
                // object schema", with the zone's canonical location prefixed to the original
                // message.
                string message = string.Format("Failed to apply zone object at '{0}': {1}",
                    DirectoryServices.GetCanonicalNameFromDN(m_path), appException.Message);
                new DcAuditTrail.ZoneOperation().Failure(operation, DirectoryServices.GetCanonicalNameFromDN(m_path), message);
                throw new ApplicationException(message, appException);
            }
            catch (COMException comException)
            {
                // For this code the failure is blamed on the parent container: both the audit
                // record and the message name the parent's canonical name, not the zone's.
                if (comException.ErrorCode == unchecked((int)0x80072037))
                {
                    Trace.Error("Zone container is invaild when create a zone", comException);
                    string ou = DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetParentDN(m_path));
                    string message = string.Format("Unable to create a zone in container: {0}, because it is not a possible zone container.", ou);
                    new DcAuditTrail.ZoneOperation().Failure(operation, ou, message);
                    throw new ApplicationException(message, comException);
                }
                else if (comException.ErrorCode == unchecked((int)0x80071392))
                {
                    // ENTRY_EXISTS
                    Trace.Error("Zone name already in use", comException);
                    // A clash with an existing object is reported by zone name.
                    string message = string.Format("Zone name '{0}' already in use.", Name);
                    new DcAuditTrail.ZoneOperation().Failure(operation, DirectoryServices.GetCanonicalNameFromDN(m_path), message);
                    throw new ApplicationException(message, comException);
                }
                // Other COM errors are audited, and the bare throw rethrows them unchanged with
                // their stack.
                new DcAuditTrail.ZoneOperation().Failure(operation, DirectoryServices.GetCanonicalNameFromDN(m_path), comException.Message);
                throw;
            }
            catch (Exception e)
            {
                // Catches everything else, including the ArgumentException for an invalid name,
                // which is not an ApplicationException.
                new DcAuditTrail.ZoneOperation().Failure(operation, DirectoryServices.GetCanonicalNameFromDN(m_path), e.Message);
                throw;
            }
            // Reached only when the commit succeeds; every failure path rethrows.
            Trace.Information("End of committing of zone '{0}' at '{1}'", Name, m_path);
        }

        public void Delete()
        {
            Trace.Information("Removing zone '{0}' at '{1}'", Name, m_path);
            DirectoryEntry de = GetDirectoryEntry();
            try
            {
                // Deletes the zone entry together with everything beneath it, then audits the
                // deletion against the canonical name.
                DirectoryServices.DeleteTree(de);
                new DcAuditTrail.ZoneOperation().Success(DcAuditTrail.OpType.Delete, DirectoryServices.GetCanonicalNameFromDN(m_path));
            }
            catch (Exception e)
            {
                // Any failure is audited as a failed delete and rethrown unchanged.
                new DcAuditTrail.ZoneOperation().Failure(DcAuditTrail.OpType.Delete, DirectoryServices.GetCanonicalNameFromDN(m_path), e.Message);
                throw;
            }
            Trace.Information("Removing zone '{0}' at '{1}' done", Name, m_path);
        }

        public void Refresh()
        {
            Trace.Information("Refreshing zone '{0}' at '{1}'", Name, m_path);
            // These cached fields are cleared so they can be looked up again, and the bind state
            // is reset.
            m_parent = null;
            m_defaultValueZone = null;
            m_store = null;
            m_bindState = BindState.None;
            DirectoryEntry de = GetDirectoryEntry();
            // With no entry, only the clears above take effect; Data, schema version and id keep
            // their previous values.
            if (de != null)
            {
                DirectoryEntryEx.RefreshCache(de, REQUIRED_ATTRIBUTES);
                Data.LoadData(DirectoryEntryEx.GetProperties(de, "description"));
                // The raw attribute value is converted by GetSchemaVersion before it is cached.
                m_schemaVersion = GetSchemaVersion(DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value);

                string domainName = DirectoryServices.GetDomainNameFromDN(de.Path);
                byte[] guid = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_OBJECTGUID).Value as byte[];
                // Builds the id as "<guid>@<domain>", with the domain derived from the entry path;
                // without an objectGuid value the id becomes null.
                m_id = guid == null ? null : String.Format("{0}@{1}", new Guid(guid), domainName);
            }
            Trace.Information("Refreshing zone '{0}' at '{1}' done", Name, m_path);
        }

        [Obsolete("This is designed for COM usage only. DO NOT use it in .NET")]
        public IUserUnixProfile AddMitUser(string fullMitUserName, int uid, string name, string shell, string homeDir, int primaryGroup)
        {
            // The int values go through uint before widening, so a negative int becomes a large
            // unsigned value: uid -2 becomes 4294967294.
            return AddMitUser(fullMitUserName, (long)(uint)uid, name, shell, homeDir, (long)(uint)primaryGroup);
        }
        
        public IUserUnixProfile AddMitUser(string fullMitUserName, long uid, string name, string shell, string homeDir, long primaryGroup)
        {
            Trace.Information("Add Unix information to MIT user '{0}' for zone '{1}' : ({2}, {3}, {4}, {5}, {6})",
                fullMitUserName, FullName, uid, name, shell, homeDir, primaryGroup);
            IUserUnixProfile mitUserUnixProfile;
            // Chooses the profile type by schema; all four properties are set afterwards in the
            // same way for every branch.
            if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                mitUserUnixProfile = new DALRIVIK20.UserUnixProfile(m_cims, this, null, name);
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                mitUserUnixProfile = new DALRIVIK30.UserUnixProfile(m_cims, this, null, name);
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // The DALRIVIK50 constructor takes no name; the Name assignment below supplies it.
                mitUserUnixProfile = new DALRIVIK50.UserUnixProfile(m_cims, this, null);
            }
            else if (Schema == ZoneSchema.SFU_3_0 || Schema == ZoneSchema.SFU_3_0_V5)
            {
                // SFU zones reject MIT users outright, while unlisted schemas get
                // NotSupportedException.
                throw new ApplicationException("Cannot add MIT user to SFU zone.");
            }
            else
            {
                throw new NotSupportedException("Unsupported zone schema: " + Schema);
            }

            mitUserUnixProfile.UserId = uid;
            mitUserUnixProfile.Name = name;
            mitUserUnixProfile.Shell = shell;
            mitUserUnixProfile.HomeDirectory = homeDir;
            mitUserUnixProfile.PrimaryGroup = primaryGroup;

            // The configured profile is paired with the full MIT user name and returned.
            return new MitUserUnixProfile(fullMitUserName, mitUserUnixProfile);
        }

        public bool IsHierarchical
        {
            // Exactly three schemas are hierarchical. Commit seeds only these with roles, and the
            // SFU profile loaders below wrap SFU_3_0_V5 entries in DALRIVIK50 types.
            get { return Schema == ZoneSchema.SFU_3_0_V5 || Schema == ZoneSchema.Dynamic_Schema_5_0 || Schema == ZoneSchema.DALRIVIK_RFC_2307_3; }
        }

        public override string ToString()
        {
            string zoneName = FullName;
            // The SFU suffix is added only once: a full name that already ends with it is returned
            // unchanged.
            if (IsSFU && !zoneName.EndsWith(SFU))
                zoneName += SFU;
            return zoneName;
        }

        [ComVisible(false)]
        public static void GetConverters(IZone inputZone, ZoneSchema targetZoneSchema, 
            out DataConverter zoneConverter, out DataConverter usersConverter, out DataConverter groupsConverter, out DataConverter pendingUsersConverter, out DataConverter pendingGroupsConverter)
        {
            // UNIX -> RFC2307
            if (targetZoneSchema == ZoneSchema.DALRIVIK_RFC_2307)
            {
                // Converting to RFC_2307 uses converters that require the managed-by value for
                // zone members and pending entries.
                zoneConverter = new Rfc2307ZoneConverter30();
                usersConverter = StandardToRfc2307UserConverter.RequireManagedBy();
                groupsConverter = StandardToRfc2307GroupConverter.RequireManagedBy();
                pendingUsersConverter = StandardToRfc2307PendingUserConverter.RequireManagedBy();
                pendingGroupsConverter = StandardToRfc2307PendingGroupConverter.RequireManagedBy();
                return;
            }
            // 3.0 RFC2307 -> 4.0 RFC2307
            else if (targetZoneSchema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                zoneConverter = new Rfc2307ZoneConverter40();

                // From RFC_2307, members only lose managed-by and pending entries pass through
                // unchanged; any other source is converted from the standard layout while
                // managed-by is dropped.
                if (inputZone.Schema == ZoneSchema.DALRIVIK_RFC_2307)
                {
                    usersConverter = new DropManagedByConverter();
                    groupsConverter = new DropManagedByConverter();
                    pendingUsersConverter = new PassThroughConverter();
                    pendingGroupsConverter = new PassThroughConverter();
                }
                else
                {
                    usersConverter = StandardToRfc2307UserConverter.DropManagedBy();
                    groupsConverter = StandardToRfc2307GroupConverter.DropManagedBy();
                    pendingUsersConverter = StandardToRfc2307PendingUserConverter.DropManagedBy();
                    pendingGroupsConverter = StandardToRfc2307PendingGroupConverter.DropManagedBy();
                }
                return;
            }
            // UNIX -> Standard Schema
            if (targetZoneSchema == ZoneSchema.Dynamic_Schema_3_0)
            {
                // The Dynamic_Schema_3_0 target uses the same converters whatever the input schema
                // is.
                zoneConverter = new StandardZoneConveter40();
                usersConverter = new DropManagedByConverter();
                groupsConverter = new DropManagedByConverter();
                pendingUsersConverter = new PassThroughConverter();
                pendingGroupsConverter = new PassThroughConverter();
                return;
            }
            // Only the three targets above are supported; any other target throws before the out
            // parameters are assigned.
            throw new ApplicationException("Unexpected zone conversion type : " + targetZoneSchema);
        }

        /////////////////////////////////////////
        // License stuff
        /////////////////////////////////////////
        public ILicenses Licenses
        {
            get
            {
                DirectoryEntry entry = null;
                // The license reference is a GUID string stored in Data; a missing or empty value
                // makes the getter return null.
                string guid = Data[ATTRIBUTE_LICENSE_CONTAINER].Value as string;
                if (!String.IsNullOrEmpty(guid))
                {
                    // new Guid(string) throws FormatException if the stored text is not a GUID.
                    Guid licenseGuid = new Guid(guid);
                    SearchResult searchResult = null;

                    DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password);
                    searcher.Target = DirectorySearcherEx.TargetType.SearchRoot;
                    // Matches the binary objectGuid attribute using the GUID's byte-array form.
                    searcher.SearchFilter = SearchFilter.EqualityMatch("objectGuid", licenseGuid.ToByteArray());
                    searchResult = searcher.FindOne();

                    if (searchResult == null)
                    {
                        // When the search root has no match, the global catalog is tried next;
                        // search errors there are logged and swallowed, so the getter returns null
                        // instead of throwing.
                        searcher.Target = DirectorySearcherEx.TargetType.GC;
                        searcher.Gc = m_cims.Gc;
                        try
                        {
                            searchResult = searcher.FindOne();
                        }
                        catch (NoGcException ex)
                        {
                            // Only the first NoGcException is logged, at information level.
                            if (ex.IsFirstException)
                                Trace.Information("Unable to find license for zone in gc: {0}", ex.Message);
                        }
                        catch (ApplicationException e)
                        {
                            Trace.Error("Unable to find license for zone in gc", e);
                        }
                        catch (COMException ce)
                        {
                            Trace.Error("Unable to find license for zone in gc", ce);
                        }
                    }
                    if (searchResult != null)
                        entry = searchResult.GetDirectoryEntry();
                }

                if (entry != null)
                    return new Licenses(entry.Parent, m_cims);

                return null;
            }
            set
            {
                string licenseId = null;
                if (value != null)
                    licenseId = value.ID;
                // Stores the ID of the given licenses, or null to clear the reference. The getter
                // parses this text with new Guid, so the ID must be in a form Guid accepts, and
                // the change is saved only by Commit.
                Data[ATTRIBUTE_LICENSE_CONTAINER].Value = licenseId;
            }
        }

        public IUserUnixProfile GetUserUnixProfilePreloadUser(string dn, string[] propertiesToLoad)
        {
            IUserUnixProfile result = null;
            string adsPath = DirectoryServices.GetLdapPathFromDN(new Connection(DirectoryServices.GetServer(ADsPath), m_cims.UserName, m_cims.Password), dn);
            // An empty dn gives null.
            if (String.IsNullOrEmpty(dn))
            {
                result = null;
            }
            else if (IsSFU)
            {
                // Merges the SFU required attributes with the extra ones, skipping duplicates:
                // required [x, y] plus extra [y, z] loads [x, y, z].
                List<string> rt = new List<string>(UserSfuProfile.RequiredAttributes);
                if (propertiesToLoad != null)
                {
                    foreach (string s in propertiesToLoad)
                    {
                        if (!rt.Contains(s))
                            rt.Add(s);
                    }
                }

                DirectoryEntry de = DirectoryServices.GetDirectoryEntry(adsPath, m_cims.UserName, m_cims.Password, rt.ToArray());
                // The profile is built only when the entry's msSFU30NisDomain equals the zone's
                // NISDomain; an entry from another NIS domain, or no entry, gives null.
                if (de != null && object.Equals(DirectoryEntryEx.GetProperties(de, "msSFU30NisDomain").Value, NISDomain))
                {
                    // The hierarchical SFU schema uses the DALRIVIK50 wrapper; plain SFU uses
                    // UserSfuProfile.
                    if (IsHierarchical)
                        result = new DALRIVIK50.SfuUserUnixProfile(m_cims, de);
                    else
                        result = new UserSfuProfile(m_cims, de);
                }
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                // Non-SFU schemas build a profile on the LDAP path and bind the user right away,
                // loading propertiesToLoad.
                result = new DALRIVIK30.UserUnixProfile(m_cims, this, adsPath);
                ((DALRIVIK30.UserUnixProfile)result).BindUser(propertiesToLoad);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                result = new DALRIVIK20.UserUnixProfile(m_cims, this, adsPath);
                ((DALRIVIK20.UserUnixProfile)result).BindUser(propertiesToLoad);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_5_0 || Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                result = new DALRIVIK50.UserUnixProfile(m_cims, this, adsPath);
                ((DALRIVIK50.UserUnixProfile)result).BindUser(propertiesToLoad);
            }
            else
            {
                // Unlike the import factories, an unknown schema throws here instead of returning
                // null.
                throw new NotSupportedException("Unsupport zone schema: " + Schema);
            }

            return result;
        }

        public IGroupUnixProfile GetGroupUnixProfilePreloadGroup(string dn, string[] propertiesToLoad)
        {
            IGroupUnixProfile result = null;
            string adsPath = DirectoryServices.GetLdapPathFromDN(new Connection(DirectoryServices.GetServer(ADsPath), m_cims.UserName, m_cims.Password), dn);
            // Mirrors the user version: an empty dn gives null.
            if (String.IsNullOrEmpty(dn))
            {
                result = null;
            }
            else if (IsSFU)
            {
                // Required group attributes are merged with the requested ones, without
                // duplicates.
                List<string> rt = new List<string>(GroupSfuProfile.RequiredAttributes);
                if (propertiesToLoad != null)
                {
                    foreach (string s in propertiesToLoad)
                    {
                        if (!rt.Contains(s))
                            rt.Add(s);
                    }
                }

                DirectoryEntry de = DirectoryServices.GetDirectoryEntry(adsPath, m_cims.UserName, m_cims.Password, rt.ToArray());
                // A group is accepted only if its msSFU30NisDomain matches this zone's NISDomain.
                if (de != null && object.Equals(DirectoryEntryEx.GetProperties(de, "msSFU30NisDomain").Value, NISDomain))
                {
                    if (IsHierarchical)
                        result = new DALRIVIK50.SfuGroupUnixProfile(m_cims, de);
                    else
                        result = new GroupSfuProfile(m_cims, de);
                }
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
            {
                // Each non-SFU family builds a group profile on the path and binds it at once with
                // the requested properties.
                result = new DALRIVIK30.GroupUnixProfile(m_cims, this, adsPath);
                ((DALRIVIK30.GroupUnixProfile)result).BindGroup(propertiesToLoad);
            }
            else if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
            {
                result = new DALRIVIK20.GroupUnixProfile(m_cims, this, adsPath);
                ((DALRIVIK20.GroupUnixProfile)result).BindGroup(propertiesToLoad);
            }
            else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                result = new DALRIVIK50.GroupUnixProfile(m_cims, this, adsPath);
                ((DALRIVIK50.GroupUnixProfile)result).BindGroup(propertiesToLoad);
            }
            else
            {
                // Unknown schemas throw NotSupportedException.
                throw new NotSupportedException("Unsupport zone schema: " + Schema);
            }
            return result;
        }
    }
}
