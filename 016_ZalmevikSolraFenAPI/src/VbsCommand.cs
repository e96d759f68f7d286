/*
 * Wraps an ICommand for COM clients and forwards every property read and write, Delete and Commit
 * straight to the wrapped command, so no value is cached here. The VbsCims given at construction
 * is kept only to pass on to the VbsZone built by the Zone property. Guid is exposed as a string,
 * so scripts receive text rather than a Guid structure.
 */
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsCommand
    {
        /// <summary>
        /// Owner passed on to zone wrappers; this class does not use it for anything else.
        /// </summary>
        private readonly VbsCims m_cims;
        private readonly ICommand m_cmd;

        internal VbsCommand(VbsCims cims, ICommand cmd)
        {
            m_cims = cims;
            m_cmd = cmd;
        }

        /// <summary>
        /// Gives code inside the assembly the wrapped command; COM clients cannot see it because
        /// the property is internal.
        /// </summary>
        internal ICommand Command { get { return m_cmd; } }

        public string Name
        {
            get
            {
                return m_cmd.Name;
            }
            set
            {
                m_cmd.Name = value;
            }
        }

        public string Description
        {
            get
            {
                return m_cmd.Description;
            }
            set
            {
                m_cmd.Description = value;
            }
        }

        /// <summary>
        /// Builds a new VbsZone on every read, so two reads return different wrapper objects around
        /// the same zone; returns null when the command has no zone.
        /// </summary>
        public VbsZone Zone
        {
            get
            {
                IZone zone = m_cmd.Zone;
                if (zone != null)
                {
                    return new VbsZone(m_cims, zone);
                }
                return null;
            }
        }

        /// <summary>
        /// Read-only flags taken from the wrapped command; this class does not check them before a
        /// setter, Delete or Commit runs.
        /// </summary>
        public bool IsReadable { get { return m_cmd.IsReadable; } }
        public bool IsWritable { get { return m_cmd.IsWritable; } }

        public void Delete()
        {
            m_cmd.Delete();
        }

        public void Commit()
        {
            m_cmd.Commit();
        }

        public string CommandPattern
        {
            get { return m_cmd.CommandPattern; }
            set { m_cmd.CommandPattern = value; }
        }

        /// <summary>
        /// PatternType here and AuthenticationType below are enum values passed through unchanged.
        /// </summary>
        public PatternType CommandPatternType
        {
            get { return m_cmd.CommandPatternType; }
            set { m_cmd.CommandPatternType = value; }
        }

        public string MatchPath
        {
            get { return m_cmd.MatchPath; }
            set { m_cmd.MatchPath = value; }
        }

        public string DzshRunAsUser
        {
            get { return m_cmd.DzshRunAsUser; }
            set { m_cmd.DzshRunAsUser = value; }
        }

        public string DzdoRunAsUserList
        {
            get { return m_cmd.DzdoRunAsUserList; }
            set { m_cmd.DzdoRunAsUserList = value; }
        }

        public string DzdoRunAsGroupList
        {
            get { return m_cmd.DzdoRunAsGroupList; }
            set { m_cmd.DzdoRunAsGroupList = value; }
        }

        public bool IsResetVariables
        {
            get { return m_cmd.IsResetVariables; }
            set { m_cmd.IsResetVariables = value; }
        }

        public string VariablesToKeepOrDelete
        {
            get { return m_cmd.VariablesToKeepOrDelete; }
            set { m_cmd.VariablesToKeepOrDelete = value; }
        }

        public string VariablesToAdd
        {
            get { return m_cmd.VariablesToAdd; }
            set { m_cmd.VariablesToAdd = value; }
        }

        public AuthenticationType AuthenticationType
        {
            get { return m_cmd.AuthenticationType; }
            set { m_cmd.AuthenticationType = value; }
        }

        public bool PreserveGroupMembership
        {
            get { return m_cmd.PreserveGroupMembership; }
            set { m_cmd.PreserveGroupMembership = value; }
        }

        public bool AllowNestedExecution
        {
            get { return m_cmd.AllowNestedExecution; }
            set { m_cmd.AllowNestedExecution = value; }
        }

        public string UMask
        {
            get { return m_cmd.UMask; }
            set { m_cmd.UMask = value; }
        }

        /// <summary>
        /// Passed through as is; this wrapper enforces no range.
        /// </summary>
        public int Weight
        {
            get { return m_cmd.Weight; }
            set { m_cmd.Weight = value; }
        }

        /// <summary>
        /// ToString gives the default format of 32 hex digits in hyphen-separated groups of
        /// 8-4-4-4-12.
        /// </summary>
        public string Guid { get { return m_cmd.Guid.ToString(); } }
    }
}
