/*
 * Returns the saved audit queries the caller may see, sending the rows straight to the client
 * through the SQL CLR pipe. The caller must hold the manage-query or perform-audit right. The
 * client version then picks between SQL that filters out certain definitions and SQL that does
 * not, and the manage-query right picks between all rows and only the owned, predefined or
 * permission-granted rows. The SQL text is assembled with Build and run with CreateCommand, with
 * no parameters bound, since Input and Variables are empty.
 */
using System;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class QueryList : GatewayStoredProcedure<QueryList, QueryList.Input, QueryList.Output, QueryList.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = nameof(QueryList))]
        public static void StoredProcedure
        (
            #region Parameters
            #region Input
            string clientVersion
            #endregion
            #region Return
            #endregion
            #endregion
        )
        {
             // Check Version
            CheckVersion(clientVersion);
            // Either right is enough to list queries, so a caller is rejected only when it lacks
            // both.
            if (!CanManageQuery && !CanPerformAudit)
            {
                RaiseUnauthorizedException("You have no permission to execute QueryList stored procedure.");
            }

            int clientMajor = 1;
            string sqlCommand = string.Empty;
            if (!string.IsNullOrEmpty(clientVersion))
            {
                Version version = new Version(clientVersion);
                Version dadb_19_12_0_0 = new Version("19.12.0.0");
                clientMajor = version.CompareTo(dadb_19_12_0_0);
            }


            // Hide all the user subscription scope queries automatically generated.
            const string predicateShowScopeQuery = @"N'%command = %'";

            if (clientMajor <= 0)
            {
                if (CanManageQuery)
                {
                    // A caller who can manage queries sees every Query row except the excluded
                    // definitions.
                    sqlCommand = Build("SELECT", AllColumns, "FROM", typeof(Tables.Query), "WHERE", Tables.Query.Definition, "NOT LIKE", @"'%review=ToBeDeleted%'", "AND", Tables.Query.Definition, "NOT LIKE", @" '%review = ToBeDeleted%'", "AND", Tables.Query.Definition, "NOT LIKE", predicateShowScopeQuery);
                }
                else
                {
                    string queryDataTable = ToSql(typeof(Tables.Query));
                    string queryPermissionDataTable = ToSql(typeof(QueryPermission));

                    // Non-managers get a union of two sets: queries they own or that are
                    // predefined, and queries granted through QueryPermission where TrusteeSid is
                    // among the LoginToken values and AccessRight has the bit of value 2 set
                    // (AccessRight | 2 equals AccessRight). UNION returns a query matched by both
                    // halves only once. Both halves repeat the Definition exclusions.
                    sqlCommand = Build("SELECT", AllColumns, "FROM", queryDataTable, "Where",
                        "(", Tables.Query.OwnerSid, "=", UserSid, "OR", Tables.Query.IsPredefined, "= 1", ")",
                        "AND", Tables.Query.Definition, "NOT LIKE", @"'%review=ToBeDeleted%'", "AND", Tables.Query.Definition, "NOT LIKE", @" '%review = ToBeDeleted%'", "AND", Tables.Query.Definition, "NOT LIKE", predicateShowScopeQuery,
                        @"UNION ", "SELECT", AllColumns, "FROM", queryDataTable,
                        "INNER JOIN", queryPermissionDataTable, "ON",
                        Tables.Query.Id, "=", QueryPermission.QueryId, "AND",
                        QueryPermission.TrusteeSid, @"IN (", LoginToken, @") AND", QueryPermission.AccessRight, @"|", 2.ToString(), "=", QueryPermission.AccessRight,
                        "Where", Tables.Query.Definition, "NOT LIKE", @"'%review=ToBeDeleted%'", "AND", Tables.Query.Definition, "NOT LIKE", @"'%review = ToBeDeleted%'", "AND", Tables.Query.Definition, "NOT LIKE", predicateShowScopeQuery, "Order by", Tables.Query.Id
                        );
                }
            }
            else
            {
                if (CanManageQuery)
                {
                    // Newer clients get every row, including the ones filtered out for older
                    // clients.
                    sqlCommand = Build("SELECT", AllColumns, "FROM", typeof(Tables.Query));
                }
                else
                {
                    string queryDataTable = ToSql(typeof(Tables.Query));
                    string queryPermissionDataTable = ToSql(typeof(QueryPermission));

                    // Same ownership, predefined and permission rules as the older-client branch,
                    // but without the Definition filters.
                    sqlCommand = Build("SELECT", AllColumns, "FROM", queryDataTable, "Where",
                        Tables.Query.OwnerSid, "=", UserSid, "OR", Tables.Query.IsPredefined, "= 1", @"UNION ",
                        "SELECT", AllColumns, "FROM", queryDataTable,
                        "INNER JOIN", queryPermissionDataTable, "ON",
                        Tables.Query.Id, "=", QueryPermission.QueryId, "AND",
                        QueryPermission.TrusteeSid, @"IN (", LoginToken, @") AND", QueryPermission.AccessRight, @"|", 2.ToString(), "=", QueryPermission.AccessRight,
                        "Order by", Tables.Query.Id
                        );
                }
            }

            using (SqlCommand command = CreateCommand(sqlCommand))
            {
                // ExecuteAndSend streams the result set directly to the caller. The procedure has
                // no output parameters.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        /// <summary>
        /// Shape of each returned row, with each field mapped to the Query column it is read from.
        /// </summary>
        public struct Output
        {
            #region Query

            [ColumnMapping(typeof(Tables.Query), Tables.Query.Id)]
            public int Id;

            [ColumnMapping(typeof(Tables.Query), Tables.Query.OwnerSid)]
            public byte[] OwnerSid;

            [ColumnMapping(typeof(Tables.Query), Tables.Query.Name)]
            public string Name;

            [ColumnMapping(typeof(Tables.Query), Tables.Query.Description)]
            public string Description;

            [ColumnMapping(typeof(Tables.Query), Tables.Query.Definition)]
            public string Definition;

            [ColumnMapping(typeof(Tables.Query), Tables.Query.IsPredefined)]
            public bool IsPredefined;

            #endregion
        }
        public struct Input { }
        public enum Variables { }
    }
}
