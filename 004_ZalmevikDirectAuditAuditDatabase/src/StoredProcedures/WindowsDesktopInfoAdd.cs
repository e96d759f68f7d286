using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// A class that runs the WindowsDesktopInfoAdd stored procedure.
    /// This procedure adds an entry to the desktop information table.
    /// @param DesktopGuid	The desktop GUID.
    /// @param DesktopName	The desktop name.
    /// @param RoleUsed		The role used to retrieved the desktop.
    /// </summary>
    public class WindowsDesktopInfoAdd : AuditDatabaseStoredProcedure<WindowsDesktopInfoAdd, WindowsDesktopInfoAdd.Input, WindowsDesktopInfoAdd.Output, WindowsDesktopInfoAdd.Variables>
    {
        public struct Output { }
        /// <summary>
        /// All three are inputs; nothing is returned to the caller.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]		DesktopGuid,
            [Variable(Direction.Input)]		DesktopName,
            [Variable(Direction.Input)]		RoleUsed
        }

        public struct Input
        {
            #region Public Fields

            [InputMapping(0)]
            public Guid DesktopGuid;

			[InputMapping(1)]
			public string DesktopName;

			[InputMapping(2)]
			public string RoleUsed;
			#endregion
			#region Constructor
			
			public Input(Guid desktopGuid, string desktopName, string roleUsed)
            {
                DesktopGuid = desktopGuid;
                DesktopName = desktopName;
                RoleUsed = roleUsed;
            }
			#endregion
        }
        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid desktopGuid, string desktopName, string roleUsed)
        {
            CheckVersion(clientVersion);

            // The column order must match the order of the VALUES placeholders: GUID, name, role.
            String cllsql = " INSERT INTO " + AuditDatabaseTables.DesktopInfo
                + " ( "
                + AuditDatabaseFields.DesktopInfo.DesktopGuid + ", "
                + AuditDatabaseFields.DesktopInfo.DesktopName + ", "
                + AuditDatabaseFields.DesktopInfo.RoleUsed
                + " ) "
                + " VALUES ( "
                + " @DesktopGuid, "
                + " @DesktopName, "
                + " @RoleUsed "
                + " ); ";

            try 
            {   // Create and open a new connection because we need to commit the insert even if the outer transaction fails.
                using (SqlConnection conn = new SqlConnection("context connection=true"))
                {
                    conn.Open();
                    using (SqlCommand cmd = CreateCommand(conn, cllsql))
                    {
                        cmd.Parameters.Add(new SqlParameter("@DesktopGuid", desktopGuid));
                        cmd.Parameters.Add(new SqlParameter("@DesktopName", desktopName));
                        // A null role is stored as DBNull; a null desktop name is passed to
                        // SqlParameter as it is.
                        cmd.Parameters.Add(new SqlParameter("@RoleUsed", (null != roleUsed) ? (object)roleUsed : System.DBNull.Value));

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // Prevent error when desktop record already exists.
            catch(SqlException e)
            {
                // Error 2627 is a unique-key violation, so adding the same desktop GUID again is
                // ignored and the first row is kept. Every other SQL error is rethrown.
                if(e.Number != 2627) { throw; }
            }
        }
        #endregion
    }
}
