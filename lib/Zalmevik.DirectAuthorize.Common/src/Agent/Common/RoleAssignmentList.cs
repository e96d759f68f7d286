using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using System.Collections;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The role assignments of one assignee (Sid).
    /// </summary>
    [Serializable]
    public class RoleAssignmentList : Serializable, IEnumerable<RoleAssignment>
    {
        public SerializableSid Sid { get; set; }

        /// <summary>
        /// Readonly and created with the object, so the list is never null. Add and AddRange keep
        /// duplicates and nulls as given.
        /// </summary>
        private readonly List<RoleAssignment> m_assignments = new List<RoleAssignment>();

        public int Count
        {
            get { return m_assignments.Count; }
        }

        public void Add(RoleAssignment assignment)
        {
            m_assignments.Add(assignment);
        }

        public void AddRange(IEnumerable<RoleAssignment> assignments)
        {
            m_assignments.AddRange(assignments);
        }

        /// <summary>
        /// This is the list's own enumerator, so adding while enumerating throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<RoleAssignment> GetEnumerator()
        {
            return m_assignments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
