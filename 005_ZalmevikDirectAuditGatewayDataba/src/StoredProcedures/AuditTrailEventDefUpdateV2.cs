/*
 * Updates one event definition in the audit store database associated with this database by
 * forwarding the caller's values to a procedure of the same name on that store. StoredProcedure
 * checks the client version and confirms that the caller may manage the associated audit store. It
 * then resolves the store's database and connection string, runs the remote procedure and reads
 * back its @Status output. The status out value reports permission, lookup and remote failures,
 * and a non-zero remote status is also raised as an exception.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Principal;

    using Zalmevik.DirectAudit.Common.SqlClr;
    using AccessRight = Zalmevik.DirectAudit.GatewayDatabase.AccessRight;

    using Microsoft.SqlServer.Server;

    public class AuditTrailEventDefUpdateV2 :
        GatewayStoredProcedure<AuditTrailEventDefUpdateV2, AuditTrailEventDefUpdateV2.Input, AuditTrailEventDefUpdateV2.Output, AuditTrailEventDefUpdateV2.Variables>
    {
        #region Stored Procedure Return Values
        private const int status_Success = 0;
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
        #endregion

        /// <summary>
        /// Returns normally, without an exception, in two failure cases: the caller lacks rights on
        /// the audit store (status -10), or no store database is associated (status -9).
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedureAttribute(Name = "AuditTrailEventDefUpdateV2")]
        [StoredProcedureAttribute(ExecuteBy = "user", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion,
            string productName,
            string productVendor,
            string productVersion,
            string category,
            int eventID,
            string eventName,
            Int16 level,
            Int16 parameterCount,
            string eventFormatStrings,
            string eventParameters,
            int result,
            int type,
            bool hasRole,
            out int status)
        {
            status = status_Success;
            CheckVersion(clientVersion);

            int activeStoreDbId;
            try
            {
                // Get Active Store ID.
                activeStoreDbId = 
                    AuditTrailEventUtil.GetAssociatedAuditStore();

                // Rights are checked against the associated audit store, while the database to
                // connect to is resolved separately below. A refusal sets -10 and returns instead
                // of throwing.
                AccessRight accessRight = new AccessRight();
                bool canManage = accessRight.CanManageAuditStore(activeStoreDbId);
                if (canManage == false)
                {
                    status = status_NoPermission;
                    return;
                }
            }
            catch (SqlException)
            {
                // A SQL error while finding the store or checking rights is reported as -8 and
                // rethrown.
                status = status_NoAuditStore;
                throw;
            }

            int activeStoreDatabaseId =
                AuditTrailEventUtil.GetAssociatedAuditStoreDatabase();

            // 0 means no store database is associated. Setting -9 makes the block below skip the
            // remote call, so the procedure ends with that status.
            if (activeStoreDatabaseId == 0)
            {
                status = status_DatabaseNotAvailable;
            }

            try
            {
                if (status == status_Success)
                {
                    // The update runs on the associated store database through its own connection,
                    // not on the context connection.
                    string auditStoreDBConnectionString = GetAuditStoreDatabaseConnectionString(activeStoreDatabaseId);

                    using (SqlConnection connection = new SqlConnection(auditStoreDBConnectionString))
                    {
                        connection.Open();

                        string platformSP = "AuditTrailEventDefUpdateV2";
                        using (SqlCommand cmd = CreateCommand(connection, platformSP, true))
                        {
                            cmd.Parameters.Add(new SqlParameter("@ProductName", productName));
                            cmd.Parameters.Add(new SqlParameter("@ProductVendor", productVendor));
                            cmd.Parameters.Add(new SqlParameter("@ProductVersion", productVersion));
                            cmd.Parameters.Add(new SqlParameter("@Category", category));
                            cmd.Parameters.Add(new SqlParameter("@EventID", eventID));
                            cmd.Parameters.Add(new SqlParameter("@EventName", eventName));
                            cmd.Parameters.Add(new SqlParameter("@Level", level));
                            cmd.Parameters.Add(new SqlParameter("@ParameterCount", parameterCount));
                            // Null format strings and parameters are sent as DBNull.Value so the
                            // remote procedure receives SQL NULL.
                            cmd.Parameters.Add(new SqlParameter("@EventFormatStrings", (eventFormatStrings == null) ? (object) DBNull.Value : (object) eventFormatStrings));
                            cmd.Parameters.Add(new SqlParameter("@EventParameters", (eventParameters == null) ? (object) DBNull.Value : (object) eventParameters));
                            cmd.Parameters.Add(new SqlParameter("@Result", result));
                            cmd.Parameters.Add(new SqlParameter("@Type", type));
                            cmd.Parameters.Add(new SqlParameter("@HasRole", hasRole));

                            // The remote procedure reports its result through @Status, which is
                            // copied back into status after execution.
                            SqlParameter statusParam = new SqlParameter("@Status", SqlDbType.Int);
                            statusParam.Direction = ParameterDirection.Output;
                            cmd.Parameters.Add(statusParam);

                            cmd.ExecuteNonQuery();

                            SqlHelper.GetValue<int>(cmd, AuditTrailEventDefUpdateV2.Variables.Status, ref status);
                            // A non-zero remote status is thrown as a plain exception, which the
                            // SqlException handler below does not catch, so status keeps the
                            // remote value.
                            if (status != status_Success)
                            {
                                throw new Exception("Failed to update event definitions. Status: " + status);
                            }
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // SQL errors from opening the store connection or running the remote procedure are
                // reported as -9 and rethrown.
                status = status_DatabaseNotAvailable;
                throw;
            }
        }

        #region Procedure Input/Output/Variables

        /// <summary>
        /// Procedure Input structure
        /// </summary>
        public struct Input
        {
	        /// <summary>
	        /// Each field maps to the Variables member of the same name; clientVersion is not part
	        /// of Input.
	        /// </summary>
	        [InputMapping((int)Variables.ProductName)]
	        public string ProductName;

	        [InputMapping((int)Variables.ProductVendor)]
	        public string ProductVendor;
	    
	        [InputMapping((int)Variables.ProductVersion)]
	        public string ProductVersion;
	    
	        [InputMapping((int)Variables.Category)]
	        public string Category;
	    
	        [InputMapping((int)Variables.EventID)]
	        public int EventID;
	    
	        /// <summary>
	        /// This maps to Variables.EventName.
	        /// </summary>
	        [InputMapping((int)Variables.EventName)]
	        public string EventName;
	    
	        [InputMapping((int)Variables.Level)]
	        public Int16 Level;
	    
	        [InputMapping((int)Variables.ParameterCount)]
	        public Int16 ParameterCount;
	    
	        [InputMapping((int)Variables.EventFormatStrings)]
	        public string EventFormatStrings;
	    
	        [InputMapping((int)Variables.EventParameters)]
	        public string EventParameters;
	    
	        [InputMapping((int)Variables.Result)]
	        public int Result;
	    
	        [InputMapping((int)Variables.Type)]
	        public int Type;

            [InputMapping((int)Variables.HasRole)]
            public bool HasRole;

            public Input(
                string productName,
                string productVendor,
                string productVersion,
                string category,
                int eventID,
                string eventName,
                Int16 level,
                Int16 parameterCount,
                string eventFormatStrings,
                string eventParameters,
                int result,
                int type,
                bool hasRole)
            {
	            ProductName = productName;
	            ProductVendor = productVendor;
	            ProductVersion = productVersion;
	            Category = category;
	            EventID = eventID;
	            EventName = eventName;
	            Level = level;
	            ParameterCount = parameterCount;
	            EventFormatStrings = eventFormatStrings;
	            EventParameters = eventParameters;
	            Result = result;
	            Type = type;
                HasRole = hasRole;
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
		    /// Member order gives the integer values used by the mapping attributes: ProductName is
		    /// 0, each following input adds one up to HasRole at 12, and Status is 13.
		    /// </summary>
		    [Variable(Direction.Input)]
		    ProductName,
		
		    [Variable(Direction.Input)]
		    ProductVendor,
		
		    [Variable(Direction.Input)]
		    ProductVersion,
		
		    [Variable(Direction.Input)]
		    Category,
		
		    [Variable(Direction.Input)]
		    EventID,
		
		    [Variable(Direction.Input)]
		    EventName,
		
		    [Variable(Direction.Input)]
		    Level,
		
		    [Variable(Direction.Input)]
		    ParameterCount,
		
		    [Variable(Direction.Input)]
		    EventFormatStrings,
		
		    [Variable(Direction.Input)]
		    EventParameters,
		
		    [Variable(Direction.Input)]
		    Result,
	    
		    [Variable(Direction.Input)]
		    Type,

            [Variable(Direction.Input)]
            HasRole,

		    [Variable(Direction.Output)]
		    Status
	    }

        #endregion
    }
}
