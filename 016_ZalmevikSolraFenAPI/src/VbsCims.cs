/*
 * Exposes a Cims instance to COM clients under the ProgId Zalmevik.SolraFen.Cims3, forwarding each
 * call to the wrapped m_cims. Calls that return zones, computers, groups or users wrap the result
 * in a Vbs wrapper that is given this instance, so everything reached from one VbsCims shares the
 * same Cims. Connect is the usual first call, and Server, UserName and Password read back what the
 * wrapped object holds. Lookups return null when the wrapped lookup yields null. The Add methods
 * take the zone as a plain object and reject anything that is not a VbsZone.
 */
using System;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The ProgId and fixed Guid are what COM clients use to create this class;
    /// ClassInterfaceType.None means no class interface is generated for it.
    /// </summary>
    [ProgId("Zalmevik.SolraFen.Cims3")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("B56DE648-6062-46D1-A740-789CC4F444B1")]
    [ComVisible(true)]
    public class VbsCims
    {
        /// <summary>
        /// Wrapped object that every member forwards to; a constructor sets it once.
        /// </summary>
        private readonly Cims m_cims;

        /// <summary>
        /// COM activation through the ProgId needs this public parameterless constructor, which
        /// starts from a fresh Cims of its own.
        /// </summary>
        public VbsCims()
        {
            m_cims = new Cims();
        }

        /// <summary>
        /// Lets code inside the assembly wrap a Cims it already holds, so the COM object and that
        /// code work on the same instance.
        /// </summary>
        internal VbsCims(Cims cims)
        {
            m_cims = cims;
        }

        public void Connect(string server, string username, string password)
        {
            m_cims.Connect(server, username, password);
        }

        public string Server { get { return m_cims.Server; } }
        public string UserName { get { return m_cims.UserName; } }
        public string Password { get { return m_cims.Password; } }

        public bool IsForestConfigured()
        {
            return m_cims.IsForestConfigured();
        }

        public void ConfigureForest(string licenseContainerPath)
        {
            m_cims.ConfigureForest(licenseContainerPath);
        }

        /// <summary>
        /// MarshalAs IDispatch lets a script pass an ADSI object as the container; the new zone
        /// comes back wrapped with this instance as its owner.
        /// </summary>
        public VbsZone CreateZone([MarshalAs(UnmanagedType.IDispatch)]IADs container, string name)
        {
            return new VbsZone(this, m_cims.CreateZone(container, name));
        }

        public VbsZone CreateZoneWithSchema([MarshalAs(UnmanagedType.IDispatch)]IADs container, string name, int schema, int objectType)
        {
            return new VbsZone(this, m_cims.CreateZoneWithSchema(container, name, schema, objectType));
        }

        /// <summary>
        /// Returns null rather than a wrapper when the wrapped lookup yields null, so scripts must
        /// test the result; the path, computer, group and user lookups below behave the same way.
        /// </summary>
        public VbsZone GetZone(string zoneName)
        {
            IZone zone = m_cims.GetZone(zoneName);
            if (zone != null)
            {
                return new VbsZone(this, zone);
            }
            return null;
        }

        public VbsZone GetZoneByPath(string path)
        {
            IZone zone = m_cims.GetZoneByPath(path);
            if (zone != null)
            {
                return new VbsZone(this, zone);
            }
            return null;
        }

        public VbsComputer GetComputer([MarshalAs(UnmanagedType.IDispatch)]IADs computer)
        {
            IComputer c = m_cims.GetComputer(computer);
            if (c == null) return null;

            // The null is cast to select the VbsComputer constructor that also takes a
            // hierarchical zone computer, passing none; GetComputerByPath uses the two-argument
            // constructor instead.
            return new VbsComputer(this, c, (IHierarchicalZoneComputer)null);
        }

        public VbsComputer GetComputerByPath(string path)
        {
            IComputer c = m_cims.GetComputerByPath(path);
            if (c == null) return null;

            return new VbsComputer(this, c);
        }

        public VbsGroup GetGroup([MarshalAs(UnmanagedType.IDispatch)]IADs group)
        {
            IGroup c = m_cims.GetGroup(group);
            if (c != null)
            {
                return new VbsGroup(this, c);
            }
            return null;
        }

        public VbsGroup GetGroupByPath(string path)
        {
            IGroup c = m_cims.GetGroupByPath(path);
            if (c != null)
            {
                return new VbsGroup(this, c);
            }
            return null;
        }

        public VbsUser GetUser([MarshalAs(UnmanagedType.IDispatch)]IADs user)
        {
            IUser c = m_cims.GetUser(user);
            if (c != null)
            {
                return new VbsUser(this, c);
            }
            return null;
        }

        public VbsUser GetUserByPath(string path)
        {
            IUser c = m_cims.GetUserByPath(path);
            if (c != null)
            {
                return new VbsUser(this, c);
            }
            return null;
        }

        public VbsLicensesCollection LoadLicenses()
        {
            // Unlike the other returned objects, the licenses collection is wrapped without a
            // reference to this instance.
            return new VbsLicensesCollection(m_cims.LoadLicenses());
        }

        public VbsComputer GetComputerByComputerZone(string zonePath)
        {
            IHierarchicalZoneComputer c = m_cims.GetComputerByComputerZone(zonePath);

            // The hierarchical zone computer is cast to IComputer to fit the two-argument
            // VbsComputer constructor.
            return new VbsComputer(this, (IComputer)c);
        }

        /// <summary>
        /// The zone is typed object so scripts can pass a VbsZone directly. A null or any other
        /// type fails the as-cast and raises ArgumentException naming zone. The inner Zone is cast
        /// to IZone before the call, and the same check guards the two methods below.
        /// </summary>
        public VbsComputer AddComputer(IADs computer, object zone)
        {
            VbsZone vbsZone = zone as VbsZone;
            if (vbsZone == null)
            {
                throw new ArgumentException("Zone object is expected.", "zone");
            }

            IComputer c = m_cims.AddComputer(computer, (IZone)vbsZone.Zone, true);
            return new VbsComputer(this, c);
        }

        public VbsComputer AddComputerByComputerDn(string computerDn, object zone)
        {
            VbsZone vbsZone = zone as VbsZone;
            if (vbsZone == null)
            {
                throw new ArgumentException("Zone object is expected.", "zone");
            }

            IComputer c = m_cims.AddComputer(computerDn, (IZone)vbsZone.Zone, true);
            return new VbsComputer(this, c);
        }

        public VbsComputer AddComputerZone(string dnsName, object zone)
        {
            VbsZone vbsZone = zone as VbsZone;
            if (vbsZone == null)
            {
                throw new ArgumentException("Zone object is expected.", "zone");
            }

            IHierarchicalZoneComputer c = m_cims.AddComputerZone(dnsName, (IZone)vbsZone.Zone);
            return new VbsComputer(this, (IComputer)c);
        }
    }
}
