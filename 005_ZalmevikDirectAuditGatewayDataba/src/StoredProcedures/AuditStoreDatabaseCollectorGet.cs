/*
 * Reads one registered collector, selected by SID, from an audit store database by calling its
 * CollectorGet procedure with one input and ten output parameters. StoredProcedure first checks
 * the client version. It then gives every out argument a default, connects using the database id,
 * adds the SID and the outputs, and executes. It reads Count first and copies the other nine
 * outputs only when Count is positive. The class is marked Obsolete. Input carries the database id
 * and SID, and Output mirrors the procedure's outputs. Variables numbers all twelve slots that
 * both structs map to.
 */
using System;
using System.Data;
using System.Data.Sql;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure to read registered collector of specified database.
    /// 
    /// Deprecated because we no longer save StartupTime, LastUpdateTime, CurrentTime, 
    /// State, and StatusDescription in the database.
    /// </summary>
    [Obsolete("19.42.0.0")]
    public class AuditStoreDatabaseCollectorGet :
        GatewayStoredProcedure<AuditStoreDatabaseCollectorGet, AuditStoreDatabaseCollectorGet.Input, AuditStoreDatabaseCollectorGet.Output, AuditStoreDatabaseCollectorGet.Variables>
    {
        [StoredProcedureAttribute(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user"   // any login with execute permission can execute this procedure
        )]
        public static void StoredProcedure(
           string clientVersion,
           int databaseId,
           byte[] collectorSid,
           out string name,
           out string ipAddress,
           out int portNumber,
           out int updateInterval,
           out DateTime StartupTime,
           out DateTime lastUpdateTime,
           out DateTime currentTime,
           out byte state,
           out string stateDescription,
           out int count
        )
        {
            CheckVersion(clientVersion);
            // All eleven out parameters get defaults before the try. C# requires them to be
            // assigned on every return path, and these defaults are what the caller receives when
            // no collector matches or a SqlException is handled.
            count = 0;
            name = "";
            ipAddress = "";
            portNumber = 0;
            updateInterval = 0;
            // DateTime outputs default to SqlDateTime.MinValue.Value rather than
            // DateTime.MinValue, which keeps them inside the range a SQL datetime can hold.
            StartupTime = SqlDateTime.MinValue.Value;
            lastUpdateTime = SqlDateTime.MinValue.Value;
            currentTime = SqlDateTime.MinValue.Value;
            state = 0;
            stateDescription = "";
            try
            {
                string connString = GetAuditStoreDatabaseConnectionString(databaseId);

                //execute the store procedure
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    conn.Open();
                    // The SID is the only input passed to the inner procedure. The database id is
                    // used only to choose the connection.
                    using (SqlCommand command = CreateCommand(conn, "CollectorGet", true))
                    {
                        //set the collector's SID to be read.
                        command.Parameters.Add(new SqlParameter("@CollectorSid", collectorSid));

                        // String outputs are declared with an explicit size. ADO.NET requires a
                        // size for variable-length output parameters such as NVarChar.
                        SqlParameter parameter = new SqlParameter("@CollectorName", SqlDbType.NVarChar, 255);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        parameter = new SqlParameter("@IPAddress", SqlDbType.NVarChar, 15);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        parameter = new SqlParameter("@PortNumber", SqlDbType.Int);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        parameter = new SqlParameter("@UpdateInterval", SqlDbType.Int);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        // The three time outputs use SqlDbType.DateTime and are read back as
                        // DateTime values.
                        parameter = new SqlParameter("@StartupTime", SqlDbType.DateTime);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        parameter = new SqlParameter("@LastUpdateTime", SqlDbType.DateTime);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        parameter = new SqlParameter("@CurrentTime", SqlDbType.DateTime);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        // State is declared as TinyInt, which is why it is read back as a byte.
                        parameter = new SqlParameter("@State", SqlDbType.TinyInt);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        parameter = new SqlParameter("@StateDescription", SqlDbType.NVarChar, 255);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        // Count is added last and read first. It tells whether any collector
                        // matched the SID.
                        parameter = new SqlParameter("@Count", SqlDbType.Int);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);

                        //execute store procedure
                        command.ExecuteNonQuery();

                        //set return values
                        SqlHelper.GetValue<int>(command, Variables.Count, ref count);

                        //found the collector with specified SID.
                        if (count > 0)
                        {
                            // These reads run only when Count is above zero. When Count is 0,
                            // every field keeps the default set before the try; for example,
                            // portNumber stays 0 and state stays 0.
                            SqlHelper.GetValue<string>(command, Variables.CollectorName, ref name);
                            SqlHelper.GetValue<string>(command, Variables.IPAddress, ref ipAddress);
                            SqlHelper.GetValue<int>(command, Variables.PortNumber, ref portNumber);
                            SqlHelper.GetValue<int>(command, Variables.UpdateInterval, ref updateInterval);
                            // StartupTime is the out parameter's own name, so it is written
                            // directly here just as the lower-case parameters are.
                            SqlHelper.GetValue<DateTime>(command, Variables.StartupTime, ref StartupTime);
                            SqlHelper.GetValue<DateTime>(command, Variables.LastUpdateTime, ref lastUpdateTime);
                            SqlHelper.GetValue<DateTime>(command, Variables.CurrentTime, ref currentTime);
                            SqlHelper.GetValue<byte>(command, Variables.State, ref state);
                            SqlHelper.GetValue<string>(command, Variables.StateDescription, ref stateDescription);
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is routed to RaiseError. Because the defaults were assigned
                // first, the out values stay defined even if this path returns normally.
                RaiseError(e);
            }
        }

        /// <summary>
        /// Both fields map to input slots 0 and 1. The constructor is the only place in this class
        /// that sets them together.
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.DatabaseId)]
            public int DatabaseId;

            [InputMapping((int)Variables.CollectorSid)]
            public byte[] CollectorSid;

            public Input(int databaseId, byte[] collectorSid)
            {
                DatabaseId = databaseId;
                CollectorSid = collectorSid;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.CollectorName, SqlDbType.NVarChar, 255)]
            public string CollectorName;            
            
            [OutputMapping((int)Variables.IPAddress, SqlDbType.NVarChar, 30)]
            public string IPAddress;

            [OutputMapping((int)Variables.PortNumber, SqlDbType.Int)]
            public int PortNumber;

            [OutputMapping((int)Variables.UpdateInterval, SqlDbType.Int)]
            public int UpdateInterval;

            [OutputMapping((int)Variables.StartupTime, SqlDbType.DateTime)]
            public DateTime StartupTime;
            
            [OutputMapping((int)Variables.LastUpdateTime, SqlDbType.DateTime)]
            public DateTime LastUpdateTime;

            [OutputMapping((int)Variables.CurrentTime, SqlDbType.DateTime)]
            public DateTime CurrentTime;

            [OutputMapping((int)Variables.State, SqlDbType.TinyInt)]
            public CollectorState State;

            [OutputMapping((int)Variables.StateDescription, SqlDbType.NVarChar, 255)]
            public string StateDescription;

            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Members are numbered 0 to 11 in declaration order. Input uses the first two, and Output
        /// uses the other ten through int casts, so the order is part of the mapping.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,

            [Variable(Direction.Input)]
            CollectorSid,

            [Variable(Direction.Output)]
            CollectorName,

            [Variable(Direction.Output)]
            IPAddress,

            [Variable(Direction.Output)]
            PortNumber,

            [Variable(Direction.Output)]
            UpdateInterval,

            [Variable(Direction.Output)]
            StartupTime,

            [Variable(Direction.Output)]
            LastUpdateTime,

            [Variable(Direction.Output)]
            CurrentTime,

            [Variable(Direction.Output)]
            State,

            [Variable(Direction.Output)]
            StateDescription,

            [Variable(Direction.Output)]
            Count,
        }

    }
}
