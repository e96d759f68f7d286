/*
 * Answers permission questions for the logged-on user of the gateway database and builds the SQL
 * filters that limit which audit sessions and events that user may see. Most checks format a
 * SELECT against one permission table and run it on the SQL CLR context connection. Each treats
 * the existence of a first row as the answer, so every call is a fresh round trip with nothing
 * cached. The public Can* members combine these checks with short-circuit OR, usually testing the
 * management database administrator first. GetAuditTrailsWhereClause turns audit role definitions
 * into a WHERE fragment, and HasAuditTrailPermission and HasDeleteSessionPermission run that
 * fragment against the audit store database after applying the own-session policies.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using AuditStoreDatabaseGetByIdProcedure = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure<Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreDatabaseGetByIdV1, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreDatabaseGetByIdV1.Input, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreDatabaseGetByIdV1.Output, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreDatabaseGetByIdV1.Variables>;
using AuditStoreGetByIdProcedure = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure<Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreGetByIdV3, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreGetByIdV3.Input, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreGetByIdV3.Output, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreGetByIdV3.Variables>;
using CompliancePolicyGetProcedure = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure<Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.CompliancePolicyGet, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.CompliancePolicyGet.Input, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.CompliancePolicyGet.Output, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.CompliancePolicyGet.Variables>;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
    /// <summary>
    /// Takes LoginToken, UserSid, IsDatabaseOwner, LocalConnectionString and
    /// BuildSqlConnectionString from the inherited SqlClr AccessRight. The queries here place
    /// LoginToken inside an SQL IN ( ) list, so it must already be text that forms such a list,
    /// while UserSid is always turned into one literal with BytesToHexString.
    /// </summary>
    public class AccessRight : Zalmevik.DirectAudit.Common.SqlClr.AccessRight
    {
        /// <summary>
        /// Values written into the BaseAuditTrailEvent.Type test that GetAuditTrailsWhereClause
        /// adds for audit-event queries: 0 for a WindowsAudit caller and 1 for a UnixAudit caller.
        /// </summary>
        private const int AuditEventType_Windows = 0;
        private const int AuditEventType_Unix = 1;
        private string m_primaryConnectionString;

        /// <summary>
        /// Uses the SQL CLR context connection, which is the connection of the calling session
        /// inside SQL Server.
        /// </summary>
        public AccessRight()
            : this("context connection=true")
        {
        }

        /// <param name="connectionString"></param>
        public AccessRight(string connectionString)
            : base(connectionString)
        {
            m_primaryConnectionString = string.Empty;
        }

        /// <summary>
        /// Has installation permission
        /// </summary>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasInstallationPermission(InstallationRight right)
        {
            bool result;
            string query;
            result = false;
            // The test (AccessRight | right) = AccessRight holds only when every bit of the
            // requested right is already set in the stored mask. A stored 6 with right 2 gives 6 |
            // 2 = 6 and matches, while right 1 gives 7 and does not. A right of 0 matches any row
            // of a listed trustee. A row for any SID in LoginToken counts, so rights granted to
            // any SID in that list apply to the user.
            query = string.Format(" SELECT  [InstallationPermission].[TrusteeSid]  FROM  [InstallationPermission]  WHERE  [InstallationPermission].[TrusteeSid]  IN (  {0}  )  AND (  [InstallationPermission].[AccessRight]  | {1} )=  [InstallationPermission].[AccessRight] ",
                LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    // SingleRow is enough because only the existence of a matching row matters;
                    // Read returns false when no row matches, which leaves the result false.
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasInstallationPermission result: {0} {1}", right, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Has management database permission
        /// </summary>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasManagementDatabasePermission(ManagementDatabaseRight right)
        {
            bool result;
            string query;
            result = false;
            // Same existence-and-mask test as HasInstallationPermission, applied to
            // ManagementDatabasePermission. The table is not filtered by any id, so one matching
            // row for any token SID grants the right.
            query = string.Format(" SELECT  [ManagementDatabasePermission].[TrusteeSid]  FROM  [ManagementDatabasePermission]  WHERE  [ManagementDatabasePermission].[TrusteeSid]  IN (  {0}  )  AND (  [ManagementDatabasePermission].[AccessRight]  | {1} )=  [ManagementDatabasePermission].[AccessRight] ",
                LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasManagementDatabasePermission result: {0} {1}", right, result);

                }
            }
            return result;
        }

        /// <summary>
        /// Has audit store permission.
        /// </summary>
        /// <param name="auditStoreId"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasAuditStorePermission(int auditStoreId, AuditStoreRight right)
        {
            bool result;
            string query;
            result = false;
            // Adds an AuditStoreId filter to the mask test, so only grants recorded for that one
            // store count. A store id with no rows gives false.
            query = string.Format(" SELECT  [AuditStorePermission].[TrusteeSid]  FROM  [AuditStorePermission]  WHERE  [AuditStorePermission].[AuditStoreId]  =  {0}  AND  [AuditStorePermission].[TrusteeSid]  IN (  {1}  )  AND (  [AuditStorePermission].[AccessRight]  | {2} )=  [AuditStorePermission].[AccessRight] ",
                auditStoreId, LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                // The full query text is traced before it runs, and the result is traced again
                // afterwards.
                SqlTrace.Trace(connection, "HasAuditStorePermission (id {0}): {1}", auditStoreId, query);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasAuditStorePermission (id {0}) result: {1} {2}", auditStoreId, right, result);

                }
            }
            return result;
        }

        /// <summary>
        /// Has audit store database permission.
        /// </summary>
        /// <param name="auditStoreDatabaseId"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasAuditStoreDatabasePermission(int auditStoreDatabaseId, AuditStoreRight right)
        {
            bool result;
            string query;
            result = false;
            // Resolves the database to its owning store through the join on AuditStoreId, so the
            // rights tested are store rights that cover each database of that store. A database id
            // that does not exist yields no row and false.
            query = string.Format(" SELECT  [AuditStorePermission].[TrusteeSid]  FROM  [AuditStorePermission]  INNER JOIN  [AuditStoreDatabase]  ON  [AuditStoreDatabase].[AuditStoreId]  =  [AuditStorePermission].[AuditStoreId]  WHERE  [AuditStoreDatabase].[Id]  =  {0}  AND  [AuditStorePermission].[TrusteeSid]  IN (  {1}  )  AND (  [AuditStorePermission].[AccessRight]  | {2} )=  [AuditStorePermission].[AccessRight] ",
                auditStoreDatabaseId, LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "HasAuditStoreDatabasePermission (id {0}): {1}", auditStoreDatabaseId, query);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasAuditStoreDatabasePermission (id {0}) result: {1} {2}", auditStoreDatabaseId, right, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Has any audit store permission
        /// </summary>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasAnyAuditStorePermission(AuditStoreRight right)
        {
            bool result;
            string query;
            result = false;
            // Leaves out the store filter, so holding the right on any single store is enough.
            query = string.Format(" SELECT  [AuditStorePermission].[TrusteeSid]  FROM  [AuditStorePermission]  WHERE  [AuditStorePermission].[TrusteeSid]  IN (  {0}  )  AND (  [AuditStorePermission].[AccessRight]  | {1} )=  [AuditStorePermission].[AccessRight] ",
                LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasAnyAuditStorePermission (any database) result: {0} {1}", right, result);

                }
            }
            return result;
        }

        /// <summary>
        /// Has query permission
        /// </summary>
        /// <param name="queryId"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasQueryPermission(int queryId, QueryRight right)
        {
            bool result;
            string query;
            result = false;
            // Grants are recorded per query id in QueryPermission; the same all-bits mask test
            // decides which rows count.
            query = string.Format(" SELECT  [QueryPermission].[TrusteeSid]  FROM  [QueryPermission]  WHERE  [QueryPermission].[QueryId]  =  {0}  AND  [QueryPermission].[TrusteeSid]  IN (  {1}  )  AND (  [QueryPermission].[AccessRight]  | {2} )=  [QueryPermission].[AccessRight] ",
                queryId, LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "HasQueryPermission (id {0}): {1}", queryId, query);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasQueryPermission (id {0}) result: {1}", queryId, result);

                }
            }
            return result;
        }

        /// <summary>
        /// Has any query permission
        /// </summary>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasAnyQueryPermission(QueryRight right)
        {
            bool result;
            string query;
            result = false;
            // Without a query id filter, a grant of the right on any one query is enough.
            query = string.Format(" SELECT  [QueryPermission].[TrusteeSid]  FROM  [QueryPermission]  WHERE  [QueryPermission].[TrusteeSid]  IN (  {0}  )  AND (  [QueryPermission].[AccessRight]  | {1} )=  [QueryPermission].[AccessRight] ",
                LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasAnyQueryPermission (any query) result: {0}", result);

                }
            }
            return result;
        }

        /// <summary>
        /// Has audit role permission
        /// </summary>
        /// <param name="roleId"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool HasAuditRolePermission(int roleId, AuditRoleRight right)
        {
            bool result;
            string query;
            result = false;
            // Filters on RoleId, so only grants recorded for that audit role count.
            query = string.Format(" SELECT  [AuditRolePermission].[TrusteeSid]  FROM  [AuditRolePermission]  WHERE  [AuditRolePermission].[RoleId]  =  {0}  AND  [AuditRolePermission].[TrusteeSid]  IN (  {1}  )  AND (  [AuditRolePermission].[AccessRight]  | {2} )=  [AuditRolePermission].[AccessRight] ",
                roleId, LoginToken, (int)right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "HasAuditRolePermission (id {0}): {1}", roleId, query);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasAuditRolePermission (id {0}) result: {1}", roleId, result);

                }
            }
            return result;
        }

        /// <summary>
        /// Indicate the logon user has permission to change audit role membership or not.
        /// </summary>
        /// <returns></returns>
        public bool HasAnyAuditRoleChangeMembershipPermission()
        {
            bool result;
            string query;
            result = false;
            // True when any audit role grants a token SID the fixed mask 2, written directly into
            // the SQL text. T-SQL applies | before =, so even without parentheses this is the same
            // all-bits test as in the helpers above. The reader is not limited to one row, but
            // only the first Read is used.
            query = string.Format(" SELECT  [AuditRolePermission].[RoleId]  FROM  [AuditRolePermission]  WHERE  [AuditRolePermission].[TrusteeSid]  IN (  {0}  ) AND  [AuditRolePermission].[AccessRight]  | 2 =  [AuditRolePermission].[AccessRight] ",
                LoginToken);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "HasAnyAuditRoleChangeMembershipPermission (any audit roles) result: {0}", result);

                }
            }
            return result;
        }

        /// <summary>
        /// Get audit store database connection string
        /// </summary>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="additionalConnectionParameters"></param>
        /// <returns></returns>
        public string GetAuditStoreDatabaseConnectionString(string server, string database, string additionalConnectionParameters, bool pooling)
        {
            //Get outgoing account credentials or windows authentication information
            StoredProcedures.OutgoingAccountCredentialsGet.Output account;
            // The credentials are read on every call, with no caching between calls.
            account = new StoredProcedures.OutgoingAccountCredentialsGet.Output();

            // The stored procedure fills the output struct fields directly through out arguments;
            // the first argument is passed as null.
            Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.OutgoingAccountCredentialsGet.StoredProcedure(null, out account.IsWindowsAuthentication, out account.UserName, out account.Password, out account.UserSid, out account.Count);

            // This is the real connection string, the one returned to the caller, password
            // included.
            string connectionString = GetConnectionString(server, database, additionalConnectionParameters, account, pooling);

            // For SQL authentication a second string is built from the same fields with the
            // password replaced by asterisks, only for the trace below. With Windows
            // authentication the real string is reused, and MaskPasswordInConnectionString still
            // hides any Password= entry it holds.
            string maskedConnectionString = account.IsWindowsAuthentication ? connectionString : GetConnectionString(server, database, additionalConnectionParameters, new Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.OutgoingAccountCredentialsGet.Output
            {
                IsWindowsAuthentication = account.IsWindowsAuthentication,
                UserName = account.UserName,
                Password = "****************",
                Count = account.Count
            }, pooling);

            // A context connection is opened here only to write the trace.
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "Audit Store Database connection string (server:{0}, database:{1}): {2}", server, database, MaskPasswordInConnectionString(maskedConnectionString));
            }

            return connectionString;
        }

        /// <summary>
        /// Gets the audit store database connection string by id.
        /// </summary>
        /// <param name="id">The audit store database id.</param>
        /// <returns>String.</returns>
        public string GetAuditStoreDatabaseConnectionStringById(int id)
        {
            // Looks up server, database and extra parameters of the audit store database, then
            // always asks for a pooled connection string. Each call runs the lookup procedure and
            // the credentials procedure again.
            StoredProcedures.AuditStoreDatabaseGetByIdV1.Output o =
                AuditStoreDatabaseGetByIdProcedure.ExecuteNonQuery("context connection=true", new StoredProcedures.AuditStoreDatabaseGetByIdV1.Input(id));

            return GetAuditStoreDatabaseConnectionString(o.Server, o.Database, o.AdditionalConnectionParameters, true);
        }

        /// <summary>
        /// Gets the type of the audit store database by id.
        /// </summary>
        /// <param name="id">The audit store database id.</param>
        /// <returns>Database type enumeration.</returns>
        public AuditStoreDatabaseType GetAuditStoreDatabaseTypeById(int id)
        {
            StoredProcedures.AuditStoreDatabaseGetByIdV1.Output o =
                AuditStoreDatabaseGetByIdProcedure.ExecuteNonQuery("context connection=true", new StoredProcedures.AuditStoreDatabaseGetByIdV1.Input(id));

            // The stored number is cast directly to the enum. HasAuditTrailPermission treats any
            // value other than Unix and WindowsAndUnix as unknown and throws, while
            // HasDeleteSessionPermission returns null.
            return (AuditStoreDatabaseType)o.Type;
        }

        /// <summary>
        /// Indicates whether or not the authenticated user originally executed a query.
        /// </summary>
        /// <param name="queryId"></param>
        /// <returns></returns>
        public bool IsQueryOwner(int queryId)
        {
            bool result;
            string query;
            result = false;
            // Compares Query.OwnerSid with the user's own SID only, so SIDs that appear just in
            // LoginToken do not make someone the owner.
            query = string.Format(" SELECT  [Query].[Id]  FROM  [Query]  WHERE  [Query].[Id]  =  {0}  AND  [Query].[OwnerSid]  =  {1} ",
                queryId, Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.BytesToHexString(UserSid));

            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "Result: {0}", result);
                }
            }

            return result;
        }

        /// <summary>
        /// Indicates whether or not the authenticated user belongs to the fixed database role 'user' in the management database.
        /// </summary>
        public bool IsUser
        {
            get
            {
                // A database owner counts as a user without running the query.
                bool result = IsDatabaseOwner;

                if (!result)
                {
                    string query;

                    // Counts the memberships that the token SIDs' database principals hold in the
                    // role named 'user'. COUNT(*) always returns exactly one row, so the single
                    // Read and the int cast below always have a value.
                    query = "SELECT COUNT(*) FROM SYS.DATABASE_ROLE_MEMBERS A WHERE A.ROLE_PRINCIPAL_ID = ";
                    query += "(SELECT PRINCIPAL_ID FROM SYS.DATABASE_PRINCIPALS WHERE NAME='user') AND ";
                    query += "A.MEMBER_PRINCIPAL_ID IN (SELECT PRINCIPAL_ID FROM SYS.DATABASE_PRINCIPALS WHERE SID IN (" + LoginToken + "))";

                    // Unlike the other checks, this one runs on LocalConnectionString from the
                    // base class rather than on the context connection.
                    using (SqlConnection connection = new SqlConnection(LocalConnectionString))
                    {
                        connection.Open();
                        using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                        {
                            using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                            {
                                reader.Read();
                                result = (int)reader[0] > 0;
                            }
                            SqlTrace.Trace(connection, "Result: {0}", result);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Indicates whether or not the logon user has administrative permission 
        /// to access management database.  
        /// </summary>
        public bool IsManagementDatabaseAdministrator()
        {
            bool result;
            string query;
            object o;

            result = false;

            // The count is returned only if at least one Administrator system property exists;
            // otherwise the batch produces no result set and ExecuteScalar returns null.
            query = string.Format(" IF EXISTS(SELECT 1 FROM  [SystemProperty]  WHERE  [SystemProperty].[Name]  =  'Administrator'  )  BEGIN  SELECT COUNT(  [SystemProperty].[Value]  ) FROM  [SystemProperty]  WHERE  [SystemProperty].[Name]  =  'Administrator'  AND  [SystemProperty].[Value]  IN (  {0}  )   END ",
                LoginToken);

            o = null;
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    o = command.ExecuteScalar();
                }
                SqlTrace.Trace(connection, "IsManageDatabaseAdministrator result: {0}", o);
            }

            // With administrators configured the count decides, and 0 means false even for a
            // database owner. With none configured the answer falls back to IsDatabaseOwner.
            // Example: no Administrator rows give o = null and the owner test; one row whose Value
            // matches a token SID gives 1 and true.
            if (o is int)
            {
                result = (int)o > 0;
            }
            else
            {
                result = IsDatabaseOwner;
            }
            return result;
        }

        /// <summary>
        /// Indicates whether or not the logon user has administrative permission from specified audit store database.  
        /// </summary>
        /// <param name="auditStoreId"></param>
        /// <returns></returns>
        public bool IsAuditStoreAdministrator(int auditStoreId)
        {
            bool result;
            string query;
            result = false;
            // Matches any SID in LoginToken against the store's administrator list, with no access
            // mask involved.
            query = string.Format(" SELECT 1 FROM  [AuditStoreAdministrator]  WHERE  [AuditStoreAdministrator].[AuditStoreId]  =  {0}  AND  [AuditStoreAdministrator].[TrusteeSid]  IN (  {1}  ) ",
                auditStoreId, LoginToken);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "IsAuditStoreAdministrator (id {0}): {1}", auditStoreId, query);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "IsAuditStoreAdministrator (id {0}) result: {1}", auditStoreId, result);

                }
            }
            return result;
        }

        /// <summary>
        /// Indicates whether or not the logon user has administrative permission from specified audit store database.  
        /// <param name="auditStoreDatabaseId"></param>
        /// </summary>
        public bool IsAuditStoreDatabaseAdministrator(int auditStoreDatabaseId)
        {
            bool result;
            string query;
            result = false;
            // Joins the database to its store and, unlike IsAuditStoreAdministrator, matches
            // TrusteeSid against the user's own SID only, not the whole LoginToken list.
            query = string.Format(" SELECT 1 FROM  [AuditStoreDatabase]  INNER JOIN  [AuditStoreAdministrator]  ON   [AuditStoreAdministrator].[AuditStoreId]  =  [AuditStoreDatabase].[AuditStoreId]  WHERE  [AuditStoreDatabase].[Id]  =  {0}  AND  [AuditStoreAdministrator].[TrusteeSid]  =  {1} ",
                auditStoreDatabaseId, Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.BytesToHexString(UserSid));
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "IsAuditStoreDatabaseAdministrator (id {0}): {1}", auditStoreDatabaseId, query);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "IsAuditStoreDatabaseAdministrator (id {0}) result: {1}", auditStoreDatabaseId, result);

                }
            }
            return result;
        }

        /// <summary>
        /// Indicates whether or not the logon user has administrative permission on any of audit store database.
        /// </summary>
        public bool IsAnyAuditStoreAdministrator()
        {
            bool result;
            string query;
            result = false;
            // Compares with the user's own SID only and accepts an administrator entry on any
            // store.
            query = string.Format(" SELECT 1 FROM  [AuditStoreAdministrator]  WHERE  [AuditStoreAdministrator].[TrusteeSid]  =  {0} ",
                Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.BytesToHexString(UserSid));
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "IsAnyAuditStoreAdministrator: {0}", query);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "IsAnyAuditStoreAdministrator result: {0}", result);

                }
            }
            return result;
        }

        /// <summary>
        /// Every Can* property below recomputes on each read. IsManagementDatabaseAdministrator
        /// runs first, and the installation query runs only when it returns false.
        /// </summary>
        public bool CanChangeInstallationPermission
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ChangePermission)); }
        }

        public bool CanModifyInstallationName
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ModifyName)); }
        }

        public bool CanModifyInstallationPopup
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManagePopup)); }
        }

        public bool CanModifyInstallationAuditOption
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageAuditOption)); }
        }

        public bool CanManageManagementDatabaseList
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageMangementDatabaseList)); }
        }

        public bool CanManageAuditStoreList
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageAuditDatabaseList)); }
        }

        public bool CanManageCollector
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageCollector)); }
        }

        public bool CanManageAuditedMachine
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageAuditedMachine)); }
        }

        public bool CanManageQuery
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageQuery)); }
        }

        public bool CanManagePublication
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManagePublication)); }
        }

        public bool CanManageLicense
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageLicense)); }
        }

        public bool CanPerformAudit
        {
            get
            {
                bool result = false;
                // True when any token SID holds at least one audit role assignment, whatever that
                // role grants; the query checks below use this as a precondition.
                string query = string.Format(" SELECT  [AuditRoleAssignment].[TrusteeSid]  FROM  [AuditRoleAssignment]  WHERE  [AuditRoleAssignment].[TrusteeSid]  IN (  {0}  ) ", LoginToken);
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    connection.Open();
                    using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                    {
                        using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            result = reader.Read();
                        }
                        SqlTrace.Trace(connection, "CanPerformAudit result: {0}", result);

                    }
                }                
                return result;
            }
        }

        public bool CanUpdatePublication
        {
            // Evaluated left to right with short-circuit OR. A user without any of these rights
            // therefore triggers up to 18 queries from this class before false is returned.
            get { return (IsManagementDatabaseAdministrator()
                                                || HasInstallationPermission(InstallationRight.ModifyName)
                                                || HasInstallationPermission(InstallationRight.ManageAuditDatabaseList)
                                                || HasInstallationPermission(InstallationRight.ManageMangementDatabaseList)
                                                || HasInstallationPermission(InstallationRight.ManageCollector)
                                                || HasInstallationPermission(InstallationRight.ManageAuditedMachine)
                                                || HasInstallationPermission(InstallationRight.ManageLicense)
                                                || HasInstallationPermission(InstallationRight.ManagePublication)
                                                || HasInstallationPermission(InstallationRight.ManageReporting)
                                                || HasManagementDatabasePermission(ManagementDatabaseRight.ModifyName)
                                                || HasManagementDatabasePermission(ManagementDatabaseRight.ManageSite)
                                                || HasManagementDatabasePermission(ManagementDatabaseRight.RemoveDatabase)
                                                || IsAnyAuditStoreAdministrator()
                                                || HasAnyAuditStorePermission(AuditStoreRight.ModifyName)
                                                || HasAnyAuditStorePermission(AuditStoreRight.ManageSite)
                                                || HasAnyAuditStorePermission(AuditStoreRight.ManageDatabase)
                                                || HasAnyAuditStorePermission(AuditStoreRight.ManageCollector)
                                                || HasAnyAuditStorePermission(AuditStoreRight.ManageAuditedMachine)); }
        }

        public bool CanManageAuditRole
        {
            // CanChangeAuditRolePermission, CanChangeAuditRoleDefinition and
            // CanChangeAuditRoleMembership all pass through this check first.
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageAuditRole)); }
        }

        public bool CanManageReporting
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageReporting)); }
        }

        public bool CanManageAlerts
        {
            get { return (IsManagementDatabaseAdministrator() || HasInstallationPermission(InstallationRight.ManageAlerts)); }
        }

        /// <summary>
        /// Whether there is audit trail permission assigned explicitly
        /// </summary>
        /// <param name="trusteeSid"></param>
        /// <returns></returns>
        public bool AnyAssignedPermission(byte[] trusteeSid)
        {
            bool result;
            string query;
            result = false;
            // Checks the given SID, not the logged-on user, against the permission tables, role
            // assignments, store administrators and the Administrator system property. UNION ALL
            // with TOP(1) stops at the first hit, and an empty union means the SID has no explicit
            // entry anywhere. Only exact matches on this SID count, so rights that reach it
            // through group SIDs are not seen.
            query = string.Format(" SELECT TOP(1) * FROM (  SELECT  [InstallationPermission].[TrusteeSid]  FROM  [InstallationPermission]  WHERE  [InstallationPermission].[TrusteeSid]  =  {0}  UNION ALL  SELECT  [ManagementDatabasePermission].[TrusteeSid]  FROM  [ManagementDatabasePermission]  WHERE  [ManagementDatabasePermission].[TrusteeSid]  =  {0}  UNION ALL  SELECT  [AuditStorePermission].[TrusteeSid]  FROM  [AuditStorePermission]  WHERE  [AuditStorePermission].[TrusteeSid]  =  {0}  UNION ALL  SELECT  [AuditRolePermission].[TrusteeSid]  FROM  [AuditRolePermission]  WHERE  [AuditRolePermission].[TrusteeSid]  =  {0}  UNION ALL  SELECT  [QueryPermission].[TrusteeSid]  FROM  [QueryPermission]  WHERE  [QueryPermission].[TrusteeSid]  =  {0}  UNION ALL  SELECT  [AuditRoleAssignment].[TrusteeSid]  FROM  [AuditRoleAssignment]  WHERE  [AuditRoleAssignment].[TrusteeSid]  =  {0}  UNION ALL  SELECT  [AuditStoreAdministrator].[TrusteeSid]  FROM  [AuditStoreAdministrator]  WHERE  [AuditStoreAdministrator].[TrusteeSid]  =  {0}  UNION ALL  SELECT  [SystemProperty].[Value]  FROM  [SystemProperty]  WHERE  [SystemProperty].[Value]  =  {0}  AND  [SystemProperty].[Name]  =  'Administrator'  ) AS P ",
                Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.BytesToHexString(trusteeSid));
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        result = reader.Read();
                    }
                    SqlTrace.Trace(connection, "AnyAssignedPermission result: {0} {1}", Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.BytesToHexString(trusteeSid), result);

                }
            }

            return result;

        }

        public bool CanChangeManagementDatabasePermission()
        {
            // Management database checks follow one pattern: administrator first, then the
            // matching ManagementDatabasePermission bit.
            return (IsManagementDatabaseAdministrator() || HasManagementDatabasePermission(ManagementDatabaseRight.ChangePermission));
        }

        public bool CanModifyDatabaseName()
        {
            return (IsManagementDatabaseAdministrator() || HasManagementDatabasePermission(ManagementDatabaseRight.ModifyName));
        }

        public bool CanManageSite()
        {
            return (IsManagementDatabaseAdministrator() || HasManagementDatabasePermission(ManagementDatabaseRight.ManageSite));
        }

        public bool CanRemoveDatabase()
        {
            return (IsManagementDatabaseAdministrator() || HasManagementDatabasePermission(ManagementDatabaseRight.RemoveDatabase));
        }

        public bool CanManageSQLLogin
        {
            // One of two members here that test IsDatabaseOwner directly, together with
            // CanChangeManagementDatabaseAdministrator. It also accepts the installation-wide
            // ManageReporting right.
            get { return IsDatabaseOwner || IsManagementDatabaseAdministrator() || HasManagementDatabasePermission(ManagementDatabaseRight.ManageSQLLogin) || HasInstallationPermission(InstallationRight.ManageReporting); }
        }

        public bool CanManageTrace()
        {
            return (IsManagementDatabaseAdministrator() || HasManagementDatabasePermission(ManagementDatabaseRight.ManageTrace));
        }

        public bool CanChangeManagementDatabaseAdministrator()
        {
            // Database owners may change the administrator list even when
            // IsManagementDatabaseAdministrator is false because configured administrators leave
            // them out.
            return (IsManagementDatabaseAdministrator() || IsDatabaseOwner);
        }

        public bool CanChangeAuditStoreAdministrator(int auditStoreId)
        {
            return (IsManagementDatabaseAdministrator() || IsAuditStoreAdministrator(auditStoreId));
        }

        public bool CanChangeAuditStorePermission(int auditStoreId)
        {
            // Store checks follow one order: management administrator, then administrator of this
            // store, then the specific bit in that store's permissions.
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreAdministrator(auditStoreId)
                                    || HasAuditStorePermission(auditStoreId, AuditStoreRight.ChangePermission));
        }

        public bool CanModifyAuditStoreName(int auditStoreId)
        {
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreAdministrator(auditStoreId)
                                    || HasAuditStorePermission(auditStoreId, AuditStoreRight.ModifyName));
        }

        public bool CanManageAuditStoreSite(int auditStoreId)
        {
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreAdministrator(auditStoreId)
                                    || HasAuditStorePermission(auditStoreId, AuditStoreRight.ManageSite));
        }

        public bool CanRemoveAuditStore(int auditStoreId)
        {
            // Removing a store accepts the installation-wide ManageAuditDatabaseList right instead
            // of a per-store right.
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreAdministrator(auditStoreId)
                                    || HasInstallationPermission(InstallationRight.ManageAuditDatabaseList));
        }

        public bool CanManageAuditStoreSQLLogin(int auditStoreId)
        {
            // Either installation list right is enough here, besides store administration and the
            // store's own ManageSQLLogin bit.
            return (IsManagementDatabaseAdministrator()
                                    || HasInstallationPermission(InstallationRight.ManageMangementDatabaseList)
                                    || HasInstallationPermission(InstallationRight.ManageAuditDatabaseList)
                                    || IsAuditStoreAdministrator(auditStoreId)
                                    || HasAuditStorePermission(auditStoreId, AuditStoreRight.ManageSQLLogin));
        }

        public bool CanManageAuditStoreTrace(int auditStoreId)
        {
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreAdministrator(auditStoreId)
                                    || HasAuditStorePermission(auditStoreId, AuditStoreRight.ManageTrace));
        }

        public bool CanManageAuditStoreCollector(int auditStoreId)
        {
            return (IsManagementDatabaseAdministrator() || IsAuditStoreAdministrator(auditStoreId) || HasAuditStorePermission(auditStoreId, AuditStoreRight.ManageCollector));
        }

        public bool CanManageAuditStoreAuditedMachine(int auditStoreId)
        {
            return (IsManagementDatabaseAdministrator() || IsAuditStoreAdministrator(auditStoreId) || HasAuditStorePermission(auditStoreId, AuditStoreRight.ManageAuditedMachine));
        }

        public bool CanManageAuditStore(int auditStoreId)
        {
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreAdministrator(auditStoreId)
                                    || HasAuditStorePermission(auditStoreId, AuditStoreRight.ManageDatabase));
        }

        public bool CanModifyAuditStoreDatabaseName(int auditStoreDatabaseId)
        {
            // Database-level checks go through the owning store: both the administrator test and
            // the permission test join AuditStoreDatabase to its store. Renaming, managing and
            // removing a database all require the same ManageDatabase store right.
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreDatabaseAdministrator(auditStoreDatabaseId)
                                    || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageDatabase));
        }

        public bool CanManageAuditStoreDatabase(int auditStoreDatabaseId)
        {
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreDatabaseAdministrator(auditStoreDatabaseId) || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageDatabase));
        }

        public bool CanRemoveAuditStoreDatabase(int auditStoreDatabaseId)
        {
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreDatabaseAdministrator(auditStoreDatabaseId)
                                    || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageDatabase));
        }

        public bool CanManageAuditStoreDatabaseCollector(int auditStoreDatabaseId)
        {
            return (IsManagementDatabaseAdministrator() || IsAuditStoreDatabaseAdministrator(auditStoreDatabaseId) || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageCollector));
        }

        public bool CanManageAuditStoreDatabaseAuditedMachine(int auditStoreDatabaseId)
        {
            return (IsManagementDatabaseAdministrator() || IsAuditStoreDatabaseAdministrator(auditStoreDatabaseId) || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageAuditedMachine));
        }

        public bool CanManageAuditStoreDatabaseSQLLogin(int auditStoreDatabaseId)
        {
            // Accepts ManageMangementDatabaseList but, unlike CanManageAuditStoreSQLLogin, not
            // ManageAuditDatabaseList. Either ManageDatabase or ManageSQLLogin on the store is
            // also enough.
            return (IsManagementDatabaseAdministrator()
                                    || HasInstallationPermission(InstallationRight.ManageMangementDatabaseList)
                                    || IsAuditStoreDatabaseAdministrator(auditStoreDatabaseId)
                                    || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageDatabase)
                                    || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageSQLLogin));
        }

        public bool CanManageAuditStoreDatabaseTrace(int auditStoreDatabaseId)
        {
            return (IsManagementDatabaseAdministrator()
                                    || IsAuditStoreDatabaseAdministrator(auditStoreDatabaseId)
                                    || HasAuditStoreDatabasePermission(auditStoreDatabaseId, AuditStoreRight.ManageTrace));
        }

        public bool CanReadQuery(int queryId)
        {
            // Query owners always pass. Otherwise CanManageQuery is enough, or an explicit query
            // grant, which only counts when the user also holds some audit role assignment.
            return (IsQueryOwner(queryId) || CanManageQuery || (CanPerformAudit && HasQueryPermission(queryId, QueryRight.Read)));
        }

        public bool CanChangeQueryPermission(int queryId)
        {
            return (IsQueryOwner(queryId) || CanManageQuery || (CanPerformAudit && HasQueryPermission(queryId, QueryRight.ChangePermission)));
        }

        public bool CanDeleteQuery(int queryId)
        {
            return (IsQueryOwner(queryId) || CanManageQuery || (CanPerformAudit && HasQueryPermission(queryId, QueryRight.Delete)));
        }

        public bool CanModifyQuery(int queryId)
        {
            // Modification leaves out CanManageQuery, so query managers who are not the owner
            // still need an explicit Modify grant plus an audit role assignment.
            return (IsQueryOwner(queryId) || (CanPerformAudit && HasQueryPermission(queryId, QueryRight.Modify)));
        }

        public bool CanChangeAuditRolePermission(int roleId)
        {
            // CanManageAuditRole covers every role; otherwise the user needs the right recorded
            // for this role id.
            return (CanManageAuditRole || HasAuditRolePermission(roleId, AuditRoleRight.ChangePermission));
        }

        public bool CanChangeAuditRoleDefinition(int roleId)
        {
            return (CanManageAuditRole || HasAuditRolePermission(roleId, AuditRoleRight.ChangeDefinition));
        }

        public bool CanChangeAuditRoleMembership(int roleId)
        {
            return (CanManageAuditRole || HasAuditRolePermission(roleId, AuditRoleRight.ChangeMembership));
        }

        public static string GetConnectionString(string server, string database, string additionalConnectionParameters, Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.OutgoingAccountCredentialsGet.Output account, bool pooling)
        {
            // Takes the authentication mode, user name and password from the outgoing account; the
            // other fixed arguments go to BuildSqlConnectionString unchanged.
            return BuildSqlConnectionString(server, database, account.IsWindowsAuthentication, account.UserName, account.Password, null, true, true, pooling, 300, additionalConnectionParameters);
        }

        /// <summary>
        /// Passes true in the place the other overload fills from account.IsWindowsAuthentication,
        /// with no user name or password and null for pooling.
        /// </summary>
        public static string GetConnectionString(string server, string database, string additionalConnectionParameters)
        {
            //Build window credential connection string
            return BuildSqlConnectionString(server, database, true, null, null, null,true, true, null, 300, additionalConnectionParameters);
        }

        /// <summary>
        /// Returns each 'group =' segment of the definition, from that text up to and including the
        /// next ';', with commas turned into ';' so that a comma-separated list splits later. It
        /// recurses on the rest to find further segments. Example: "a; group = x, y; b" gives
        /// "group = x; y;", and the recursion on " b" adds nothing. Without a ';' the segment runs
        /// to the end of the text, and text before the first 'group =' is dropped. The match needs
        /// exactly one space before '='.
        /// </summary>
        private static string ExtractGroupDefinitions(string definition)
        {
            StringBuilder sb = new StringBuilder();

            var index = definition.IndexOf("group =");

            if (index != -1)
            {
                definition = definition.Substring(index);

                index = definition.IndexOf(";");

                if (index == -1)
                {
                    definition = definition.Replace(',', ';');
                    sb.Append(definition);
                }
                else
                {
                    // The text now starts with 'group', so Trim removes only trailing white space
                    // and the ';' index found above stays valid.
                    definition = definition.Trim();

                    var str = definition.Substring(0, index + 1);
                    sb.Append(str.Replace(',', ';'));

                    definition = definition.Substring(index + 1);
                    sb.Append(ExtractGroupDefinitions(definition));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the groups from the audit role definition.
        /// </summary>
        /// <param name="definition">The definition.</param>
        /// <param name="groups">The groups.</param>
        public static void GetGroupsFromAuditRoleDefinition(string definition, List<string> groups)
        {
            // Appends to the caller's list rather than replacing it, and adds nothing for null,
            // empty or group-free definitions. The extracted text is split on ';' and then on '='.
            // A trimmed piece containing '@' loses its first and last character and is added if
            // anything is left. Example: "group = 'g@1'; 'h@2';" yields g@1 and h@2, while the
            // piece "group " is skipped because it has no '@'. Duplicates are not removed.
            if (!string.IsNullOrEmpty(definition) && definition.Contains("group ="))
            {
                // Extract all group definitions from the text
                string groupDefinitions = ExtractGroupDefinitions(definition);
                string[] groupArray = groupDefinitions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var temp in groupArray)
                {
                    string[] values = temp.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string v in values)
                    {
                        string str = v.Trim();

                        // Add to the list
                        if (str.Contains("@"))
                        {
                            string name = str.Substring(1, str.Length - 2);

                            if (!string.IsNullOrEmpty(name))
                            {
                                groups.Add(name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the group criteria.
        /// </summary>
        /// <param name="groupList">The group list.</param>
        /// <param name="isAuditEvent">if set to <c>true</c> [is audit event].</param>
        /// <returns>System.String.</returns>
        public static string ApplyGroupCriteria(List<string> groupList, bool isAuditEvent, Zalmevik.DirectAudit.GatewayDatabase.AuditStoreDatabaseType dbType)
        {
            // Turns group names into a filter on the user names of their members. The names are
            // ORed into one lookup against Groups and GroupMembers in the gateway database, and
            // each member found becomes one equality term. GetAuditTrailsWhereClause calls it only
            // when groupList has entries.
            var result = string.Empty;
            List<string> whereClauseList = new List<string>();
            List<string> list = new List<string>();

            // Apply group filter
            foreach (string group in groupList)
            {
                // Each name passes through StringPredicate.EscapeNormalString before it goes into
                // an N'' literal, and member names below are handled the same way.
                string str = "Groups.GroupName = N'" + StringPredicate.EscapeNormalString(group) + "'";
                whereClauseList.Add(str);
            }

            result = string.Join(" OR ", whereClauseList.ToArray());
            // Clears the caller's list as a side effect, so that list is empty when this method
            // returns.
            groupList.Clear();
            whereClauseList.Clear();

            // DISTINCT keeps a user who belongs to several of the listed groups from adding
            // duplicate terms.
            string query = string.Format(" SELECT DISTINCT  [GroupMembers].[UserName]  FROM  [GroupMembers]  INNER JOIN  [Groups]  ON  [Groups].[Id]  =  [GroupMembers].[GroupId]  WHERE (  {0}  ) ", result);

            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Audit-event queries filter on [AuditTrailEvent].[Username], and
                            // session queries filter on [Session].[UserName].
                            if (isAuditEvent)
                            {
                                list.Add("[AuditTrailEvent].[Username] = N'" + StringPredicate.EscapeNormalString(reader[0].ToString()) + "'");
                            }
                            else
                            {
                                list.Add("[Session].[UserName] = N'" + StringPredicate.EscapeNormalString(reader[0].ToString()) + "'");
                            }
                        }
                    }
                }
            }

            // The returned text always starts with " AND " so it can be appended right after a
            // condition. Example: members u1 and u2 with isAuditEvent false give " AND
            // ([Session].[UserName] = N'u1' OR [Session].[UserName] = N'u2')". With no members it
            // is " AND (1=2)".
            var groupCriteria = " AND (1=2)";

            if (list.Count > 0)
            {
                groupCriteria = " AND (" + string.Join(" OR ", list.ToArray()) + ")";
                list.Clear();
            }

            return groupCriteria;
        }

        /// <summary>
        /// Gets the audit trails where clause.
        /// </summary>
        /// <param name="auditDatabaseId">The audit store database id.</param>
        /// <param name="auditRight">Read = activity review, delete = delete session</param>
        /// <param name="callerType">Windows audit, Unix audit and Windows activity (SAT) have different where clause to filter audit right</param>
        /// <param name="isAuditEvent">Identify the used table</param>
        /// <returns></returns>
        public string GetAuditTrailsWhereClause(int auditDatabaseId, AuditTrailRight auditRight, Type callerType, bool isAuditEvent)
        {
            // The five arguments fit only the longer overload, so isJoinable takes its default of
            // true. Calls with four arguments bind to this overload, because C# prefers a
            // candidate that needs no default values.
            return GetAuditTrailsWhereClause(auditDatabaseId, auditRight, callerType, isAuditEvent, true);
        }

        /// <summary>
        ///  Gets the audit trails where clause.
        /// </summary>
        /// <param name="auditDatabaseId">The audit database id.</param>
        /// <param name="auditRight">The audit right.</param>
        /// <param name="callerType">Type of the caller.</param>
        /// <param name="isAuditEvent">if set to <c>true</c> [is audit event].</param>
        /// <param name="applyGroupCriteria">if set to <c>true</c> [apply group criteria].</param>
        /// <param name="isJoinable">false when the caller's FROM list has no SessionReviewer, so the reviewer clause is left out.</param>
        /// <returns> System.String.</returns>
        public string GetAuditTrailsWhereClause(int auditDatabaseId, AuditTrailRight auditRight, Type callerType, bool isAuditEvent = false, bool applyGroupCriteria = true, bool isJoinable = true)
        {
            string result = string.Empty;
            List<string> whereClauseList = new List<string>();
            List<string> definitionList = new List<string>();
            List<string> groupList = new List<string>();
            // The right is sent as its integer mask and compared in SQL with the same all-bits
            // test the helpers use.
            int right = (int)auditRight;
            // One round trip answers both questions. When any token SID holds installation mask
            // 64, the batch returns one row with 1. Otherwise it returns 0, followed by a second
            // result set with the definition of each audit role that is assigned to a token SID
            // and whose AccessRight includes every bit of the requested right.
            string query = string.Format(" IF EXISTS(SELECT 1 FROM  [InstallationPermission]  WHERE  [InstallationPermission].[TrusteeSid]  IN(  {0}  )"
                           + " AND (  [InstallationPermission].[AccessRight]  | 64 ) =  [InstallationPermission].[AccessRight]  )"
                           + "  BEGIN SELECT 1 END "
                           + " ELSE BEGIN "
                           + " SELECT 0; "
                           + " SELECT  [AuditRole].[Definition]  FROM  [AuditRole]"
                           + "  INNER JOIN  [AuditRoleAssignment]  ON  [AuditRole].[Id]  =  [AuditRoleAssignment].[RoleId]"
                           + "  WHERE  [AuditRoleAssignment].[TrusteeSid]  IN (  {0}  ) AND (  [AuditRole].[AccessRight]  |  {1}  )=  [AuditRole].[AccessRight]"
                           + "  END "
                            , LoginToken, right);
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // A 1 sets 1=1 and skips parsing role definitions entirely. For 0 the
                        // reader moves to the second result set and collects definitions, which
                        // may be none.
                        if (reader.Read())
                        {
                            // Administrator can audit all.
                            if ((int)reader[0] == 1)
                            {
                                result = "1=1";
                            }
                            else if (reader.NextResult())
                            {
                                while (reader.Read())
                                {
                                    definitionList.Add(reader[0].ToString());
                                }
                            }
                        }
                    }
                }
            }

            // Stays null for administrators, so they never get the reviewer clause.
            string sessionReviewer = null;

            if (string.IsNullOrEmpty(result))
            {
                // Only non-administrators reach this block. It loads the database type and the
                // owning store's id and name, which AqlCommand.Parse takes along with each
                // definition.
                StoredProcedures.AuditStoreDatabaseGetByIdV1.Output output = AuditStoreDatabaseGetByIdProcedure.ExecuteNonQuery("context connection=true", new StoredProcedures.AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
                
                int databaseType = output.Type;
                int auditStoreId = output.AuditStoreId;
                Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.AuditStoreGetByIdV3.Output outputAuditStore = AuditStoreGetByIdProcedure.ExecuteNonQuery("context connection=true", new StoredProcedures.AuditStoreGetByIdV3.Input(auditStoreId));
                string auditStoreName = outputAuditStore.Name;

                foreach (string definition in definitionList)
                {
                    // Each definition is parsed on its own. Only target types whose exact runtime
                    // type equals callerType contribute, so a subclass of callerType would not
                    // match.
                    AqlCommand aqlCommand = AqlCommand.Parse(definition, auditStoreId, auditStoreName, auditDatabaseId, databaseType, isAuditEvent);

                    // Apply audit filters
                    foreach (TargetType target in aqlCommand.TargetTypes)
                    {
                        if (target.GetType().Equals(callerType))
                        {
                            // Audit-event queries ask the target for its event-specific clause
                            // through GetWhereClause(true); session queries use its WhereClause
                            // property.
                            string where = string.Format("({0})", isAuditEvent ? target.GetWhereClause(isAuditEvent) : target.WhereClause);

                            // Groups are collected once per matching target, so a definition with
                            // two matching targets adds its groups twice. They are applied only
                            // once, after all definitions, to the joined clause.
                            if (applyGroupCriteria && definition.Contains("group ="))
                            {
                                GetGroupsFromAuditRoleDefinition(definition, groupList);
                            }

                            // For audit events, BaseAuditTrailEvent.Type narrows the clause to
                            // Windows (0) or Unix (1) events; other caller types get no such test.
                            if (isAuditEvent)
                            {
                                if (callerType.Equals(typeof(WindowsAudit)))
                                {
                                    where = "(" + where + " AND BaseAuditTrailEvent.Type = " + AuditEventType_Windows + ")";
                                }
                                else if (callerType.Equals(typeof(UnixAudit)))
                                {
                                    where = "(" + where + " AND BaseAuditTrailEvent.Type = " + AuditEventType_Unix + ")";
                                }
                            }

                            // Identical clauses from different roles are kept only once, so the OR
                            // list does not grow with duplicate roles.
                            if (!whereClauseList.Contains(where))
                            {
                                whereClauseList.Add(where);
                            }
                        }
                    }
                }

                if (auditRight != AuditTrailRight.Delete && !isAuditEvent && databaseType == (int)AuditStoreDatabaseType.WindowsAndUnix)
                {
                    // Reviewers listed in SessionReviewer keep access to a mixed-database session for any
                    // right except Delete, even when no role grants anything and result stays
                    // "1=2". Any query that receives this clause must have SessionReviewer in its
                    // FROM list.
                    sessionReviewer = string.Format("SessionReviewer.ReviewerSid IN ({0})", LoginToken);
                }

                // No any audit right, so we add one condition to return none record.
                result = "1=2";
                // Example: clauses (A) and (B) become "(A) OR (B)", followed by the group fragment
                // when groups were collected. With no clauses the result stays 1=2, and any
                // collected groups are ignored.
                if (whereClauseList.Count > 0)
                {
                    result = string.Join(" OR ", whereClauseList.ToArray());
                    if (groupList.Count > 0)
                    {
                        var str = ApplyGroupCriteria(groupList, isAuditEvent, (Zalmevik.DirectAudit.GatewayDatabase.AuditStoreDatabaseType)databaseType);

                        result += str;
                    }
                }
            }

            // The reviewer test is ORed outside the role clause and wrapped once more, as in
            // "(((A) OR (B)) OR SessionReviewer.ReviewerSid IN (...))". Administrators get
            // "(1=1)". With isJoinable false the reviewer test is left out and only "(result)" is
            // returned.
            if (!string.IsNullOrEmpty(sessionReviewer) && isJoinable)
            {
                return string.Format("(({0}) OR {1})", result, sessionReviewer);
            }
            else
            {
                return string.Format("({0})", result);
            }
        }

        /// <summary>
        /// Whether the logon user has audit permission on current session.
        /// Both admin and user can use this function with different auditDatabaseId.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="auditDatabaseId"></param>
        /// <param name="right"></param>
        public bool HasAuditTrailPermission(Guid sessionId, int auditDatabaseId, AuditTrailRight right)
        {
            // Two lookups of the same database record give the connection string and the type. The
            // method then works in two phases: it reads the session owner's SID from the audit
            // store database to apply the own-session policies, then counts the session under the
            // clause from GetAuditTrailsWhereClause.
            string connectionString = GetAuditStoreDatabaseConnectionStringById(auditDatabaseId);
            AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);

            string query = string.Empty;
            // This starting value is used only as a default; the mixed-database branch overwrites
            // it from the session row.
            SessionType sessionType = SessionType.Unix;

            if (databaseType == AuditStoreDatabaseType.Unix)
            {
                // Unix databases key sessions by Id and store AdUserSid as a string, which
                // SecurityIdentifier parses and converts to binary for comparison with UserSid.
                query = string.Format(" SELECT  [Session].[AdUserSid]  FROM  [Session]  WHERE  [Session].[Id]  =  '{0}' ", sessionId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                    {
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string sidStr = (reader[0] is System.DBNull) ? null : reader[0].ToString();

                                // A null or empty owner SID skips both own-session policies and
                                // goes straight to the role check.
                                if (!string.IsNullOrEmpty(sidStr))
                                {
                                    System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(sidStr);

                                    byte[] sessionSid = new byte[sid.BinaryLength];
                                    sid.GetBinaryForm(sessionSid, 0);

                                    // The SID comparison runs before the policy lookup, so the
                                    // policy procedure is called only for the user's own sessions.
                                    // When the policy is on, the answer is false even if roles
                                    // would allow the action.
                                    if (right == AuditTrailRight.UpdateStatus && AreEqual(sessionSid, UserSid) && DisableReviewingOwnSession)
                                    {
                                        return false;
                                    }
                                    else if (right == AuditTrailRight.Delete && AreEqual(sessionSid, UserSid) && DisableDeletingOwnSession)
                                    {
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                // A missing session raises an exception here, while
                                // HasDeleteSessionPermission handles the same case on its own
                                // terms.
                                throw new Exception(string.Format("Cannot find session by id :{0}", sessionId));
                            }
                        }
                    }
                }
                // The clause is built from the gateway's role data but evaluated in the audit
                // store database; the Unix schema joins Status on Session_Id.
                query = string.Format(" SELECT COUNT(  [Session].[Id]  ) FROM  [Session]  LEFT JOIN  [Status]  WITH (NOLOCK)  ON  [Session].[Id]  =  [Status].[Session_Id]  WHERE  [Session].[Id]  =  '{0}'  AND  {1} ",
                                        sessionId, GetAuditTrailsWhereClause(auditDatabaseId, right, typeof(UnixAudit), false));
            }
            else if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
            {
                // Mixed databases key sessions by SessionId and return AdUserSid in binary form,
                // which is compared byte for byte with UserSid.
                query = string.Format(" SELECT  [Session].[SessionType]  ,  [Session].[AdUserSid]  FROM  [Session]  WHERE  [Session].[SessionId]  =  '{0}' ", sessionId);
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                    {
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                sessionType = (SessionType)reader[0];

                                // A NULL owner becomes null, which AreEqual always treats as
                                // unequal, so the policies do not apply to it.
                                byte[] sessionSid = (reader[1] is System.DBNull) ? null : (byte[])reader[1];

                                if (right == AuditTrailRight.UpdateStatus && AreEqual(sessionSid, UserSid) && DisableReviewingOwnSession)
                                {
                                    return false;
                                }
                                else if (right == AuditTrailRight.Delete && AreEqual(sessionSid, UserSid) && DisableDeletingOwnSession)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                throw new Exception(string.Format("Cannot find session by id :{0}", sessionId));
                            }
                        }
                    }
                }

                Type auditType;

                // The session's own type decides which target types of the role definitions filter
                // it, so a Unix session on a mixed database is judged by UnixAudit rules.
                if (sessionType == SessionType.Unix)
                {
                    auditType = typeof(UnixAudit);
                }
                else if (sessionType == SessionType.Windows)
                {
                    auditType = typeof(WindowsAudit);
                }
                else
                {
                    throw new Exception("Unknown session type");
                }

                // The LEFT OUTER JOIN to SessionReviewer is needed because, for rights other than
                // Delete on mixed databases, the clause may reference SessionReviewer.ReviewerSid.
                // Several reviewer rows can count one session more than once, but only a count
                // above zero matters.
                query = string.Format(" SELECT COUNT(  [Session].[SessionId]  ) FROM  [Session]  WITH (NOLOCK)  LEFT JOIN  [Status]  WITH (NOLOCK)  ON  [Session].[SessionId]  =  [Status].[SessionId]  LEFT JOIN  [SessionDetail]  WITH (NOLOCK)  ON  [Session].[SessionId]  =  [SessionDetail].[SessionId]  LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId  WHERE  [Session].[SessionId]  =  '{0}'  AND  {1} ",
                        sessionId, GetAuditTrailsWhereClause(auditDatabaseId, right, auditType, false));
            }
            else
            {
                // Only Unix and WindowsAndUnix databases are supported; any other type throws
                // before a query runs.
                throw new Exception("Unknown database type");
            }

            bool result = false;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    // COUNT returns an int, so the cast holds; any count above zero grants the
                    // right.
                    result = ((int)command.ExecuteScalar() > 0);
                }
            }
            return result;
        }

        /// <summary>
        /// Compare [byte] array.
        /// </summary>
        /// <param name="array1"></param>
        /// <param name="array2"></param>
        /// <returns></returns>
        private static bool AreEqual(byte[] array1, byte[] array2)
        {
            // Null on either side counts as unequal, so two null arrays also compare as false.
            if (array1 == null || array2 == null)
            {
                return false;
            }

            if (array1.Length != array2.Length)
            {
                return false;
            }

            for (int i = 0; i < array1.Length; i++)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Get DisableReviewingOwnSession from db.
        /// </summary>
        public bool DisableReviewingOwnSession
        {
            get
            {
                // Reads the policy through a stored procedure on every access, with no caching;
                // callers test it last so it runs only after the SIDs have matched.
                Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.CompliancePolicyGet.Output output =
                    CompliancePolicyGetProcedure.ExecuteNonQuery(
                    "context connection=true",
                    new StoredProcedures.CompliancePolicyGet.Input(Tables.SystemPropertyItem.DisableReviewingOwnSession.ToString()));
                return output.Enabled;
            }
        }

        /// <summary>
        /// Get DisableDeletingOwnSession from db.
        /// </summary>
        public bool DisableDeletingOwnSession
        {
            get
            {
                // Same lookup as DisableReviewingOwnSession, keyed by the
                // DisableDeletingOwnSession system property name.
                Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.CompliancePolicyGet.Output output =
                    CompliancePolicyGetProcedure.ExecuteNonQuery(
                    "context connection=true",
                    new StoredProcedures.CompliancePolicyGet.Input(Tables.SystemPropertyItem.DisableDeletingOwnSession.ToString()));
                return output.Enabled;
            }
        }

        /// <summary>
        /// Has delete session permission
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="auditDatabaseId"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public bool? HasDeleteSessionPermission(Guid sessionId, int auditDatabaseId, AuditTrailRight right)
        {
            // Returns false when the own-session delete policy blocks the user and null when the
            // database type, or on a mixed database the session or its type, cannot be resolved.
            // Otherwise it returns the count result. Only DisableDeletingOwnSession is consulted,
            // and only when right is Delete.
            string connectionString = GetAuditStoreDatabaseConnectionStringById(auditDatabaseId);
            AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);

            string query = string.Empty;
            SessionType sessionType = SessionType.Unix;

            if (databaseType == AuditStoreDatabaseType.Unix)
            {
                query = string.Format(" SELECT  [Session].[AdUserSid]  FROM  [Session]  WHERE  [Session].[Id]  =  '{0}' ", sessionId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                    {
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // On Unix databases a missing session is not handled separately; the
                            // count query below then finds no row and the answer is false.
                            if (reader.Read())
                            {
                                string sidStr = (reader[0] is System.DBNull) ? null : reader[0].ToString();

                                if (!string.IsNullOrEmpty(sidStr))
                                {
                                    System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(sidStr);

                                    byte[] sessionSid = new byte[sid.BinaryLength];
                                    sid.GetBinaryForm(sessionSid, 0);

                                    if (right == AuditTrailRight.Delete && AreEqual(sessionSid, UserSid) && DisableDeletingOwnSession)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
                query = string.Format(" SELECT COUNT(  [Session].[Id]  ) FROM  [Session]  LEFT JOIN  [Status]  WITH (NOLOCK)  ON  [Session].[Id]  =  [Status].[Session_Id]  WHERE  [Session].[Id]  =  '{0}'  AND  {1} ",
                                        sessionId, GetAuditTrailsWhereClause(auditDatabaseId, right, typeof(UnixAudit), false));
            }
            else if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
            {
                query = string.Format(" SELECT  [Session].[SessionType]  ,  [Session].[AdUserSid]  FROM  [Session]  WHERE  [Session].[SessionId]  =  '{0}' ", sessionId);
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                    {
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                sessionType = (SessionType)reader[0];

                                byte[] sessionSid = (reader[1] is System.DBNull) ? null : (byte[])reader[1];

                                if (right == AuditTrailRight.Delete && AreEqual(sessionSid, UserSid) && DisableDeletingOwnSession)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                // A missing session on a mixed database is traced and reported as
                                // null instead of raising an exception.
                                SqlTrace.Trace(connection, "Cannot find session by id :{0}", sessionId);
                                return null;
                            }
                        }
                    }

                    Type auditType;

                    if (sessionType == SessionType.Unix)
                    {
                        auditType = typeof(UnixAudit);
                    }
                    else if (sessionType == SessionType.Windows)
                    {
                        auditType = typeof(WindowsAudit);
                    }
                    else
                    {
                        // An unknown session type is also traced and reported as null.
                        SqlTrace.Trace(connection, "Unknown session type");
                        return null;
                    }
                    // Built while the first connection is still open inside the using block; the
                    // count itself runs on a new connection below.
                    query = string.Format(" SELECT COUNT(  [Session].[SessionId]  ) FROM  [Session]  WITH (NOLOCK)  LEFT JOIN  [Status]  WITH (NOLOCK)  ON  [Session].[SessionId]  =  [Status].[SessionId]  LEFT JOIN  [SessionDetail]  WITH (NOLOCK)  ON  [Session].[SessionId]  =  [SessionDetail].[SessionId]  WHERE  [Session].[SessionId]  =  '{0}'  AND  {1} ",
                                    sessionId, GetAuditTrailsWhereClause(auditDatabaseId, right, auditType, false));
                }
            }
            else
            {
                // Any database type other than Unix and WindowsAndUnix yields null without running
                // a query.
                return null;
            }

            bool result = false;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(connection, query))
                {
                    // As in HasAuditTrailPermission, a count above zero means the where clause
                    // admits the session.
                    result = ((int)command.ExecuteScalar() > 0);
                }
            }
            return result;
        }

        /// <summary>
        /// Masks the password in the specified data source.
        /// </summary>
        /// <param name="connectionString">Connection string.</param>
        /// <returns></returns>
        internal static string MaskPasswordInConnectionString(string connectionString)
        {
            // Replaces the text from "Password=" up to the next ';', or up to the end, with
            // "Password=*****". Example: "Server=s;Password=abc;Pooling=true" finds "Password=abc"
            // and gives "Server=s;Password=*****;Pooling=true". The search is case-sensitive, and
            // only the first "Password=" entry decides what is replaced, although Replace then
            // changes every identical copy.
            string maskedConnectionString;
            try
            {
                if (string.IsNullOrEmpty(connectionString))
                {
                    maskedConnectionString = connectionString;
                }
                else
                {
                    //Get password index in the original connection string.
                    int index = connectionString.IndexOf("Password=");

                    if (-1 != index)
                    {
                        //Get password length in the original connection string.
                        int length = connectionString.Substring(index).IndexOf(';');
                        // IndexOf ran on the substring, so length already counts from index; -1
                        // means the password runs to the end of the string.
                        if (length == -1)
                        {
                            length = connectionString.Length - index;
                        }

                        //Mask string.
                        string password = connectionString.Substring(index, length);
                        connectionString = connectionString.Replace(password, "Password=" + "*****");
                    }

                    maskedConnectionString = connectionString;
                }
            }
            catch (Exception)
            {
                // A failure while masking only empties the returned text, so the caller's trace
                // still proceeds.
                maskedConnectionString = string.Empty;
            }

            return maskedConnectionString;
        }
    }
}
