using System;
using System.Threading;

using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>Represents an Window Desktop</summary>
    public class Desktop
    {
        /// <summary>
        /// Backing field for AuditNow, kept separate so the setter can refuse to clear auditing on
        /// AlwaysAudit desktops.
        /// </summary>
        private bool m_auditNow;

        #region Derived Class Interface

        /// <summary>DesktopName used to create an instance of the Desktop</summary>
        public string Name { get; private set; }

        /// <summary>The actual Guid of the desktop on Windows</summary>
        public Guid DesktopGuid { get; private set; }

        /// <summary>Contains a snapshot of the LogonInfo used to setup the state of this desktop.  This can be used to 
        /// correctly recreate the desktop, if necessary</summary>
        public LogonInfo LogonInfo { get; set; }

        /// <summary>Defines whether the session will always be audited</summary>
        public bool AlwaysAudit { get; private set; }

        /// <summary>Defines whether the session should be audited now</summary>
        public bool AuditNow
        {
            get
            {
                return m_auditNow;
            }
            set
            {
                // Only clearing is guarded. Setting true is always accepted, and clearing is
                // allowed while AlwaysAudit is false.
                if (value == false && AlwaysAudit)
                    throw new Exception("AuditNow may not be set to false on desktops that have AlwaysAudit set");

                m_auditNow = value;
            }
        }

        /// <summary> Defines what authentication should be performed when this desktop is activated.</summary>
        public AuthenticationType AuthRequired { get; private set; }

        /// <summary>Defines whether the session should be created with a restricted token for least priviledge mode</summary>
        public bool UseRestrictedToken { get; private set; }

        /// <summary>Defines whether the session should be created with network drive mapping for least priviledge mode</summary>
        public bool MapNetworkDrive { get; private set; }

        /// <summary>When this property is set, a local admin is requested.  It must be cleared when local admin is removed.</summary>
        public bool IsLocalAdmin { get; set; }

        /// <summary>
        /// Event to signal UnloadUserProfile is needed for logoff.
        /// ** Exception: this can be canceled when a user with Allinone elevated account tries to locak his idle session. **
        /// </summary>
        public EventWaitHandle UnloadProfileWaitHandle { get; private set; }

        /// <summary>Constructor</summary>
        public Desktop( string name,
                        bool alwaysAudit,
                        AuthenticationType authRequired = AuthenticationType.None,
                        bool useRestrictedToken = false,
                        bool mapNetworkDrive = false )
        {
            // An empty name is rejected with the same ArgumentNullException as a null one.
            if ( string.IsNullOrEmpty( name ) )
            {
                throw new ArgumentNullException( "name" );
            }

            Name = name;
            // A fresh Guid per instance, so two Desktop objects created with the same name still
            // differ.
            DesktopGuid = Guid.NewGuid();
            // AlwaysAudit must be assigned before AuditNow, because the AuditNow setter reads it.
            // Starting AuditNow equal to AlwaysAudit means the constructor never trips that check.
            AlwaysAudit = alwaysAudit;
            AuditNow = alwaysAudit;
            AuthRequired = authRequired;
            UseRestrictedToken = useRestrictedToken;
            MapNetworkDrive = mapNetworkDrive;
            // Manual reset and initially unsignaled: once set, it stays signaled for every waiter
            // until it is reset.
            UnloadProfileWaitHandle = new EventWaitHandle( false, EventResetMode.ManualReset );
        }

        /// <summary>Convert to string</summary>
        public override string ToString()
        {
            return SafeFormat.Format("(Name={0}, DesktopGuid={1}, LogonInfo={2}, AlwaysAudit={3}, AuditNow={4}, AuthRequired={5}, UseRestrictedToken={6}, MapNetworkDrive={7}, IsLocalAdmin={8})",
                Name, DesktopGuid, LogonInfo == null ? "<none>" : LogonInfo.ToString(), AlwaysAudit, AuditNow, AuthRequired, UseRestrictedToken, MapNetworkDrive, IsLocalAdmin);
        }
        #endregion
    }
}
