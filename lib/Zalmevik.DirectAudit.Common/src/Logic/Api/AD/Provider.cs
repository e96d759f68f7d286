using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.Cfw.Vegas.Common;

namespace Zalmevik.DirectAudit.Common.Logic.Api.AD
{
    /// <summary>
    /// Finds the audit installations, their audit databases and collectors, published in the
    /// directory as service connection points whose keywords name what they are
    /// ("Version:Zalmevik.Vegas.Installation.1", "InstallationId:{id}", ...) and whose
    /// serviceBindingInformation holds their settings as crammed attributes.
    /// </summary>
    public class Provider : IDisposable
    {
        internal const string InstallationVersion = "Version:Zalmevik.Vegas.Installation.1";
        internal const string AuditDatabaseVersion = "Version:Zalmevik.Vegas.AuditDatabase.1";
        internal const string CollectorVersion = "Version:Zalmevik.Vegas.Collector.1";
        internal const string InstallationIdKeyword = "InstallationId";
        internal const string InstallationNameKeyword = "InstallationName";
        internal const string AuditDatabaseGuidKeyword = "AuditDatabaseGuid";

        internal static readonly AttributeType[] ScpAttributes = { AttributeType.Keywords, AttributeType.ServiceBindingInformation, AttributeType.ObjectGuid };

        private ADForest m_forest;

        /// <summary>
        /// Chooses the forest of the domain (empty: this computer's); the directory is reached on
        /// the first search.
        /// </summary>
        public void Connect(string domainName)
        {
            m_forest = ADForest.CreateInstance(string.IsNullOrEmpty(domainName) ? null : domainName);
        }

        /// <summary>
        /// One installation for each installation id published in the forest.
        /// </summary>
        public IEnumerable<Installation> FindInstallations()
        {
            Dictionary<Guid, Installation> byId = new Dictionary<Guid, Installation>();
            foreach (DirectoryObject scp in Find(SearchFilter.EqualityMatch(AttributeType.Keywords, InstallationVersion)))
            {
                Installation installation = new Installation(this, scp);
                if (!byId.ContainsKey(installation.Id))
                {
                    byId.Add(installation.Id, installation);
                }
            }
            return byId.Values;
        }

        /// <summary>
        /// Every directory object that publishes the installation id; more than one means the
        /// installation is published in several places.
        /// </summary>
        public IEnumerable<Installation> FindInstallations(Guid installationId)
        {
            return FindAll(SearchFilter.And(SearchFilter.EqualityMatch(AttributeType.Keywords, InstallationVersion),
                SearchFilter.EqualityMatch(AttributeType.Keywords, InstallationIdKeyword + ":" + installationId)), scp => new Installation(this, scp));
        }

        public Installation FindInstallationByObjectGuid(Guid objectGuid)
        {
            List<Installation> found = FindAll(SearchFilter.EqualityMatch(AttributeType.ObjectGuid, objectGuid.ToByteArray()), scp => new Installation(this, scp));
            return found.Count == 0 ? null : found[0];
        }

        internal List<AuditDatabase> FindAuditDatabases(Guid installationId)
        {
            return FindAll(SearchFilter.And(SearchFilter.EqualityMatch(AttributeType.Keywords, AuditDatabaseVersion),
                SearchFilter.EqualityMatch(AttributeType.Keywords, InstallationIdKeyword + ":" + installationId)), scp => new AuditDatabase(scp));
        }

        /// <summary>
        /// The collectors that serve the audit database.
        /// </summary>
        public IEnumerable<Collector> FindCollectors(Guid auditDatabaseGuid)
        {
            return FindAll(SearchFilter.And(SearchFilter.EqualityMatch(AttributeType.Keywords, CollectorVersion),
                SearchFilter.EqualityMatch(AttributeType.Keywords, AuditDatabaseGuidKeyword + ":" + auditDatabaseGuid)), scp => new Collector(scp));
        }

        /// <summary>
        /// This computer's object in the directory, or null when there is none.
        /// </summary>
        public DirectoryObject ComputerObject
        {
            get
            {
                List<DirectoryObject> found = FindAll(SearchFilter.And(SearchFilter.EqualityMatch(AttributeType.ObjectCategory, "computer"),
                    SearchFilter.EqualityMatch(AttributeType.SamAccountName, Environment.MachineName + "$")), scp => scp);
                return found.Count == 0 ? null : found[0];
            }
        }

        private List<T> FindAll<T>(SearchFilter filter, Func<DirectoryObject, T> create)
        {
            List<T> found = new List<T>();
            foreach (DirectoryObject scp in Find(filter))
            {
                found.Add(create(scp));
            }
            return found;
        }

        private IEnumerable<DirectoryObject> Find(SearchFilter filter)
        {
            if (m_forest == null)
            {
                throw new ZalmevikException("The directory provider is not connected");
            }
            using (IDirectoryObjectCollection found = DirectoryServiceHelper.Find(m_forest, filter, ScpAttributes))
            {
                return new List<DirectoryObject>(found);
            }
        }

        /// <summary>
        /// The value of the "Name:value" keyword of an object; null when it has none.
        /// </summary>
        internal static string GetKeyword(DirectoryObject scp, string name)
        {
            foreach (string keyword in (string[])scp.Properties[AttributeType.Keywords])
            {
                if (keyword.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                {
                    return keyword.Substring(name.Length + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// The value of a crammed attribute in the object's binding information; null when it has none.
        /// </summary>
        internal static string GetSetting(DirectoryObject scp, string name)
        {
            foreach (CrammedAttribute attribute in CrammedAttribute.DecodeAttributes((string[])scp.Properties[AttributeType.ServiceBindingInformation]))
            {
                if (attribute.Name == name)
                {
                    return attribute.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// A ';'-separated setting as a list; empty when unset.
        /// </summary>
        internal static string[] GetList(DirectoryObject scp, string name)
        {
            string value = GetSetting(scp, name);
            return string.IsNullOrEmpty(value) ? new string[0] : value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            if (m_forest != null)
            {
                m_forest.Dispose();
            }
        }
    }
}
