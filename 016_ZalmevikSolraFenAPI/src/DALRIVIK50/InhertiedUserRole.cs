/*
 * Wraps a role assignment that applies through a parent as a read-only IRoleAssignment and
 * IInheritedRoleAsg. Six factory methods take an HzRoleAssignment, AzRoleAssignment or
 * MzRoleAssignment and copy its role, orphan flags, times and preferred server. They keep the
 * assignment itself as the source and take the trustee DN from either a caller-supplied value or
 * the assignment. GetUser binds to the trustee in AD with the credentials of the Cims taken from
 * the assignment. Every setter, Delete and Commit throw InvalidOperationException, including
 * through the explicit interface members, which forward to the public ones.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;

using DALRIVIKAzman = Zalmevik.SolraFen.API.Dz;
using DALRIVIKUtilAD = Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    internal class InhertiedUserRole : IInheritedRoleAsg, IRoleAssignment
    {
        private DateTime m_startTime;
        private DateTime m_endTime;
        private bool m_isRoleOrphaned;
        private IRole m_role;
        private string m_userDn;
        private bool m_isTrusteeOrphaned;
        private bool m_isLocal;
        /// <summary>
        /// m_localID, m_trusteeType and m_guid are not set by any factory, so they keep their type
        /// defaults, and the members that return them do too.
        /// </summary>
        private string m_localID;
        private TrusteeType m_trusteeType;
        private Guid m_guid;
        /// <summary>
        /// The assignment this one was built from, returned as IInheritedRoleAsg.Source.
        /// </summary>
        private IRoleAssignment m_asg;
        /// <summary>
        /// Supplies the domain controller lookup and the credentials that GetUser uses.
        /// </summary>
        private Cims m_cims;
        private String m_preferredServer;

        /// <summary>
        /// Private so that instances come only from the CreateInstance factories, which fill the
        /// fields through an object initializer.
        /// </summary>
        private InhertiedUserRole()
        {
        }

        /// <summary>
        /// Uses the caller's dn as the trustee DN instead of the assignment's own TrusteeDn; the
        /// overloads without dn take asg.TrusteeDn.
        /// </summary>
        internal static InhertiedUserRole CreateInstance(DALRIVIKAzman.HzRoleAssignment asg, string dn)
        {
            // Cims comes from the assignment's zone here; the Az overloads reach it through
            // GetComputerRole().Zone and the Mz overloads through GetComputer().Zone, so those
            // calls must return non-null objects for construction to succeed.
            var iur = new InhertiedUserRole()
            {
                m_asg = asg,
                m_cims = asg.Zone.Cims,
                m_isRoleOrphaned = asg.IsRoleOrphaned,
                m_role = asg.Role,
                m_userDn = dn,
                m_isTrusteeOrphaned = asg.IsTrusteeOrphaned,
                m_startTime = asg.StartTime,
                m_endTime = asg.EndTime,
                m_preferredServer = asg.PreferredServer
            };
            return iur;
        }

        /// <summary>
        /// Same copy as the Hz overload with a supplied dn, except that Cims is reached through the
        /// computer role's zone.
        /// </summary>
        internal static InhertiedUserRole CreateInstance(DALRIVIKAzman.AzRoleAssignment asg, string dn)
        {
            var iur = new InhertiedUserRole()
            {
                m_asg = asg,
                m_cims = asg.GetComputerRole().Zone.Cims,
                m_isRoleOrphaned = asg.IsRoleOrphaned,
                m_role = asg.Role,
                m_userDn = dn,
                m_isTrusteeOrphaned = asg.IsTrusteeOrphaned,
                m_startTime = asg.StartTime,
                m_endTime = asg.EndTime,
                m_preferredServer = asg.PreferredServer
            };
            return iur;
        }

        /// <summary>
        /// IsTrusteeOrphaned is copied from the assignment, as in the other overloads.
        /// </summary>
        internal static InhertiedUserRole CreateInstance(DALRIVIKAzman.MzRoleAssignment asg, string dn)
        {
            // Cims is reached through the computer's zone, as in the Mz overload without dn.
            var iur = new InhertiedUserRole()
            {
                m_asg = asg,
                m_cims = asg.GetComputer().Zone.Cims,
                m_isRoleOrphaned = asg.IsRoleOrphaned,
                m_role = asg.Role,
                m_userDn = dn,
                m_isTrusteeOrphaned = asg.IsTrusteeOrphaned,
                m_startTime = asg.StartTime,
                m_endTime = asg.EndTime,
                m_preferredServer = asg.PreferredServer
            };
            return iur;
        }

        internal static InhertiedUserRole CreateInstance(DALRIVIKAzman.HzRoleAssignment asg)
        {
            var iur = new InhertiedUserRole()
            {
                m_asg = asg,
                m_cims = asg.Zone.Cims,
                m_isRoleOrphaned = asg.IsRoleOrphaned,
                m_role = asg.Role,
                m_userDn = asg.TrusteeDn,
                m_isTrusteeOrphaned = asg.IsTrusteeOrphaned,
                m_startTime = asg.StartTime,
                m_endTime = asg.EndTime,
                m_preferredServer = asg.PreferredServer
            };
            return iur;
        }
        
        internal static InhertiedUserRole CreateInstance(DALRIVIKAzman.MzRoleAssignment asg)
        {
            var iur = new InhertiedUserRole()
            {
                m_asg = asg,
                m_cims = asg.GetComputer().Zone.Cims,
                m_isRoleOrphaned = asg.IsRoleOrphaned,
                m_role = asg.Role,
                m_userDn = asg.TrusteeDn,
                m_isTrusteeOrphaned = asg.IsTrusteeOrphaned,
                m_startTime = asg.StartTime,
                m_endTime = asg.EndTime,
                m_preferredServer = asg.PreferredServer
            };
            return iur;
        }

        internal static InhertiedUserRole CreateInstance(DALRIVIKAzman.AzRoleAssignment asg)
        {
            var iur = new InhertiedUserRole()
            {
                m_asg = asg,
                m_cims = asg.GetComputerRole().Zone.Cims,
                m_isRoleOrphaned = asg.IsRoleOrphaned,
                m_role = asg.Role,
                m_userDn = asg.TrusteeDn,
                m_isTrusteeOrphaned = asg.IsTrusteeOrphaned,
                m_startTime = asg.StartTime,
                m_endTime = asg.EndTime,
                m_preferredServer = asg.PreferredServer
            };
            return iur;
        }

        public String PreferredServer
        {
            get
            {
                return m_preferredServer;
            }
        }

        public string UserDn
        {
            get
            {
                return m_userDn;
            }
        }

        public bool IsTrusteeOrphaned
        {
            get
            {
                return m_isTrusteeOrphaned;
            }
        }

        /// <summary>
        /// Derives the domain from the stored DN, asks Cims for a domain controller in that domain,
        /// builds an LDAP path to the DN on that controller, and binds with the Cims user name and
        /// password.
        /// </summary>
        public DirectoryEntry GetUser()
        {
            var domain = DALRIVIKUtilAD.DirectoryServices.GetDomainNameFromDN(m_userDn);
            var ldap = DALRIVIKUtilAD.DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), m_userDn);
            var entry = DALRIVIKUtilAD.DirectoryServices.GetDirectoryEntry(ldap, m_cims.UserName, m_cims.Password);
            // A null entry becomes an ApplicationException, so callers never receive null.
            if (entry == null)
                throw new ApplicationException("Failed to get the trustee object");
            return entry;
        }

        public IRole Role
        {
            get
            {
                return m_role;
            }
            // Like every setter here, this rejects the write with InvalidOperationException whose
            // message says the assignment is inherited.
            set
            {
                throw new InvalidOperationException("This user role assignment is inherited from parent. You cannot modify it.");
            }
        }

        public bool IsRoleOrphaned
        {
            get
            {
                return m_isRoleOrphaned;
            }
        }

        public DateTime StartTime 
        { 
            get 
            {
                return m_startTime; 
            }
            set
            {
                throw new InvalidOperationException("This user role assignment is inherited from parent. You cannot modify it.");
            }
        }

        public DateTime EndTime
        {
            get
            {
                return m_endTime;
            }
            set
            {
                throw new InvalidOperationException("This user role assignment is inherited from parent. You cannot modify it.");
            }
        }

        private string LocalTrustee
        {
            get
            {
                return m_localID;
            }
            set
            {
                throw new InvalidOperationException("This role assignment is inherited from parent. You cannot modify it.");
            }
        }

        private TrusteeType TrusteeType
        {
            get
            {
                return m_trusteeType; 
            }
        }

        private Guid Guid
        {
            get
            {
                return m_guid;
            }
        }

        public void Delete()
        {
            throw new InvalidOperationException("This user role assignment is inherited from parent. You cannot delete it.");
        }

        /// <summary>
        /// Does nothing, so validating an inherited assignment always passes.
        /// </summary>
        public void Validate()
        {
        }
        
        /// <summary>
        /// Forwards with duplicate checking on; both overloads end in the same
        /// InvalidOperationException, so nothing is written.
        /// </summary>
        public void Commit()
        {
            Commit(true);
        }

        public void Commit(bool checkForDuplicates)
        {
            throw new InvalidOperationException("This user role assignment is inherited from parent. You cannot modify it.");
        }

        IRole IInheritedRoleAsg.Role
        {
            get { return this.Role; }
        }

        bool IInheritedRoleAsg.IsRoleOrphaned
        {
            get { return this.IsRoleOrphaned; }
        }

        DateTime IInheritedRoleAsg.StartTime
        {
            get { return this.StartTime; }
        }

        DateTime IInheritedRoleAsg.EndTime
        {
            get { return this.EndTime; }
        }

        /// <summary>
        /// Exposes the HzRoleAssignment, AzRoleAssignment or MzRoleAssignment that was passed to
        /// the factory.
        /// </summary>
        IRoleAssignment IInheritedRoleAsg.Source
        {
            get { return m_asg; }
        }

        /// <summary>
        /// Returns the DN chosen at construction, which may be the caller's dn rather than the
        /// source assignment's TrusteeDn.
        /// </summary>
        string IInheritedRoleAsg.TrusteeDn
        {
            get { return this.UserDn; }
        }

        bool IInheritedRoleAsg.IsTrusteeOrphaned
        {
            get { return this.IsTrusteeOrphaned; }
        }

        DirectoryEntry IInheritedRoleAsg.GetTrustee()
        {
            return this.GetUser();
        }


        IRole IRoleAssignment.Role
        {
            get
            {
                return this.Role;
            }
            set
            {
                // Goes through the public setter, so writing via IRoleAssignment throws the same
                // InvalidOperationException.
                this.Role = value;
            }
        }

        bool IRoleAssignment.IsRoleOrphaned
        {
            get { return this.IsRoleOrphaned; }
        }


        string IRoleAssignment.TrusteeDn
        {
            get
            {
                return UserDn;
            }
            set
            {
                throw new InvalidOperationException("This role assignment is inherited from parent. You cannot modify it.");
            }
        }

        bool IRoleAssignment.IsTrusteeOrphaned
        {
            get { return IsTrusteeOrphaned; }
        }

        string IRoleAssignment.LocalTrustee
        {
            get
            {
                return m_localID;
            }
            set
            {
                throw new InvalidOperationException("This role assignment is inherited from parent. You cannot modify it.");
            }
        }

        TrusteeType IRoleAssignment.TrusteeType
        {
            get
            {
                return m_trusteeType;
            }
            set
            {
                throw new InvalidOperationException("This role assignment is inherited from parent. You cannot modify it.");
            }
        }

        System.Guid IRoleAssignment.Id
        {
            // Returns m_guid, which no factory sets.
            get { return m_guid; }
        }

        DirectoryEntry IRoleAssignment.GetTrustee()
        {
            return GetUser();
        }

        DateTime IRoleAssignment.StartTime
        {
            get
            {
                return this.StartTime;
            }
            set
            {
                // Forwards to the public setter, which throws; the EndTime setter below behaves
                // the same way.
                StartTime = value;
            }
        }

        DateTime IRoleAssignment.EndTime
        {
            get
            {
                return this.EndTime;
            }
            set
            {
                EndTime = value;
            }
        }

        void IRoleAssignment.Delete()
        {
            Delete();
        }

        void IRoleAssignment.Commit()
        {
            Commit();
        }

        void IRoleAssignment.Validate()
        {
            Validate();
        }
    }
}
