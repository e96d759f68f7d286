/*
 * Creates a new desktop under a chosen local role and network roles, either from user input or, in
 * simplify mode, automatically from per-user and group-policy registry defaults. CreateDialog
 * loads the roles and existing desktop names through Desktops and builds the form; in simplify
 * mode the constructor turns the configured role names into RoleReferences and hides the form, and
 * OnLoad starts creation at once. Creation runs on a BackgroundWorker: the UI thread copies the
 * selections into CreateDesktopArgs, DoWork calls Desktops.CreateDesktop and stores the result in
 * the lock-guarded Desktop property, and RunWorkerCompleted sets DialogResult.OK, retries with
 * encrypted credentials after an authentication failure, or reports the error. While a run is in
 * flight, m_isBusy stops the form from closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalmevik.DirectAuthorize.Common.UI;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.Cfw;
using Zalmevik.Cfw.Windows;
using System.ComponentModel;
using MessageBox = Zalmevik.Cfw.Windows.MessageBox;

namespace Zalmevik.DirectAuthorize.SysTray
{
    public class CreateDesktopDialog : RunAsRoleDialog
    {
        /// <summary>
        /// Copy of the selections handed to the worker, so DoWork never reads form controls from
        /// its background thread. The encrypted credential fields, IV and SessionId stay null on
        /// the first attempt and are filled only for the retry after an
        /// AuthenticationFailureException.
        /// </summary>
        private class CreateDesktopArgs
        {
            public string DesktopName { get; set; }
            public string LocalRoleReference { get; set; }
            public string[] NetworkRoleReferences { get; set; }
            public bool UseUnrestrictedToken { get; set; }
            public byte[] EncryptedPassword { get; set; }
            public byte[] EncryptedSessionKey { get; set; }
            public byte[] IV { get; set; }
            public bool MapNetworkDrives { get; set; }
            public string SessionId { get; set; }
        }

        #region Constants

        /// <summary>
        /// Win32 error codes for success and for a bad network path.
        /// </summary>
        private const int NO_ERROR = 0;
        private const int ERROR_BAD_NETPATH = 53;

        #endregion

        /// <summary>
        /// Loads the role lists before any window exists, so load failures surface as exceptions to
        /// the caller instead of an empty dialog. Apart from RoleNotFoundException, every failure
        /// is wrapped in DirectAuthorizeException with a resource message chosen by cause.
        /// </summary>
        public static CreateDesktopDialog CreateDialog(bool simplify = false)
        {
            // Simplify mode is refused up front when no usable default is configured; the error
            // message is formatted with an empty detail string.
            if (simplify && !HasConfiguredSimplifyDesktop())
            {
                throw new DirectAuthorizeException(SafeFormat.Format(Properties.Resources.ErrorLoadDesktopRole, string.Empty));
            }

            List<Role> localRoles;
            List<Role> networkRoles;
            bool isLocalUser;
            try
            {
                Desktops.GetRoles(out localRoles, out networkRoles, out isLocalUser);
            }
            catch (RoleNotFoundException)
            {
                // This exception means there is no desktop role found on this machine.
                // User can still create a default desktop.
                throw;
            }
            catch (DirectAuthorizeException ex)
            {
                throw new DirectAuthorizeException(SafeFormat.Format(Properties.Resources.ErrorLoadDesktopRole, ex.Message));
            }
            // Error occurs when PipeClient connects to Pipe Server or Negotiate read/write.
            catch (TimeoutException ex)
            {
                // A timeout here means the pipe to the agent could not be used, so it gets the
                // agent-not-running message rather than the general one.
                throw new DirectAuthorizeException(Properties.Resources.ErrorLoadRolesAgentIsNotRunning, ex);
            }
            catch (Exception ex)
            {
                throw new DirectAuthorizeException(Properties.Resources.ErrorLoadRoles, ex);
            }

            List<string> desktops = Desktops.GetDesktopNames();

            return new CreateDesktopDialog(localRoles, networkRoles, isLocalUser, desktops, simplify);
        }

        #region Variables

        /// <summary>
        /// Guards m_desktop, which DoWork writes on a worker thread and callers read from the UI
        /// thread.
        /// </summary>
        private readonly object m_desktopMutex = new object();

        private BackgroundWorker m_worker;
        /// <summary>
        /// True from the start of a creation until RunWorkerCompleted has finished with it,
        /// including any credential retry; OnFormClosing checks it.
        /// </summary>
        private bool m_isBusy;

        private Zalmevik.DirectAuthorize.Agent.Common.DesktopInfo m_desktop = null;

        /// <summary>
        /// Starts as the caller's request and is turned off when the registry defaults cannot be
        /// resolved to a single set of roles.
        /// </summary>
        private bool m_simplify;

        private RoleReference m_localRoleReference;
        private List<RoleReference> m_networkRoleReferences;

        #endregion

        #region Constructor

        /// <summary>
        /// In simplify mode the constructor resolves the registry defaults; any failure clears
        /// m_simplify and returns early while Opacity is still 0, which OnLoad then reads as a
        /// signal to close.
        /// </summary>
        public CreateDesktopDialog(List<Role> roles, List<Role> networkRoles, bool isLocalUser, List<string> desktops, bool simplify)
            : base(roles, networkRoles, isLocalUser, desktops)
        {
            InitializeComponent();

            m_simplify = simplify;
            if (m_simplify)
            {
                Log.Verbose("Simplify dekstop is requested.");
                // Keeps the form invisible in simplify mode, because it only runs the creation and
                // closes.
                Opacity = 0.0;
                m_localRoleReference = null;
                m_networkRoleReferences = new List<RoleReference>();

                #region Local roles

                string defaultRole = RegistryReader.GetUserString(
                    RegistrySchema.Desktop.DESKTOP_KEY,
                    RegistrySchema.Desktop.DESTKOP_LOCAL_ROLE_DEFAULT,
                    RegistrySchema.Desktop.DESTKOP_LOCAL_ROLE_DEFAUL_GP,
                    RegistrySchema.Desktop.DESTKOP_LOCAL_ROLE_DEFAULT_DEFAULT);

                bool allowDefaultRole = RegistryReader.GetUserBool(
                    RegistrySchema.Desktop.DESKTOP_KEY,
                    RegistrySchema.Desktop.ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT,
                    RegistrySchema.Desktop.ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT_GP,
                    RegistrySchema.Desktop.ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT_DEFAULT);

                #endregion

                #region Network roles
                bool allowNetworkRole = RegistryReader.GetUserBool(
                    RegistrySchema.Desktop.DESKTOP_KEY,
                    RegistrySchema.Desktop.ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT,
                    RegistrySchema.Desktop.ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT_GP,
                    RegistrySchema.Desktop.ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT);
                #endregion

                // The registry value says whether to use a restricted token, so it is inverted;
                // DoWork inverts it back when calling CreateDesktop.
                UseUnrestrictedToken = !RegistryReader.GetUserBool(
                    RegistrySchema.Desktop.DESKTOP_KEY,
                    RegistrySchema.Desktop.DESTKOP_USE_RESTRICTED_TOKEN_DEFAULT,
                    RegistrySchema.Desktop.DESTKOP_USE_RESTRICTED_TOKEN_DEFAULT_GP,
                    RegistrySchema.Desktop.DESTKOP_USE_RESTRICTED_TOKEN_DEFAULT_DEFAULT);

                // Network drive mapping is read only for domain users; local users keep the
                // MapNetworkDrives value set up by the base dialog.
                if (!isLocalUser)
                {
                    MapNetworkDrives = RegistryReader.GetUserBool(
                        RegistrySchema.Desktop.DESKTOP_KEY,
                        RegistrySchema.Desktop.DESTKOP_MAPNETWORKDRIVES_DEFAULT,
                        RegistrySchema.Desktop.DESTKOP_MAPNETWORKDRIVES_DEFAULT_GP,
                        RegistrySchema.Desktop.DESTKOP_MAPNETWORKDRIVES_DEFAULT_DEFAULT);
                }

                // The configured name may match a role's full string or its short string, ignoring
                // case. Two roles matching it make the choice ambiguous, so simplify mode is
                // abandoned instead of picking one.
                if (allowDefaultRole && (!String.IsNullOrEmpty(defaultRole)))
                {
                    foreach (var role in roles)
                    {
                        RoleReference roleRef = role.ToRoleReference();
                        if ( defaultRole.Equals(roleRef.ToString(), StringComparison.OrdinalIgnoreCase) || 
                             defaultRole.Equals(roleRef.ToShortString(), StringComparison.OrdinalIgnoreCase))
                        {
                            if (m_localRoleReference != null)
                            {
                                Log.Verbose("Simplify dekstop: Duplicated local role name has found.");
                                m_simplify = false;
                                return;
                            }
                            m_localRoleReference = roleRef;
                        }
                    }
                }

                if (allowNetworkRole)
                {
                    int index = 1;
                    List<string> netRoles = new List<string>();
                    // Decides once, from entry 1 alone, whether the list comes from policy or from
                    // the user's own settings. If the policy entry 1 differs from the default
                    // sentinel, every entry is read from policy; otherwise every entry is read
                    // from user settings, and the two sources are never mixed.
                    bool isGPDefault = !RegistryReader.GetPolicyUserString(
                        RegistrySchema.Desktop.NETWORK_ROLE_KEY,
                        String.Format("{0}{1}", RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_PREFIX, index),
                        RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT).Equals(RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT);

                    string netRole;

                    // Reads numbered entries (prefix1, prefix2, ...) until the first one equal to
                    // the default sentinel, so a gap ends the list. For example, if entries 1 and
                    // 2 are set and 3 is missing, netRoles holds two names.
                    do
                    {
                        netRole = RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT;

                        if (isGPDefault)
                        {
                            netRole = RegistryReader.GetPolicyUserString(
                                RegistrySchema.Desktop.NETWORK_ROLE_KEY,
                                String.Format("{0}{1}", RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_PREFIX, index++),
                                RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT);
                        }
                        else
                        {
                            netRole = RegistryReader.GetUserString(
                                RegistrySchema.Desktop.NETWORK_ROLE_KEY,
                                String.Format("{0}{1}", RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_PREFIX, index++),
                                false,
                                RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT);
                        }

                        if (netRole.Equals(RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT))
                        {
                            Log.Verbose("Simplify dekstop: There are {0} network roles", index-1);
                            break;
                        }
                        netRoles.Add(netRole);
                    } while (true);

                    // Keyed by the configured name, so a configured name matching more than one
                    // network role is caught as a duplicate and simplify mode is dropped.
                    var networks = new Dictionary<string, RoleReference>();

                    foreach (var role in networkRoles)
                    {
                        RoleReference roleRef = role.ToRoleReference();
                        foreach (var netRoleName in netRoles)
                        {   
                            if (netRoleName.Equals(roleRef.ToString(), StringComparison.OrdinalIgnoreCase) ||
                                netRoleName.Equals(roleRef.ToShortString(), StringComparison.OrdinalIgnoreCase))
                            {
                                if (networks.ContainsKey(netRoleName))
                                {
                                    Log.Verbose("Simplify dekstop: Duplicated network role name has found.");
                                    m_simplify = false;
                                    return;
                                }
                                networks[netRoleName] = roleRef;
                            }
                        }
                    }

                    m_networkRoleReferences = networks.Values.ToList();
                }

                // Simplify mode needs at least one resolved role; DesktopName later depends on
                // this to find a role name.
                if (m_localRoleReference == null && m_networkRoleReferences.FirstOrDefault() == null)
                {
                    Log.Verbose("Simplify dekstop: No roles are available to use.");
                    m_simplify = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Same tests as the constructor in short form: simplify counts as configured only if a
        /// kind of default is allowed and its value differs from the default sentinel. For network
        /// roles only the first numbered entry is checked.
        /// </summary>
        private static bool HasConfiguredSimplifyDesktop()
        {
            bool allowDefaultRole = RegistryReader.GetUserBool(
                RegistrySchema.Desktop.DESKTOP_KEY,
                RegistrySchema.Desktop.ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT,
                RegistrySchema.Desktop.ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT_GP,
                RegistrySchema.Desktop.ALLOW_DESTKOP_LOCAL_ROLE_DEFAULT_DEFAULT);

            bool allowNetworkRole = RegistryReader.GetUserBool(
                RegistrySchema.Desktop.DESKTOP_KEY,
                RegistrySchema.Desktop.ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT,
                RegistrySchema.Desktop.ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT_GP,
                RegistrySchema.Desktop.ALLOW_DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT);

            bool simplify = allowDefaultRole || allowNetworkRole;
            if (simplify)
            {
                if (allowDefaultRole)
                {
                    // Assigns rather than ORs, so an allowed but empty local default lets the
                    // network check below decide.
                    simplify = !RegistryReader.GetUserString(
                        RegistrySchema.Desktop.DESKTOP_KEY,
                        RegistrySchema.Desktop.DESTKOP_LOCAL_ROLE_DEFAULT,
                        RegistrySchema.Desktop.DESTKOP_LOCAL_ROLE_DEFAUL_GP,
                        RegistrySchema.Desktop.DESTKOP_LOCAL_ROLE_DEFAULT_DEFAULT).Equals(RegistrySchema.Desktop.DESTKOP_LOCAL_ROLE_DEFAULT_DEFAULT);
                }

                if (!simplify && allowNetworkRole)
                {
                    simplify = !RegistryReader.GetUserString(
                        RegistrySchema.Desktop.NETWORK_ROLE_KEY,
                        String.Format("{0}1", RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_PREFIX),
                        true,
                        RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT).Equals(RegistrySchema.Desktop.DESTKOP_NETWORK_ROLE_DEFAULT_DEFAULT);
                }
            }

            return simplify;
        }

        /// <summary>
        /// Set by DoWork on the worker thread; it holds the created desktop once the dialog closes
        /// with OK, and stays null when creation failed.
        /// </summary>
        public Zalmevik.DirectAuthorize.Agent.Common.DesktopInfo Desktop
        {
            get
            {
                lock (m_desktopMutex)
                {
                    return m_desktop;
                }
            }
            private set
            {
                lock (m_desktopMutex)
                {
                    m_desktop = value;
                }
            }
        }

        #endregion

        #region Control events

        /// <summary>
        /// Runs after the constructor, so m_simplify and Opacity already show whether the registry
        /// defaults were resolved. A form still hidden but no longer in simplify mode had its
        /// defaults rejected and closes without creating anything.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (m_simplify)
            {
                CreateDesktop();
            }
            else if (Opacity == 0.0)
            {
                Log.Verbose("Simplify dekstop: Skipping due to failing to meet the prerequisite");
                Close();
            }
        }

        /// <summary>
        /// Cancels closing while the worker is running, so the completion handler never runs
        /// against a form that has closed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            if (m_isBusy)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// In simplify mode the registry-resolved roles replace the user's selection for everything
        /// that reads this property, including CreateDesktop and the credential retry.
        /// </summary>
        protected override RoleReference SelectedLocalRoleReference
        {
            get
            {
                return m_simplify ? m_localRoleReference : base.SelectedLocalRoleReference;
            }
        }

        protected override List<RoleReference> SelectedNetworkRoleReferences
        {
            get
            {
                return m_simplify ? m_networkRoleReferences : base.SelectedNetworkRoleReferences;
            }
        }

        /// <summary>
        /// In simplify mode the name comes from the local role's name, or else the first network
        /// role's, passed to GenerateValidDesktopName with an empty list of existing names. The
        /// constructor guarantees that one of these roles exists whenever m_simplify is still true.
        /// </summary>
        protected override string DesktopName
        {
            get
            {
                return m_simplify ? DirectAuthorize.Common.Desktop.GenerateValidDesktopName(new List<string>(),
                    (SelectedLocalRoleReference != null) ? 
                        SelectedLocalRoleReference.RoleName : 
                        SelectedNetworkRoleReferences.FirstOrDefault().RoleName) : base.DesktopName;
            }
        }
        #endregion

        #region Action

        /// <summary>
        /// Returns false without side effects if a run is already in progress; otherwise marks the
        /// form busy and starts the worker. The worker and its handlers are created once and
        /// reused, so the handlers are never attached twice.
        /// </summary>
        private bool CreateDesktop()
        {
            if (m_worker != null && m_worker.IsBusy)
            {
                return false;
            }
            
            m_isBusy = true;
            SetBusyControls();

            if (m_worker == null)
            {
                m_worker = new BackgroundWorker();
                m_worker.WorkerSupportsCancellation = true;
                m_worker.DoWork += new DoWorkEventHandler(m_worker_DoWork);
                m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_worker_RunWorkerCompleted);
            }
            // Role references whose string form is empty are dropped before being passed to the
            // worker.
            var networkReferences = SelectedNetworkRoleReferences.Select(r => r.ToString()).Where(s => !String.IsNullOrEmpty(s));

            var param = new CreateDesktopArgs
            {
                DesktopName = DesktopName,
                LocalRoleReference = (SelectedLocalRoleReference != null) ? SelectedLocalRoleReference.ToString() : null,
                NetworkRoleReferences = networkReferences.ToArray(),
                UseUnrestrictedToken = UseUnrestrictedToken,
                MapNetworkDrives = MapNetworkDrives
            };

            m_worker.RunWorkerAsync(param);

            return true;
        }

        /// <summary>
        /// Cancelling the OK click keeps the dialog open while the worker runs; RunWorkerCompleted
        /// sets DialogResult.OK only after the desktop exists.
        /// </summary>
        private void CreateDesktopDialog_OKClick(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (CreateDesktop())
            {
                e.Cancel = true;
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Runs on a thread-pool thread and uses only the CreateDesktopArgs copy. Exceptions from
        /// CreateDesktop are not caught here; BackgroundWorker hands them to RunWorkerCompleted as
        /// e.Error.
        /// </summary>
        private void m_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            // Calls from any other worker, or with any other argument type, are ignored.
            if (worker != m_worker)
            {
                return;
            }

            var param = e.Argument as CreateDesktopArgs;
            if (param == null)
            {
                return;
            }

            // The flag passed is !UseUnrestrictedToken, that is, whether to use a restricted
            // token. A null local role string becomes a null RoleReference.
            Desktop = Desktops.CreateDesktop(
                param.DesktopName,
                !String.IsNullOrEmpty(param.LocalRoleReference) ? new RoleReference(param.LocalRoleReference) : null,
                param.NetworkRoleReferences.Select(s => new RoleReference(s)).ToList(),
                !param.UseUnrestrictedToken,
                param.EncryptedPassword,
                param.EncryptedSessionKey,
                param.IV,
                param.MapNetworkDrives,
                param.SessionId);

            // A null result is reported as cancelled, so RunWorkerCompleted neither sets OK nor
            // shows an error.
            if (Desktop == null)
            {
                e.Cancel = true;
            }
            else
            {
                e.Cancel = worker.CancellationPending;
            }
        }

        /// <summary>
        /// Runs on the UI thread. An authentication failure leads to a credential prompt and a
        /// second run of the worker carrying the encrypted credentials. Any other error is logged,
        /// and a warning is shown only outside simplify mode. Success sets DialogResult.OK.
        /// </summary>
        private void m_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    AuthenticationFailureException exception = e.Error as AuthenticationFailureException;
                    if (exception != null)
                    {
                        Zalmevik.DirectAuthorize.Agent.Common.AuthenticationType type =
                            (Zalmevik.DirectAuthorize.Agent.Common.AuthenticationType)exception.AuthType;
                        AuthenticationPackage authPackage;
                        try
                        {
                            // The exception carries what the retry needs: the authentication type
                            // for the prompt, and the IV, public key and session id used to
                            // encrypt the answer and tie it to the session.
                            authPackage = AskForCredentials(exception, type,
                                Properties.Resources.NewDesktopReauthenticateTitle, Properties.Resources.ReauthenticateCreateDesktopDesc);

                            var networkReferences = SelectedNetworkRoleReferences.Select(r => r.ToString()).Where(s => !String.IsNullOrEmpty(s));
                            byte[] encryptedSessionKey = null;
                            byte[] encryptedAuthPackage = AuthenticationPackage.EncryptAuthPackage(
                                authPackage,
                                exception.IV,
                                exception.PublicKeyExponent,
                                exception.PublicKeyModulus,
                                out encryptedSessionKey);
                            // The plain credentials are disposed as soon as they are encrypted, so
                            // only the encrypted bytes reach the worker.
                            if (authPackage != null)
                            {
                                authPackage.Dispose();
                            }
                            authPackage = null;

                            var param = new CreateDesktopArgs
                            {
                                DesktopName = DesktopName,
                                LocalRoleReference = (SelectedLocalRoleReference != null) ? SelectedLocalRoleReference.ToString() : null,
                                NetworkRoleReferences = networkReferences.ToArray(),
                                UseUnrestrictedToken = UseUnrestrictedToken,
                                EncryptedPassword = encryptedAuthPackage,
                                EncryptedSessionKey = encryptedSessionKey,
                                IV = exception.IV,
                                MapNetworkDrives = MapNetworkDrives,
                                SessionId = exception.SessionId
                            };

                            // Starts the next run and returns at once, so m_isBusy and the busy
                            // controls stay set until that run completes.
                            m_worker.RunWorkerAsync(param);
                            return;
                        }
                        catch (TaskCanceledException)
                        {
                            // Ignore this exception.
                        }
                        catch (Win32Exception ex)
                        {
                            Log.Error("Error occurred in reauthentication: {0}", ex);
                            MessageBox.ShowWarning(SafeFormat.Format(Properties.Resources.ErrorReauthentication, ex.Message));
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error occurred in reauthentication: {0}", ex);
                            MessageBox.ShowWarning(Properties.Resources.ErrorReauthenticationGeneral);
                        }
                    }
                    else
                    {
                        Log.Error("Failed to create new desktop. {0}", e.Error);
                        if (!m_simplify)
                        {
                            MessageBox.ShowWarning(SafeFormat.Format(Properties.Resources.ErrorCreateNewDesktop, e.Error.Message));
                        }
                    }
                }
                else
                {
                    DialogResult = DialogResult.OK;
                }
            }

            // Reached after success, cancellation or a failed retry; only a started retry skips
            // it.
            SetIdleControls();
            m_isBusy = false;

            // In simplify mode the hidden dialog closes after every outcome; the caller reads
            // DialogResult and Desktop to learn the result.
            if (m_simplify)
            {
                Log.Verbose("Simplify dekstop: Close the dialog");
                Close();
            }
        }
        #endregion

        /// <summary>
        /// Help is shown only when the current desktop is the default desktop, and the page depends
        /// on whether the advanced panel is visible. The event is marked handled every time, so it
        /// never passes on to parent controls.
        /// </summary>
        protected override void OnHelpRequested(HelpEventArgs hevent)
        {
           
            if (DirectAuthorize.Common.Desktop.IsDefaultDesktop(DirectAuthorize.Common.Desktop.GetCurrentDesktopName()))
            {
                if (m_advancedPanel.Visible)
                    HelpUtils.ShowHelp(this, "DZ_WinAgent_D_New_Desktop_Adv.html");
                else
                    HelpUtils.ShowHelp(this, "DZ_WinAgent_D_New_Desktop.html");
            }

            hevent.Handled = true;
        }

        #region Dispose

        /// <summary>
        /// Disposes the designer container, then lets the base dialog release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Designer layout; it also attaches CreateDesktopDialog_OKClick to OKClick, the path by
        /// which the OK button reaches CreateDesktop.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateDesktopDialog));
            this.SuspendLayout();
            // 
            // CreateDesktopDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(371, 513);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CreateDesktopDialog";
            this.Text = "Zalmevik";
            this.OKClick += new System.ComponentModel.CancelEventHandler(this.CreateDesktopDialog_OKClick);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
