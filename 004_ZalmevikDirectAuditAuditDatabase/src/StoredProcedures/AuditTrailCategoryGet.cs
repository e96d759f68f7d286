/*
 * Resolves a product name and a category name to that category's unique id, and raises the
 * unsupported-product error when no such pair exists. The query text is composed from table column
 * values and Variables values rather than written as a literal, and its parameters come from an
 * Input value. The Input, Output and Variables indices are therefore numbered alike: Product 0,
 * Category 1, CategoryID 2.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AuditTrailCategoryGet :
        AuditDatabaseStoredProcedure<AuditTrailCategoryGet, AuditTrailCategoryGet.Input,
            AuditTrailCategoryGet.Output,
            AuditTrailCategoryGet.Variables>
    {
        #region Stored Procedure

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,collector")]
        [SqlProcedure(Name = "AuditTrailCategoryGet")]
        public static void StoredProcedure(
            string clientVersion,
            string product,
            string category,
            out int categoryID)
        {
            CheckVersion(clientVersion);

            // Zero is an unassigned unique id; it stays zero if no category is found.

            categoryID = 0;

            // The two tables are listed in FROM and joined through ProductID in WHERE. The
            // category id is assigned into the output variable, so the SELECT returns it as a
            // value rather than as a row.
            string sql = Build(
                "SELECT", Variables.CategoryID, "=",
                AuditTrailCategory.UniqueID, " FROM ",
                List(typeof (AuditTrailCategory), typeof (AuditTrailProduct)),
                " WHERE ",
                AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID, " AND ",
                AuditTrailProduct.Name, "=", Variables.Product, " AND ",
                AuditTrailCategory.Category, "=", Variables.Category);

            using (SqlCommand command = CreateCommand(sql))
            {
                // Add the parameters to the command
                command.Parameters.AddRange(Parameters(new Input(product, category)));

                // Run the commands
                SqlContext.Pipe.ExecuteAndSend(command);

                SqlHelper.GetValue(command, Variables.CategoryID, ref categoryID);
            }

            // A zero id means no matching product and category pair was found, for example a known
            // product paired with a misspelt category. In that case the caller gets the
            // unsupported-product error instead of a zero id.
            if (categoryID == 0)
            {
                RaiseUnsupportedProductException();
            }

            return;
        }

        #endregion

        #region Input and Output

        public struct Input
        {
            [InputMapping(0)]
            public string Product;

            [InputMapping(1)]
            public string Category;

            public Input(
                string product,
                string category)
            {
                Product = product;
                Category = category;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Int)]
            public int CategoryID;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] Product = 0,

            [Variable(Direction.Input)] Category = 1,

            [Variable(Direction.Output)] CategoryID = 2,
        }

        #endregion
    }
}
