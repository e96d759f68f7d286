/*
 * Exposes one group import record to COM callers: its ID, source, timestamp and status, and the
 * name, GID, candidate DN and members the import will use. Property setters write straight through
 * to the record, and Commit stores them. UpdateStatus checks the record, optionally below a search
 * root opened with the VbsCims session's server and credentials. Import applies the record to an
 * existing VbsGroup.
 */
using System;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Import;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsGroupInfo
    {
        private Import.IGroupInfo m_info;
        /// <summary>
        /// Held only to supply the server, user name and password when UpdateStatus needs a
        /// directory entry.
        /// </summary>
        private readonly VbsCims m_cims;

        internal VbsGroupInfo(Import.IGroupInfo info, VbsCims cims)
        {
            m_info = info;
            m_cims = cims;
        }

        internal Import.IGroupInfo GroupInfo
        {
            get { return m_info; }
        }

        public string ID
        {
            get { return m_info.ID; }
        }

        public string Source
        {
            get { return m_info.Source; }
        }

        public DateTime TimeStamp
        {
            get { return m_info.TimeStamp; }
        }

        public string CandidateDN
        {
            get { return m_info.CandidateDN; }
            set { m_info.CandidateDN = value; }
        }

        public bool IsImported
        {
            get { return m_info.IsImported; }
        }

        public Import.StatusType Status
        {
            get { return m_info.Status; }
        }

        public string StatusDescription
        {
            get { return m_info.StatusDescription; }
        }

        public int GID
        {
            get { return m_info.GID; }
            set { m_info.GID = value; }
        }

        public string Name
        {
            get { return m_info.Name; }
            set { m_info.Name = value; }
        }
        
        /// <summary>
        /// Builds a new VbsGroupMembers wrapper on every read, and edits through it reach the same
        /// underlying member list.
        /// </summary>
        public VbsGroupMembers Members
        {
            get { return new VbsGroupMembers(m_info.Members); }
        }

        public void Commit()
        {
            m_info.Commit();
        }

        public void UpdateStatus()
        {
            // Passes null as the directory entry, so no search root is given.
            m_info.UpdateStatus(null);
        }

        public void UpdateStatus(string searchRootDn)
        {
            // The DN becomes an LDAP path on the session's server, which is then opened with the
            // session's user name and password and handed to the record.
            var path = DirectoryServices.GetLdapPathFromDN(m_cims.Server, searchRootDn);
            m_info.UpdateStatus(DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password));
        }

        public void Import(/*VbsGroup*/object group)
        {
            var g = group as VbsGroup;
            if (g == null)
                throw new System.ArgumentException("Group object is expected.", "Group");
            m_info.Import(g.Group);
        }

        public void Delete()
        {
            m_info.Delete();
        }

        public object[] GetMembers()
        {
            var m = m_info.GetMembers();

            if (m == null)
                return null;

            // Widens the element type to object so script callers get a plain variant array; a
            // null result stays null.
            return Array.ConvertAll(m, input => (object)input);
        }
    }
}
