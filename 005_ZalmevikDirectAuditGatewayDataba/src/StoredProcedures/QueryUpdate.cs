/*
 * Overwrites the name, description and definition of one saved query after a modify check for that
 * id, and returns through count the number of rows changed. One batch performs the UPDATE and
 * copies @@ROWCOUNT into the Count variable. The four inputs are bound as parameters from Input,
 * and the three text parameters are linked to their Query columns before being added.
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
    public class QueryUpdate : GatewayStoredProcedure<QueryUpdate, QueryUpdate.Input, QueryUpdate.Output, QueryUpdate.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = nameof(QueryUpdate))]
        public static void StoredProcedure
        (
            #region Parameters
            #region Input
            string clientVersion,
            int id,
            string name,
            string description,
            string definition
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
            
            // The permission check takes the id, so the right to modify is decided per query.
            if (!CanModifyQuery(id))
                RaiseUnauthorizedException("You have no permission to execute QueryUpdate stored procedure.");

            // All three text columns are written on every call, so a caller changing only one must
            // still pass the current values of the other two. The count comes out as 0 when no row
            // has that id.
            string sqlCommand = Build(
                "UPDATE", typeof(Tables.Query), "SET",
                List(ToSql(Tables.Query.Definition, "=", Variables.Definition),
                ToSql(Tables.Query.Name, "=", Variables.Name),
                ToSql(Tables.Query.Description, "=", Variables.Description)
                ),
                "WHERE", Tables.Query.Id, "=", Variables.Id, @";",
                "SET", Variables.Count, @"=@@ROWCOUNT;"
                );

            using (SqlCommand command = CreateCommand(sqlCommand))
            {
                // The Name, Description and Definition parameters are each linked through
                // DefineReferenceTableColumn to the Query column they are written into. Id is
                // added without such a link.
                command.Parameters.AddRange
                (
	                Parameters(new Input(id, name, description, definition))
                    .DefineReferenceTableColumn(Variables.Name, Tables.Query.Name)
                    .DefineReferenceTableColumn(Variables.Description, Tables.Query.Description)
                    .DefineReferenceTableColumn(Variables.Definition, Tables.Query.Definition)
                );

                SqlContext.Pipe.ExecuteAndSend(command);
                // count must be definitely assigned before it is passed by ref to GetValue below.
                count = 0;

                command.GetValue<int>(Variables.Count, ref count);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public int Id;
            [InputMapping(1)]
            public string Name;
            [InputMapping(2)]
            public string Description;
            [InputMapping(3)]
            public string Definition;

            /// <summary>
            /// The constructor takes its arguments in the same order as the call above: id, name,
            /// description, definition.
            /// </summary>
            public Input(int id, string name, string desc, string definition)
            {
                Id = id;
                Name = name;
                Description = desc;
                Definition = definition;
            }
        }
        public struct Output
        {
            #region OUTPUT PARAMETERS
            /// <summary>
            /// Position 4 follows the four inputs at positions 0 to 3, with clientVersion not
            /// numbered.
            /// </summary>
            [OutputMapping(4, SqlDbType.Int)]
            public int Count;
            #endregion
        }
        public enum Variables
        {
            #region Input parameters
            [Variable(Direction.Input)]
            Id,
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Input)]
            Description,
            [Variable(Direction.Input)]
            Definition,
            #endregion

            #region Output parameters
            [Variable(Direction.Output)]
            Count,
            #endregion
        }
    }
}
