using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// The domains of a forest, also by their DNS names.
    /// </summary>
    public class ADDomainCollection : IEnumerable<ADDomain>
    {
        private readonly List<ADDomain> m_domains;

        public ADDomainCollection(IEnumerable<ADDomain> domains)
        {
            // The domains are copied, so later changes to the source sequence do not show here.
            m_domains = domains.ToList();
        }

        public ADDomain this[string name]
        {
            // The name compare ignores case. First throws InvalidOperationException when no domain
            // matches, and returns the earliest one when there are duplicates.
            get { return m_domains.First(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<ADDomain> GetEnumerator()
        {
            return m_domains.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
