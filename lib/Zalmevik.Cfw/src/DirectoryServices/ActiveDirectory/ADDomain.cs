using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// A domain of the directory, reached by its DNS name (serverless binding).
    /// </summary>
    public class ADDomain
    {
        public enum ObjectInfoLevel
        {
            Name,
            Sid
        }

        /// <summary>
        /// The name and SID (text form) of an object found by SearchDomain.
        /// </summary>
        public class ObjectInfo : IDisposable
        {
            public string Name { get; set; }

            public string Sid { get; set; }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// A domain this domain trusts.
        /// </summary>
        public class DomainTrust
        {
            public class DomainInformation
            {
                public string DnsName { get; set; }
            }

            public DomainInformation TrustedDomainInformation { get; set; }

            public override string ToString()
            {
                return TrustedDomainInformation.DnsName;
            }
        }

        /// <summary>
        /// An object of the domain with the attributes bound for it.
        /// </summary>
        public class BoundObject : IDisposable
        {
            private readonly DirectoryEntry m_entry;

            internal BoundObject(DirectoryEntry entry)
            {
                m_entry = entry;
            }

            public Dictionary<string, BoundAttribute> Attributes
            {
                get
                {
                    // Keys ignore case. Each read of Attributes builds a new dictionary and copies
                    // every value again.
                    var attributes = new Dictionary<string, BoundAttribute>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyValueCollection property in m_entry.Properties)
                    {
                        var values = new object[property.Count];
                        property.CopyTo(values, 0);
                        attributes[property.PropertyName] = new BoundAttribute { Values = new ADValueCollection(values) };
                    }
                    return attributes;
                }
            }

            public void Dispose()
            {
                // Disposing releases the entry created by GetBoundObject, so whoever holds the
                // BoundObject must dispose it.
                m_entry.Dispose();
            }
        }

        public class BoundAttribute
        {
            public ADValueCollection Values { get; set; }
        }

        public ADDomain(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string DomainDnsName
        {
            get { return Name; }
        }

        /// <summary>
        /// The domain's root object.
        /// </summary>
        public DirectoryObject DirectoryObject
        {
            get
            {
                // DirectoryObject copies the entry's values when it is constructed, so the entry
                // can be disposed before the object is returned.
                using (var entry = new DirectoryEntry("LDAP://" + Name))
                    return new DirectoryObject(entry);
            }
        }

        public IEnumerable<DomainTrust> DomainTrusts
        {
            get
            {
                using (var domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, Name)))
                {
                    // ToList reads every trust before the domain is disposed. The trusted domain's
                    // DNS name is taken from TargetName.
                    return domain.GetAllTrustRelationships().Cast<System.DirectoryServices.ActiveDirectory.TrustRelationshipInformation>()
                        .Select(t => new DomainTrust { TrustedDomainInformation = new DomainTrust.DomainInformation { DnsName = t.TargetName } }).ToList();
                }
            }
        }

        /// <summary>
        /// Binds the object and hands it to the action with the attributes given.
        /// </summary>
        public void UsingDirectoryObject(DistinguishedName dn, AttributeType[] attributes, Action<DirectoryObject> action)
        {
            using (var entry = new DirectoryEntry("LDAP://" + Name + "/" + dn))
            {
                // RefreshCache loads only the named attributes. distinguishedName and objectClass
                // are always added so that DN and ClassType work inside the action.
                entry.RefreshCache(attributes.Select(a => a.AttributeName).Concat(new[] { AttributeType.DistinguishedName.AttributeName, AttributeType.ObjectClass.AttributeName }).ToArray());
                // Disposing the DirectoryObject only marks it disposed. The entry is released by
                // the outer using after the action returns.
                using (var obj = new DirectoryObject(entry))
                    action(obj);
            }
        }

        /// <summary>
        /// Binds the object with the GUID and hands it to the action with the attributes given.
        /// </summary>
        public void UsingDirectoryObject(AdGuid guid, AttributeType[] attributes, Action<DirectoryObject> action)
        {
            // The binding goes through this domain's Name. The GUID's own DomainName is not used
            // here. FindGuid throws ObjectNotFoundException when no object has the GUID.
            UsingDirectoryObject(FindGuid(guid).DN, attributes, action);
        }

        public BoundObject GetBoundObject(DistinguishedName dn)
        {
            return new BoundObject(new DirectoryEntry("LDAP://" + Name + "/" + dn));
        }

        public ADComputer FindComputerByDn(DistinguishedName dn)
        {
            using (var entry = new DirectoryEntry("LDAP://" + Name + "/" + dn))
            {
                // Value is null when the attribute has no value, so Sam or OperatingSystem may be
                // null.
                return new ADComputer
                {
                    Sam = (string)entry.Properties["sAMAccountName"].Value,
                    OperatingSystem = (string)entry.Properties["operatingSystem"].Value
                };
            }
        }

        /// <summary>
        /// The object with the GUID; throws ObjectNotFoundException when there is none.
        /// </summary>
        public ADZoneHandle FindGuid(AdGuid guid)
        {
            // The GUID is written in its hyphenated text form inside "<GUID=...>".
            using (var entry = new DirectoryEntry("LDAP://" + Name + "/<GUID=" + guid.Guid + ">"))
            {
                try
                {
                    // The entry binds on its first property read, so a missing object fails here,
                    // and the try has to cover the read.
                    return new ADZoneHandle(DistinguishedName.Get((string)entry.Properties["distinguishedName"].Value));
                }
                catch (DirectoryServicesCOMException e)
                {
                    throw new ObjectNotFoundException(SafeFormat.Format("No object has the GUID {0}", guid), e);
                }
            }
        }

        public IEnumerable<SearchResult> SearchDomain(SearchFilter filter)
        {
            using (var root = new DirectoryEntry("LDAP://" + Name))
            using (var searcher = new DirectorySearcher(root, filter.ToString(), new[] { "name", "objectSid" }) { PageSize = DirectoryObject.LdapPageSize })
            using (var results = searcher.FindAll())
                return results.Cast<SearchResult>().ToList();
        }

        public ObjectInfo GetObjectInfo(SearchResult searchResult, params ObjectInfoLevel[] levels)
        {
            var info = new ObjectInfo();
            // An attribute that is not asked for, or is absent, leaves its property null.
            if (levels.Contains(ObjectInfoLevel.Name) && searchResult.Properties["name"].Count > 0)
                info.Name = searchResult.Properties["name"][0].ToString();
            if (levels.Contains(ObjectInfoLevel.Sid) && searchResult.Properties["objectSid"].Count > 0)
            {
                var sid = searchResult.Properties["objectSid"][0];
                // A binary objectSid is turned into its text form (S-1-5-...). Any other value
                // uses its ToString.
                info.Sid = sid is byte[] ? new SecurityIdentifier((byte[])sid, 0).Value : sid.ToString();
            }
            return info;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
