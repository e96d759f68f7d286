/*
 * Copies the event-definition tables (product, category, base event, parameter, event strings and
 * event group) between the database reached through the context connection and an audit store
 * database, in one of three directions chosen by the caller. StoredProcedure first checks the
 * caller's rights, then resolves connection strings and passes them to copyEventDefinitions with a
 * table-name suffix for each side. copyEventDefinitions reads every source table through
 * retrieveTableData. It then either rewrites the suffixed tables directly with updateTableData, or
 * packs the rows with BinarySerialize and hands them to a procedure on the destination. The status
 * out value records where a failure happened, and a non-zero final status is raised as an
 * exception.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Principal;
    using System.Text;

    using Zalmevik.DirectAudit.Common.SqlClr;
    using AccessRight = Zalmevik.DirectAudit.GatewayDatabase.AccessRight;

    using Microsoft.SqlServer.Server;

    /// <summary>
    /// The base class receives this class together with its Input, Output and Variables types; the
    /// helpers called unqualified below, such as CheckVersion, CreateCommand and
    /// GetAuditStoreDatabaseConnectionString, come from that base.
    /// </summary>
    public class AuditTrailEventDefCopy :
        GatewayStoredProcedure<AuditTrailEventDefCopy, AuditTrailEventDefCopy.Input, AuditTrailEventDefCopy.Output, AuditTrailEventDefCopy.Variables>
    {
        /// <summary>
        /// Stored Procedure Return Values
        /// </summary>
        private const int status_Success = 0;
        /// <summary>
        /// Negative codes tell the caller where the procedure stopped; each is assigned to status
        /// just before the matching throw, so the out value and the exception agree.
        /// </summary>
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoEventDefinitionID = -4;
        private const int status_NoAuditEventID = -5;
        private const int status_NoAuditStringID = -6;
        private const int status_ParameterError = -7;
        private const int status_NoAuditStore = -8;
        private const int status_DatabaseNotAvailable = -9;
        private const int status_NoPermission = -10;
        /// <summary>
        /// Set when GetAuditStoreDatabaseConnectionString returns null for the source in direction
        /// 1 or the destination in direction 2.
        /// </summary>
        private const int status_NoConnectionString = -11;

        /// <summary>
        /// Copy Direction Enum.
        /// </summary>
        public const Int16 Copy_FromAuditStoreToMaster          = 1;
        /// <summary>
        /// Direction 1 writes the associated store's tables into this database's Copy tables.
        /// Direction 2 writes those Copy tables into the store database named by
        /// nextActiveStoreDatabaseId. Direction 3 copies from the associated store into that
        /// database and falls back to the Copy tables on any failure.
        /// </summary>
        public const Int16 Copy_FromMasterToAuditStore          = 2;
        public const Int16 Copy_FromExistingAuditStoreToNew     = 3;

        /// <summary>
        /// nextActiveStoreDatabaseId names the destination for directions 2 and 3 and is used for
        /// no copy in direction 1. status starts at success and is overwritten on each failure
        /// path.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "AuditTrailEventDefCopy")]
        [StoredProcedureAttribute(ExecuteBy = "user", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, Int16 copyDirection, int nextActiveStoreDatabaseId, out int status)
        {
            status = status_Success;
            CheckVersion(clientVersion);

            try
            {
                // Direction 1 writes into this database, so it needs management-database rights.
                // Every other value, including an invalid one, is checked against the audit store
                // that owns nextActiveStoreDatabaseId.
                if (copyDirection == Copy_FromAuditStoreToMaster)
                {
                    AccessRight accessRight = new AccessRight();
                    if (accessRight.CanManageManagementDatabaseList == false)
                    {
                        status = status_NoPermission;
                        RaiseUnauthorizedException("AuditTrailEventDefCopy: Not a management database admin.");
                    }
                }
                else
                {
                    // Looks up the destination database on the context connection to find which
                    // audit store owns it; an AuditStoreId of 0 is treated as not found.
                    AuditStoreDatabaseGetByIdV1.Output auditStoreDb = 
                        AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(
                        "context connection=true", new
                        AuditStoreDatabaseGetByIdV1.Input(nextActiveStoreDatabaseId));

                    int auditStoreId = auditStoreDb.AuditStoreId;

                    if (auditStoreId != 0)
                    {
                        AccessRight accessRight = new AccessRight();
                        bool result = accessRight.CanManageAuditStore(auditStoreId);
                        if (result == false)
                        {
                            status = status_NoPermission;
                            RaiseUnauthorizedException("AuditTrailEventDefCopy: Not allowed to manage audit store databases.");
                        }
                    }
                    else // AuditStoreId equals 0.
                    {
                        status = status_NoAuditStore;
                        throw new Exception("AuditTrailEventDefCopy: Audit Store not found.");
                    }
                }

            }
            catch (SqlException)
            {
                // Only SQL errors from the lookup or the rights check are mapped to NoAuditStore
                // here; the plain exception thrown for a missing store passes through with the
                // status it already set.
                status = status_NoAuditStore;
                throw;
            }

            // Holds the store database currently associated with this database, which directions 1
            // and 3 use as the copy source.
            int nActiveStoreDatabaseId = 0;

            // -------------------------------------------------
            // 1. Copy from AuditStore To Master.
            // -------------------------------------------------
            if (copyDirection == Copy_FromAuditStoreToMaster)
            {
                try
                {
                    nActiveStoreDatabaseId = AuditTrailEventUtil.GetAssociatedAuditStoreDatabase();

                    // 0 means no store database is associated, so there is nothing to copy from.
                    if (nActiveStoreDatabaseId == 0)
                    {
                        status = status_NoAuditStore;
                        throw new Exception("AuditTrailEventDefCopy: Audit Store not found.");
                    }

                    string srcConnectionString = GetAuditStoreDatabaseConnectionString(nActiveStoreDatabaseId);
                    if (srcConnectionString == null)
                    {
                        status = status_NoConnectionString;
                        throw new Exception("AuditTrailEventDefCopy: Connection string is empty for AuditDatabaseId:" + nActiveStoreDatabaseId);
                    }

                    // The source suffix is empty and the destination suffix is "Copy", so
                    // copyEventDefinitions takes its direct delete-and-insert path into the Copy
                    // tables of this database.
                    status = copyEventDefinitions(srcConnectionString, "",
                                                  "context connection=true", "Copy");
                }
                catch (SqlException)
                {
                    status = status_SqlExceptionStatus;
                    throw;
                }
            }
            // -------------------------------------------------
            // 2. Copy from Master To AuditStore
            // -------------------------------------------------
            else if (copyDirection == Copy_FromMasterToAuditStore)
            {
                try
                {
                    string dstConnectionString = GetAuditStoreDatabaseConnectionString(nextActiveStoreDatabaseId);
                    if (dstConnectionString == null)
                    {
                        status = status_NoConnectionString;
                        throw new Exception("AuditTrailEventDefCopy: Connection string is empty for AuditDatabaseId:" + nextActiveStoreDatabaseId);
                    }

                    // The source is this database's Copy tables and the destination suffix is
                    // empty, so the rows are serialized and handed to the destination's
                    // AuditTrailEventDefCopyToAuditStore procedure.
                    status = copyEventDefinitions("context connection=true", "Copy", 
                                                  dstConnectionString, "");
                }
                catch (SqlException)
                {
                    status = status_SqlExceptionStatus;
                    throw;
                }
            }
            // -------------------------------------------------
            // 3. Copy from ExistingAuditStore To New AuditStore
            // -------------------------------------------------
            else if (copyDirection == Copy_FromExistingAuditStoreToNew)
            {
                // Resolved outside the try so the fallback copy below can reuse it; an exception
                // raised here is not caught by that fallback.
                string dstConnectionString = GetAuditStoreDatabaseConnectionString(nextActiveStoreDatabaseId);
                try
                {
                    // As in direction 1, the source is the currently associated store database; a
                    // 0 here throws, and the handler below turns that into the fallback copy.
                    nActiveStoreDatabaseId = AuditTrailEventUtil.GetAssociatedAuditStoreDatabase();

                    if (nActiveStoreDatabaseId == 0)
                    {
                        status = status_NoAuditStore;
                        throw new Exception("The existing audit store is not available.");
                    }

                    string srcConnectionString = GetAuditStoreDatabaseConnectionString(nActiveStoreDatabaseId);
                    // Store-to-store copy: both suffixes are empty, so the serialized path is
                    // used.
                    status = copyEventDefinitions(srcConnectionString, "",
                                                  dstConnectionString, "");
                }
                catch (Exception) // Ignore whatever error.
                {
                    // Any failure in the store-to-store copy falls back to this database's Copy
                    // tables. Only a SqlException from this retry sets -3 before it is rethrown.
                    try // retry, this time copy from master to new vault.
                    {
                        status = copyEventDefinitions("context connection=true", "Copy", 
                                                      dstConnectionString, "");
                    }
                    catch (SqlException)
                    {
                        status = status_SqlExceptionStatus;
                        throw;
                    }

                }// catch (Exception)
            }
            else
            {
                // Any copyDirection other than 1, 2 or 3 ends here, after the permission block has
                // already run the store lookup for it.
                status = status_ParameterError;
                throw new Exception("AuditTrailEventDefCopy: Parameter error.");
            }

            // copyEventDefinitions returns -1 without throwing when a connection string or suffix
            // is null, so that case is raised here rather than earlier.
            if (status != 0)
            {
                throw new Exception("Failed to copy event definitions. Status: " + status);
            }
        }

        // Retrieve data from the entire Table.
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
        private static List<Dictionary<string, object>> retrieveTableData(SqlConnection connection, string tableName)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            // tableName is joined into the SQL text, so it is limited to the fixed names built in
            // copyEventDefinitions. Each row becomes a dictionary keyed by column name, and NULL
            // columns hold DBNull.Value because values come from the reader indexer. NOLOCK reads
            // without shared locks, so rows being changed at that moment can be returned.
            string sql = string.Format("SELECT * FROM {0} WITH (NOLOCK)", tableName);

            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> rowData = new Dictionary<string, object>();

                        for (int index = 0; index < reader.FieldCount; index++)
                        {
                            rowData.Add(reader.GetName(index), reader[index]);
                        }
                        result.Add(rowData);
                    }
                }
            }
            return result;
        }

        // Update the data to Table.
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
        private static int updateTableData(SqlConnection connection, string tableName, bool bIdentity, List<Dictionary<string, object>> tblData)
        {
            // Replaces every row of tableName with tblData. When it returns, the result is always
            // status_Success; failures arrive as SqlException from one of the commands.
            int status_ = status_SqlExceptionStatus;

            string sql = "DELETE FROM " + tableName;

            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                cmd.ExecuteNonQuery();
            }

            if (bIdentity)
            {
                // Lets the INSERT supply explicit identity values so the copied keys are kept. SQL
                // Server allows this for only one table per session at a time, which is why it is
                // switched off again after the inserts.
                sql = "SET IDENTITY_INSERT  " + tableName + " ON";

                using (SqlCommand cmd = new SqlCommand(sql, connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            // Build a list of column names.
            ArrayList arr = new ArrayList();
            // Column names come from the first row only, since all rows read by retrieveTableData
            // share the same columns. An empty tblData leaves the list empty and runs no INSERT,
            // so the table simply ends up empty.
            foreach (Dictionary<string, object> d in tblData)
            {
                foreach (KeyValuePair<string, object> de in d)
                {
                    arr.Add((string) de.Key);
                }
                break;
            }

            // Build SQL command.
            StringBuilder sb = new StringBuilder();
            // first flips after the first name, so every later name gets a leading comma. For
            // columns A and B, the text becomes INSERT INTO T(A,B) VALUES(@A,@B).
            sb.Append("INSERT INTO ");
            sb.Append(tableName);
            sb.Append("(");

            bool first = false;
            foreach(string s in arr)
            {
                if (first == true)
                {
                    sb.Append(",");
                }

                if (first == false)
                {
                    first = true;
                }
                sb.Append(s);
            }

            sb.Append(") VALUES(");

            first = false;
            foreach(string s in arr)
            {
                if (first == true)
                {
                    sb.Append(",");
                }

                if (first == false)
                {
                    first = true;
                }

                sb.Append("@");
                sb.Append(s);

            }
            sb.Append(")");

            foreach (Dictionary<string, object> dict in tblData)
            {
                // A new command per row keeps each row's parameters separate; the parameter names
                // match the placeholders because both come from the same dictionary keys.
                using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                {
                    foreach (KeyValuePair<string, object> item in dict)
                    {
                        cmd.Parameters.Add(new SqlParameter("@" + item.Key, item.Value));
                    }

                    cmd.ExecuteNonQuery();
                }
            }

            if (bIdentity)
            {
                sql = "SET IDENTITY_INSERT  " + tableName + " OFF";

                using (SqlCommand cmd = new SqlCommand(sql, connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            status_ = status_Success;

            return status_;
        }

        // Serialize the Table Data.
        private static byte[] BinarySerialize(List<Dictionary<string, object>> tblData)
        {
            // Serializes each row dictionary with BinaryFormatter into its own byte array, then
            // serializes the array of those arrays as one blob. A null tblData returns this new
            // 1024-byte array instead.
            byte[] objToSave = new byte[1024];

            if (tblData == null)
            {
                return objToSave;
            }

            List<byte[]> outList = new List<byte[]>();
            foreach (Dictionary<string, object> d in tblData)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    BinaryFormatter binFormatter = new BinaryFormatter();
                    binFormatter.Serialize(stream, d);
                    // GetBuffer returns the stream's internal buffer, which can be longer than the
                    // bytes written, so each element may carry unused trailing bytes.
                    outList.Add(stream.GetBuffer());
                }
            }

            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter binFormatter = new BinaryFormatter();
                binFormatter.Serialize(stream, outList.ToArray());
                objToSave = stream.GetBuffer();
            }

            return objToSave;
        }

        // Copy the Event definition data.
        private static int copyEventDefinitions(
            string srcConnectionString, string srcCopy, 
            string dstConnectionString, string dstCopy)
        {
            // Starts at -1 so the null check can return it directly; when any argument is null,
            // this is the only failure the method reports without an exception.
            int status_ = status_NoProductID;

            // validate parameters. 
            if (srcCopy == null || dstCopy == null ||
                srcConnectionString == null || dstConnectionString == null)
            {
                return status_;
            }

            // Get the Table Data.
            List<Dictionary<string, object>> dataAuditTrailProduct = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> dataAuditTrailCategory = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> dataBaseAuditTrailEvent = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> dataAuditParameter = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> dataAuditEventStrings = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> dataBaseAuditEventGroup = new List<Dictionary<string, object>>();

            // Get the Data from the source.
            using (SqlConnection srcConnection = new SqlConnection(srcConnectionString))
            {
                // All six tables are read, and the source connection closed, before the
                // destination is opened for any writes.
                srcConnection.Open();
                dataAuditTrailProduct   = retrieveTableData(srcConnection, "AuditTrailProduct" + srcCopy);
                dataAuditTrailCategory  = retrieveTableData(srcConnection, "AuditTrailCategory" + srcCopy);
                dataBaseAuditTrailEvent = retrieveTableData(srcConnection, "BaseAuditTrailEvent" + srcCopy);
                dataAuditParameter      = retrieveTableData(srcConnection, "AuditParameter" + srcCopy);
                dataAuditEventStrings   = retrieveTableData(srcConnection, "AuditEventStrings" + srcCopy);
                dataBaseAuditEventGroup = retrieveTableData(srcConnection, "BaseAuditEventGroup" + srcCopy);
            }

            // All six comparisons make the same test, which is true exactly when dstCopy is "Copy"
            // in any letter case. In that case the Copy tables are rewritten in place; otherwise
            // the rows are sent to the destination's procedure.
            if (String.Equals("AuditTrailProduct" + dstCopy, "AuditTrailProductCopy", StringComparison.OrdinalIgnoreCase) ||
                String.Equals("AuditTrailCategory" + dstCopy, "AuditTrailCategoryCopy", StringComparison.OrdinalIgnoreCase) ||
                String.Equals("BaseAuditTrailEvent" + dstCopy, "BaseAuditTrailEventCopy", StringComparison.OrdinalIgnoreCase) ||
                String.Equals("AuditParameter" + dstCopy, "AuditParameterCopy", StringComparison.OrdinalIgnoreCase) ||
                String.Equals("AuditEventStrings" + dstCopy, "AuditEventStringsCopy", StringComparison.OrdinalIgnoreCase) ||
                String.Equals("BaseAuditEventGroup" + dstCopy, "BaseAuditEventGroupCopy", StringComparison.OrdinalIgnoreCase))
            {
                using (SqlConnection dstConnection = new SqlConnection(dstConnectionString))
                {
                    dstConnection.Open();

                    // Each call overwrites status_, and because updateTableData returns only
                    // success, a failure stops the sequence by exception. The parameter and
                    // event-string tables are written without IDENTITY_INSERT.
                    status_ = updateTableData(dstConnection, "AuditTrailProduct" + dstCopy, true, dataAuditTrailProduct);

                    status_ = updateTableData(dstConnection, "AuditTrailCategory" + dstCopy, true, dataAuditTrailCategory);

                    status_ = updateTableData(dstConnection, "BaseAuditTrailEvent" + dstCopy, true, dataBaseAuditTrailEvent);

                    status_ = updateTableData(dstConnection, "AuditParameter" + dstCopy, false, dataAuditParameter);

                    status_ = updateTableData(dstConnection, "AuditEventStrings" + dstCopy, false, dataAuditEventStrings);

                    status_ = updateTableData(dstConnection, "BaseAuditEventGroup" + dstCopy, true, dataBaseAuditEventGroup);
                }
            }
            else
            {
                // Serialize Table Data.
                using (SqlConnection dstConnection = new SqlConnection(dstConnectionString))
                {
                    dstConnection.Open();

                    // The blobs are bound to the procedure's parameters by name, so these calls
                    // need not follow the order in which the parameters are added.
                    byte[] auditTrailProductData = BinarySerialize(dataAuditTrailProduct);
                    byte[] auditTrailCategoryData = BinarySerialize(dataAuditTrailCategory);
                    byte[] auditTrailBaseEventData = BinarySerialize(dataBaseAuditTrailEvent);
                    byte[] auditTrailParameterData = BinarySerialize(dataAuditParameter);
                    byte[] auditTrailLookupEventGroupData = BinarySerialize(dataBaseAuditEventGroup);
                    byte[] auditTrailEventStringsData = BinarySerialize(dataAuditEventStrings);

                    string platformSP = "AuditTrailEventDefCopyToAuditStore";
                    using (SqlCommand cmd = CreateCommand(dstConnection, platformSP, true))
                    {
                        cmd.Parameters.Add(new SqlParameter("@AuditTrailProductData", auditTrailProductData));
                        cmd.Parameters.Add(new SqlParameter("@AuditTrailCategoryData", auditTrailCategoryData));
                        cmd.Parameters.Add(new SqlParameter("@AuditTrailBaseEventData", auditTrailBaseEventData));
                        cmd.Parameters.Add(new SqlParameter("@AuditTrailParameterData", auditTrailParameterData));
                        cmd.Parameters.Add(new SqlParameter("@AuditTrailEventStringsData", auditTrailEventStringsData));
                        cmd.Parameters.Add(new SqlParameter("@AuditTrailLookupEventGroupData", auditTrailLookupEventGroupData));

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // Reached only when neither path threw.
            status_ = status_Success;
            return status_;
        }

        #region Procedure Input/Output/Variables

        /// <summary>
        /// Procedure Input structure
        /// </summary>
        public struct Input
        {
	        /// <summary>
	        /// Fields are tied to Variables members through their integer values; clientVersion is
	        /// not part of Input.
	        /// </summary>
	        [InputMapping((int)Variables.CopyDirection)]
	        public Int16 CopyDirection;

	        [InputMapping((int)Variables.NextActiveStoreDatabaseId)]
	        public int NextActiveStoreDatabaseId;

            public Input(
                Int16 copyDirection, int nextActiveStoreDatabaseId)
            {
	            CopyDirection = copyDirection;
	            NextActiveStoreDatabaseId = nextActiveStoreDatabaseId;
            }
        }

        /// <summary>
        /// Procedure Output structure
        /// </summary>
        public struct Output
        {
	        [OutputMapping((int)Variables.Status, System.Data.SqlDbType.SmallInt)]
	        public Int16 Status;
        }

        /// <summary>
        /// Variables used by both Input and Output
        /// </summary>
	    public enum Variables
	    {
		    /// <summary>
		    /// Member order sets the integer values the mapping attributes cast to: CopyDirection
		    /// is 0, NextActiveStoreDatabaseId is 1 and Status is 2.
		    /// </summary>
		    [Variable(Direction.Input)]
		    CopyDirection,

		    [Variable(Direction.Input)]
		    NextActiveStoreDatabaseId,

		    [Variable(Direction.Output)]
		    Status
	    }

        #endregion
    }
}
