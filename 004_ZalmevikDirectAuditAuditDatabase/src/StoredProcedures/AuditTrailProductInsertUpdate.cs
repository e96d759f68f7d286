/*
 * Finds a product by name in the AuditTrailProduct table, then either updates that row's vendor
 * and version or inserts a new row, and returns the product id and a status. The lookup selects
 * ProductID into an output parameter; a nonzero id leads to an UPDATE keyed by that id, and 0
 * leads to an INSERT that captures the new identity. Only the name identifies a product, so a
 * later call with the same name but a different vendor or version overwrites those columns.
 * AuditTrailEventDefUpdate calls this as the first step of its chain and reads productID and
 * Status from the Output struct.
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
    public class AuditTrailProductInsertUpdate : AuditDatabaseStoredProcedure <AuditTrailProductInsertUpdate, AuditTrailProductInsertUpdate.Input, AuditTrailProductInsertUpdate.Output, AuditTrailProductInsertUpdate.Variables>
    {
        /// <summary>
        /// Values returned through the status out parameter: 0 is success and negative values
        /// report a failure.
        /// </summary>
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_ParametersMismatch = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoAuditStore = -4;
        private const int status_DatabaseNotAvailable = -5;

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        [SqlProcedure(Name = "AuditTrailProductInsertUpdate")]
        public static void StoredProcedure(string clientVersion, string productName, string productVendor, string productVersion, out int productID, out int status)
        {
            // Initialize
            status = status_Success;
            // 0 means "not found"; the branch after the lookup and the final check both test for
            // it.
            productID = 0;

            // The version check runs outside the try block, so an exception it raises does not set
            // status to -3.
            CheckVersion(clientVersion);

            try
            {
                // Check to see if the product exists
                string productIDQuery = Build(
                    "SELECT", Variables.ProductID, "=", AuditTrailProduct.ProductID, "FROM ", typeof(AuditTrailProduct),
                    "WHERE", AuditTrailProduct.Name, "=",Variables.ProductName);

                using (SqlCommand productIDCommand = CreateCommand(productIDQuery))
                {
                    productIDCommand.Parameters.Add(new SqlParameter("@ProductName", productName));
                    // The output parameter name is built from the enum value, giving "@ProductID",
                    // which GetValue then reads by the same enum key.
                    productIDCommand.Parameters.Add(new SqlParameter(String.Format("@{0}", Variables.ProductID), SqlDbType.Int) { Direction = ParameterDirection.Output });

                    SqlContext.Pipe.ExecuteAndSend(productIDCommand);
                    SqlHelper.GetValue<int>(productIDCommand, Variables.ProductID, ref productID);
                }

                // A nonzero id means the product exists, so its vendor and version are refreshed
                // instead of a new row being added.
                if(productID != default(int))
                {
                    string updateProductQuery = Build(
                        "UPDATE", typeof(AuditTrailProduct), "SET", AuditTrailProduct.Vendor, "=", Variables.ProductVendor, ",",
                        AuditTrailProduct.Version, "=", Variables.ProductVersion, "WHERE", AuditTrailProduct.ProductID, "=", productID);

                    using (SqlCommand updateProductCommand = CreateCommand(updateProductQuery))
                    {
                        // "as object" gives both sides of ?? the same type; DBNull.Value sends SQL
                        // NULL, so a null vendor or version clears the column instead of leaving
                        // the parameter without a value.
                        updateProductCommand.Parameters.Add(new SqlParameter("@ProductVendor", productVendor ?? DBNull.Value as object));
                        updateProductCommand.Parameters.Add(new SqlParameter("@ProductVersion", productVersion ?? DBNull.Value as object));
                        updateProductCommand.Parameters.Add(new SqlParameter("@ProductID", productID));

                        SqlContext.Pipe.ExecuteAndSend(updateProductCommand);
                    }
                }
                else
                {
                    // One batch inserts the row and assigns the new identity to the ProductID
                    // variable, which is returned through the output parameter below.
                    string insertProductQuery = Build(
                        "INSERT INTO", typeof(AuditTrailProduct), "(", List(AuditTrailProduct.Name, AuditTrailProduct.Vendor, AuditTrailProduct.Version), ") VALUES (", List(Variables.ProductName, Variables.ProductVendor, Variables.ProductVersion), ");",
                        "SET", Variables.ProductID, "=@@IDENTITY");

                    using (SqlCommand insertProductCommand = CreateCommand(insertProductQuery))
                    {
                        insertProductCommand.Parameters.Add(new SqlParameter("@ProductName", productName));
                        insertProductCommand.Parameters.Add(new SqlParameter("@ProductVendor", productVendor ?? DBNull.Value as object));
                        insertProductCommand.Parameters.Add(new SqlParameter("@ProductVersion", productVersion ?? DBNull.Value as object));
                        // The literal "@ProductID" matches the name GetValue reads through
                        // Variables.ProductID.
                        insertProductCommand.Parameters.Add(new SqlParameter("@ProductID", SqlDbType.Int) { Direction = ParameterDirection.Output });

                        SqlContext.Pipe.ExecuteAndSend(insertProductCommand);
                        // After an insert, productID now holds the identity, for example 5 if the
                        // new row received identity 5.
                        SqlHelper.GetValue<int>(insertProductCommand, Variables.ProductID, ref productID);
                    }       
                }

                // 0 at this point means neither the lookup nor the insert produced an id; this is
                // reported as -1 rather than thrown.
                if (productID == default(int))
                {
                    status = status_NoProductID;
                }
            }
            catch (SqlException)
            {
                // status is set and the exception is rethrown, so callers see the SqlException
                // itself.
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Arguments for calling this procedure from other CLR code; vendor and version may be
        /// null, and the procedure stores them as NULL.
        /// </summary>
        public struct Input{
            [InputMapping((int) Variables.ProductName)]
            public string ProductName;
            [InputMapping((int) Variables.ProductVendor)]
            public string ProductVendor;
            [InputMapping((int) Variables.ProductVersion)]
            public string ProductVersion;

            public Input(string productName, string productVendor, string productVersion){
                ProductName = productName;
                ProductVendor = productVendor;
                ProductVersion = productVersion;
            }
        }

        /// <summary>
        /// Read back after a call; AuditTrailEventDefUpdate checks Status and passes productID on
        /// to the category step.
        /// </summary>
        public struct Output{
            [OutputMapping((int) Variables.ProductID, SqlDbType.SmallInt)]
            public int productID;
            [OutputMapping((int) Variables.Status, SqlDbType.SmallInt)]
            public Int16 Status;
        }

        /// <summary>
        /// The Direction attribute marks the three product strings as inputs and the id and status
        /// as outputs.
        /// </summary>
        public enum Variables{
            [Variable(Direction.Input)]
            ProductName,
            [Variable(Direction.Input)]
            ProductVendor,
            [Variable(Direction.Input)]
            ProductVersion,
            [Variable(Direction.Output)]
            ProductID,
            [Variable(Direction.Output)]
            Status
        }
    }
}
