/*
 * Base for delegation task UI entries: it keeps the plug-in context, display name and description
 * given at construction, and it leaves the task ID, task creation and the trustee check to derived
 * classes. Two entries compare equal, and hash alike, by display name alone.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.Util.AD.Delegation
{
    public abstract class TaskUIBase : ITaskUI2, ITaskUI
    {
        #region Member Variables
        protected string m_displayName;

        protected string m_description;

        protected IDelegationPluginContext m_context;
        #endregion

        #region Interface impl
        public abstract string TaskID { get; }
        #endregion


        #region Constructor
        protected TaskUIBase(IDelegationPluginContext context, string displayName, string description)
        {
            m_context = context;
            m_displayName = displayName;
            m_description = description;
        }
        #endregion


        #region Properties
        public IDelegationPluginContext Context
        {
            get { return m_context; }
        }

        public string DisplayName
        {
            get { return m_displayName; }
        }

        public string Description
        {
            get { return m_description; }
        }
        #endregion


        #region Helper Methods
        /// <summary>
        /// Combines the context's server and zone DN into an LDAP path and binds to it with a null
        /// user name and password.
        /// </summary>
        protected internal static DirectoryEntry GetZoneEntry(IDelegationPluginContext context)
        {
            string server = context.Server;
            string ldapPath = DirectoryServices.GetLdapPathFromDN(server, context.ZoneDn);
            return DirectoryServices.GetDirectoryEntry(ldapPath, null, null);
        }
        #endregion


        #region Interface Methods
        public abstract ICollection<ITask> GetDelegationTasks();
        public abstract bool Check(DirectoryEntry trusteeEntry);
        #endregion


        #region Operator =
        /// <summary>
        /// Any ITaskUI with an equal display name counts as equal, even one of a different type.
        /// The comparison is case-sensitive, and a null DisplayName on this instance throws here
        /// and in GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool result = false;
            if (obj is ITaskUI)
            {
                result = DisplayName.Equals(((ITaskUI)obj).DisplayName);
            }
            return result;
        }

        public override int GetHashCode()
        {
            return DisplayName.GetHashCode();
        }
        #endregion
    }
}
