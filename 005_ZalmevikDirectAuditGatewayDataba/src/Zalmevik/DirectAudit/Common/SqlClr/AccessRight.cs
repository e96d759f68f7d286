/*
 * Collects the security identity behind the current SQL Server call and answers ownership
 * questions about the current database. The constructor reads the original login's SID and name.
 * Then, while impersonating the caller through ExecuteAs, it reads each non-null SID in
 * sys.login_token and joins them into a comma-separated token, which starts with the login's own
 * SID when one was read. IsDatabaseOwner feeds both UserSid and that token into its queries, and
 * DatabaseGuid reads and caches the database GUID. Each querying member opens its own connection
 * from the stored connection string; BuildSqlConnectionString is a standalone static helper that
 * composes such a string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public class AccessRight
    {
        /// <summary>
        /// Copy of the login's SID; stays an empty array if the first query returns no row.
        /// </summary>
        byte[]  m_userSid;
        string  m_userName;
        /// <summary>
        /// Comma-separated strings from SqlHelper.BytesToHexString: the login SID followed by each
        /// login-token SID in query order. IsDatabaseOwner splices this into the IN list of its
        /// db_owner role query.
        /// </summary>
        string  m_userToken;
        string  m_connectionString;
        /// <summary>
        /// Guid.Empty means not yet loaded; DatabaseGuid fills it on first use.
        /// </summary>
        Guid    m_databaseGuid;

        // initialize the AccessRights object
        public AccessRight(string connectionString)
        {
            // These defaults keep the SID and token non-null even when the queries return no rows;
            // m_userName alone stays null in that case.
            m_databaseGuid = Guid.Empty;
            m_connectionString = connectionString;
            m_userToken = String.Empty;
            m_userSid = new byte[0];
            List<string> loginTokenList = new List<string>();

            using(SqlConnection connection = new SqlConnection(m_connectionString))
            {
                connection.Open();
                // -- get the SID and login name of the current login  ------
                using(SqlCommand cmd = SqlHelper.CreateCommand(connection, "SELECT SUSER_SID(ORIGINAL_LOGIN()), ORIGINAL_LOGIN()"))
                {
                    SqlTrace.Trace(connection, "Get user sid, name: {0}", cmd.CommandText);

                    // ORIGINAL_LOGIN gives the login that opened the session, unaffected by any
                    // impersonation in effect at this point.
                    using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (reader.Read())
                        {
                            // A NULL SID would fail this cast with an InvalidCastException. The
                            // bytes are copied into a new array owned by this object.
                            byte[] sid = (byte[])reader[0];
                            m_userSid = new byte[sid.Length];
                            sid.CopyTo(m_userSid, 0);
                            // The login's own SID goes first in the token list, ahead of the group
                            // SIDs added below.
                            loginTokenList.Add(SqlHelper.BytesToHexString(m_userSid));
                            m_userName = reader.GetString(1);
                        }
                    }
                    SqlTrace.Trace(connection, "User sid: {0}", SqlHelper.BytesToHexString(m_userSid));
                    SqlTrace.Trace(connection, "User name: {0}", m_userName);
                }

                // -- get the GROUP sids that this user is included ----------
                {
                    // NULL SIDs are filtered out, so every row can be cast to byte[] and
                    // converted.
                    string cmdText = "SELECT sid FROM sys.login_token WHERE NOT sid IS NULL;";
                    SqlTrace.Trace(connection, "GetUserTokenSids: {0}",cmdText);
                    // The token query runs under EXECUTE AS CALLER, so sys.login_token reflects
                    // the caller's context. The using block reverts before the connection closes,
                    // which is required because REVERT is sent as a command on that same
                    // connection.
                    using (ExecuteAs executeAs = new ExecuteAs(connection))
                    {
                        using (SqlCommand cmd = SqlHelper.CreateCommand(connection, cmdText))
                        {
                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    loginTokenList.Add(SqlHelper.BytesToHexString((byte[])reader[0]));
                                }
                            }
                        }
                    }
                    // With the login SID and two group SIDs the token holds three entries.
                    // Duplicates are kept, and they do not change the result of the IN list that
                    // consumes the token.
                    m_userToken = String.Join(",", loginTokenList.ToArray());
                    SqlTrace.Trace(connection, "User token: {0}", m_userToken);
                }
            }
        }

        // get the User sid for which stored procedure executes on behalf
        public byte[] UserSid
        {
            get
            {
                // Returns the stored array itself, so changes a caller makes to it are seen by
                // IsDatabaseOwner.
                return m_userSid;
            }
        }

        // get the user name for which stored procedure executes on behalf
        public string UserName
        {
            get
            {
                return m_userName;
            }
        }

        // get the login token for which stored procedure executes on behalf
        public string LoginToken
        {
            get
            {
                return m_userToken;
            }
        }

        // get the connection string.
        public string LocalConnectionString
        {
            get
            {
                return m_connectionString;
            }
        }

        /// <summary>
        /// Not cached: every read opens a connection and runs up to two queries. It is true when
        /// the current database's owner_sid equals UserSid. Failing that, it is true when any
        /// principal whose SID is in LoginToken is a member of db_owner.
        /// </summary>
        public bool IsDatabaseOwner
        {
            get
            {
                bool isOwner = false;
                using(SqlConnection connection = new SqlConnection(m_connectionString))
                {
                    // The first query's literal is built from connection.Database with each single
                    // quote doubled, so a database named a'b becomes N'a''b'.
                    connection.Open();
                    // firstly, check if the login is db_owner
                    string sqlStr = SqlHelper.Build("SELECT SUSER_NAME() FROM SYS.DATABASES WHERE [NAME]=",
                                                String.Format("N'{0}'", connection.Database.Replace("'", "''")), // real database name, not database alias int that login
                                                "AND [OWNER_SID] = ",UserSid);

                    SqlTrace.Trace(connection, "Is dbo: {0}", sqlStr);

                    using(SqlCommand cmd = SqlHelper.CreateCommand(connection, sqlStr))
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            // Any returned row means the owner SID matched; the selected
                            // SUSER_NAME() value itself is never read.
                            isOwner = reader.Read();
                        }
                        SqlTrace.Trace(connection, "Is dbo result: {0}", isOwner);
                    }

                    // Role membership is checked only when the direct owner check found no row.
                    if (!isOwner)
                    {
                        // try to find if [db_owner] role includes current login
                        sqlStr = SqlHelper.Build("SELECT COUNT(*) FROM SYS.DATABASE_ROLE_MEMBERS A " +
                                                "WHERE A.ROLE_PRINCIPAL_ID = (SELECT PRINCIPAL_ID FROM SYS.DATABASE_PRINCIPALS WHERE NAME='db_owner') "+
                                                "AND A.MEMBER_PRINCIPAL_ID IN (SELECT PRINCIPAL_ID FROM SYS.DATABASE_PRINCIPALS WHERE SID IN (" + this.LoginToken + "))");

                        SqlTrace.Trace(connection, "Is db_owner: {0}", sqlStr);

                        using (SqlCommand cmd = SqlHelper.CreateCommand(connection, sqlStr) )
                        {
                            // COUNT(*) comes back as int, which this cast expects. Any count above
                            // zero, such as 1 for a single matching group, counts as ownership.
                            int count = (int)cmd.ExecuteScalar();
                            // found id
                            isOwner = (count > 0);
                        }
                        SqlTrace.Trace(connection, "Is db_owner result: {0}", isOwner);
                    }
                }
                return isOwner;
            }
        }

        public Guid DatabaseGuid
        {
            get
            {
                // Because Guid.Empty doubles as the not-loaded marker, the query runs on the first
                // read and is skipped afterwards once a non-empty GUID is stored.
                if (m_databaseGuid == Guid.Empty)
                {
                    using (SqlConnection connection = new SqlConnection(m_connectionString))
                    {
                        connection.Open();
                        // DB_ID() with no argument is the connection's current database, so the
                        // GUID belongs to the database the connection string leads to.
                        using (SqlCommand cmd = SqlHelper.CreateCommand(connection,
                            "SELECT DATABASE_GUID FROM SYS.DATABASE_RECOVERY_STATUS WHERE DATABASE_ID = DB_ID()"))
                        using (SqlDataReader reader =
                            cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            reader.Read();
                            m_databaseGuid = (Guid)reader[0];
                        }
                    }
                }

                return m_databaseGuid;
            }
        }

        /// <summary>
        /// Build sql connection string
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="databaseName"></param>
        /// <param name="useWindowsAuth"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="connectionTimeout"></param>
        /// <param name="encrypt"></param>
        /// <param name="trustServerCertificate"></param>
        /// <param name="pooling"></param>
        /// <param name="additionalParameters"></param>
        /// <returns></returns>
        public static string BuildSqlConnectionString(string serverName, string databaseName,
            bool useWindowsAuth, string userId, string password,
            int? connectionTimeout, bool? encrypt, bool?
            trustServerCertificate, bool? pooling, int? maxPoolSize, string additionalParameters)
        {
            // Only serverName is required; every other argument may be null or empty.
            if (string.IsNullOrEmpty(serverName))
            {
                throw new ArgumentException("BuildSqlConnectionString.serverName");
            }

            // Starting from additionalParameters means anything the arguments below leave unset
            // (null nullable values, empty databaseName) keeps the value given there, while any
            // explicit value overrides it. Example: "Connect Timeout=30" with connectionTimeout
            // null keeps 30; with 15 the result has 15.
            SqlConnectionStringBuilder connectionParameters =
                new SqlConnectionStringBuilder(additionalParameters);

            connectionParameters.DataSource = serverName;

            if (!string.IsNullOrEmpty(databaseName))
            {
                connectionParameters.InitialCatalog = databaseName;
            }

            if (pooling.HasValue)
            {
                connectionParameters.Pooling = pooling.Value;
            }

            if (maxPoolSize.HasValue)
            {
                connectionParameters.MaxPoolSize = maxPoolSize.Value;
            }

            if (encrypt.HasValue)
            {
                connectionParameters.Encrypt = encrypt.Value;
            }

            if (trustServerCertificate.HasValue)
            {
                connectionParameters.TrustServerCertificate =
                    trustServerCertificate.Value;
            }

            // IntegratedSecurity is set on every call, overriding additionalParameters. With
            // Windows auth, user ID and password are left as additionalParameters gave them.
            connectionParameters.IntegratedSecurity = useWindowsAuth;
            if (!useWindowsAuth)
            {
                connectionParameters.UserID = userId;
                connectionParameters.Password = password;
            }

            if (connectionTimeout.HasValue)
            {
                connectionParameters.ConnectTimeout = connectionTimeout.Value;
            }

            return connectionParameters.ConnectionString;
        }
    }
}
