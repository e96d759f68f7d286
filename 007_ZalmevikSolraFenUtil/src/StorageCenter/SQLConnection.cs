/*
 * Stores strings, XML documents and DataTable changes in a SQL Server table, and reads query
 * results back into DataSets. Every public Save or Load call builds its own SqlConnection from
 * buildConnection, opens it, runs one command or adapter operation and lets the using block
 * dispose it, so no connection is kept between calls. Overloads without a table name use the Table
 * property, and reads use the query set through QueryString.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.StorageCenter
{
    public class SQLConnection : Connection, IConnection, IDisposable
    {
        /// <summary>
        /// Catalog used by the constructor that takes credentials but no database name.
        /// </summary>
        private const String DEFAULT_DATABASE = "Zalmevik";
        private bool m_connectionStatus;
        private string m_database;
        private SqlConnection m_sqlcn;
        private XmlDocument m_XmlData;
        private string m_QueryString;
        private string m_StringData;
        private DataSet m_DataSetData;
        private string m_Table;

        public SQLConnection()
        {
        }

        public SQLConnection(string server)
        {
            m_server = server;
        }

        public SQLConnection(string server, string database)
        {
            m_database = database;
            m_server = server;
        }

        public SQLConnection(string server, string username, string password)
        {
            // The (server, username, password) form cannot name a database, so it fixes the
            // catalog to DEFAULT_DATABASE. The (server, database) form leaves the credentials
            // empty, which later selects integrated security.
            m_database = DEFAULT_DATABASE;
            m_server = server;
            m_username = username;
            m_password = password;
        }

        public SQLConnection(string server, string database, string username, string password)
        {
            m_database = database;
            m_server = server;
            m_username = username;
            m_password = password;
        }

        public String Database
        {
            get
            {
                return m_database;
            }
            set
            {
                m_database = value;
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_connectionStatus;
            }
            set
            {
                m_connectionStatus = value;
            }
        }

        public XmlDocument XmlData
        {
            get
            {
                return m_XmlData;
            }
            set
            {
                m_XmlData = value;
            }
        }

        public DataSet DataSetData
        {
            get
            {
                return m_DataSetData;
            }
            set
            {
                m_DataSetData = value;
            }
        }

        public string StringData
        {
            get
            {
                if (string.IsNullOrEmpty(m_StringData))
                {
                    // Null or empty falls back to the resource XML string and caches it in the
                    // field; this is what Save() inserts when nothing was set.
                    m_StringData = Resources.DefaultXMLString;
                }
                return m_StringData;
            }
            set
            {
                m_StringData = value;
            }
        }

        public string QueryString
        {
            get
            {
                return m_QueryString;
            }
            set
            {
                m_QueryString = value;
            }
        }

        public string Table
        {
            get
            {
                if (String.IsNullOrEmpty(m_Table))
                {
                    // Lazily fills and caches the resource default, so every Save overload without
                    // a table argument targets that table until a value is assigned.
                    m_Table = Resources.DefaultTable;
                }
                return m_Table;
            }
            set
            {
                m_Table = value;
            }
        }

        private void Close()
        {
            if (m_connectionStatus)
            {
                m_connectionStatus = false;
                m_sqlcn.Close();
            }
        }

        private void Open()
        {
            m_sqlcn = new SqlConnection(buildConnection().ConnectionString);
            try
            {
                m_sqlcn.Open();
                m_connectionStatus = true;
            }
            catch
            {
                m_connectionStatus = false;
                throw new Exception("Connection cannot be open, please check the value of properties");
            }
        }

        private SqlConnectionStringBuilder buildConnection()
        {
            // Starts from the resource connection string and overrides only the non-empty parts.
            // For example, server "db01" with no database and no username gives DataSource db01,
            // the resource's catalog and IntegratedSecurity true. Username "app" switches to SQL
            // login with UserID app and the stored password.
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(GetConnectionString());
            if (!string.IsNullOrEmpty(m_server))
            {
                sb.DataSource = m_server;
            }

            if (!string.IsNullOrEmpty(m_database))
            {
                sb.InitialCatalog = m_database;
            }

            // An empty username is the switch between Windows authentication and SQL login; a
            // password without a username is not used.
            if (String.IsNullOrEmpty(m_username))
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.IntegratedSecurity = false;
                sb.UserID = m_username;
                sb.Password = m_password;
            }

            return sb;
        }

        private static String GetConnectionString()
        {
            return Resources.sampleConnectionString;
        }

        public int Save()
        {
            return Save(StringData, Table);
        }

        public int Save(string data)
        {
            return Save(data, Table);
        }

        public int Save(string data, string table)
        {
            SqlConnectionStringBuilder sb = buildConnection();
            using (SqlConnection newSQLConnection = new SqlConnection(sb.ConnectionString))
            {
                StringBuilder querySB = new StringBuilder();
                // The table name is spliced into the SQL text and must be a valid table
                // identifier; only the value travels as the @data parameter. For table Logs the
                // command reads "Insert into Logs Values (@data)". With no column list, SQL Server
                // fills the table's insertable columns in order, so the table must take exactly
                // one value.
                querySB = querySB.Append("Insert into ");
                querySB = querySB.Append(table);
                querySB = querySB.Append(" Values (@data)");

                SqlCommand cmd = new SqlCommand(querySB.ToString(), newSQLConnection);
                // A null string is stored as an empty string instead of being sent as a parameter
                // with no value.
                cmd.Parameters.AddWithValue("@data", data ?? String.Empty);

                newSQLConnection.Open();
                // Returns the affected row count reported by SQL Server, which is 1 for a
                // successful single-row insert.
                int rows = cmd.ExecuteNonQuery();
                newSQLConnection.Close();
                return rows;
            }
        }

        public int Save(DataTable data)
        {
            return Save(data, Table);
        }

        public int Save(DataTable data, string table)
        {
            SqlConnectionStringBuilder sb = buildConnection();
            using (SqlConnection newSQLConnection = new SqlConnection(sb.ConnectionString))
            {
                StringBuilder querySB = new StringBuilder();
                // The SELECT * command only serves as the template from which the command builder
                // derives INSERT, UPDATE and DELETE statements.
                querySB = querySB.Append("Select * from ");
                querySB = querySB.Append(table);

                SqlDataAdapter da = new SqlDataAdapter();
                da.SelectCommand = new SqlCommand(querySB.ToString(), newSQLConnection);
                // Constructing the builder attaches it to the adapter, which is what lets Update
                // generate its commands; cb itself is never read. Generating UPDATE and DELETE
                // needs the table to expose a primary key or unique column.
                SqlCommandBuilder cb = new SqlCommandBuilder(da);

                newSQLConnection.Open();

                // Sends only rows whose RowState is Added, Modified or Deleted, and returns how
                // many rows were affected. Unchanged rows add nothing, so a table with no pending
                // changes gives 0.
                int rows = da.Update(data);
                return rows;
            }
        }

        public int Save(XmlDocument data)
        {
            return Save(data, Table);
        }

        public int Save(XmlDocument data, string table)
        {
            SqlConnectionStringBuilder sb = buildConnection();
            using (SqlConnection newSQLConnection = new SqlConnection(sb.ConnectionString))
            {
                StringBuilder querySB = new StringBuilder();
                querySB = querySB.Append("Insert into ");
                querySB = querySB.Append(table);
                querySB = querySB.Append(" Values (@data)");

                SqlCommand cmd = new SqlCommand(querySB.ToString(), newSQLConnection);
                // OuterXml serializes the whole document, root included, into the single @data
                // value. A null document throws NullReferenceException before the connection is
                // opened.
                cmd.Parameters.AddWithValue("@data", data.OuterXml);

                newSQLConnection.Open();
                int rows = cmd.ExecuteNonQuery();
                newSQLConnection.Close();
                return rows;
            }
        }

        public override void Load()
        {
            ZalmevikStorage cs = new ZalmevikStorage();
        }

        public XmlDocument LoadXml()
        {
            XmlDocument doc = new XmlDocument();

            return doc;
        }

        public DataSet LoadDataSet()
        {
            SqlConnectionStringBuilder sb = buildConnection();
            using (SqlConnection newSQLConnection = new SqlConnection(sb.ConnectionString))
            {
                SqlDataAdapter da = new SqlDataAdapter();
                // m_QueryString comes from the QueryString property and must be set before this
                // call. Fill runs it and creates one DataTable per result set.
                da.SelectCommand = new SqlCommand(m_QueryString, newSQLConnection);
                SqlCommandBuilder cb = new SqlCommandBuilder(da);
                newSQLConnection.Open();

                DataSet ds = new DataSet();
                da.Fill(ds);
                da.Update(ds);

                return ds;
            }
        }

        public ZalmevikStorage LoadZones()
        {
            return LoadZones((String) null);
        }

        public ZalmevikStorage LoadZones(String canonicalName)
        {
            SqlConnectionStringBuilder sb = buildConnection();
            using (SqlConnection connection = new SqlConnection(sb.ConnectionString))
            {
                SqlDataAdapter da = new SqlDataAdapter();
                String query = m_QueryString;
                if (canonicalName != null)
                {
                    // Appends the filter to the stored query, so that query must end where a WHERE
                    // clause can follow and must not contain one of its own. For example, "Select
                    // * from Zones" becomes "Select * from Zones where CanonicalName =
                    // @canonicalName".
                    query = String.Format("{0} where CanonicalName = @canonicalName", query);

                    da.SelectCommand = new SqlCommand(query, connection);
                    // The name is sent as an NVarChar(255) parameter value, not as SQL text.
                    da.SelectCommand.Parameters.Add("@canonicalName", SqlDbType.NVarChar, 255).Value = canonicalName;
                }
                else
                {
                    da.SelectCommand = new SqlCommand(query, connection);
                }

                connection.Open();
                // ZalmevikStorage is passed to Fill, so it is a DataSet type and receives the rows
                // directly.
                ZalmevikStorage ds = new ZalmevikStorage();
                da.Fill(ds);
                da.Update(ds);

                return ds;
            }
        }

        public override void SaveEntry()
        {
        }

        public override void SaveEntry(DataSet ds)
        {
        }

        public void Dispose()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        private class Session : IDisposable
        {
            public Session(SqlConnection connection)
            {
                connection.Open();
            }

            public void Dispose()
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }
    }
}
