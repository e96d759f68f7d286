/*
 * Holds plain data about delegation trustees. A trustee is a single SID, and an effective trustee
 * pairs a sequence of source SIDs with a directory entry. The zone subclasses add a
 * ZoneDelegationTasks value. Every property is an unvalidated get/set over a backing field, and
 * each value is null or default until it is set.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    using ADSearchFilter = Zalmevik.SolraFen.Util.AD.SearchFilter;

    public class DelegationTrustee
    {
        public DelegationTrustee() { }

        /// <summary>
        /// Null until assigned; the setter accepts any value, including null.
        /// </summary>
        private SecurityIdentifier m_trusteeSid;

        public SecurityIdentifier Trustee
        {
            get { return m_trusteeSid; }
            set { m_trusteeSid = value; }
        }
    }

    public class ZoneDelegationTrustee : DelegationTrustee
    {
        public ZoneDelegationTrustee() { }

        private ZoneDelegationTasks m_ZoneTask;
        public ZoneDelegationTasks ZoneTask
        {
            get { return m_ZoneTask; }
            set { m_ZoneTask = value; }
        }
    }

    public class DelegationEffectiveTrustee
    {
        public DelegationEffectiveTrustee()
        { }

        /// <summary>
        /// The setter stores the given sequence itself, so a lazily evaluated sequence is
        /// enumerated again on each read, and later changes to a backing collection show through.
        /// </summary>
        private IEnumerable<SecurityIdentifier> m_source;

        public IEnumerable<SecurityIdentifier> Source
        {
            get { return m_source; }
            set { m_source = value; }
        }

        private DirectoryEntry m_trusteeEntry;
        public DirectoryEntry TrusteeEntry
        {
            get
            {
                return m_trusteeEntry;
            }
            set
            {
                m_trusteeEntry = value;
            }
        }
    }

    public class ZoneDelegationEffectiveTrustee : DelegationEffectiveTrustee
    {
        public ZoneDelegationEffectiveTrustee()
        { }

        /// <summary>
        /// This duplicates ZoneDelegationTrustee.ZoneTask because the two zone classes derive from
        /// unrelated base types.
        /// </summary>
        private ZoneDelegationTasks m_ZoneTask;
        public ZoneDelegationTasks ZoneTask
        {
            get { return m_ZoneTask; }
            set { m_ZoneTask = value; }
        }

    }
}
