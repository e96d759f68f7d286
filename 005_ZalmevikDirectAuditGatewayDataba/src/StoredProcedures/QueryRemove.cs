/*
 * Deletes one saved query by id, after checking that the caller may delete that specific query,
 * and reports through count how many rows were removed. The DELETE and a SET from @@ROWCOUNT run
 * as one batch. The id is bound from Input, and the count is read back from the Count variable
 * after execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class QueryRemove : GatewayStoredProcedure<QueryRemove, QueryRemove.Input, QueryRemove.Output, QueryRemove.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = nameof(QueryRemove))]
        public static void StoredProcedure
        (
            #region Parameters
            #region Input
            string clientVersion,
            int id
            #endregion
            #region Return
            #endregion
            #endregion
        ,
        out int count
        )
        {
            // Check Version
            CheckVersion(clientVersion);
            
            // The check takes the query id, so whether the caller may delete depends on the row
            // being removed, not only on a general right.
            if (!CanDeleteQuery(id))
                RaiseUnauthorizedException("You have no permission to execute QueryRemove stored procedure.");

            // Initialize
            count = 0;


            // @@ROWCOUNT is captured in the statement right after the DELETE, because any
            // statement in between would overwrite it. An id with no matching row yields 0.
            string sqlCommand = Build(
                "DELETE FROM",
                typeof(Tables.Query),
                "WHERE", Tables.Query.Id, "=", Variables.Id, @";",
                "SET", Variables.Count, @"=@@ROWCOUNT"
                );

            using (SqlCommand command = CreateCommand(sqlCommand))
            {
                command.Parameters.AddRange(Parameters(new Input(id)));

                SqlContext.Pipe.ExecuteAndSend(command);

                // Copies the Count output variable set by the batch into the out parameter.
                command.GetValue<int>(Variables.Count, ref count);
            }
        }

        public struct Input
        {
            /// <summary>
            /// Positions count only the id and count procedure parameters, so Id is 0 here and
            /// Count is 1 below, and clientVersion is not numbered.
            /// </summary>
            [InputMapping(0)]
            public int Id;

            public Input(int id)
            {
                Id = id;
            }
        }
        public struct Output
        {
            #region OUTPUT PARAMETERS
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
            #endregion
        }
        public enum Variables
        {
            #region Input parameters
            [Variable(Direction.Input)]
            Id,
            #endregion

            #region Output parameters
            [Variable(Direction.Output)]
            Count,
            #endregion
        }
    }
}
