/*
 * Returns the owner SID of the database the procedure runs in, read from the sys.databases row
 * named DB_NAME(). The query assigns owner_sid to one output parameter and stores @@ROWCOUNT in a
 * second. Count is read first and the SID only when at least one row matched, so with no match
 * ownerSid stays null and count stays 0.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    ///<summary>
    ///void DatabaseOwnerGet
    ///(
    ///   @ClientVersion        nvarchar(25),               -- always required (even if empty), checked against the version of the component executing the p/stored procedure
    ///   @OwnerSid             varbinary(85) out           -- SID of the user who owns the database. The database will treat the user
    ///                                                     who created it as dbo.
    ///   @Count                int out                     -- number of matching records
    ///)
    ///</summary>
    public class DatabaseOwnerGet : GatewayStoredProcedure<DatabaseOwnerGet, DatabaseOwnerGet.Input, DatabaseOwnerGet.Output, DatabaseOwnerGet.Variables>
    {
        #region Protocol

        public enum Variables
        {
            [Variable(Direction.Output)]
            OwnerSid,

            [Variable(Direction.Output)]
            Count
        }


        public struct Output
        {
            [OutputMapping((int)Variables.OwnerSid, SqlDbType.VarBinary, 85)]
            public byte[] OwnerSid;
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }


        #endregion


        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, /* out */ out byte[] ownerSid, out int count)
        {
            CheckVersion(clientVersion);
            // Both outputs get defaults before the query so they are defined even when no row is
            // found.
            count = 0;
            ownerSid = null;

            /* project columns */
            string tsql = " SELECT "
                        + " @OwnerSid " + " = "
                        + " SYS.DATABASES.OWNER_SID"
                        + " FROM " + "SYS.DATABASES"
                        + " WHERE " + "SYS.DATABASES" + "." + "NAME"
                        + "= " + "DB_NAME()"

                        /* output parameters */
                        + "  SET "
                        + " @Count "
                        + " =@@ROWCOUNT ";

            // The literal names @OwnerSid and @Count in the query text match the Variables members
            // later passed to GetValue. The SID parameter is sized to 85 bytes, as in the declared
            // varbinary(85).
            using (SqlCommand cmd = CreateCommand(tsql))
            {
                cmd.Parameters.AddRange(new SqlParameter[] { 
                                            OutputParameter("@OwnerSid", 
                                                SqlDbType.VarBinary, 85),

                                            OutputParameter("@Count", 
                                                SqlDbType.Int)
                                        });
                SqlContext.Pipe.ExecuteAndSend(cmd);
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
                // Reading the SID only for a positive count keeps ownerSid null when DB_NAME()
                // matched no row.
                if (count > 0)
                {
                    SqlHelper.GetValue(cmd, Variables.OwnerSid, ref ownerSid);
                }
            }
        }
        /// <summary>
        /// Empty because no inputs other than the client version are taken; it fills the Input type
        /// argument of the base class.
        /// </summary>
        public struct Input { }
    }
}
