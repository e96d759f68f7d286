/*
 * Holds sub-queries joined by And or Or: IsAllowed runs the bound delegate, which asks each
 * sub-query in list order and stops at the first answer that decides, while the ACE and trustee
 * setters pass their values on to every sub-query.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Zalmevik.SolraFen.Util.AD
{
    internal class CompoundQuery : AccessQuery
    {
        internal CompoundQuery()
        {
            m_subQueries = new List<AccessQuery>();
        }

        public override AccessQuery SetAccessRight(params AccessRight[] rights)
        {
            return base.SetAccessRight(rights);
        }
        /// <summary>
        /// Whenever check the assert, need to check its sub-queries.
        /// </summary>
        public override bool IsAllowed()
        {
            // m_relationDlg is set by AccessQuery.And or Or; the compound's own ACEs and right
            // play no part.
            return m_relationDlg();
        }

        internal override void SetAce(ActiveDirectoryAccessRule[] aces)
        {
            // Stores the ACEs on the compound too and then on each sub-query, so nested compounds
            // receive them recursively.
            base.SetAce(aces);
            foreach(AccessQuery subQuery in m_subQueries)
            {
                subQuery.SetAce(aces);
            }
        }
        public override AccessRight Right
        {
            get
            {
                // A compound has no single right; the rights live in SubQueries.
                throw new NotSupportedException("CompoundQuery is used as AccessQuery container, it should not manipulate AccessRight");
            }
        }
        internal AccessQuery[] SubQueries
        {
            get
            {
                // Returns a copy, so callers cannot change the list the delegates walk.
                return m_subQueries.ToArray();
            }
        } 

        public override AccessQuery ForPrincipals(SecurityIdentifier[] sids)
        {
            base.ForPrincipals(sids);
            foreach(AccessQuery subQuery in m_subQueries)
            {
                subQuery.ForPrincipals(sids);
            }
            return this;
        }

        internal bool AndDelegate()
        {
            foreach (AccessQuery aq in m_subQueries)
            {
                if (!aq.IsAllowed()) return false;
            }
            return true;
        }

        internal bool OrDelegate()
        {
            foreach (AccessQuery aq in m_subQueries)
            {
                if (aq.IsAllowed()) return true;
            }
            return false;
        }

        internal List<AccessQuery> m_subQueries;
        internal Relation m_relationDlg;
    }
}
