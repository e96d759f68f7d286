/*
 * MfaUser keeps a user principal name and security identifier that are fixed at construction, plus
 * cookies that can be set at any time. MfaSession binds such a user to a process id and a UTC
 * start time, and owns an optional CloudHttpService. Its Success flag is guarded by a
 * reader-writer lock so threads can read and set it concurrently.
 */
using System;
using System.Threading;
using System.Net;

using Zalmevik.DirectAuthorize.Mfa;
using System.Security.Principal;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public class MfaUser : ICisUser
    {
        string m_upn;
        public string Upn
        {
            get { return m_upn; }
        }

        SecurityIdentifier m_sid;
        public SecurityIdentifier Sid
        {
            get { return m_sid; }
        }

        /// <summary>
        /// Stays null until a caller assigns it.
        /// </summary>
        public CookieCollection Cookies { get; set; }

        public MfaUser(string upn, SecurityIdentifier sid)
        {
            m_upn = upn;
            m_sid = sid;
        }
    }

    public class MfaSession : IDisposable
    {
        /// <summary>
        /// Callers assign this public field, and Dispose disposes it, so the session owns whatever
        /// service is stored here.
        /// </summary>
        public CloudHttpService Service;
        public ICisUser User { get; private set; }
        public DateTime StartTime { get; private set; }
        public int ProcessId { get; private set; }
        public bool Success {
            get
            {
                m_successLock.EnterReadLock();
                try
                {
                    return m_success;
                }
                finally
                {
                    m_successLock.ExitReadLock();
                }
            }
            set
            {
                m_successLock.EnterWriteLock();
                try
                {
                    m_success = value;
                }
                finally
                {
                    m_successLock.ExitWriteLock();
                }
            }
        }

        private ReaderWriterLockSlim m_successLock = new ReaderWriterLockSlim();
        private bool m_success = false;

        public MfaSession(ICisUser user, int processId)
        {
            User = user;
            m_success = false;
            StartTime = DateTime.UtcNow;
            ProcessId = processId;
        }

        /// <summary>
        /// After this runs, getting or setting Success throws ObjectDisposedException because the
        /// lock is disposed.
        /// </summary>
        public void Dispose()
        {
            if (Service != null)
            {
                Service.Dispose();
            }
            if (m_successLock != null)
            {
                m_successLock.Dispose();
            }
        }
    }
}
