/*
 * Wraps the member list of a group import record, forwarding clear, add and remove calls and
 * wrapping each returned or enumerated entry in a VbsGroupMember. Remove unwraps the
 * VbsGroupMember it is given to reach the underlying entry.
 */
using System.Collections;
using System.Collections.Generic;

namespace Zalmevik.SolraFen.API
{
    public class VbsGroupMembers
    {
        private Import.IGroupMembers m_members;

        internal VbsGroupMembers(Import.IGroupMembers members)
        {
            m_members = members;
        }

        internal Import.IGroupMembers GroupMembers
        {
            get { return m_members; }
        }

        public int Count
        {
            get { return m_members.Count; }
        }

        public void Clear()
        {
            m_members.Clear();
        }

        public VbsGroupMember Add(string memberName)
        {
            // The entry the list creates is wrapped as returned, with no null check here.
            return new VbsGroupMember(m_members.Add(memberName));
        }

        public void AddRange(ICollection<string> memberNames)
        {
            m_members.AddRange(memberNames);
        }

        public void Remove(VbsGroupMember member)
        {
            // A null member makes the Member access throw NullReferenceException.
            m_members.Remove(member.Member);
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(m_members.GetEnumerator());
        }

        /// <summary>
        /// Each read of Current builds a new VbsGroupMember around the current entry, which must
        /// implement IGroupMember for the cast to succeed.
        /// </summary>
        class Enumerator : IEnumerator
        {
            private System.Collections.IEnumerator m_itr;

            public Enumerator(System.Collections.IEnumerator itr)
            {
                m_itr = itr;
            }

            public object Current
            {
                get
                {
                    return new VbsGroupMember((Import.IGroupMember)m_itr.Current);
                }
            }

            public bool MoveNext()
            {
                return m_itr.MoveNext();
            }

            public void Reset()
            {
                m_itr.Reset();
            }
        }
    }
}
