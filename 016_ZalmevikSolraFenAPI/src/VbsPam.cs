/*
 * Exposes one IPam entry in a zone to COM callers. Name, description and application are read and
 * written through to the wrapped IPam; Commit stores them and Delete removes the entry. The zone
 * is wrapped on each read with the shared VbsCims session, or returned as null when absent.
 */
namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsPam
    {
        private readonly VbsCims m_cims;
        private readonly IPam m_pam;

        internal VbsPam(VbsCims cims, IPam pam)
        {
            m_cims = cims;
            m_pam = pam;
        }

        internal IPam Pam
        {
            get { return m_pam; }
        }

        public string Name
        {
            get { return m_pam.Name; }
            set { m_pam.Name = value; }
        }

        public string Description
        {
            get { return m_pam.Description; }
            set { m_pam.Description = value; }
        }

        public VbsZone Zone
        {
            get
            {
                var zone = m_pam.Zone;
                return zone != null ? new VbsZone(m_cims, zone) : null;
            }
        }

        public bool IsReadable
        {
            get { return m_pam.IsReadable; }
        }

        public bool IsWritable
        {
            get { return m_pam.IsWritable; }
        }

        public void Delete()
        {
            m_pam.Delete();
        }

        public void Commit()
        {
            m_pam.Commit();
        }

        public string Application
        {
            // The application value is passed through unchanged, with no check here.
            get { return m_pam.Application; }
            set { m_pam.Application = value; }
        }
    }
}
