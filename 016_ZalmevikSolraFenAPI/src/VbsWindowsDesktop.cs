using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// VBScript wrapper object for <see cref="Zalmevik.SolraFen.API.Dz.WindowsDesktop"/>.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsWindowsDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VbsWindowsDesktop"/> class.
        /// </summary>
        internal VbsWindowsDesktop(VbsCims cims, IWindowsDesktop windowsDesktop)
        {
            // The CIMS object is kept so the Zone wrapper can be built with the same connection.
            m_cims = cims;
            m_windowsDesktop = windowsDesktop;
        }

        internal IWindowsDesktop WindowsDesktop { get { return m_windowsDesktop; } }
        private readonly VbsCims m_cims;
        private readonly IWindowsDesktop m_windowsDesktop;

        /// <summary>
        /// Gets or sets the windows desktop's name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get { return m_windowsDesktop.Name; }
            set { m_windowsDesktop.Name = value; }
        }

        /// <summary>
        /// Gets or sets the windows desktop's description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description
        {
            get { return m_windowsDesktop.Description; }
            set { m_windowsDesktop.Description = value; }
        }

        /// <summary>
        /// Gets the zone of the windows desktop.
        /// </summary>
        /// <value>
        /// The zone.
        /// </value>
        public VbsZone Zone
        {
            get
            {
                // A desktop may have no zone. In that case scripts get null rather than a wrapper
                // around null.
                IZone z = m_windowsDesktop.Zone;
                return z == null ? null : new VbsZone(m_cims, z);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the permission is readable.
        /// </summary>
        /// <value>
        /// <c>true</c> if permission is readable; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadable
        {
            get { return m_windowsDesktop.IsReadable; }
        }

        /// <summary>
        /// Gets a value indicating whether the permission is writable.
        /// </summary>
        /// <value>
        /// <c>true</c> if permission is writable; otherwise, <c>false</c>.
        /// </value>
        public bool IsWritable
        {
            get { return m_windowsDesktop.IsWritable; }
        }

        /// <summary>
        /// Marks the windows desktop to be deleted.
        /// The actual deletion happens in <see cref="Commit"/>.
        /// </summary>
        public void Delete()
        {
            // Delete only marks the desktop. Nothing is removed from the store until Commit is
            // called.
            m_windowsDesktop.Delete();
        }

        /// <summary>
        /// Commit any change to the windows desktop back to the database.
        /// </summary>
        public void Commit()
        {
            // Commit writes both edits and a pending deletion, so it must be called after Delete
            // for the deletion to take effect.
            m_windowsDesktop.Commit();
        }

        /// <summary>
        /// Gets or sets the priority of the desktop rule.
        /// </summary>
        /// <value>
        /// The priority.
        /// </value>
        public int Priority
        {
            // The value is passed through unchanged, with no range check here.
            get { return m_windowsDesktop.Priority; }
            set { m_windowsDesktop.Priority = value; }
        }

        /// <summary>
        /// Gets or sets the type of credential to run the desktop.
        /// </summary>
        /// <value>
        /// The type of the run as.
        /// </value>
        public WindowsRunAsType RunAsType
        {
            get { return m_windowsDesktop.RunAsType; }
            set { m_windowsDesktop.RunAsType = value; }
        }

        /// <summary>
        /// Gets or sets the login used to run the celient.
        /// This property is only used when RunAsType is WindowsRunAsType.RunAsUser.
        /// </summary>
        /// <value>
        /// The login string.
        /// </value>
        public string RunAs
        {
            // The run-as string accessors live on the concrete base class rather than the
            // interface. The cast throws InvalidCastException for other implementations.
            get { return ((Dz.WindowsRightBase)m_windowsDesktop).GetRunAsString(); }
            // The value is stored even when RunAsType is not RunAsUser. It is then simply unused.
            set { ((Dz.WindowsRightBase)m_windowsDesktop).SetRunAsString(value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether password is required for login the desktop.
        /// </summary>
        /// <value>
        ///   <c>true</c> if password is required; otherwise, <c>false</c>.
        /// </value>
        public bool RequirePassword
        {
            get { return m_windowsDesktop.RequirePassword; }
            set { m_windowsDesktop.RequirePassword = value; }
        }
    }
}
