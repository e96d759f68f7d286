/*
 * Stored procedure that writes a new installation name into the SystemName system property after a
 * client version check and a permission check. The name is sent as a SQL parameter built from
 * Input. The number of affected rows comes back through the Count output variable, and only a
 * nonzero count leads to SetInstallationLastUpdate.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Sets the Installation name
    /// </summary>
    /// <param name="name">Installation name.</param>
    /// <returns>1 for Success, 0 for Failure</returns>
    public class InstallationNameUpdate : GatewayStoredProcedure<InstallationNameUpdate, InstallationNameUpdate.Input, InstallationNameUpdate.Output, InstallationNameUpdate.Variables>
    {
        /// <summary>
        /// Sets the Installation name
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="name">Installation name.</param>
        /// <param name="count">1 for Success, 0 for Failure</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(String clientVersion, string name, out Int32 count)
        {
            CheckVersion(clientVersion);

            if (!CanModifyInstallationName)
            {
                RaiseUnauthorizedException("You have no permission to execute InstallationNameUpdate stored procedure.");
            }

            // Unlike the multi-property procedures, this one has no Build wrapper and no explicit
            // @@ROWCOUNT assignment; Variables.Count goes straight to BuildSetSystemProperty and
            // is read back below as the result.
            var sql = BuildSetSystemProperty(Tables.SystemPropertyItem.SystemName, Variables.Name, Variables.Count);
            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(name)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Zero is assigned first because a ref argument must be definitely assigned, and
                // count stays 0 if GetValue leaves it unchanged.
                count = 0;
                command.GetValue(Variables.Count, ref count);
            }

            // A count of 0 means the name write touched no row, so the last-update stamp is left
            // alone.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public string Name;

            public Input(string name)
            {
                Name = name;
            }
        }

        public struct Output
        {
            [OutputMapping(1, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The enum members name the SQL variables: Name is bound from the input and Count is read
        /// back as output.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Name,

            [Variable(Direction.Output)]
            Count
        }
    }
}
