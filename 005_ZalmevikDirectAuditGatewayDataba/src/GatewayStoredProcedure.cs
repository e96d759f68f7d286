using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
    using System.Data.SqlClient;

    using Common.SqlClr;
    using Tables;

    /// <summary>
    /// Base class for stored procedure implementations
    /// </summary>
    /// <typeparam name="T">Implementing class</typeparam>
    /// <typeparam name="TInput">Stored procedure input</typeparam>
    /// <typeparam name="TOutput">Stored procedure output</typeparam>
    /// <typeparam name="TVariables">Stored procedure variables</typeparam>
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
    public partial class GatewayStoredProcedure<T, TInput, TOutput, TVariables>
        : StoredProcedure<T, TInput, TOutput, TVariables>
        where TInput : struct
        where TOutput : struct
        where TVariables : struct
    {
        /// <summary>
        /// Determine if the current user is the Direct Audit database owner
        /// </summary>
        protected static bool IsDatabaseOwner
        {
            get
            {
                // Each check builds a new AccessRight, so every read reflects the caller's rights
                // at that moment and nothing is cached between calls.
                var permissions = new AccessRight();
                return permissions.IsDatabaseOwner;
            }
        }

        /// <summary>
        /// Determine if the current user is the system's management database administrator
        /// </summary>
        protected static bool IsManagementDatabaseAdministrator
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.IsManagementDatabaseAdministrator();
            }
        }

        /// <summary>
        /// Checks only whether the caller owns the query. The read, modify, delete and permission
        /// checks below are separate calls.
        /// </summary>
        protected static bool IsQueryOwner(int queryId)
        {
            var permissions = new AccessRight();
            return permissions.IsQueryOwner(queryId);
        }

        /// <summary>
        /// Determine if the current user has (limited) user rights
        /// Note that database owner also has user rights, so IsUser can be true for the database owner
        /// </summary>
        protected static bool IsUser
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.IsUser;
            }
        }

        /// <summary>
        /// Returns the current user's SID
        /// </summary>
        protected static byte[] UserSid
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.UserSid;
            }
        }

        protected static string UserName
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.UserName;
            }
        }

        protected static string LoginToken
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.LoginToken;
            }
        }

        /// <summary>
        /// Get the connection string for the given audit database id
        /// </summary>
        protected static string GetAuditStoreDatabaseConnectionString(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.GetAuditStoreDatabaseConnectionStringById(auditStoreDatabaseId);
        }

        /// <summary>
        /// A connection to the master database of the server.
        /// </summary>
        protected static string GetAuditStoreDatabaseConnectionString(string server)
        {
            return GetAuditStoreDatabaseConnectionString(server, "master");
        }

        protected static string GetAuditStoreDatabaseConnectionString(string server, string database)
        {
            return GetAuditStoreDatabaseConnectionString(server, database, null);
        }

        protected static string GetAuditStoreDatabaseConnectionString(string server, string database, string additionalConnectionParameters)
        {
            var permissions = new AccessRight();
            return permissions.GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters, false);
        }

        protected static string GetReportingDatabaseConnectionString(string server, string database, string additionalConnectionParameters)
        {
            return AccessRight.GetConnectionString(server, database, additionalConnectionParameters);
        }

        /// <summary>
        /// Get database type by id
        /// </summary>
        /// <param name="auditStoreDatabaseId">Specified database id</param>
        /// <returns>DB type</returns>
        protected static AuditStoreDatabaseType GetAuditStoreDatabaseTypeById(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.GetAuditStoreDatabaseTypeById(auditStoreDatabaseId);
        }

        /// <summary>
        /// Determine whether an active Audit store database exists
        /// </summary>
        /// <param name="auditStoreId">Specified audit store id</param>
        /// <returns>If active audit store database exists, return true; else return false</returns>
        protected static bool HasActiveAuditStoreDatabase(int auditStoreId)
        {
            bool ret = false;

            // The id is an int, so inlining its text cannot inject SQL. Any string value added
            // here would need a parameter instead.
            string sql = Build
            (
                "SELECT", AuditStore.ActiveDatabaseId,
                "FROM", typeof(AuditStore),
                "WHERE", AuditStore.Id, "=", auditStoreId.ToString()
            );

            // The context connection reuses the caller's session inside SQL Server, so this query
            // runs under the caller's identity and transaction.
            using (var connection = new SqlConnection("context connection=true"))
            {
                connection.Open();

                using (var command = CreateCommand(connection, sql))
                {
                    // ExecuteScalar returns null when no store row matches. A NULL column comes
                    // back as DBNull, which this conversion also turns into null.
                    int? activeDatabaseId = command.ExecuteScalar() as int?;
                    // A missing store counts as 0, so an unknown id gives false rather than an
                    // error.
                    int id = activeDatabaseId == null ? 0 : (int)activeDatabaseId;
                    // Any active database id above zero means an active database is set.
                    ret = ( id > 0 );

                    SqlTrace.Trace(connection, "HasActiveAuditStoreDatabase result: {0}", ret);
                }
            }

            return ret;
        }

        /// <summary>
        /// Determine if given account has any assigned permission
        /// </summary>
        /// <param name="trusteeSid">Account sid</param>
        /// <returns>True if an assigned permission exists; otherwise false</returns>
        private static bool AnyAssignedPermission(byte[] trusteeSid)
        {
            var permissions = new AccessRight();
            return permissions.AnyAssignedPermission(trusteeSid);
        }

        /// <summary>
        /// Determine if the current user can change system-level permission
        /// </summary>
        protected static bool CanChangeInstallationPermission
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanChangeInstallationPermission;
            }
        }

        /// <summary>
        /// Determine if the current user can modify the installation name
        /// </summary>
        protected static bool CanModifyInstallationName
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanModifyInstallationName;
            }
        }

        /// <summary>
        /// Determine if the current user can modify system popup message
        /// </summary>
        protected static bool CanModifyInstallationPopup
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanModifyInstallationPopup;
            }
        }

        /// <summary>
        /// Determine if the current user can modify system Audit Option
        /// </summary>
        protected static bool CanModifyInstallationAuditOption
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanModifyInstallationAuditOption;
            }
        }

        /// <summary>
        /// Determine if the current user can create and list management database
        /// </summary>
        protected static bool CanManageManagementDatabaseList
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageManagementDatabaseList;
            }
        }

        /// <summary>
        /// Determine if the current user can create and list audit store
        /// </summary>
        protected static bool CanManageAuditStoreList
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageAuditStoreList;
            }
        }

        /// <summary>
        /// Determine if the current user can manage collector in management database
        /// </summary>
        protected static bool CanManageCollector
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageCollector;
            }
        }

        /// <summary>
        /// Determine if the current user can manage audited machines in management database
        /// </summary>
        protected static bool CanManageAuditedMachine
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageAuditedMachine;
            }
        }

        /// <summary>
        /// Determine if the current user can manage queries
        /// </summary>
        protected static bool CanManageQuery
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageQuery;
            }
        }

        /// <summary>
        /// Determine if the current user can manage publications
        /// </summary>
        protected static bool CanManagePublication
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManagePublication;
            }
        }

        /// <summary>
        /// Determine if the current user can manage licenses
        /// </summary>
        protected static bool CanManageLicense
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageLicense;
            }
        }

        /// <summary>
        /// Determine if the current user can perform audit
        /// </summary>
        protected static bool CanPerformAudit
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanPerformAudit;
            }
        }

        /// <summary>
        /// Determine if the current user can update/remove a publication
        /// </summary>
        protected static bool CanUpdatePublication
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanUpdatePublication;
            }
        }

        /// <summary>
        /// Determine if the current user can manage audit roles
        /// </summary>
        protected static bool CanManageAuditRole
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageAuditRole;
            }
        }

        /// <summary>
        /// Determine if the current user can manage report projects and publications
        /// </summary>
        protected static bool CanManageReporting
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageReporting;
            }
        }

        /// <summary>
        /// Determine if the current user can manage alerts
        /// </summary>
        protected static bool CanManageAlerts
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageAlerts;
            }
        }

        /// <summary>
        /// Determine if the current user can change management database permission
        /// </summary>
        protected static bool CanChangeManagementDatabasePermission()
        {
            var permissions = new AccessRight();
            return permissions.CanChangeManagementDatabasePermission();
        }

        /// <summary>
        /// Determine if the current user can change management database name
        /// </summary>
        protected static bool CanModifyDatabaseName()
        {
            var permissions = new AccessRight();
            return permissions.CanModifyDatabaseName();
        }

        /// <summary>
        /// Determine if the current user can manage site
        /// </summary>
        protected static bool CanManageSite()
        {
            var permissions = new AccessRight();
            return permissions.CanManageSite();
        }

        /// <summary>
        /// Determine if the current user can remove management database.
        /// </summary>
        protected static bool CanRemoveDatabase()
        {
            var permissions = new AccessRight();
            return permissions.CanRemoveDatabase();
        }

        /// <summary>
        /// Determine if the current user can manage sql login in management 
        /// </summary>
        protected static bool CanManageSQLLogin
        {
            get
            {
                var permissions = new AccessRight();
                return permissions.CanManageSQLLogin;
            }
        }

        /// <summary>
        /// Determine if the current user can manage trace
        /// </summary>
        /// <returns>If the current user can manage trace, return true; else return false.</returns>
        protected static bool CanManageTrace()
        {
            var permissions = new AccessRight();
            return permissions.CanManageTrace();
        }

        /// <summary>
        /// Determine if the current user can change management database administrator
        /// </summary>
        protected static bool CanChangeManageDatabaseAdministrator()
        {
            var permissions = new AccessRight();
            return permissions.CanChangeManagementDatabaseAdministrator();
        }

        /// <summary>
        /// Determine if the current user can change audit store administrator
        /// </summary>
        protected static bool CanChangeAuditStoreAdministrator(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanChangeAuditStoreAdministrator(auditStoreId);
        }

        /// <summary>
        /// Determine whether the current user can change audit store permission.
        /// </summary>
        /// <param name="auditStoreId">Specified id</param>
        protected static bool CanChangeAuditStorePermission(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanChangeAuditStorePermission(auditStoreId);
        }

        /// <summary>
        /// Determine whether the current use can modity audit store name
        /// </summary>
        /// <param name="auditStoreId">Specified id</param>
        protected static bool CanModifyAuditStoreName(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanModifyAuditStoreName(auditStoreId);
        }

        /// <summary>
        /// Determine whether the current use can manage audit store site
        /// </summary>
        /// <param name="auditStoreId">Specified id</param>
        protected static bool CanManageAuditStoreSite(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreSite(auditStoreId);
        }

        /// <summary>
        /// Determine whether the current user can remove the audit store.
        /// </summary>
        /// <param name="auditStoreId">Specified id</param>
        protected static bool CanRemoveAuditStore(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanRemoveAuditStore(auditStoreId);
        }

        /// <summary>
        /// Determine if the current user can manage sql login of audit store 
        /// </summary>
        protected static bool CanManageAuditStoreSQLLogin(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreSQLLogin(auditStoreId);
        }

        /// <summary>
        /// Determine if the current user can manage trace
        /// </summary>
        /// <returns>If the current user can manage trace, return true; else return false.</returns>
        protected static bool CanManageAuditStoreTrace(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreTrace(auditStoreId);
        }

        /// <summary>
        /// Determine if the current user can manage collector
        /// </summary>
        protected static bool CanManageAuditStoreCollector(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreCollector(auditStoreId);
        }

        /// <summary>
        /// Determine if the current user can manage audited machine
        /// </summary>
        protected static bool CanManageAuditStoreAuditedMachine(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreAuditedMachine(auditStoreId);
        }

        /// <summary>
        /// Determine if the current user can manage audit store
        /// </summary>
        protected static bool CanManageAuditStore(int auditStoreId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStore(auditStoreId);
        }

        /// <summary>
        /// Determine if the current user can modify audit store database name
        /// </summary>
        protected static bool CanModifyAuditStoreDatabaseName(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.CanModifyAuditStoreDatabaseName(auditStoreDatabaseId);
        }

        /// <summary>
        /// Determine if the current user can manage audit store database
        /// </summary>
        /// <param name="auditStoreDatabaseId">Id of audit store database</param>
        protected static bool CanManageAuditStoreDatabase(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreDatabase(auditStoreDatabaseId);
        }

        /// <summary>
        /// Determine if the current user can remove audit store database
        /// </summary>
        /// <param name="auditStoreDatabaseId">Id of audit store database</param>
        protected static bool CanRemoveAuditStoreDatabase(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.CanRemoveAuditStoreDatabase(auditStoreDatabaseId);
        }

        /// <summary>
        /// Determine if the current user can manage collector
        /// </summary>
        protected static bool CanManageAuditStoreDatabaseCollector(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreDatabaseCollector(auditStoreDatabaseId);
        }

        /// <summary>
        /// Determine if the current user can manage audited machine
        /// </summary>
        protected static bool CanManageAuditStoreDatabaseAuditedMachine(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreDatabaseAuditedMachine(auditStoreDatabaseId);
        }

        /// <summary>
        /// Determine if the current user can manage sql login of audit store database
        /// </summary>
        /// <param name="auditStoreDatabaseId">Id of audit store database</param>
        protected static bool CanManageAuditStoreDatabaseSQLLogin(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreDatabaseSQLLogin(auditStoreDatabaseId);
        }

        /// <summary>
        /// Determine if the current user can manage audit store database trace settings.
        /// </summary>
        /// <param name="auditStoreDatabaseId">Id of audit store database</param>
        protected static bool CanManageAuditStoreDatabaseTrace(int auditStoreDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.CanManageAuditStoreDatabaseTrace(auditStoreDatabaseId);
        }

        protected static bool CanReadQuery(int queryId)
        {
            var permissions = new AccessRight();
            return permissions.CanReadQuery(queryId);
        }

        protected static bool CanChangeQueryPermission(int queryId)
        {
            var permissions = new AccessRight();
            return permissions.CanChangeQueryPermission(queryId);
        }

        protected static bool CanDeleteQuery(int queryId)
        {
            var permissions = new AccessRight();
            return permissions.CanDeleteQuery(queryId);
        }

        protected static bool CanModifyQuery(int queryId)
        {
            var permissions = new AccessRight();
            return permissions.CanModifyQuery(queryId);
        }

        protected static bool CanChangeAuditRolePermission(int roleId)
        {
            var permissions = new AccessRight();
            return permissions.CanChangeAuditRolePermission(roleId);
        }

        protected static bool CanChangeAuditRoleDefinition(int roleId)
        {
            var permissions = new AccessRight();
            return permissions.CanChangeAuditRoleDefinition(roleId);
        }

        protected static bool CanChangeAuditRoleMembership(int roleId)
        {
            var permissions = new AccessRight();
            return permissions.CanChangeAuditRoleMembership(roleId);
        }

        protected static bool CanUpdateAuditTrailStatus(Guid sessionId, int auditDatabaseId)
        {
            var permissions=new AccessRight();
            return permissions.HasAuditTrailPermission(sessionId, auditDatabaseId, AuditTrailRight.UpdateStatus);
        }

        protected static bool CanReplayAuditTrail(Guid sessionId, int auditDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.HasAuditTrailPermission(sessionId,auditDatabaseId, AuditTrailRight.Replay);
        }

        protected static bool CanReadAuditTrail(Guid sessionId, int auditDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.HasAuditTrailPermission(sessionId,auditDatabaseId, AuditTrailRight.Read);
        }

        /// <summary>
        /// Nullable result: the three-state answer comes from HasDeleteSessionPermission and is
        /// passed through unchanged.
        /// </summary>
        protected static bool? CanDeleteAuditTrail(Guid sessionId, int auditDatabaseId)
        {
            var permissions = new AccessRight();
            return permissions.HasDeleteSessionPermission(sessionId,auditDatabaseId, AuditTrailRight.Delete);
        }

        /// <summary>
        /// Raise an error that allows Sql Client to pick up the error message.
        /// </summary>
        /// <param name="msg">Specific error message</param>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected static void RaiseUnauthorizedException(string msg)
        {
            // ErrorState.AccessDenied is the state the client maps back to a permission failure,
            // so keep it distinct from the generic states.
            RaiseError(ErrorState.AccessDenied, msg);
        }

        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected static void RaiseInvalidDatabaseOwnerRemoveException()
        {
            RaiseError(ErrorState.InvalidDatabaseOwnerRemove, "You cannot remove database owner from user role.");
        }

        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected static void RaiseError(SqlException ex)
        {
            // 50000 is the number SQL Server gives to a RAISERROR raised with a message string.
            // Only these custom errors carry a meaningful State to map.
            if (ex.Number == 50000)
            {
                ErrorState errorState;

                switch (ex.State)
                {
                    // States 122 to 124 are remapped to named ErrorState values. Any other state
                    // is cast straight to ErrorState, so the numbering of ErrorState has to line
                    // up with the states raised by the T-SQL code.
                    case 124:
                        errorState = ErrorState.AuditStoreRemove;
                        break;
                    case 123:
                        errorState = ErrorState.AuditStoreDatabaseNotCreated;
                        break;
                    case 122:
                        errorState = ErrorState.AuditStoreDatabaseRemove;
                        break;
                    default:
                        errorState = (ErrorState)ex.State;
                        break;
                }

                RaiseError(errorState, ex.Message);
            }
            else
            {
                // Any system error is reported as Critical, with its original number kept in the
                // message for tracing.
                RaiseError(ErrorState.Critical, string.Format("{0}, message:{1}", ex.Number, ex.Message));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected static void RaiseError(ErrorState error, string msg)
        {
            StoredProcedureHelper.RaiseError(error, msg);
        }

        /// <summary>
        /// Executes the given command
        /// </summary>
        /// <param name="command">The command to execute</param>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected static void Execute(SqlCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                try
                {
                    // Pipe.Send streams the rows to the calling client. If sending fails, the
                    // command is cancelled before the reader is disposed, so the reader does not
                    // drain the rest of the results first.
                    SqlContext.Pipe.Send(reader);
                }
                catch (Exception)
                {
                    command.Cancel();
                    throw;
                }
            }
        }

        /// <summary>
        /// Executes the given command
        /// </summary>
        /// <param name="command">The command to execute</param>
        /// <param name="behavior">command behavior</param>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected static void Execute(SqlCommand command, CommandBehavior behavior)
        {
            using (var reader = command.ExecuteReader(behavior))
            {
                try
                {
                    SqlContext.Pipe.Send(reader);
                }
                catch (Exception)
                {
                    command.Cancel();
                    throw;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static TOutput Execute(string connectionString, TInput input, CommandBehavior behavior, IDataReaderExporter dataReaderExporter)
        {
            // Unlike the helpers, this overload uses an external connection string, so it can run
            // outside the SQL CLR context against an audit store database.
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = CreateCommand(connection, input))
                {
                    SqlDataReader reader;

                    try
                    {
                        reader = command.ExecuteReader(behavior);
                    }
                    catch (SqlException ex)
                    {
                        SqlTrace.Trace(connection, "Error - {0}", ex.ToString());
                        throw;
                    }

                    int count = 0;

                    try
                    {
                        // do/while so the first result set is exported even if it is empty, and
                        // each following result set gets its own PrepareExport and header.
                        do
                        {
                            dataReaderExporter.PrepareExport(reader);

                            dataReaderExporter.WriteHeader(reader);

                            while (reader.Read())
                            {
                                // Counts rows across all result sets, for the trace only.
                                count++;
                                dataReaderExporter.Write(reader);
                            }

                        } while (reader.NextResult());
                    }
                    finally
                    {
                        // Cancel comes before Close so that closing does not read through the rows
                        // left unread after an exporter exception. Output parameters are only
                        // filled in after the reader is closed.
                        command.Cancel();
                        reader.Close();
                    }

                    SqlTrace.Trace(connection, "Number of rows returned: {0}", count);

                    var arguments = new List<object>();

                    // Output values are gathered in parameter order, and CreateVariableOutput
                    // relies on that order to build TOutput.
                    foreach (SqlParameter parameter in command.Parameters)
                    {
                        if (parameter.Direction == ParameterDirection.Output)
                        {
                            arguments.Add(parameter.Value);
                        }
                    }

                    // Convert from database types to .NET
                    return CreateVariableOutput(arguments.ToArray());
                }
            }
        }

        protected static void SetInstallationLastUpdate()
        {
            // GETDATE() is passed as raw SQL text, not a quoted literal, so the timestamp is taken
            // on the server.
            string sql = BuildSetSystemProperty(SystemPropertyItem.LastUpdateTime, "GETDATE()", null);
            using (var command = CreateCommand(sql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        ///<summary>
        /// Deserializes an object from a byte array, but disallows insecure object types
        ///</summary>
        ///<param name="buffer">The object to deserialize</param>
        ///<param name="permittedClasses">Classes that are permitted to be deserialized</param>
        ///<returns>The deserialized object</returns>
        protected static object DeserializeBuffer(byte[] buffer, params string[] permittedClasses)
        {
            return DeserializeBuffer(buffer, (IEnumerable<string>)permittedClasses);
        }

        protected static object DeserializeBuffer(byte[] buffer, IEnumerable<string> permittedClasses)
        {
            // The binder rejects any type whose full name is not in permittedClasses. A null or
            // empty list makes every payload fail with SerializationException.
            var stream = new MemoryStream(buffer);
            var formatter = new BinaryFormatter();
            // With ignoreVersion true, types are resolved by name only, so payloads written by
            // other assembly versions still load.
            formatter.Binder = new SafeDeserializationBinder(permittedClasses, true);

            object ret = formatter.Deserialize(stream);
            return ret;
        }

        /// <summary>
        /// Clears the connection pool for a provided connection string. This is primarily
        /// intended to clear cached connections after a database has been detached.
        /// </summary>
        /// <param name="connectionString">The connection string for the database being cleared</param>
        protected static void ClearConnectionPool(string connectionString)
        {
            // Must ensure that there is a valid connection object on the thread
            using (var conn = new SqlConnection("context connection=true"))
            {
                // The trace call needs an open context connection, which is why one is opened just
                // to log before the pool is cleared.
                conn.Open();
                SqlTrace.Trace(conn, "Clearing connection pool for connection string = {0}", AccessRight.MaskPasswordInConnectionString(connectionString));
            }
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    // ClearPool only needs the connection string and does not open this
                    // connection. Failures are traced and swallowed, so a detached database never
                    // fails the caller.
                    SqlConnection.ClearPool(conn);
                }
            }
            catch (Exception e)
            {
                using (var conn = new SqlConnection("context connection=true"))
                {
                    conn.Open();
                    SqlTrace.Trace(conn, "Failed in clearing connection pool for connection string = {0}: {1}",
                        AccessRight.MaskPasswordInConnectionString(connectionString), e.Message);
                }
            }


        }

        protected static string BuildSetSystemProperty(SystemPropertyItem item, object value, object countVariable)
        {
            return BuildSetSystemProperty(item, value, countVariable, false);
        }

        protected static string BuildSetSystemProperty(SystemPropertyItem item, object value)
        {
            return BuildSetSystemProperty(item, value, null);
        }

        protected static string BuildSetSystemProperty(SystemPropertyItem item, object value, object init, bool encrypt)
        {
            return BuildSetSystemProperty(item, SystemProperty.Value, value,init, encrypt);
        }

        protected static string BuildSetSystemProperty(SystemPropertyItem item, SystemProperty valueType, object value, object countVariable, bool encrypted)
        {
            // When encrypted, the value becomes an EncryptByPassPhrase expression and is stored as
            // that ciphertext. value itself is inserted as SQL text, so callers must pass an
            // already quoted literal or an expression.
            object actualValue = encrypted ? Encrypt(value) : value;
            
            // Upsert keyed on the property name: it inserts when the name is missing and updates
            // otherwise, so each name keeps at most one row.
            string sql = Build(
                "IF NOT EXISTS (SELECT", SystemProperty.Name, "FROM", typeof(SystemProperty), "WHERE", SystemProperty.Name, "=", item, ")",
                "BEGIN",
                "INSERT INTO", typeof(SystemProperty), "(", List(SystemProperty.Name, valueType), ")",
                "SELECT", List(item, actualValue),
                "END",
                "ELSE",
                "BEGIN",
                "UPDATE", typeof(SystemProperty), "SET", valueType, "=", actualValue, "WHERE", SystemProperty.Name, "=", item,
                "END");

            if (countVariable != null)
            {
                // @@ROWCOUNT must be read straight after the insert or update. Any statement added
                // in between would overwrite it.
                sql = Build(sql, "SET", countVariable, "= @@ROWCOUNT");
            }

            return sql;
        }

        protected static string BuildGetSystemProperty(SystemPropertyItem item, object valueVariable, object countVariable)
        {
            return BuildGetSystemProperty(item, SystemProperty.Value, valueVariable,countVariable, false);
        }

        protected static string BuildGetSystemProperty(SystemPropertyItem item,SystemProperty valueType, object valueVariable, object countVariable)
        {
            return BuildGetSystemProperty(item, valueType, valueVariable, countVariable, false);
        }

        protected static string BuildGetSystemProperty(SystemPropertyItem item, object valueVariable)
        {
            return BuildGetSystemProperty(item, valueVariable, null);
        }

        protected static string BuildGetSystemProperty(SystemPropertyItem item, object valueVariable, object init, bool encrypt)
        {
            return BuildGetSystemProperty(item, SystemProperty.Value, valueVariable, init, encrypt);
        }

        protected static string BuildGetSystemProperty(SystemPropertyItem item, SystemProperty valueType, object valueVariable, object countVariable, bool encrypted)
        {
            // DecryptByPassPhrase needs varbinary, so the stored column is cast to VARBINARY(8000)
            // before decryption. Convert then turns the bytes into the item's type.
            var retrievedValue = encrypted
                ? Decrypt(ToSql("CAST(", valueType, "AS VARBINARY(8000))"))
                : ToSql(valueType);

            string sql = Build(
                "SELECT", valueVariable, "=", Convert(item, retrievedValue), 
                "FROM", typeof(SystemProperty), "WHERE", SystemProperty.Name, "=", item);

            if (countVariable != null)
            {
                // A count of 0 tells the caller the property is missing. In that case
                // valueVariable keeps its earlier value, because the SELECT assigns nothing.
                sql = Build(sql, "SET", countVariable, "= @@ROWCOUNT");
            }

            return sql;
        }

        protected static string Encrypt(object vairable)
        {
            // The pass phrase is read from a database extended property at run time, so the SQL
            // text never contains the key. If the property is missing the phrase is NULL, and
            // EncryptByPassPhrase then returns NULL.
            return Build(
                "EncryptByPassPhrase(",                
                "(SELECT CAST(value as NVARCHAR) FROM sys.extended_properties WHERE name =", QuoteCharUnicode("Zalmevik.EncryptPassPhrase"), "),",
                vairable,
                ")");
        }

        protected static string Decrypt(object vairable)
        {
            // Must use the same extended property as Encrypt, or decryption returns NULL.
            return Build(
                "DecryptByPassPhrase(",                
                "(SELECT CAST(value as NVARCHAR) FROM sys.extended_properties WHERE name =", QuoteCharUnicode("Zalmevik.EncryptPassPhrase"), "),",
                vairable,
                ")");
        }

        protected static string ResolveTrusteeName(TInput input, System.Enum trusteeSidVariable)
        {
            string trusteeName = null;
            // The SID is passed as a parameter taken from input, not inlined. SUSER_SNAME returns
            // NULL for an unknown SID, which becomes null here.
            string sql = Build("SELECT SUSER_SNAME(", trusteeSidVariable, ")");

            using (var connection = new SqlConnection("context connection=true"))
            {
                connection.Open();

                using (var command = CreateCommand(connection, sql))
                {
                    command.Parameters.AddRange(Parameters(input));
                    trusteeName = command.ExecuteScalar() as string;

                    SqlTrace.Trace(connection, "ResolveTrusteeName result: {0}", trusteeName);
                }
            }

            return trusteeName;
        }

        #region CheckVersion
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static void CheckVersion(string clientVersion)
        {
            StoredProcedureHelper.CheckVersion(clientVersion);
        }
        #endregion

        #region Check Audit Store

        /// <summary>
        /// Determine if the session exists in the specified Audit Store
        /// </summary>        
        /// <param name="sessionId">SessionId of the Audit Trail</param>
        /// <param name="auditDatabaseId">DatabaseID of the Audit Trail</param>        
        /// <returns>return true if the audit trail exists</returns>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static bool SessionExists(Guid sessionId, int auditDatabaseId)
        {
            string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
            AuditStoreDatabaseType dbType = GetAuditStoreDatabaseTypeById(auditDatabaseId);

            bool ret = false;

            // Only WindowsAndUnix audit databases are queried. Every other type reports the
            // session as not existing.
            if (dbType == AuditStoreDatabaseType.WindowsAndUnix)
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    SqlTrace.Trace(connection, "Querying {0},  Session GUID: {1}", auditDatabaseId, sessionId.ToString());

                    // The Guid format contains only hex digits and hyphens, so placing it inside
                    // quotes cannot break out of the literal.
                    using (var command = SqlHelper.CreateCommand(connection, string.Format(" SELECT COUNT(*)  FROM  [Session]  WHERE  [Session].[SessionId]  =  '{0}' ", sessionId)))
                    {
                        object countVariable = command.ExecuteScalar();
                        if (countVariable != null && !(countVariable is DBNull))
                        {
                            // COUNT(*) returns int, so the unboxing cast matches. A count of 0
                            // means not found.
                            ret = (int) countVariable != 0;
                            SqlTrace.Trace(connection, "Got {0}", ret);
                        }
                    }
                }
            }
            return ret;
        }

        #endregion
    }
}
