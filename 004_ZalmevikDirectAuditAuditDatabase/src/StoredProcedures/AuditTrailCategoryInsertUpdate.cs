/*
 * Looks up or creates a category row for a product in the AuditTrailCategory table, running as a
 * SQL CLR stored procedure. It first selects the row's UniqueID by product id and category name
 * into an output parameter. If that id comes back as 0, one batch inserts a row with CategoryID 0,
 * captures the new identity and then sets the row's CategoryID to that identity. The nested Input,
 * Output and Variables types describe the parameters, so other procedures can call it through
 * ExecuteNonQuery and read back CategoryID and Status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AuditTrailCategoryInsertUpdate : AuditDatabaseStoredProcedure<AuditTrailCategoryInsertUpdate, AuditTrailCategoryInsertUpdate.Input, AuditTrailCategoryInsertUpdate.Output, AuditTrailCategoryInsertUpdate.Variables>
    {
        /// <summary>
        /// Values returned through the status out parameter: 0 is success and negative values
        /// report a failure.
        /// </summary>
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoAuditStore = -4;
        private const int status_DatabaseNotAvailable = -5;
        /// <summary>
        /// Placeholder written into CategoryID on insert; the UPDATE in the same batch replaces it
        /// with the row's identity, so a new category's CategoryID equals its UniqueID.
        /// </summary>
        private const int defaultCategoryID = 0;

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        [SqlProcedure(Name = "AuditTrailCategoryInsertUpdate")]
        public static void StoredProcedure(string clientVersion, int productID, string category, out int categoryID, out int status)
        {
            // Initialize
            status = status_Success;
            // Zero doubles as "no id yet": the checks after the lookup and after the insert both
            // treat 0 as not found.
            categoryID = default(int);

            // CheckVersion runs before the try block, so an exception it raises does not set
            // status to -3.
            CheckVersion(clientVersion);

            try
            {
                //Check to see if the category already exists
                string getCategoryIDQuery = Build(
                    "SELECT", Variables.CategoryID, "=", AuditTrailCategory.UniqueID, "FROM ", typeof(AuditTrailCategory),
                    "WHERE", AuditTrailCategory.ProductID, "=",Variables.ProductID, "AND", AuditTrailCategory.Category, "=", Variables.Category);

                using (SqlCommand getCategoryIDCommand = CreateCommand(getCategoryIDQuery))
                {
                    getCategoryIDCommand.Parameters.Add(new SqlParameter("@ProductID", productID));
                    getCategoryIDCommand.Parameters.Add(new SqlParameter("@Category", category));
                    // String.Format turns the enum value into "@CategoryID", which names the
                    // output parameter that GetValue then reads by the same enum key.
                    getCategoryIDCommand.Parameters.Add(new SqlParameter(String.Format("@{0}", Variables.CategoryID), SqlDbType.Int) { Direction = ParameterDirection.Output });

                    SqlContext.Pipe.ExecuteAndSend(getCategoryIDCommand);
                    SqlHelper.GetValue<int>(getCategoryIDCommand, Variables.CategoryID, ref categoryID);
                }

                // A zero id means no row matched this product and category, so a new row is
                // created.
                if (categoryID == default(int))
                {
                    // The category does not exist, we'll insert one.
                    string insertCategoryQuery = Build(
                        "INSERT INTO", typeof(AuditTrailCategory), "(", List(AuditTrailCategory.ProductID, AuditTrailCategory.CategoryID, AuditTrailCategory.Category), ") VALUES (", List(Variables.ProductID, defaultCategoryID, Variables.Category), ");", "SET", Variables.CategoryID, "=@@IDENTITY;",
                        "UPDATE ", typeof(AuditTrailCategory), "SET ", AuditTrailCategory.CategoryID, "=", Variables.CategoryID, "WHERE" ,AuditTrailCategory.UniqueID, "=", Variables.CategoryID);

                    using (SqlCommand insertCategoryCommand = CreateCommand(insertCategoryQuery))
                    {
                        insertCategoryCommand.Parameters.Add(new SqlParameter("@ProductID", productID));
                        insertCategoryCommand.Parameters.Add(new SqlParameter("@Category", category));
                        // Same output parameter as the lookup, now carrying the identity set
                        // inside the batch.
                        insertCategoryCommand.Parameters.Add(new SqlParameter(String.Format("@{0}", Variables.CategoryID), SqlDbType.Int) { Direction = ParameterDirection.Output });

                        SqlContext.Pipe.ExecuteAndSend(insertCategoryCommand);
                        SqlHelper.GetValue<int>(insertCategoryCommand, Variables.CategoryID, ref categoryID);
                    }
                }

                // Still 0 after both steps means neither the lookup nor the insert produced an id;
                // this is reported as -2 rather than thrown.
                if (categoryID == default(int))
                {
                    status = status_NoCategoryID;
                }
            }
            catch (SqlException)
            {
                // The exception is rethrown after setting status, so the caller still receives the
                // SqlException itself.
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Arguments for calling this procedure from other CLR code; each field is bound by its
        /// InputMapping to the Variables entry with the same name.
        /// </summary>
        public struct Input{
            [InputMapping((int) Variables.ProductID)]
            public int ProductID;
            [InputMapping((int) Variables.Category)]
            public string Category;

            public Input(int productID, string category){
                ProductID = productID;
                Category = category;
            }
        }

        /// <summary>
        /// Values read back after a call; AuditTrailEventDefUpdate checks Status before going on
        /// and passes CategoryID to the base event step.
        /// </summary>
        public struct Output{
            [OutputMapping((int) Variables.CategoryID, SqlDbType.Int)]
            public int CategoryID;
            [OutputMapping((int) Variables.Status, SqlDbType.SmallInt)]
            public Int16 Status;
        }

        /// <summary>
        /// The procedure's named variables; the Direction attribute marks each as passed in or
        /// returned, and the mapping attributes refer to them by their int values.
        /// </summary>
        public enum Variables{
            [Variable(Direction.Input)]
            ProductID,
            [Variable(Direction.Input)]
            Category,
            [Variable(Direction.Output)]
            CategoryID,
            [Variable(Direction.Output)]
            Status
        }
    }
}
