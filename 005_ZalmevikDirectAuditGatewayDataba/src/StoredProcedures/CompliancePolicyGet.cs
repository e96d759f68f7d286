namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;

    /// <summary>
    /// Stored procedure to get compliance policy value by policy name.
    /// </summary>
    public class CompliancePolicyGet : GatewayStoredProcedure<CompliancePolicyGet, CompliancePolicyGet.Input, CompliancePolicyGet.Output, CompliancePolicyGet.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">Version of the gateway process calling this procedure.</param>
        /// <param name="policyName">Name of compliance policy.</param>
        /// <param name="enabled">Flag to show if this policy is enabled.</param>
        /// <param name="count">Number of policy found.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string policyName, out bool enabled, out int count)
        {
            // The version is checked before the policy name is parsed, so an old client gets a
            // version error rather than a parse error.
            CheckVersion(clientVersion);

            // Enum.Parse is case-sensitive here and throws on a null or unknown name, so the
            // policy name must match a SystemPropertyItem member exactly.
            var item = (SystemPropertyItem)Enum.Parse(typeof(SystemPropertyItem), policyName);
            // The generated SQL writes the flag into Enabled and the number of matching rows into
            // Count.
            string sql = GatewayStoredProcedure<CompliancePolicyGet, Input, Output, Variables>.BuildGetSystemProperty(item, Variables.Enabled, Variables.Count);

            using (var command = StoredProcedure<CompliancePolicyGet, Input, Output, Variables>.CreateCommand(sql))
            {
                command.Parameters.AddRange(StoredProcedure<CompliancePolicyGet, Input, Output, Variables>.Parameters(new Input()));
                // ExecuteAndSend also pipes any result set to the caller; the output parameters
                // are read only after it completes.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Defaults are assigned after execution, so an exception during execution leaves
                // the out parameters unassigned for the caller.
                count = 0;
                enabled = false;
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // Enabled is read only when at least one row was found; a missing policy reports
                // count 0 and enabled false.
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Enabled, ref enabled);
                }
            } // dispose command
        }

        /// <summary>
        /// Define the stored procedure input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Input: [PolicyName] of type [nvarchar](128).
            /// </summary>
            [InputMapping(0)]
            public string PolicyName;

            /// <summary>
            /// Initializes a new instance of the <see cref="Input"/> structure.
            /// </summary>
            public Input(string policyName)
            {
                // PolicyName is the only input mapped at position 0, so output mappings start at
                // 1.
                this.PolicyName = policyName;
            }
        }

        /// <summary>
        /// Define the stored procedure output parameters
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Output: [Enabled] of type [bit].
            /// </summary>
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Enabled;

            /// <summary>
            /// Output: [Count] of type [int].
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Identifies the variables that are used by the stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Mapping: <c>@PolicyName0</c> (<see cref="System.Data.SqlDbType.NVarChar"/>) of size <c>128</c>.<para/>
            /// Direction: <c>Input</c>.
            /// </summary>
            [Variable(Direction.Input)]
            PolicyName,

            /// <summary>
            /// Mapping: <c>@Enabled</c> (<see cref="System.Data.SqlDbType.Bit"/>).<para/>
            /// Direction: <c>Output</c>.
            /// </summary>
            [Variable(Direction.Output)]
            Enabled,

            /// <summary>
            /// Mapping: <c>@Count</c> (<see cref="System.Data.SqlDbType.Int"/>).<para/>
            /// Direction: <c>Output</c>.
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }
    }
}
