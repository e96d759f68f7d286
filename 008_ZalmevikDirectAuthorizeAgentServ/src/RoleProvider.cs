using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    #region interface IRoleProvider

    /// <summary>
    /// Provide access and authorization methods and data.
    /// </summary>
    public interface IRoleProvider : IDisposable
    {
        #region methods for zone data
        /// <summary>
        /// Get role hierarchy information from local protected space.
        /// </summary>
        /// <returns>Zone hierarchy</returns>
        List<Zone> GetZoneHierarchy();

        /// <summary>
        /// Get the tenant the zone is in
        /// </summary>
        /// <param name="zoneHierarchy">Zone Hierarchy</param>
        /// <returns>Tenant URI that the zone is in</returns>
        Uri GetZoneTenant(List<Zone> zoneHierarchy);

        /// <summary>
        /// Get Connector Status from local protected space.
        /// </summary>
        /// <returns>Connector Status</returns>
        List<ConnectorStatus> GetConnectorStatus();

        /// <summary>
        /// Update Connector Status from local protected space.
        /// </summary>
        /// <param name="status">Connector status</param>
        void UpdateConnectorStatus(List<ConnectorStatus> status);

        /// <summary>
        /// Load zone hierarchy and role assignments from local protected space.
        /// </summary>
        /// <param name="zoneHierarchy">Zone Hierarchy</param>
        /// <param name="zoneAssignments">Zone Assignments</param>
        /// <param name="zoneHierarchyFilePath">Zone Hierarchy file path</param>
        /// <param name="zoneAssignmentsFilePath">Zone Assignments file path</param>
        void LoadZoneHierarchy(List<Zone> zoneHierarchy,
            out Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments,
            out string zoneHierarchyFilePath, 
            out string zoneAssignmentsFilePath);

        /// <summary>
        /// Load zone connectors from local protected space.
        /// </summary>
        /// <param name="zoneHierarchy">Zone Hierarchy</param>
        /// <param name="zoneConnectors">Zone Connectors</param>
        /// <param name="zoneConnectorsFilePath">Zone Connectors file path</param>
        void LoadZoneConnectors(List<Zone> zoneHierarchy,
                    out List<Connector> zoneConnectors,
                    out string zoneConnectorsFilePath);

        /// <summary>
        /// Set zone hierarchy and role assignments to local protected space.
        /// </summary>
        /// <param name="zoneHierarchy">Zone Hierarchy</param>
        /// <param name="zoneAssignments">Zone Assignments</param>
        /// <param name="zoneHierarchyFilePath">Zone Hierarchy file path</param>
        /// <param name="zoneAssignmentsFilePath">Zone Assignments file path</param>
        void SetZone(List<Zone> zoneHierarchy, 
            Dictionary<SerializableSid, RoleAssignmentList> zoneAssignments,
            string zoneHierarchyFilePath, 
            string zoneAssignmentsFilePath);

        /// <summary>
        /// Set zone connectors to local protected space.
        /// </summary>
        /// <param name="zoneHierarchy">Zone Hierarchy</param>
        /// <param name="zoneConnectors">Zone Connectors</param>
        /// <param name="zoneHierarchyFilePath">Zone Hierarchy file path</param>
        /// <param name="zoneConnectorsFilePath">Zone Connectors file path</param>
        void SetZoneConnectors(List<Zone> zoneHierarchy,
            List<Connector> zoneConnectors,
            string zoneHierarchyFilePath,
            string zoneConnectorsFilePath);

        /// <summary>
        /// Returns true if the agent has any zone role data. 
        /// </summary>
        bool HasZoneData { get; }

        /// <summary>
        /// Verify user roles. 
        /// </summary>
        /// <param name="userSid">UserSid</param>
        /// <param name="localRoleReference">Local Role Reference</param>
        /// <param name="networkRoleReferences">Network Role References</param>
        /// <param name="isAuditingAvailable">whether is Auditing Available</param>
        void VerifyUserRoles(SecurityIdentifier userSid,
            RoleReference localRoleReference,
            IEnumerable<RoleReference> networkRoleReferences,
            bool isAuditingAvailable);

        /// <summary>
        /// Remove all the role references not belong to the enabled CAS.
        /// </summary>
        /// <param name="userSid">UserSid</param>
        /// <param name="roleReferences">Role references</param>
        /// <returns>valid role references</returns>
        IEnumerable<RoleReference> FilterUserRoles(SecurityIdentifier userSid,
                                                 IEnumerable<RoleReference> roleReferences);
        /// <summary>
        /// Get application roles. 
        /// </summary>
        /// <param name="userSid">User sid</param>
        /// <param name="application">Application</param>
        /// <param name="arguments">Arguments</param>
        /// <param name="isAuditingAvailable">Whether auditing is available</param>
        /// <param name="applicationRoles">Application role definitions</param>
        /// <param name="networkRoles">Network role definitions</param>
        void GetApplicationRoles(SecurityIdentifier userSid,
            string application, string arguments,
            bool isAuditingAvailable,
            out IEnumerable<RoleDefinition> applicationRoles,
            out IEnumerable<RoleDefinition> networkRoles);

        /// <summary>
        /// Get desktop (and service) roles. 
        /// </summary>
        /// <param name="userSid">UserSid</param>
        /// <param name="isAuditingAvailable">Whether auditing available</param>
        /// <param name="desktopRoles">Desktop role definitions</param>
        /// <param name="networkRoles">Network role definitions</param>
        void GetDesktopRoles(SecurityIdentifier userSid, 
            bool isAuditingAvailable,
            out IEnumerable<RoleDefinition> desktopRoles,
            out IEnumerable<RoleDefinition> networkRoles);

        /// <summary>
        /// Check whether gateless MFA is required for desktop login.
        /// </summary>
        /// <param name="localRoleReference">Local role reference</param>
        /// <param name="networkRoleReferences">Network role references</param>
        /// <returns>Required authentication type</returns>
        AuthenticationType IsAuthenticationRequiredForDesktop(RoleReference localRoleReference,
            IEnumerable<RoleReference> networkRoleReferences);

        /// <summary>
        /// Check whether gateless MFA is required for application launch.
        /// </summary>
        /// <param name="application">Application</param>
        /// <param name="arguments">Arguments</param>
        /// <param name="localRoleReference">Local role reference</param>
        /// <param name="networkRoleReferences">Network role references</param>
        /// <param name="bestAppRight">Best right the user has for the application</param>
        /// <returns>Required authentication type</returns>
        AuthenticationType IsAuthenticationRequiredForApplication(string application, string arguments,
            RoleReference localRoleReference, IEnumerable<RoleReference> networkRoleReferences,
            out Right bestAppRight);

        /// <summary>
        /// Check whether Mfa is required for login
        /// </summary>
        /// <param name="userSid">User sid</param>
        /// <param name="groupSids">Group sids</param>
        /// <returns>Whether Mfa is required for login</returns>
        bool IsMfaRequiredForLogin(SecurityIdentifier userSid, List<SecurityIdentifier> groupSids);

        /// <summary>
        /// Check whether login is permitted, look up in local role assignment list.
        /// </summary>
        /// <param name="userSid">User Sid</param>
        /// <param name="groupSids">Group Sids</param>
        /// <param name="logonType">Logon Type</param>
        /// <param name="isAuditingAvailable">Whether auditing is available</param>
        /// <param name="permittingRole">Permitting role reference</param>
        /// <param name="shouldAudit">Whether we should audit</param>
        /// <returns>true if login is authorized, false otherwise.</returns>
        bool IsLogonPermitted(SecurityIdentifier userSid, List<SecurityIdentifier> groupSids,
            LogonType logonType, bool isAuditingAvailable,
            out RoleReference permittingRole, out bool shouldAudit);

        /// <summary>
        /// Get AuthorizationRoleInfo from local role assignment list for PAM Credential Provider.
        /// </summary>
        /// <param name="userSid">User sid</param>
        /// <param name="isAuditingAvailable">Whether is auditing Available</param>
        /// <returns>Authorization Role Info</returns>
        AuthorizationRoleInfo GetRoleInfo(SecurityIdentifier userSid, bool isAuditingAvailable);

        /// <summary>
        /// Get access token information for running as given principal.
        /// </summary>
        /// <param name="userSid">The account sid for the target user</param>
        /// <param name="application">Application will be launched</param>
        /// <param name="arguments">Application arguments</param>
        /// <param name="bestRight">The best right the user has</param>
        /// <param name="roleReference">The role reference the best right is from</param>
        /// <param name="networkRoleReferences">The roles in the enabled CAS the best right is from</param>
        /// <param name="isAuditingAvailable">Whether is auditing Available</param>
        /// <param name="accessTokenInfo">The access token information</param>
        /// <param name="groups">Any security-enabled domain groups we should add to the token</param>
        /// <param name="elevatedAccount">Scenario two elevated account sid</param>
        /// <param name="shouldAudit">Whether we should audit</param>
        /// <param name="bestApplication">best application to launch</param>
        /// <param name="bestArguments">best arguments to the application</param>
        /// <param name="useDefaultStartIn">Whether to use the default start-in directory</param>
        void GetRunAsAccessTokenInfo(SecurityIdentifier userSid, string application,
            string arguments, Right bestRight, RoleReference roleReference,
            IEnumerable<RoleReference> networkRoleReferences, bool isAuditingAvailable,
            out AccessTokenInfo accessTokenInfo, 
            out List<SidAndAttributes> groups, 
            out ElevatedAccount elevatedAccount, 
            out bool shouldAudit,
            out string bestApplication, 
            out string bestArguments, 
            out bool useDefaultStartIn);

        /// <summary>
        /// Get access token information for desktop login.
        /// </summary>
        /// <param name="userSid">The account sid for the target user.</param>
        /// <param name="roleReference">The role reference the best right is from</param>
        /// <param name="networkRoleReferences">The roles in the enabled CAS the best right is from</param>
        /// <param name="isAuditingAvailable">Whether is auditing Available</param>
        /// <param name="accessTokenInfo">The access token information</param>
        /// <param name="groups">Any security-enabled domain groups we should add to the token</param>
        /// <param name="elevatedAccount">Scenario two elevated account sid</param>
        /// <param name="shouldAudit">Whether we should audit</param>
        void GetDesktopAccessTokenInfo(SecurityIdentifier userSid, RoleReference roleReference,
            IEnumerable<RoleReference> networkRoleReferences, bool isAuditingAvailable,
            out AccessTokenInfo accessTokenInfo, 
            out List<SidAndAttributes> groups, 
            out ElevatedAccount elevatedAccount,
            out bool shouldAudit);

        /// <summary>
        /// Get access token information for service logon.
        /// </summary>
        /// <param name="userSid">The account sid for the target user.</param>
        /// <param name="roleReferences">Role references</param>
        /// <param name="networkRoleReference">Network Role Reference</param>
        /// <param name="accessTokenInfo">The access token information</param>
        /// <param name="groups">Any security-enabled domain groups we should add to the token</param>
        /// <param name="elevatedAccount">Scenario two elevated account sid</param>
        /// <param name="shouldAudit">Whether we should audit</param>
        void GetServiceAccessTokenInfo(SecurityIdentifier userSid,
            IEnumerable<RoleReference> roleReferences,
            out RoleReference networkRoleReference, 
            out AccessTokenInfo accessTokenInfo, 
            out List<SidAndAttributes> groups,
            out ElevatedAccount elevatedAccount, 
            out bool shouldAudit);

        /// <summary>
        /// Get rescue user sids.
        /// </summary>
        /// <returns>Rescue user sids</returns>
        IEnumerable<string> GetRescueUserSids();
        #endregion

        #region methods for cache
        /// <summary>
        /// Refresh local host info for local machine.
        /// </summary>
        /// <param name="maximumAge">Maximum age</param>
        void RefreshLocalInfo(TimeSpan maximumAge);

        /// <summary>
        /// Refresh intialized computer info for local machine.
        /// </summary>
        void RefreshComputerInfo();

        /// <summary>
        /// Refresh cloud info for local machine.
        /// </summary>
        void RefreshCloudInfo();

        /// <summary>
        /// Check the zone for updated authorization data now.
        /// </summary>
        void CheckForUpdates();

        /// <summary>
        /// Refresh cache.
        /// </summary>
        /// <param name="userSids">User sids to refresh</param>
        /// <param name="maximumAge">Maximum age</param>
        void RefreshCache(IEnumerable<SecurityIdentifier> userSids, TimeSpan maximumAge);

        /// <summary>
        /// Remove all cache
        /// </summary>
        void FlushCache();

        /// <summary>
        /// Remove all cache there are too old.
        /// </summary>
        /// <param name="expirationAge">Expiration Age</param>
        void CleanCache(TimeSpan expirationAge);

        /// <summary>
        /// Dump cache information
        /// </summary>
        /// <param name="samNames">List of sam name with cache data</param>
        /// <param name="names">List of names with dz data</param>
        /// <param name="assignees">List of assignees with assignee data</param>
        /// <param name="localRoleAssignmentsList">User and group assignments for local zone</param>
        /// <param name="roleAssignmentsList">List of role assignments</param>
        /// <param name="roleDefinitions">List of role definitions</param>
        /// <param name="rights">List of rights</param>
        /// <param name="accessTokenInfoList">List of token info table</param>
        /// <param name="zoneHierarchy">Role hierarchy</param>
        void DumpCache(out List<CacheEntryInfo<SamName>> samNames,
             out List<CacheEntryInfo<SerializableSid>> names,
            out List<CacheEntryInfo<Assignee>> assignees,
            out List<RoleAssignmentList> localRoleAssignmentsList,
            out List<CacheEntryInfo<RoleAssignmentList>> roleAssignmentsList,
            out List<CacheEntryInfo<RoleDefinition>> roleDefinitions,
            out List<CacheEntryInfo<Right>> rights,
            out List<CacheEntryInfo<AccessTokenInfo>> accessTokenInfoList,
            out List<Zone> zoneHierarchy);

        /// <summary>
        /// Lookup account sid
        /// </summary>
        /// <param name="sid">Sid</param>
        /// <returns>Valid account SAM name</returns>
        SamName LookupAccountSid(SecurityIdentifier sid);

        /// <summary>
        /// Lookup account name
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>Corresponding security identifier</returns>
        SecurityIdentifier LookupAccountName(string name);

        /// <summary>
        /// Cache token info
        /// </summary>
        /// <param name="accessTokenInfo">accessTokenInfo</param>
        void CacheTokenInfo(AccessTokenInfo accessTokenInfo);
        #endregion
    }
    #endregion

    #region interface IRoleSource

    /// <summary>
    /// The role source provides access to role data.
    /// </summary>
    public interface IRoleSource
    {
        #region role data
        /// <summary>
        /// Get a zone from the role source.
        /// </summary>
        /// <param name="zoneHandle">Handle of zone to be gotten</param>
        /// <returns>Requested zone</returns>
        Zone GetZone(string zoneHandle);

        /// <summary>
        /// Get the role assignments for the given sids.
        /// </summary>
        /// <param name="sids">Sids to look up</param>
        /// <returns>Role assignments for each sid</returns>
        IEnumerable<Result<SerializableSid, RoleAssignmentList>> GetRoleAssignments(
            IEnumerable<SerializableSid> sids);

        /// <summary>
        /// Get the all role assignments for the given zone.
        /// </summary>
        /// <param name="zoneHandle">handle of zone to be gotten</param>
        /// <returns>Role assignments</returns>
        RoleAssignmentList GetAllAssignments(string zoneHandle);

        /// <summary>
        /// Get assignees.
        /// </summary>
        /// <param name="zoneHandle">Handle of the zone to be gotten</param>
        /// <param name="assigneeHandles">Handle of assignees to look up</param>
        /// <returns>Assignees</returns>
        IEnumerable<Result<string, Assignee>> GetAssignees(string zoneHandle,
                    IEnumerable<string> assigneeHandles);

        /// <summary>
        /// Get role definitions.
        /// </summary>
        /// <param name="roleHandles">Handle of role definitions to look up</param>
        /// <returns>role definitions</returns>
        IEnumerable<Result<string, RoleDefinition>> GetRoleDefinitions(IEnumerable<string> roleHandles);

        /// <summary>
        /// Get rights.
        /// </summary>
        /// <param name="rightHandles">Handle of rights to look up</param>
        /// <returns>rights</returns>
        IEnumerable<Result<string, Right>> GetRights(IEnumerable<string> rightHandles);
        #endregion
    }
    #endregion  
}
