/*
 * Creates or re-enables Active Directory computer accounts, sets their password and attributes,
 * adds them to this zone, and grants the directory permissions that the computer, the SELF
 * principal and an optional trustee need. Every method gets its directory connection from
 * Cims.GetConnection(); most catch COMException and ApplicationException and rethrow them as
 * ApplicationException, with the computer's name and the inner message in the text.
 * DelegatePermission depends on AddComputerToZone for the zone computer object and its profile
 * path. All permission grants follow one pattern: build a DelegationTask, add Permission entries
 * one at a time, then call Commit with the SID that receives them.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.AD.Delegation;

using TaskBase = Zalmevik.SolraFen.Util.AD.Delegation.TaskBase;
using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;
using DirectoryEntryEx = Zalmevik.SolraFen.Util.AD.DirectoryEntryEx;

using Trace = Zalmevik.SolraFen.Util.Trace;
using DCIF = Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.API
{

   /// <summary>
   /// Windows zone.
   /// </summary>
   public partial class Zone : IZoneImportXml
   {
      /// <summary>
      /// Creates the computer object in containerDn, then sets dnsHostName and appends the given
      /// SPNs, and saves all of it with one commit. The returned entry is the new object. Each
      /// failure is rethrown as ApplicationException.
      /// </summary>
      private DirectoryEntry CreateComputer(string dnsName, string computerName, string containerDn, List<string> servicePrincipalNames)
      {
         DirectoryEntry entry = null;
         // The connection is used only for its credentials when creating the object; no other
         // connection state is read here.
         var conn = Cims.GetConnection();

         try
         {
            // The sAMAccountName comes from a helper that takes only the computer name, so callers
            // cannot choose a different account name.
            string samAccountName = DirectoryServices.GetSamAccountName(computerName);
            entry = DirectoryServices.CreateComputer(computerName, samAccountName, containerDn, conn);
            DirectoryEntryEx.GetProperties(entry, ATTR_DNS_HOST_NAME).Value = dnsName;
            // AddRange appends to whatever servicePrincipalName values the new object already has;
            // an empty list adds nothing.
            DirectoryEntryEx.GetProperties(entry, "servicePrincipalName").AddRange(servicePrincipalNames.ToArray());
            // A single commit writes dnsHostName and the SPNs together, so if it fails, neither
            // value is saved.
            DirectoryEntryEx.CommitChanges(entry);
         }
         catch (NullReferenceException e)
         {
            // Every NullReferenceException inside the try block lands here, including one raised
            // by a null servicePrincipalNames list, and is reported as a container that cannot be
            // found.
            throw new ApplicationException(string.Format("Failed to create computer {0}. Cannot find container {1}", computerName, DirectoryServices.GetCanonicalNameFromDN(containerDn)), e);
         }
         catch (COMException e)
         {
            throw new ApplicationException(string.Format("Failed to create computer {0}.\r\nReason: {1}", computerName, e.Message), e);
         }
         catch (ApplicationException e)
         {
            // ApplicationExceptions from the helpers are wrapped again, so the caller sees the
            // computer name in front of the helper's message.
            throw new ApplicationException(string.Format("Failed to create computer {0}.\r\nReason: {1}", computerName, e.Message), e);
         }
         return entry;
      }


      /// <summary>
      /// Grant permission to the user for the computer.
      /// </summary>
      private IComputer DelegatePermission(DirectoryEntry compEntry, DirectoryEntry trustee, bool force, bool supportRodc = true)
      {
         // Adds the computer to the zone and then commits four delegation tasks, in this order:
         // full control of the profile for the trustee; profile rights for the computer's own SID;
         // OS attribute and reset-password rights on the computer object for SELF; and
         // reset-password, UAC, SPN and dnsHostName rights for the trustee. The zone computer
         // comes back to the caller.
         IComputer computer = null;

         DirectoryEntry profileEntry = null;
         DirectoryEntry cnEntry = null;

         string trusteeSid = null;
         // The connection supplies credentials for opening the profile entry and is also the
         // connection passed to each DelegationTask.
         var conn = Cims.GetConnection();

         try
         {
            //Add computer to zone.
            computer = AddComputerToZone(compEntry, force, supportRodc);
            // AddComputerToZone returns null when the computer is already in a zone. That null
            // becomes an ApplicationException here, and the catch below wraps it again, so the
            // message reads "Failed to delegate computer zone permissions. The computer has joined
            // to zone already."
            if (computer == null)
               throw new ApplicationException("The computer has joined to zone already.");
            // cnEntry is the computer object as the zone computer reports it. It can be a
            // different DirectoryEntry instance from the compEntry passed in, and every grant
            // after this point targets cnEntry.
            cnEntry = computer.GetDirectoryEntry();

            //Retrieve computer profile entry
            profileEntry = DirectoryServices.GetDirectoryEntry(computer.ProfileADsPath, conn.UserName, conn.Password);

            //Grant permission to the computer's owner to manage profile if any.
            //Even there is no owner, "NT AUTHORITY\SELF" will be added as the trustee as the execution will
            //be done by the computer himself.
            trusteeSid = trustee == null
               ? new SecurityIdentifier(WellKnownSidType.SelfSid, null).ToString()
               : DirectoryServices.GetStringSid(trustee);

            // The computer's own SID receives the second profile task, which lets the machine
            // account work with its own profile.
            string compSid = DirectoryServices.GetStringSid(cnEntry);

            // First task: Generic_All on the profile, inherited by its child containers, granted
            // to trusteeSid. That is either the trustee's SID or SELF.
            DelegationTask tskProfile = new DelegationTask(conn);
            tskProfile.Description = TASK_MODIFY_COMPUTERS_DESC;
            TaskBase.Permission permission = new TaskBase.Permission(profileEntry,
               AccessMask.Generic_All, // write all properties
               AccessMode.Allow,
               InheritFlags.ContainerInherit // inherited by child objects

              );
            tskProfile.AddPermission(permission);
            // Each Commit applies only the permissions added to its own task, so each group of
            // rights gets its own DelegationTask object.
            tskProfile.Commit(trusteeSid);
            
            //grant permission to read and set keywords and display names
            DelegationTask tskProfile1 = new DelegationTask(conn);
            tskProfile1.Description = TASK_MODIFY_COMPUTERS_DESC;

            permission = new TaskBase.Permission(profileEntry,
               AccessMask.Generic_All, // write all properties
               AccessMode.Allow,
               InheritFlags.ContainerInherit // inherited by child objects

              );
            tskProfile1.AddPermission(permission);

            //allow the "writeproperty" access for keywords
            permission = new TaskBase.Permission(
               profileEntry,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.KEYWORDS
                              );
            tskProfile1.AddPermission(permission);

            permission = new TaskBase.Permission(
               profileEntry,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.DISPLAY_NAME
              );
            tskProfile1.AddPermission(permission);
            tskProfile1.Commit(compSid);


            //grant self permission for selected properties
            DelegationTask tskSelf = new DelegationTask(conn);
            tskSelf.Description = TASK_MODIFY_COMPUTERS_DESC;
            
            // Each operating system attribute gets a separate read/write grant; all four follow
            // the same shape and differ only in the attribute GUID.
            permission = new TaskBase.Permission(
              cnEntry,
              AccessMask.Property_Read | AccessMask.Property_Write,
              AccessMode.Allow,
              InheritFlags.ContainerInherit,
              DirectoryServices.SchemaGuids.OPERATING_SYSTEM
              );
            tskSelf.AddPermission(permission);
            
            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Property_Read | AccessMask.Property_Write,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.OPERATING_SYSTEM_HOTFIX
              );
            tskSelf.AddPermission(permission);

            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Property_Read | AccessMask.Property_Write,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.OPERATING_SYSTEM_SERVICE_PACK
              );
            tskSelf.AddPermission(permission);

            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Property_Read | AccessMask.Property_Write,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.OPERATING_SYSTEM_VERSION
              );
            tskSelf.AddPermission(permission);

            // Right_All together with the RESET_PASSWORD GUID grants the reset-password right on
            // the object.
            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Right_All,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.RESET_PASSWORD
              );
            tskSelf.AddPermission(permission);

            // Same SELF SID as the one used for a missing trustee; it is rebuilt here because
            // trusteeSid may hold the trustee's SID.
            string selfSid = new SecurityIdentifier(WellKnownSidType.SelfSid, null).ToString();
            tskSelf.Commit(selfSid);
            
            //grant the trustee permission to read and write selected properties
            DelegationTask tskTrustee = new DelegationTask(conn);
            tskTrustee.Description = TASK_MODIFY_COMPUTERS_DESC;
            
            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Right_All,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.RESET_PASSWORD
              );
            tskTrustee.AddPermission(permission);

            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Property_Read | AccessMask.Property_Write,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.USER_ACCOUNT_CONTROL
              );
            tskTrustee.AddPermission(permission);

            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Property_Read | AccessMask.Property_Write,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.SERVICE_PRINCIPAL_NAME
              );

            tskTrustee.AddPermission(permission);

            // Property_Self on dnsHostName is a validated-write kind of right, unlike the plain
            // read/write grants above.
            permission = new TaskBase.Permission(
               cnEntry,
               AccessMask.Property_Self,
               AccessMode.Allow,
               InheritFlags.ContainerInherit,
               DirectoryServices.SchemaGuids.DNS_HOST_NAME
              );
            tskTrustee.AddPermission(permission);

            tskTrustee.Commit(trusteeSid);
         }
         catch (DelegationException e)
         {
            // Delegation failures are rethrown as ApplicationException; by then some tasks may
            // already be committed, because nothing committed earlier is undone.
            throw new ApplicationException(string.Format("Failed to delegate computer zone permissions. {0}", e.Message), e);
         }
         catch (ApplicationException e)
         {
            throw new ApplicationException(string.Format("Failed to delegate computer zone permissions. {0}", e.Message), e);
         }
         return computer;
      }



      /// <summary>
      /// Re-enables an existing computer account: it checks write access, replaces its SPNs, clears
      /// the account-disabled bit, and fills in dnsHostName when that attribute is empty. It
      /// returns the same entry it was given.
      /// </summary>
      private DirectoryEntry EnableComputer(DirectoryEntry computerEntry, List<string> servicePrincipalNames)
      {
         string dnsHostName = string.Empty;
         var conn = Cims.GetConnection();
         // Despite its name, this holds the distinguishedName value; it is read before the try
         // block, so a failure reading it is not wrapped by the catches below.
         string computerCanonicalName = DirectoryEntryEx.GetProperties(computerEntry, "distinguishedName").Value.ToString();
         try
         {
            // The write check runs before any change, so an account the connection cannot modify
            // fails before its SPNs are touched.
            DirectoryServices.ValidateWriteOperation(computerEntry, conn.UserName, conn.Password);

            object uacObj = DirectoryEntryEx.GetProperties(computerEntry, ATTR_USER_ACCOUNT_CONTROL).Value;
            // Clear followed by AddRange replaces the SPN list wholesale; an empty list leaves the
            // account with no SPNs.
            DirectoryEntryEx.GetProperties(computerEntry, "servicePrincipalName").Clear();
            DirectoryEntryEx.GetProperties(computerEntry, "servicePrincipalName").AddRange(servicePrincipalNames.ToArray());
            // Only an int value is tested; any other value, such as null, leaves
            // userAccountControl unchanged.
            if (uacObj is int && ((int)uacObj & 0x2) == 0x2) // UF_ACCOUNTDISABLE
            {
               // Only the 0x2 bit is cleared and every other flag is kept, for example 4098 & ~2 =
               // 4096.
               uacObj = (int)uacObj & ~0x2;
               DirectoryEntryEx.GetProperties(computerEntry, ATTR_USER_ACCOUNT_CONTROL).Value = uacObj;
            }
            // The SPN replacement and the UAC change are saved in one commit.
            DirectoryEntryEx.CommitChanges(computerEntry);
         }
         catch (UnauthorizedAccessException e)
         {
            throw new ApplicationException(string.Format("Insufficient access rights to enable computer {0}. Make sure you have permission to modify this computer.",
                  DirectoryServices.GetCanonicalNameFromDN(computerCanonicalName)), e);
         }
         catch (COMException e)
         {
            throw new ApplicationException(string.Format("Failed to enable computer {0}.\r\nReason: {1}", DirectoryServices.GetCanonicalNameFromDN(computerCanonicalName), e.Message), e);
         }
         catch (ApplicationException e)
         {
            throw new ApplicationException(string.Format("Failed to enable computer {0}.\r\nReason: {1}", DirectoryServices.GetCanonicalNameFromDN(computerCanonicalName), e.Message), e);
         }
         //update dnshostname if empty
         if (computerEntry != null)
         {
            try
            {
               dnsHostName = DirectoryEntryEx.GetProperties(computerEntry, ATTR_DNS_HOST_NAME).Value as string;
               if (string.IsNullOrEmpty(dnsHostName))
               {
                  string domain = DirectoryServices.GetDomainNameFromLdapPath(computerEntry.Path);
                  // The name comes from the first RDN of the distinguished name, so a DN starting
                  // "CN=Web 01" yields "Web 01".
                  string computerName = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(computerCanonicalName));
                  //remove white-space and . from computer name before appending the domain name
                  computerName = computerName.Replace(" ", string.Empty).Replace(".", string.Empty);
                  dnsHostName = string.Format("{0}.{1}", computerName, domain);
                  DirectoryEntryEx.GetProperties(computerEntry, ATTR_DNS_HOST_NAME).Value = dnsHostName;
                  DirectoryEntryEx.CommitChanges(computerEntry);
               }
            }
            catch (UnauthorizedAccessException uae)
            {
               throw new ApplicationException(string.Format("Insufficient access rights to update computer {0}. Make sure you have permission to modify this computer.",
                     DirectoryServices.GetCanonicalNameFromDN(computerCanonicalName)), uae);

            }
            catch (COMException e)
            {
               throw new ApplicationException(string.Format("Failed to update computer {0}.\r\nReason: {1}", DirectoryServices.GetCanonicalNameFromDN(computerCanonicalName), e.Message), e);
            }
            catch (ApplicationException e)
            {
               throw new ApplicationException(string.Format("Failed to update computer {0}.\r\nReason: {1}", DirectoryServices.GetCanonicalNameFromDN(computerCanonicalName), e.Message), e);
            }
         }
         return computerEntry;
      }

      /// <summary>
      /// Reset password to the computer.
      /// </summary>
      /// <param name="computerEntry"></param>
      private Boolean ResetPassword(DirectoryEntry computerEntry)
      {
         bool status = true;

         try
         {
            // The password is the lower-cased sAMAccountName without its trailing "$", cut to 14
            // characters; for example "BUILDSERVER-LONGNAME$" becomes "buildserver-longname" and
            // then "buildserver-lo".
            string password = DirectoryEntryEx.GetProperties(computerEntry, ATTR_SAM_ACCOUNT_NAME).Value.ToString().ToLower();
            if (password.EndsWith("$"))
               password = password.Substring(0, password.Length - 1);

            // Windows XP doesn't accept password longer than 14 characters.
            if (password.Length > 14)
               password = password.Substring(0, 14);

            // SetPassword is invoked through ADSI on the underlying object; the commit after it
            // saves any pending property changes on the entry.
            computerEntry.Invoke("SetPassword", password);
            DirectoryEntryEx.CommitChanges(computerEntry);
         }
         catch (COMException e)
         {
            // Only COMException is converted here; any other exception reaches the caller
            // unchanged.
            throw new ApplicationException(string.Format("Failed to reset password for computer {0}.\r\nReason: {1}",
                DirectoryServices.GetCanonicalNameFromDN(computerEntry.Path), e.Message), e);
         }
         return status;
      }

      /// <summary>
      /// Update some attributes
      /// </summary>
      private void SetComputerAttribute(DirectoryEntry computerEntry, LicenseType licenseType)
      {
         try
         {
            // Below level 3 neither attribute is written and this step makes no commit.
            if ((int)DirectoryServices.GetDomainFunctionality(m_cims.GetConnection()) >= 3)
            {
               // Set default operatingSystemVersion for Windows 7 for that this is required by operatingSystem attribute.
               DirectoryEntryEx.GetProperties(computerEntry, "operatingSystemVersion").Value = "6.1:";

               // Set default msDS-SupportedEncryptionTypes, this is required by krb5 GSS accept context.
               // https://msdn.microsoft.com/en-us/library/cc223480.aspx
               DirectoryEntryEx.GetProperties(computerEntry, "msDS-SupportedEncryptionTypes").Value = (int)(MSDCSupportedEncryptionTypes.AES128_CTS_HMAC_SHA1_96 | MSDCSupportedEncryptionTypes.AES256_CTS_HMAC_SHA1_96);

               DirectoryEntryEx.CommitChanges(computerEntry);
            }
         }
         catch (COMException e)
         {
            throw new ApplicationException(string.Format("Failed to set operatingSystemVersion and msDS-SupportedEncryptionTypes attributes for computer {0}.\r\nReason: {1}",
                   DirectoryServices.GetCanonicalNameFromDN(computerEntry.Path), e.Message), e);
         }

         try
         {
            // The license type is stored by its enum name under the key "LicenseType" inside the
            // attribute named by ATTR_POSTAL_ADDRESS, through Cims.UpdateCramAttribute.
            Cims.UpdateCramAttribute(computerEntry, ATTR_POSTAL_ADDRESS, "LicenseType", licenseType.ToString());
            DirectoryEntryEx.CommitChanges(computerEntry);
         }
         catch (COMException e)
         {
            throw new ApplicationException(string.Format("Failed to set {2} attribute for computer {0}.\r\nReason: {1}",
                   DirectoryServices.GetCanonicalNameFromDN(computerEntry.Path), e.Message, ATTR_POSTAL_ADDRESS), e);
         }
      }


      /// <summary>
      /// Adds the computer to this zone through Cims. It returns the new zone computer, or null
      /// when the computer already belongs to a zone; in that case it logs a warning instead of
      /// throwing.
      /// </summary>
      private IComputer AddComputerToZone(DirectoryEntry computerEntry, bool force, bool supportRodc = true)
      {
         IComputer computer = null;

         try
         {
            computer = Cims.AddComputerEx(computerEntry, this, force, supportRodc);
         }
         catch (MutliZonedComputerException e)
         {
            Trace.Warning(string.Format("Failed to add computer to zone. The computer has joined to zone already."), e);
            // The null return is how callers detect the already-joined case; DelegatePermission
            // turns it into an error.
            computer = null;
         }
         catch (COMException e)
         {
            throw new ApplicationException(string.Format("Failed to add computer to zone.\r\nReason: {0}", e.Message), e);
         }
         catch (ApplicationException e)
         {
            // Wrapped ApplicationExceptions show their inner message when there is one, so the
            // reason given is the underlying cause and not the wrapper's text.
            throw new ApplicationException(string.Format("Failed to add computer to zone.\r\nReason: {0}", e.InnerException == null ? e.Message : e.InnerException.Message), e);
         }
         return computer;
      }


      /// <summary>
      /// Creates a computer zone for the given DNS name under this zone through Cims and returns
      /// it. Failures are rethrown as ApplicationException with the reason text.
      /// </summary>
      private IHierarchicalZoneComputer AddComputerZone(string computerDnsName, bool force)
      {
         IHierarchicalZoneComputer computer = null;
         try
         {
            computer = Cims.AddComputerZoneEx(computerDnsName, this, force);
         }
         catch (COMException e)
         {
            throw new ApplicationException(string.Format("Failed to create computer zone.\r\nReason: {0}", e.Message), e);
         }
         catch (ApplicationException e)
         {
            throw new ApplicationException(string.Format("Failed to create computer zone.\r\nReason: {0}", e.Message), e);
         }
         return computer;
      }


      /// <summary>
      /// Builds one delegation task on the computer zone's users container and commits it to
      /// trusteeSid. The task covers full control, creating and deleting SCP objects, and writes to
      /// their name, cn and keywords; when isRfc is true it adds writes to six POSIX account
      /// attributes.
      /// </summary>
      private void DelegateMzUserScpsMgmt(DALRIVIK50.HierarchicalZoneComputer mz, string trusteeSid, bool isRfc)
      {
         Trace.Information("Precreate worker: delegating permission to manage user scps");
         var conn = Cims.GetConnection();
         DirectoryEntry usersContainer = mz.GetUsersContainer();
         DelegationTask tsk = new DelegationTask(conn);
         tsk.Description = TASK_MODIFY_COMPUTERS_DESC;
         // The two Generic_All entries are built with the same arguments, so both reach Commit in
         // the same form.
         TaskBase.Permission permission = new TaskBase.Permission(
           usersContainer,
           AccessMask.Generic_All, // full control
           AccessMode.Allow,
           InheritFlags.ContainerInherit // inherited by child objects
         );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
           usersContainer,
           AccessMask.Generic_All, // full control
           AccessMode.Allow,
           InheritFlags.ContainerInherit  // applies to only CHILD objects
         );
         tsk.AddPermission(permission);

         // Object_Create together with the SCP class GUID limits the create right to service
         // connection point objects.
         permission = new TaskBase.Permission(
            usersContainer,
            AccessMask.Object_Create, // Creat a SCP object
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
           );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
            usersContainer,
            AccessMask.Object_Delete, // delete a SCP object
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
           );
         tsk.AddPermission(permission);

         // For these writes the first GUID names the attribute and the second names the SCP class,
         // so each write applies to that attribute on SCP objects.
         permission = new TaskBase.Permission(
            usersContainer,
            AccessMask.Property_Write, // write a property
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.NAME,
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
         );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
            usersContainer,
            AccessMask.Property_Write, // write a property
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.CN,
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
         );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
            usersContainer,
            AccessMask.Property_Write, // write a property
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.KEYWORDS,
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
         );
         tsk.AddPermission(permission);

         // With isRfc false, no POSIX attribute is delegated, and only the SCP and full-control
         // entries are committed.
         if (isRfc)
         {
            //Delegate permission to RFC2307 attributes under the same container
            //POSIX requirements are user ID, primary group, GID, login shell, GECOS field, and UNIX home directory.
            permission = new TaskBase.Permission(
            usersContainer,
            AccessMask.Property_Write, // write a property
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.UID,
            DirectoryServices.SchemaGuids.POSIX_ACCOUNT
            );
            tsk.AddPermission(permission);

            permission = new TaskBase.Permission(
               usersContainer,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.UID_NUMBER,
               DirectoryServices.SchemaGuids.POSIX_ACCOUNT
            );
            tsk.AddPermission(permission);

            permission = new TaskBase.Permission(
               usersContainer,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.GID_NUMBER,
               DirectoryServices.SchemaGuids.POSIX_ACCOUNT
            );
            tsk.AddPermission(permission);

            permission = new TaskBase.Permission(
               usersContainer,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.LOGIN_SHELL,
               DirectoryServices.SchemaGuids.POSIX_ACCOUNT
            );
            tsk.AddPermission(permission);

            permission = new TaskBase.Permission(
               usersContainer,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.GECOS,
               DirectoryServices.SchemaGuids.POSIX_ACCOUNT
            );
            tsk.AddPermission(permission);

            permission = new TaskBase.Permission(
               usersContainer,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.UNIX_HOME_DIRECTORY,
               DirectoryServices.SchemaGuids.POSIX_ACCOUNT
            );
            tsk.AddPermission(permission);
         }

         // All entries added above go into a single Commit, so the trustee receives every
         // users-container permission at once.
         tsk.Commit(trusteeSid);
      }

      /// <summary>
      /// Mirrors DelegateMzUserScpsMgmt for the groups container: full control, SCP create and
      /// delete, and writes to name, cn and keywords. When isRfc is true it adds only a gidNumber
      /// write for POSIX groups, and then commits everything to trusteeSid.
      /// </summary>
      private void DelegateMzGroupScpsMgmt(DALRIVIK50.HierarchicalZoneComputer mz, string trusteeSid, bool isRfc)
      {
         Trace.Information("Precreate worker: delegating permission to manage group scps");

         var conn = Cims.GetConnection();
         DirectoryEntry groupsContainer = mz.GetGroupsContainer();
         DelegationTask tsk = new DelegationTask(conn);
         tsk.Description = TASK_MODIFY_COMPUTERS_DESC;

         TaskBase.Permission permission = new TaskBase.Permission(
           groupsContainer,
           AccessMask.Generic_All, // full control
           AccessMode.Allow,
           InheritFlags.ContainerInherit // inherited by child objects
         );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
           groupsContainer,
           AccessMask.Generic_All, // full control
           AccessMode.Allow,
           InheritFlags.ContainerInherit  // applies to only CHILD objects
         );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
            groupsContainer,
            AccessMask.Object_Create, // Creat a SCP object
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
           );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
            groupsContainer,
            AccessMask.Object_Delete, // delete a SCP object
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
           );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
           groupsContainer,
           AccessMask.Property_Write, // write a property
           AccessMode.Allow,
           InheritFlags.ContainerInherit, // inherited by child objects
           DirectoryServices.SchemaGuids.NAME,
           DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
        );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
            groupsContainer,
            AccessMask.Property_Write, // write a property
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.CN,
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
         );
         tsk.AddPermission(permission);

         permission = new TaskBase.Permission(
            groupsContainer,
            AccessMask.Property_Write, // write a property
            AccessMode.Allow,
            InheritFlags.ContainerInherit, // inherited by child objects
            DirectoryServices.SchemaGuids.KEYWORDS,
            DirectoryServices.SchemaGuids.SERVICE_CONNECTION_POINT
         );
         tsk.AddPermission(permission);

         // Groups receive a single RFC2307 attribute, compared with the six that users receive.
         if (isRfc)
         {
            // Delegate permission to RFC2307 attributes under the same container
            permission = new TaskBase.Permission(
               groupsContainer,
               AccessMask.Property_Write, // write a property
               AccessMode.Allow,
               InheritFlags.ContainerInherit, // inherited by child objects
               DirectoryServices.SchemaGuids.GID_NUMBER,
               DirectoryServices.SchemaGuids.POSIX_GROUP);
            tsk.AddPermission(permission);
         }

         // A single Commit applies every groups-container permission to the trustee.
         tsk.Commit(trusteeSid);
      }
   }
}
