/*
 * Lists the computer roles in an authorization store as a COM-visible enumerable. Each enumeration
 * runs the shared scope filter's FindAll and keeps only scopes that pass a fixed display-name and
 * "group" data test. It wraps each match as a ComputerRole for the scope's store zone. IsEmpty
 * takes one enumeration step and caches the answer.
 */
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util.AD;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DALRIVIK = Zalmevik.SolraFen.API;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Zalmevik.SolraFen.ComputerRoles")]
    public class ComputerRoles : IComputerRoles, IEnumerable
    {
        /// <summary>
        /// Shared by every enumerator made from this collection; when it is null, enumeration
        /// yields nothing.
        /// </summary>
        private readonly DALRIVIK.Azman.Store.ScopeFilter m_scopeFilter;
        /// <summary>
        /// Null until IsEmpty is first read; after that the cached answer is returned even if the
        /// store's scopes change.
        /// </summary>
        private bool? m_isEmpty;

        internal ComputerRoles(DALRIVIK.Azman.Store.ScopeFilter filter)
        {
            m_scopeFilter = filter;
        }
        
        /// <summary>
        /// A scope counts as a computer role only if its display name matches the fixed name
        /// ignoring case and its application data has a "group" key; both must hold.
        /// </summary>
        private static bool IsComputerRoleScope(Scope scope)
        {
            return scope.DisplayName.Equals("$CimsAccessZone1", StringComparison.InvariantCultureIgnoreCase) &&
                   scope.ApplicationData.ContainsKey("group");
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        public bool IsEmpty
        {
            get
            {
                if (!m_isEmpty.HasValue)
                    m_isEmpty = !GetEnumerator().MoveNext();
                return m_isEmpty.Value;
            }
        }

        private class Enumerator : System.Collections.IEnumerator, IDisposable
        {
            private IEnumerable<Scope> m_scopes;
            private IEnumerator<Scope> m_itr;
            private Scope m_current;

            /// <summary>
            /// FindAll runs here, when GetEnumerator is called and outside MoveNext's try block, so
            /// its exceptions reach the caller unwrapped.
            /// </summary>
            public Enumerator(ComputerRoles azs)
            {
                if (azs.m_scopeFilter != null)
                {
                    m_scopes = azs.m_scopeFilter.FindAll();
                    m_itr = m_scopes.GetEnumerator();
                }
            }

            public object Current
            {
                get
                {
                    // Builds a new ComputerRole on every read, so two reads of Current give
                    // distinct objects for the same scope.
                    return ComputerRole.CreateInstance(m_current.Store.Zone, m_current);
                }
            }

            public bool MoveNext()
            {
                bool isFound = false;
                try
                {
                    if (m_itr != null)
                    {
                        // Skips scopes that fail the test: for scopes A (not a role) then B (a
                        // role), the first call stops at B and returns true, and the next call
                        // resumes after B.
                        while (m_itr.MoveNext())
                        {
                            m_current = m_itr.Current;
                            if (IsComputerRoleScope(m_current))
                            {
                                isFound = true;
                                break;
                            }
                        }
                    }
                }
                catch (ObjectNotFoundException<Store> e)
                {
                    // Store-lookup and COM failures while advancing are rethrown as
                    // ApplicationException with the original as inner exception; this one names
                    // the zone by its canonical name.
                    throw new System.ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath)), e);
                }
                catch (COMException e)
                {
                    throw new System.ApplicationException(string.Format("Failed to load computer roles. Reason: {0}", e.Message), e);
                }
                return isFound;
            }

            public void Reset()
            {
                if (m_itr != null)
                    m_itr.Reset();
            }

            public void Dispose()
            {
                if (m_itr != null)
                    m_itr.Dispose();
            }
        }
    }
}
