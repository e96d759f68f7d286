/*
 * Exposes one member entry of a group import record, with name and candidate DN read and written
 * straight through to the wrapped entry.
 */
namespace Zalmevik.SolraFen.API
{
    public class VbsGroupMember
    {
        private Import.IGroupMember m_member;

        internal VbsGroupMember(Import.IGroupMember member)
        {
            m_member = member;
        }

        /// <summary>
        /// VbsGroupMembers.Remove uses this to hand the original entry back to the member list.
        /// </summary>
        internal Import.IGroupMember Member
        {
            get { return m_member; }
        }

        public string Name
        {
            get { return m_member.Name; }
            set { m_member.Name = value; }
        }

        public string CandidateDN
        {
            get { return m_member.CandidateDN; }
            set { m_member.CandidateDN = value; }
        }
    }
}
