/*
 * Exposes one network access entry in a zone to COM callers. Name, description, priority, run-as
 * type, run-as account and password requirement are read and written through to the wrapped
 * INetworkAccess. Commit stores these values and Delete removes the entry. The zone is wrapped
 * with the shared VbsCims session on each read.
 */
using Zalmevik.SolraFen.API.Dz;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsNetworkAccess
    {
        private readonly VbsCims m_cims;
        private readonly INetworkAccess m_networkAccess;

        internal VbsNetworkAccess(VbsCims cims, INetworkAccess networkAccess)
        {
            m_cims = cims;
            m_networkAccess = networkAccess;
        }

        internal INetworkAccess NetworkAccess
        {
            get { return m_networkAccess; }
        }

        public string Name
        {
            get { return m_networkAccess.Name; }
            set { m_networkAccess.Name = value; }
        }

        public string Description
        {
            get { return m_networkAccess.Description; }
            set { m_networkAccess.Description = value; }
        }

        public VbsZone Zone
        {
            get
            {
                var zone = m_networkAccess.Zone;
                // A null zone is returned as null rather than wrapped.
                return zone != null ? new VbsZone(m_cims, zone) : null;
            }
        }

        public bool IsReadable
        {
            get { return m_networkAccess.IsReadable; }
        }

        public bool IsWritable
        {
            get { return m_networkAccess.IsWritable; }
        }

        public void Delete()
        {
            m_networkAccess.Delete();
        }

        public void Commit()
        {
            m_networkAccess.Commit();
        }

        public int Priority
        {
            get { return m_networkAccess.Priority; }
            set { m_networkAccess.Priority = value; }
        }

        public WindowsRunAsType RunAsType
        {
            get { return m_networkAccess.RunAsType; }
            set { m_networkAccess.RunAsType = value; }
        }

        public string RunAs
        {
            // The run-as string goes through WindowsRightBase, so the wrapped object must derive
            // from that class, or the cast throws InvalidCastException.
            get { return ((WindowsRightBase)m_networkAccess).GetRunAsString(); }
            set { ((WindowsRightBase)m_networkAccess).SetRunAsString(value); }
        }

        public bool RequirePassword
        {
            get { return m_networkAccess.RequirePassword; }
            set { m_networkAccess.RequirePassword = value; }
        }
    }
}
