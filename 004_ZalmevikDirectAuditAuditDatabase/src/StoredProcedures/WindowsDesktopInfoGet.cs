/*
 * Looks up one desktop record by its GUID and returns its name and the role that was used, as two
 * out strings. The static StoredProcedure method runs the client version check, builds a SELECT
 * that assigns both columns into output parameters, and runs it through the SQL pipe. It then
 * copies the parameter values into its out arguments. Input and Output describe the same three
 * values by position, in the order of Variables.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// A class that runs the WindowsDesktopInfoGet stored procedure.
    /// This procedure gets the Desktop information, given the GUID of the desktop.
    /// @param DesktopGuid	The desktop GUID.
    /// @returns			A record that contains the desktop name.
    /// @returns			A record that contains the role name that was used to retrieve the desktop.
    /// </summary>
    public class WindowsDesktopInfoGet : AuditDatabaseStoredProcedure<WindowsDesktopInfoGet, WindowsDesktopInfoGet.Input, WindowsDesktopInfoGet.Output, WindowsDesktopInfoGet.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]		DesktopGuid,
            [Variable(Direction.Output)]	DesktopName,
            [Variable(Direction.Output)]	RoleUsed
        }

        public struct Input
        {
            #region Public Fields
            [InputMapping(0)]
            public Guid DesktopGuid;
			#endregion
			#region Constructor
			
			public Input(Guid desktopGuid)
            {
                DesktopGuid = desktopGuid;
            }
			
			#endregion
        }

        /// <summary>
        /// The positions 1 and 2 match DesktopName and RoleUsed in Variables, and the 255 length
        /// matches the NVarChar(255) output parameters declared on the command below.
        /// </summary>
        public struct Output
        {
            [OutputMapping(1, SqlDbType.NVarChar, 255)]
            public String DesktopName;

            [OutputMapping(2, SqlDbType.NVarChar, 255)]
            public String RoleUsed;
        }

        #region Public Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
                         ExecuteBy = DatabaseUser.Collector)]

        public static void StoredProcedure(string clientVersion, Guid desktopGuid, out String desktopName, out String roleUsed)
        {
            CheckVersion(clientVersion);
            // Both out values start as empty strings because C# needs them assigned before they
            // can be passed by ref to GetValue; they are also what the caller gets if GetValue
            // does not overwrite them.
            desktopName = "";
            roleUsed = "";

            // If no row has the GUID, a variable-assigning SELECT assigns nothing, so the output
            // parameters stay NULL and no error is raised; if several rows matched, the last row
            // read would set the values.
            String cllsql = " SELECT @DesktopName = " + AuditDatabaseFields.DesktopInfo.DesktopName + ", @RoleUsed = " + AuditDatabaseFields.DesktopInfo.RoleUsed + " FROM " + AuditDatabaseTables.DesktopInfo
                + " WHERE " + AuditDatabaseFields.DesktopInfo.DesktopGuid + " = @DesktopGuid";

            using (SqlCommand cmd = CreateCommand(cllsql))
            {
                cmd.Parameters.Add(new SqlParameter("@DesktopGuid", desktopGuid));
                cmd.Parameters.Add(new SqlParameter("@DesktopName", SqlDbType.NVarChar, 255) { Direction = ParameterDirection.Output });
                cmd.Parameters.Add(new SqlParameter("@RoleUsed", SqlDbType.NVarChar, 255) { Direction = ParameterDirection.Output });
                
                // Output parameter values are only filled in once ExecuteAndSend returns, so the
                // GetValue reads must come after this call.
                SqlContext.Pipe.ExecuteAndSend(cmd);

                SqlHelper.GetValue(cmd, Variables.DesktopName, ref desktopName);
                SqlHelper.GetValue(cmd, Variables.RoleUsed, ref roleUsed);
            }
        }
        #endregion
    }
}
