/*
 * Reads authorization policy (zones, rights, role definitions and role assignments) from an
 * in-memory XML role map and turns it into the agent's model objects. Every zone lookup goes
 * through GetZoneNode, which finds a zone by its expanded name. Nearly every string read from the
 * document passes through Expand, which substitutes the domain, machine and host values captured
 * once in the constructor. Role definitions load each referenced right through GetRight, and both
 * assignment queries build their entries through AddRoleAssignment, which picks the assignment
 * kind from where the node sits in the tree. The batch methods wrap each per-key call, so one bad
 * key yields a failed Result instead of aborting the batch.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Linq;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using ADSystemInfo = Zalmevik.Cfw.DirectoryServices.ADSystemInfo;

namespace Zalmevik.DirectAuthorize.Agent.Service {
        /// <summary>
        /// This class provides ZRM_ methods that work against an XML document.
        /// </summary>
        public class XmlRoleSource : IRoleSource {
                /// <summary>
                /// Used when a right definition has no priority element; it is passed as text to
                /// SelectString as the fallback value.
                /// </summary>
                private const int DefaultPriority = 100;
                /// <summary>
                /// The caller's document is kept by reference, so any later changes the caller
                /// makes to it are seen by later queries.
                /// </summary>
                private readonly XmlDocument m_roleDocument;
                /// <summary>
                /// DNS name of the domain, substituted for $(DOMAIN) by Expand.
                /// </summary>
                private readonly string m_domain;
                /// <summary>
                /// Machine name, substituted for $(MACHINE) by Expand.
                /// </summary>
                private readonly string m_machine;
                /// <summary>
                /// Lower-cased local host name, substituted for $(LOCALHOST) by Expand.
                /// </summary>
                private readonly string m_localhost;
                /// <summary>
                /// Always empty, so Expand removes $(CURRENT_USER) from a value rather than
                /// replacing it with a name.
                /// </summary>
                private readonly string m_currentUser;

                /// <summary>
                /// Constructor
                /// </summary>
                /// <param name="roleDocument">An XML document that conforms to rolemap.xsd</param>
                public XmlRoleSource( XmlDocument roleDocument ) {
                        // The argument is checked before the environment queries below, so a null
                        // document fails without creating the COM object or resolving the host.
                        if ( roleDocument == null ) throw new ArgumentNullException( "roleDocument" );
                        m_roleDocument = roleDocument;
                        // The directory system information object is created through COM from its
                        // class id and cast to its interface; any failure to create it or read the
                        // domain name propagates out of the constructor.
                        var type = Type.GetTypeFromCLSID( ADSystemInfo.Clsid );
                        var adSystemInfo = (IADsADSystemInfo)Activator.CreateInstance( type ); // AD INFO
                        m_domain = adSystemInfo.DomainDnsName;
                        m_machine = System.Environment.MachineName;
                        // Passing an empty string to Dns.GetHostEntry resolves the local host; the
                        // name is lower-cased so $(LOCALHOST) always expands with the same case.
                        m_localhost = System.Net.Dns.GetHostEntry( System.String.Empty ).HostName.ToLower(); ;
                        m_currentUser = string.Empty;
                }

                #region ZRM_ code

                /// <summary>
                /// Name and ZoneHandle are both set to the handle exactly as given, while
                /// description and parent zone handle are expanded; an unknown zone throws from
                /// GetZoneNode.
                /// </summary>
                public Zone GetZone( string zoneHandle ) {
                        if ( string.IsNullOrEmpty( zoneHandle ) ) throw new ArgumentException( "Zone may not be null or empty", "zoneHandle" );

                        var zoneNode = GetZoneNode( zoneHandle );
                        var description = Expand( zoneNode.SelectString( "description" ) );
                        var parentZone = Expand( zoneNode.SelectString( "parentZone" ) );

                        var info = new Zone {
                                Name = zoneHandle,
                                ZoneHandle = zoneHandle,
                                Description = description,
                                ParentZoneHandle = parentZone
                        };
                        return info;
                }

                /// <param name="rightHandles">A list of rights to retrieve</param>
                public IEnumerable<Result<string, Right>> GetRights( IEnumerable<string> rightHandles ) {
                        // Results come back in input order with one entry per handle, duplicates
                        // included; a handle whose GetRight throws gets an entry holding the
                        // exception and no value, and the loop carries on.
                        var results = new List<Result<string, Right>>();

                        foreach ( var rightHandle in rightHandles ) {
                                try {
                                        var right = GetRight( rightHandle );
                                        results.Add( new Result<string, Right> { Key = rightHandle, Value = right } );
                                } catch ( Exception ex ) {
                                        results.Add( new Result<string, Right> { Key = rightHandle, Exception = ex } );
                                }
                        }
                        return results;
                }

                /// <remarks>This method exists for compatibility with the UI</remarks>
                public Right GetRight( string rightHandle ) {
                        if ( rightHandle == null ) throw new ArgumentNullException( "rightHandle" );
                        // The handle is split by RightReference into a zone name and a right name;
                        // the zone is found first and only its own right definitions are searched,
                        // so the same right name can exist in different zones.
                        var rightReference = new RightReference( rightHandle );
                        var zoneNode = GetZoneNode( rightReference.ZoneName );

                        XmlNode rightNode = null;
                        // The first definition whose expanded name equals the right name exactly
                        // (ordinal, case-sensitive) wins; any later definition with the same name
                        // is never read.
                        foreach ( XmlNode candidateNode in zoneNode.SelectNodes( "rightDefinitions/rightDefinition" ) ) {
                                string name = Expand( candidateNode.SelectString( "name" ) );
                                if ( name == rightReference.RightName ) {
                                        rightNode = candidateNode;
                                        break;
                                }
                        }

                        if ( rightNode == null ) throw new Exception( SafeFormat.Format( "Right '{0}' not found", rightReference ) );

                        var description = Expand( rightNode.SelectString( "description" ) );
                        // A priority element that is present but not numeric makes int.Parse
                        // throw, which fails the whole right.
                        int priority = int.Parse( rightNode.SelectString( "priority", DefaultPriority.ToString() ) );

                        // We should have exactly one runAs node
                        var runAsNodes = rightNode.SelectNodes( "runAs" );
                        // Zero and several runAs elements are both rejected before any account is
                        // built.
                        if ( runAsNodes.Count != 1 ) throw new Exception( SafeFormat.Format( "Right '{0}' should have exactly one 'runAs' element", rightReference ) );

                        // Build the elevated account
                        string runAsType = rightNode.SelectString( "runAs/@type" );
                        ElevatedAccount elevatedAccount;
                        // The runAs type attribute picks the elevated account; a missing attribute
                        // gives null, which falls to the default branch and throws.
                        switch ( runAsType ) {
                        case "serviceAccount":
                                var userName = Expand( rightNode.SelectString( "runAs/userName" ) );
                                // The expanded user name is resolved to a WindowsIdentity and only
                                // its user SID is kept; a name that cannot be resolved throws out
                                // of GetRight.
                                var serviceAccount = new WindowsIdentity( userName );
                                elevatedAccount = new ElevatedServiceAccount { Sid = serviceAccount.User };
                                break;
                        case "self":
                                // Load the additional group SIDs
                                var additionalGroupList = new List<SerializableSid>();
                                // Each group name is expanded and resolved by GetGroupSid; a group
                                // that cannot be resolved is logged and dropped, so the right
                                // still loads with the groups that did resolve, possibly none.
                                foreach ( var upn in rightNode.SelectStrings( "runAs/additionalGroups/upn" ) ) {
                                        var expandedUpn = Expand( upn );
                                        try {
                                                additionalGroupList.Add( GetGroupSid( expandedUpn ) );
                                        } catch ( Exception ex ) {
                                                Log.Warning( "Skipping additional group '{0}' in right '{1}': {2}", expandedUpn, rightReference, ex );
                                                continue;
                                        }
                                }

                                // A self account runs as the requesting user, carrying only the
                                // extra group SIDs collected above.
                                elevatedAccount = new ElevatedSelfAccount {
                                        AdditionalGroupList = additionalGroupList
                                };
                                break;
                        default:
                                throw new Exception( SafeFormat.Format( "Don't know about runAs type '{0}' in right '{1}'", runAsType, rightReference ) );
                        }

                        // The two flags are OR-ed together: both elements true give Password |
                        // Mfa, one gives just that flag, and neither gives 0.
                        var authRequired =
                                ( rightNode.SelectBool( "passwordRequired" ) ? AuthenticationType.Password : 0 ) |
                                ( rightNode.SelectBool( "mfaRequired" ) ? AuthenticationType.Mfa : 0 );

                        // The right type attribute selects the concrete right class; any other
                        // value, including a missing attribute, throws after the elevated account
                        // has already been built.
                        string rightType = rightNode.SelectString( "@type" );
                        switch ( rightType ) {
                        case "application":
                                var applicationName = rightNode.SelectString( "application" );
                                var path = rightNode.SelectString( "path" );
                                var arguments = rightNode.SelectString( "arguments" );	// arguments was added in AD11.1, some roles do not have it
                                var matchCase = rightNode.SelectBool( "matchCase" );
                                var filter = rightNode.SelectString( "filter" );
                                var source = rightNode.SelectString( "appsrc" );
                                // The legacy conversion runs only when a filter is present, and it
                                // may rewrite source through the ref parameter, so source is read
                                // after this call.
                                if ( filter != null ) {
                                        // These fields were changed after AD11.1, the legacy policies have old values in them
                                        filter = ExpressionParser.ResolveLegacyApplicationFilter( filter, ref source );
                                }

                                // The application fields pass through PathUtilities rather than
                                // this class's Expand, with ExpandPath used for the path;
                                // CanonicalName is the reference's text form.
                                var applicationRight = new ApplicationRight {
					            RightReference = rightReference,
                                        Description = description,
                                        Priority = priority,
                                        ElevatedAccount = elevatedAccount,
                                        CanonicalName = rightReference.ToString(),
                                        AuthRequired = authRequired,
                                        Application = PathUtilities.Expand( applicationName ),
                                        Path = PathUtilities.ExpandPath( path ),
                                        Arguments = PathUtilities.Expand( arguments ),
                                        MatchCase = matchCase,
                                        ApplicationFilter = PathUtilities.Expand( filter ),
                                        ApplicationSource = PathUtilities.Expand( source ),
                                };
                                return applicationRight;
                        case "desktop":
                                // Desktop and network rights carry only the fields common to every
                                // right.
                                var desktopRight = new DesktopRight {
                                                                            RightReference = rightReference,
                                                                            Description = description,
                                                                            Priority = priority,
                                                                            ElevatedAccount = elevatedAccount,
                                                                            CanonicalName = rightReference.ToString(),
                                                                            AuthRequired = authRequired
                                                                    };
                                return desktopRight;
                        case "network":
                                var networkRight = new NetworkRight {
                                                                            RightReference = rightReference,
                                                                            Description = description,
                                                                            Priority = priority,
                                                                            ElevatedAccount = elevatedAccount,
                                                                            CanonicalName = rightReference.ToString(),
                                                                            AuthRequired = authRequired
                                                                    };
                                return networkRight;
                        default:
                                throw new Exception( SafeFormat.Format( "Don't know about right type '{0}' in right '{1}'", rightType, rightReference ) );
                        }
                }

                /// <summary>
                /// Retrieve a list of role definitions
                /// </summary>
                public IEnumerable<Result<string, RoleDefinition>> GetRoleDefinitions( IEnumerable<string> roleHandles ) {
                        // Same per-key pattern as GetRights: every handle gets one Result in input
                        // order, holding either a value or the exception GetRoleDefinition threw.
                        var results = new List<Result<string, RoleDefinition>>();

                        foreach ( var roleHandle in roleHandles ) {
                                try {
                                        var roleDefinition = GetRoleDefinition( roleHandle );
                                        results.Add( new Result<string, RoleDefinition> { Key = roleHandle, Value = roleDefinition } );
                                } catch ( Exception ex ) {
                                        results.Add( new Result<string, RoleDefinition> { Key = roleHandle, Exception = ex } );
                                }
                        }
                        return results;
                }

                /// <remarks>This method exists for compatibility with the UI</remarks>
                public RoleDefinition GetRoleDefinition( string roleHandle ) {
                        if ( roleHandle == null ) throw new ArgumentNullException( "roleHandle" );
                        // The zone is located through the reference's ZoneDn, which GetZoneNode
                        // must find equal to a zone's expanded name.
                        var roleReference = new RoleReference( roleHandle );
                        var zoneNode = GetZoneNode( roleReference.ZoneDn );

                        XmlNode targetRoleNode = null;
                        // The first role definition whose expanded name matches exactly wins.
                        foreach ( XmlNode candidateNode in zoneNode.SelectNodes( "roleDefinitions/roleDefinition" ) ) {
                                string name = Expand( candidateNode.SelectString( "name" ) );
                                if ( name == roleReference.RoleName ) {
                                        targetRoleNode = candidateNode;
                                        break;
                                }
                        }

                        if ( targetRoleNode == null ) throw new Exception( SafeFormat.Format( "Unable to find role '{0}'", roleReference ) );

                        var description = Expand( targetRoleNode.SelectString( "description" ) );

                        TimeMap availableTimes = null;
                        var availableTimesNode = targetRoleNode.SelectString( "availableTimes" );
                        // A missing or empty element leaves AvailableTimes null; a malformed one
                        // is also left null after a verbose log, so callers cannot tell the two
                        // cases apart.
                        if ( !string.IsNullOrEmpty( availableTimesNode ) ) {
                                // This can throw an exception, but we don't want the right to fail if it does
                                try {
                                        availableTimes = new TimeMap( availableTimesNode );
                                } catch ( Exception ) {
                                        Log.Verbose( "Ignoring badly formatted 'availableTimes' in role definition '{0}'", roleReference );
                                }

                        }

                        // Stays 0 when no logonType is given or parsing fails. Enum.Parse is
                        // called case-sensitively here and also accepts numeric text, so a number
                        // parses even when it names no defined member.
                        LogonType logonType = 0;
                        var logonTypeNode = targetRoleNode.SelectString( "logonType" );
                        try {
                                if ( !string.IsNullOrEmpty( logonTypeNode ) )
                                        logonType = (LogonType)Enum.Parse( typeof( LogonType ), logonTypeNode );
                        } catch ( Exception ) {
                                Log.Warning( "Ignoring unknown logonType '{0}'", logonTypeNode );
                        }

                        var auditRequested = targetRoleNode.SelectBool( "auditRequested" );
                        var auditRequired = targetRoleNode.SelectBool( "auditRequired" );
                        var rescueRight = targetRoleNode.SelectBool( "rescueRight" );

                        var rightReferences = new List<RightReference>();
                        var hasNetworkRights = false;
                        // Each reference is expanded before parsing, so substitution variables
                        // inside a handle match the expanded names that GetZoneNode compares.
                        foreach ( var reference in targetRoleNode.SelectStrings( "rights/rightReference" ) ) {
                                // Protect against badly formed or unknown reference
                                try {
                                        var expandedRightHandle = Expand( reference );
                                        var rightReference = new RightReference( expandedRightHandle );
                                        // No duplicates are allowed.
                                        if ( rightReferences.Contains( rightReference ) ) throw new Exception( "Right already referenced" );

                                        // The reference is recorded before GetRight loads the
                                        // right, so a right that fails to load is logged but still
                                        // listed in RightReferences and RightHandles; only
                                        // duplicates and handles RightReference cannot parse are
                                        // left out.
                                        rightReferences.Add( rightReference );

                                        var right = GetRight( expandedRightHandle );
                                        // HasNetworkRights becomes true if any referenced right
                                        // that loads is a NetworkRight; the loaded right object
                                        // itself is not kept.
                                        hasNetworkRights |= right is NetworkRight;
                                } catch ( Exception ex ) {
                                        Log.Warning( "Skipping right '{0}' in role '{1}': {2}", reference, roleReference, ex );
                                        continue;
                                }
                        }

                        // RightHandles is rebuilt from the references' text form, so it holds the
                        // canonical text rather than the raw strings from the document.
                        var role = new RoleDefinition {
                                                              RoleReference = roleReference,
                                                              Description = description,
                                                              AvailableTimes = availableTimes,
                                                              PermittedLogonTypes = logonType,
                                                              AuditRequested = auditRequested,
                                                              AuditRequired = auditRequired,
                                                              RescueRight = rescueRight,
                                                              CanonicalName = roleReference.ToString(),
                                                              HasNetworkRights = hasNetworkRights,
                                                              RightReferences = rightReferences,
                                                              RightHandles = new List<string>( rightReferences.Select( right => right.ToString() ) )
                                                      };
                        return role;
                }

                /// <summary>
                /// Retrieve the assignments for a list of SIDs
                /// </summary>
                /// <param name="sids">List of SIDs to retrieve assignments for</param>
                public IEnumerable<Result<SerializableSid, RoleAssignmentList>> GetRoleAssignments( IEnumerable<SerializableSid> sids ) {
                        var results = new List<Result<SerializableSid, RoleAssignmentList>>();

                        foreach ( var sidObject in sids ) {
                                // Each SerializableSid is converted to a SecurityIdentifier, and
                                // the Key is set before the lookup so a failed lookup still
                                // reports which SID failed.
                                var sid = (SecurityIdentifier)sidObject;
                                var result = new Result<SerializableSid, RoleAssignmentList> { Key = sid };
                                try {
                                        result.Value = GetRoleAssignments( sid );
                                } catch ( Exception ex ) {
                                        result.Exception = ex;
                                }

                                results.Add( result );
                        }

                        return results;
                }

                /// <summary>
                /// Find assignments for a given SID
                /// </summary>
                RoleAssignmentList GetRoleAssignments( SecurityIdentifier memberSid ) {
                        if ( memberSid == null ) throw new ArgumentNullException( "memberSid" );
				            var roleAssignments = new RoleAssignmentList();
                        string assignmentName;
                        // Two fixed SIDs map to the pseudo-names "AllAd" and "AllWindows" used as
                        // upn values in the document; GetAllAssignments maps them back, so both
                        // places must use the same pairs.
                        if ( memberSid.Equals( new SecurityIdentifier( "S-1-5-37-38" ) ) ) {
                                assignmentName = "AllAd";
                        } else if ( memberSid.Equals( new SecurityIdentifier( "S-1-5-37-37" ) ) ) {
                                assignmentName = "AllWindows";
                        } else {
                                // For any other SID, the NT4 account name (DOMAIN\name) is
                                // translated to a user principal name, and the NT4 name is kept
                                // when translation yields nothing; that string is what assignment
                                // upn values are compared against.
                                var member = NameFormats.GetAccountName( memberSid );
                                if ( string.IsNullOrEmpty( member ) ) throw new Exception( SafeFormat.Format( "Unable to find SAM name of SID {0}", memberSid ) );
                                assignmentName = NameFormats.TranslateName( member, NameFormats.ExtendedNameFormat.NT4, NameFormats.ExtendedNameFormat.UserPrincipal );
                                if ( string.IsNullOrEmpty( assignmentName ) ) {
                                        assignmentName = member;
                                }
                        }

                        // The "//" path searches the whole document, so zone, computer role and
                        // computer assignments are all considered. Matching is exact against the
                        // member's own name only, so assignments made to groups the member belongs
                        // to are not found by this method.
                        foreach ( XmlNode assignmentNode in m_roleDocument.SelectNodes( "//roleAssignments/roleAssignment" ) ) {
                                var upn = Expand( assignmentNode.SelectString( "upn" ) );
                                if ( string.IsNullOrEmpty( upn ) ) {
                                        Log.Verbose( "Ignoring assignment node that is missing a upn: {0}", assignmentNode.OuterXml );
                                        continue;
                                }

                                // Nodes for other members are skipped before their type is
                                // checked, so a malformed node produces a warning only when it
                                // names this member.
                                if ( upn != assignmentName ) continue;

                                try {
                                        var upnType = assignmentNode.SelectString( "upn/@type" );
                                        // The upn type must be exactly "user" or "group"; anything
                                        // else, including a missing attribute, skips this node
                                        // with a warning.
                                        if ( null == upnType || ( "user" != upnType && "group" != upnType ) )
                                                throw new Exception( SafeFormat.Format( "Invalid UPN type: '{0}'", Utilities.NoneIfNullOrEmpty( upnType ) ) );

                                        bool isGroup = ( "group" == upnType );
                                        AddRoleAssignment( memberSid, upn, isGroup, assignmentNode, roleAssignments );
                                } catch ( Exception ex ) {
                                        Log.Warning( "Skipping role assignment for '{0}': {1}", assignmentName, ex );
                                        continue;
                                }
                        }

                        // An empty list means no valid assignment names this member.
                        return roleAssignments;
                }

                /// <summary>
                /// Find all assignments for a zone
                /// </summary>
                /// <remarks>This is only used for Role Manager</remarks>
                public RoleAssignmentList GetAllAssignments( string zoneHandle ) {
                        if ( string.IsNullOrEmpty( zoneHandle ) ) throw new ArgumentException( "Zone may not be null or empty", "zoneHandle" );
                        var zoneNode = GetZoneNode( zoneHandle );
				            var roleAssignments = new RoleAssignmentList();

                        // The path is relative to the zone node, so only assignments placed
                        // directly under this zone are read, and AddRoleAssignment sees the zone
                        // as their parent.
                        foreach ( XmlNode assignmentNode in zoneNode.SelectNodes( "roleAssignments/roleAssignment" ) ) {
                                try {
                                        var upnType = assignmentNode.SelectString( "upn/@type" );
                                        if ( null == upnType || ( "user" != upnType && "group" != upnType ) )
                                                throw new Exception( SafeFormat.Format( "Invalid UPN type: '{0}'", Utilities.NoneIfNullOrEmpty( upnType ) ) );

                                        bool isGroup = ( "group" == upnType );
                                        var upn = Expand( assignmentNode.SelectString( "upn" ) );

                                        SecurityIdentifier sid;
                                        // The pseudo-names map back to their fixed SIDs; any other
                                        // upn is resolved by account lookup with no system name,
                                        // and an empty result skips the assignment.
                                        switch ( upn ) {
                                        case "AllAd":
                                                sid = new SecurityIdentifier( "S-1-5-37-38" );
                                                break;
                                        case "AllWindows":
                                                sid = new SecurityIdentifier( "S-1-5-37-37" );
                                                break;
                                        default:
                                                var assignee = Account.LookupAccountName( null, upn );
                                                if ( string.IsNullOrEmpty( assignee ) ) throw new Exception( SafeFormat.Format( "Unable to find SID for '{0}'", upn ) );
                                                sid = new SecurityIdentifier( assignee );
                                                break;
                                        }
                                        AddRoleAssignment( sid, upn, isGroup, assignmentNode, roleAssignments );
                                } catch ( Exception ex ) {
                                        Log.Warning( "Skipping role assignment: {0}", ex );
                                        continue;
                                }
                        }

                        // Invalid nodes have already been logged and skipped, so the list may hold
                        // fewer entries than the zone has assignment nodes.
                        return roleAssignments;
                }

                /// <summary>
                /// Finds the assignees of a zone by their handles (the upn of their assignments)
                /// </summary>
                public IEnumerable<Result<string, Assignee>> GetAssignees( string zoneHandle, IEnumerable<string> assigneeHandles ) {
                        // All of the zone's assignments are built once and then searched per
                        // handle, so an unknown or empty zone throws from here instead of being
                        // reported per handle.
                        var assignments = GetAllAssignments( zoneHandle );
                        var results = new List<Result<string, Assignee>>();
                        foreach ( var assigneeHandle in assigneeHandles ) {
                                // When a handle has several assignments, the first one supplies
                                // the SID and group flag; the handle comparison is exact.
                                var assignment = assignments.FirstOrDefault( a => a.AssigneeHandle == assigneeHandle );
                                if ( assignment == null ) {
                                        results.Add( new Result<string, Assignee> { Key = assigneeHandle, Exception = new Exception( SafeFormat.Format( "Assignee '{0}' not found", assigneeHandle ) ) } );
                                } else {
                                        results.Add( new Result<string, Assignee> { Key = assigneeHandle, Value = new Assignee { AssigneeHandle = assigneeHandle, Sid = assignment.Sid, IsGroup = assignment.SidIsGroup } } );
                                }
                        }
                        return results;
                }

		/// <summary>
		/// Adds a single RoleAssignment to one or more RoleAssignmentLists
		/// </summary>
		/// <param name="memberSid">The effective SID of the member.  This is added to the groups list of the RoleAssignment.</param>
		/// <param name="memberUpn">The name of the member</param>
		/// <param name="upnIsGroup">Documents whether upn is a group</param>
		/// <param name="roleAssignments">The RoleAssignmentList to add the assignment to</param>
		/// <param name="assignmentNode">The node containing the assignment</param>
		void AddRoleAssignment( SecurityIdentifier memberSid, string memberUpn, bool upnIsGroup, XmlNode assignmentNode, RoleAssignmentList roleAssignments ) {
			// Start and end times are read once and passed unchanged into whichever assignment
			// kind is built below.
			var startTime = assignmentNode.SelectDateTime( "startTime" );
			var endTime = assignmentNode.SelectDateTime( "endTime" );

			// The role reference is expanded before parsing, so it matches handles built elsewhere
			// in this class.
			var roleReference = new RoleReference( Expand(assignmentNode.SelectString("roleReference") ) );

			// The parent node of the assignment node will either be a zone node, or a computer role node
			var assignmentParentNode = assignmentNode.ParentNode.ParentNode;
			// The node two levels up is the element that holds the roleAssignments container, and
			// its local name decides the assignment kind; for a zone's own assignments, that
			// element is the zone itself.
			if ( assignmentParentNode.LocalName == "zone" ) {
				// The zone name is expanded here, as GetZoneNode compares
				// expanded names.
				var zone = Expand( assignmentParentNode.SelectString( "name" ) );
				// CanonicalName joins the expanded zone, member name and role reference text with
				// slashes; ZoneHandle and ZoneCanonicalName both get the expanded zone name, and
				// SidIsLocal is false in all three branches.
				roleAssignments.Add( new ZoneRoleAssignment {
					AssigneeHandle = memberUpn,
					ZoneHandle = zone,
					Sid = memberSid,
					SidIsGroup = upnIsGroup,
					SidIsLocal = false,
					StartTime = startTime,
					EndTime = endTime,
					RoleReference = roleReference,
					RoleHandle = roleReference.ToString(),
					CanonicalName = SafeFormat.Format( "{0}/{1}/{2}", zone, memberUpn, roleReference ),
					ZoneCanonicalName = zone
				} );
			} else if ( assignmentParentNode.LocalName == "computerRole" ) {
				// Grab a bunch of data about the computer role
				var zone = Expand( assignmentParentNode.ParentNode.ParentNode.SelectString( "name" ) );
				// The zone is read two levels above the computer role element, while the role's
				// name, description and group name are taken without Expand.
				var computerRoleName = assignmentParentNode.SelectString( "name" );
				var computerRoleDescription = assignmentParentNode.SelectString( "description" );
				var computerGroup = assignmentParentNode.SelectString( "groupName" );

				// A computer role whose zone name or group name is missing fails this assignment;
				// both callers catch the exception and log it.
				if ( string.IsNullOrEmpty( zone ) ) throw new Exception( "Unable to determine computer role's zone" );
				if ( string.IsNullOrEmpty( computerGroup ) ) throw new Exception( "Computer role is missing a computer group" );
				roleAssignments.Add( new ComputerRoleRoleAssignment {
					AssigneeHandle = memberUpn,
					ZoneHandle = zone,
					Sid = memberSid,
					SidIsGroup = upnIsGroup,
					SidIsLocal = false,
					StartTime = startTime,
					EndTime = endTime,
					RoleReference = roleReference,
					RoleHandle = roleReference.ToString(),
					CanonicalName = SafeFormat.Format( "{0}/{1}/{2}/{3}", zone, computerRoleName, memberUpn, roleReference ),
					ZoneCanonicalName = zone,
					ComputerRoleName = computerRoleName,
					Description = computerRoleDescription
				} );
			} else if ( assignmentParentNode.LocalName == "computer" ) {
				// Grab a bunch of data about the computer
				var zone = Expand( assignmentParentNode.ParentNode.ParentNode.SelectString( "name" ) );
				// The computer's name becomes DnsName and sits between zone and member in the
				// canonical name; unlike the computer role branch, an empty zone is not rejected
				// here.
				var dnsName = assignmentParentNode.SelectString( "name" );
				roleAssignments.Add( new ComputerRoleAssignment {
					AssigneeHandle = memberUpn,
					ZoneHandle = zone,
					Sid = memberSid,
					SidIsGroup = upnIsGroup,
					SidIsLocal = false,
					StartTime = startTime,
					EndTime = endTime,
					RoleReference = roleReference,
					RoleHandle = roleReference.ToString(),
					CanonicalName = SafeFormat.Format( "{0}/{1}/{2}/{3}", zone, dnsName, memberUpn, roleReference ),
					ZoneCanonicalName = zone,
					DnsName = dnsName
				} );
			} else {
				// Don't know what to do with this one
				throw new Exception( "Misplaced role assignment" );
			}
		}

		/// <summary>
		/// Return the node associated with a zone
		/// </summary>
		XmlNode GetZoneNode( string zoneName ) {
			// Not exactly the most efficient search but will work well up to a couple hundred zones
			foreach ( XmlNode zoneNode in m_roleDocument.SelectNodes( "/root/zones/zone" ) ) {
				// Zone names are compared after expansion, exactly and case-sensitively; the first
				// match is returned, and no match throws below.
				string candidateZoneName = Expand( zoneNode.SelectString( "name" ) );
				if ( candidateZoneName == zoneName ) return zoneNode;
			}
			throw new Exception( SafeFormat.Format( "Zone '{0}' not found", zoneName ) );
		}

		/// <summary>
		/// Finds the SID for a group
		/// </summary>
		SerializableSid GetGroupSid( string upn ) {
			Log.Verbose( "Loading group '{0}'", upn );

			string sidString;
			// For example, "admins@corp" splits into two parts and is looked up as account
			// "admins" on "corp"; text with no '@' or more than one is passed whole to the lookup
			// with no system name.
			var upnParts = upn.Split( '@' );
			if ( upnParts.Length == 2 ) {
				// We're dealing with a UPN
				var groupName = upnParts[0];
				var domain = upnParts[1];
				sidString = Account.LookupAccountName( domain, groupName );
			} else {
				// Let the system figure out if this is NetBIOS\account or CN=account
				sidString = Account.LookupAccountName( null, upn );
			}
			// An empty lookup result throws, so GetRight's self branch logs this group and skips
			// it.
			if ( string.IsNullOrEmpty( sidString ) ) throw new Exception( SafeFormat.Format( "Unable to find SID of '{0}'", upn ) );
			return new SerializableSid( sidString );
		}

		/// <summary>
		/// Replaces substitution variables with real data.  This is primarily used during parsing of rolemap.xml.
		/// </summary>
		/// <code>
		/// $(LOCALHOST)  Host name (lower case).
		/// $(DOMAIN)     DNS name of the domain.
		/// $(MACHINE)    Machine name.
		/// $(CURRENT_USER) Current user (empty).
		/// </code>
		/// <returns>The value with substitution variables expanded</returns>
		string Expand( string val ) {
			// Null passes through unchanged, so optional elements that are missing stay null for
			// the callers' null checks.
			if ( val == null ) return null;

			// Replacements run in this fixed order with values captured at construction; for
			// example "$(MACHINE)-Admins" on a machine named WS01 becomes "WS01-Admins".
			val = val.Replace( "$(DOMAIN)", m_domain );
			val = val.Replace( "$(MACHINE)", m_machine );
			val = val.Replace( "$(LOCALHOST)", m_localhost );
			val = val.Replace( "$(CURRENT_USER)", m_currentUser );
			return val;
		}

                #endregion ZRM_ code
        }
}
