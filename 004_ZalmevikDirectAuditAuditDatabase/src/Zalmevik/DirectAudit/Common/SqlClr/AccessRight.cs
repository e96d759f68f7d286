/*
 * Identifies the SQL Server login behind a connection string and answers permission questions
 * about it in that connection's database. The constructor opens one connection and reads the
 * original login's SID and name. It then switches to EXECUTE AS CALLER through ExecuteAs and
 * collects every SID in sys.login_token. It joins all these SIDs into one comma-separated token
 * string. IsDatabaseOwner and DatabaseGuid each open a new connection from the stored string
 * whenever they query, and IsDatabaseOwner depends on the SID and token captured at construction.
 * BuildSqlConnectionString is a standalone static helper that composes a connection string from
 * parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;



namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public class AccessRight
    {

        /// <summary>
        /// Holds its own copy of the login SID bytes, and stays an empty array if the first query
        /// returns no row.
        /// </summary>
        byte[] m_userSid;
        string m_userName;
        /// <summary>
        /// Holds a comma-separated list of SID strings with the login SID first; it is exposed as
        /// LoginToken and inserted into the IN list of the db_owner query.
        /// </summary>
        string m_userToken;

        string m_connectionString;
        /// <summary>
        /// Caches the database GUID; Guid.Empty means it has not been read yet, so an empty result
        /// is queried again on every get.
        /// </summary>
        Guid m_databaseGuid;


        public AccessRight(string connectionString)
        {
            m_databaseGuid = Guid.Empty;
            m_connectionString = connectionString;
            // Token and SID start empty, so they stay empty rather than null when no row is read;
            // m_userName has no such default and stays null.
            m_userToken = string.Empty;
            m_userSid = new byte[0];

            // Collects the login SID followed by each sys.login_token SID; duplicates are kept,
            // which a SQL IN list tolerates.
            List<string> userTokens = new List<string>();

            using (SqlConnection connection = new SqlConnection(m_connectionString))
            {
                connection.Open();

                // ORIGINAL_LOGIN returns the login that opened the session rather than an
                // impersonated one, so the SID and name describe the connecting login.
                using (SqlCommand command = SqlHelper.CreateCommand(connection, "SELECT SUSER_SID(ORIGINAL_LOGIN()), ORIGINAL_LOGIN()"))
                {
                    SqlTrace.Trace(connection, "Get user sid, name: {0}", command.CommandText);

                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (reader.Read())
                        {
                            // The value is copied into a new array of the same length, so
                            // m_userSid is not the array the reader returned.
                            byte[] outputMADCode = (byte[])reader[0];
                            m_userSid = new byte[outputMADCode.Length];
                            outputMADCode.CopyTo(m_userSid, 0);

                            userTokens.Add(SqlHelper.BytesToHexString(m_userSid));

                            m_userName = reader.GetString(1);
                        }
                    }

                    SqlTrace.Trace(connection, "User sid: {0}", SqlHelper.BytesToHexString(m_userSid));
                    SqlTrace.Trace(connection, "User name: {0}", m_userName);
                }

                {
                    const string QUERY = "SELECT sid FROM sys.login_token WHERE NOT sid IS NULL;";

                    SqlTrace.Trace(connection, "GetUserTokenSids: {0}", QUERY);

                    // sys.login_token is read inside EXECUTE AS CALLER so it lists the caller's
                    // tokens; the using block reverts that context before the connection is
                    // closed.
                    using (new ExecuteAs(connection))
                    {
                        using (SqlCommand command = SqlHelper.CreateCommand(connection, QUERY))
                        {
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    userTokens.Add(SqlHelper.BytesToHexString((byte[])reader[0]));
                                }
                            }
                        }
                    }


                    // Example: login SID s and token SIDs t1 and t2 give "s,t1,t2", each part in
                    // the form SqlHelper.BytesToHexString produces.
                    m_userToken = String.Join(",", userTokens.ToArray());

                    SqlTrace.Trace(connection, "User token: {0}", m_userToken);
                }
            }
        }

        public byte[] UserSid
        {
            get
            {
                return m_userSid;
            }
        }

        public string UserName
        {
            get
            {
                return m_userName;
            }
        }

        public string LoginToken
        {
            get
            {
                return m_userToken;
            }
        }

        public string LocalConnectionString
        {
            get
            {
                return m_connectionString;
            }
        }

        /// <summary>
        /// Opens a new connection on every read. It first checks whether the login SID is the
        /// current database's owner SID, and only if not, whether any token SID belongs to a member
        /// of the db_owner role.
        /// </summary>
        public bool IsDatabaseOwner
        {
            get
            {

                bool result = false;

                using (SqlConnection connection = new SqlConnection(m_connectionString))
                {
                    connection.Open();

                    // The database name has its quotes doubled inside an N'' literal, so O'Hare
                    // becomes N'O''Hare'; any returned row means the owner SID matched.
                    String command = SqlHelper.Build("SELECT SUSER_NAME() FROM SYS.DATABASES WHERE [NAME]=", string.Format("N'{0}'", connection.Database.Replace("'", "''")), "AND [OWNER_SID] = ", this.UserSid);

                    SqlTrace.Trace(connection, "Is dbo: {0}", command);

                    using (SqlCommand queryCmd = SqlHelper.CreateCommand(connection, command))
                    {
                        using (SqlDataReader reader = queryCmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            result = reader.Read();
                        }

                        SqlTrace.Trace(connection, "Is dbo result: {0}", result);
                    }

                    if (!result)
                    {
                        // LoginToken goes into the SID IN (...) list verbatim, so it must keep the
                        // comma-joined form the constructor builds.
                        command = SqlHelper.Build(
                              "SELECT COUNT(*) FROM SYS.DATABASE_ROLE_MEMBERS A WHERE A.ROLE_PRINCIPAL_ID = (SELECT PRINCIPAL_ID FROM SYS.DATABASE_PRINCIPALS WHERE NAME='db_owner') AND A.MEMBER_PRINCIPAL_ID IN (SELECT PRINCIPAL_ID FROM SYS.DATABASE_PRINCIPALS WHERE SID IN (" + LoginToken + "))"
                          );

                        SqlTrace.Trace(connection, "Is db_owner: {0}", command);

                        using (SqlCommand queryCmd = SqlHelper.CreateCommand(connection, command))
                        {
                            // COUNT(*) returns one int row even when nothing matches, giving 0 and
                            // so a false result.
                            int rowCount = (int)queryCmd.ExecuteScalar();
                            result = rowCount > 0;
                        }


                        SqlTrace.Trace(connection, "Is db_owner result: {0}", result);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Reads DATABASE_GUID for the connection's current database, DB_ID(), only on the first
        /// access and returns the cached value after that.
        /// </summary>
        public Guid DatabaseGuid
        {
            get
            {

                if (m_databaseGuid == Guid.Empty)
                {
                    using (SqlConnection connection = new SqlConnection(m_connectionString))
                    {
                        connection.Open();

                        using (SqlCommand command = SqlHelper.CreateCommand(connection, "SELECT DATABASE_GUID FROM SYS.DATABASE_RECOVERY_STATUS WHERE DATABASE_ID = DB_ID()"))
                        {
                            using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                            {
                                reader.Read();

                                m_databaseGuid = (Guid)reader[0];
                            }
                        }
                    }
                }

                return m_databaseGuid;
            }
        }

        /// <summary>
        /// Parses additionalParameters first, so any explicit argument overrides the same key. A
        /// null optional argument leaves whatever additionalParameters or the builder defaults set.
        /// An empty serverName throws ArgumentException before any parsing.
        /// </summary>
        public static string BuildSqlConnectionString(string serverName, string databaseName, bool useWindowsAuth, string userId, string password, int? connectionTimeout, bool? encrypt, bool? trustServerCertificate, bool? pooling, int? maxPoolSize, string additionalParameters)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                throw new ArgumentException("BuildSqlConnectionString.serverName");
            }

            // Example: additionalParameters "Pooling=false" with pooling true yields Pooling=True;
            // with pooling null it stays False.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(additionalParameters);

            builder.DataSource = serverName;


            // An empty databaseName keeps any Initial Catalog already given in
            // additionalParameters.
            if (!string.IsNullOrEmpty(databaseName))
            {
                builder.InitialCatalog = databaseName;
            }

            if (pooling != null)
            {
                builder.Pooling = pooling.Value;
            }

            if (maxPoolSize != null)
            {
                builder.MaxPoolSize = maxPoolSize.Value;
            }

            if (encrypt != null)
            {
                builder.Encrypt = encrypt.Value;
            }

            if (trustServerCertificate != null)
            {
                builder.TrustServerCertificate = trustServerCertificate.Value;
            }

            // Integrated Security is always written. With Windows auth, User ID and Password are
            // left untouched, so values from additionalParameters remain.
            builder.IntegratedSecurity = useWindowsAuth;

            if (!useWindowsAuth)
            {
                builder.UserID = userId;
                builder.Password = password;
            }

            if (connectionTimeout != null)
            {
                builder.ConnectTimeout = connectionTimeout.Value;
            }

            return builder.ConnectionString;
        }


    }
}
