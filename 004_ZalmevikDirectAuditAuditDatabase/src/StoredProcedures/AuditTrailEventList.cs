/*
 * Lists recorded audit trail events with their product, category, time, machine, user and session,
 * plus text that the database function AuditTrailFormat builds from a localized format string and
 * the stored parameters. The query joins each event to its base definition, category, product and
 * the format strings for one locale. Product and category filters are appended only when supplied.
 * Rows are ordered by product, category and event time and streamed to the caller.
 */
using System;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AuditTrailEventList : AuditDatabaseStoredProcedure<
        AuditTrailEventList, AuditTrailEventList.Input, AuditTrailEventList.Output, AuditTrailEventList.Variables>
    {
        /// <summary>
        /// Locale used when the caller passes 0, so the locale filter always compares against a
        /// non-zero value.
        /// </summary>
        private const int defaultLocale = 1033;

        [SqlProcedure(Name = "AuditTrailEventList")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "managementdb,collector")]
        public static void StoredProcedure(string clientVersion, [SqlFacet(IsNullable = true)] int locale, 
          [SqlFacet(IsNullable = true)] string product, [SqlFacet(IsNullable = true)]  string category)
        {
            CheckVersion(clientVersion);

            if (locale == 0)
            {
                locale = defaultLocale;
            }

            // A category without a product is refused before the query is built, because the
            // category filter is appended only inside the product branch and would otherwise be
            // ignored without notice.
            if (String.IsNullOrEmpty(product) && !String.IsNullOrEmpty(category))
            {
                RaiseRequireProductSpecificationException();
            }

            // Build joins the pieces in order into one statement; Variables.Locale in the WHERE
            // clause refers to the bound locale parameter, so a call with locale 0 filters on
            // 1033.
            string Sql = Build("SELECT",

                         List(AuditTrailProduct.Name,
                                AuditTrailCategory.Category,
                                AuditTrailEvent.EventTime,
                                AuditTrailEvent.Machine,
                                AuditTrailEvent.Username,
                                AuditTrailEvent.UserSid,
                                AuditTrailEvent.SessionID),
                                ", [dbo].[AuditTrailFormat](",
                 List(AuditEventStrings.FormatString,
                                AuditTrailEvent.Parameters),
                ") FROM",
                typeof(AuditTrailEvent),
                "JOIN",
                typeof(BaseAuditTrailEvent),
                "ON",
                BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                "JOIN",
                typeof(AuditTrailCategory),
                "ON",
                AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                "JOIN",
                typeof(AuditTrailProduct),
                "ON",
                AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
                "JOIN",
                typeof(AuditEventStrings),
                "ON",
                AuditEventStrings.Id, "=", BaseAuditTrailEvent.Id,
                "WHERE",
                AuditEventStrings.LocaleID, "=", Variables.Locale);

            // only if we specify a specific product we filter the resultset
            if (!String.IsNullOrEmpty(product))
            {
                // The product name is compared through its bound parameter rather than placed into
                // the SQL text.
                Sql += Build("AND",
                    AuditTrailProduct.Name, "=",
                    Variables.Product);

                // only if we specify a specific category do we filter based on category too
                if (!String.IsNullOrEmpty(category))
                {
                    Sql += Build("AND",
                              AuditTrailCategory.Category, "=",
                              Variables.Category);
                }
            }

            // We order by what the user wants to see when they look at the data.
            Sql += Build("ORDER BY",
                AuditTrailProduct.Name, ",",
                AuditTrailCategory.Category, ",",
                AuditTrailEvent.EventTime);

            // Parameters builds the bound values from Input; all three are supplied even when
            // product or category is empty and the statement does not reference them.
            using (SqlCommand cmd = CreateCommand(Sql))
            {
                cmd.Parameters.AddRange(
                    Parameters(
                        new Input(locale, product, category)));

                // Rows go straight to the client through the pipe; the method itself returns
                // nothing.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }

        }

        /// <summary>
        /// Bound values for the query, each field tied by its InputMapping index to a Variables
        /// member.
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.Locale)]
            public int Locale;

            [InputMapping((int)Variables.Product)]
            public string Product;
            
            [InputMapping((int)Variables.Category)]
            public string Category;

            public Input(int locale, string product, string category) {
                Locale = locale;
                Product = product;
                Category = category;
            }
        }

        /// <summary>
        /// Row shape of the listing; each field names the table and column its value is mapped
        /// from.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(AuditTrailProduct),
            AuditTrailProduct.Name)]
            public string ProductName;
            
            [ColumnMapping(typeof(AuditTrailCategory),
            AuditTrailCategory.Category)]
            public string CategoryName;

            [ColumnMapping(typeof(AuditTrailEvent),
            AuditTrailEvent.EventTime)]
            public DateTime EventTime;

            [ColumnMapping(typeof(AuditTrailEvent),
            AuditTrailEvent.Machine)]
            public string Machine;

            [ColumnMapping(typeof(AuditTrailEvent),
            AuditTrailEvent.Username)]
            public string Username;

            [ColumnMapping(typeof(AuditTrailEvent),
            AuditTrailEvent.UserSid)]
            public byte[] UserSid;

            [ColumnMapping(typeof(AuditTrailEvent),
            AuditTrailEvent.SessionID)]
            public Guid SessionID;

            [ColumnMapping(typeof(AuditEventStrings),
            AuditEventStrings.FormatString)]
            public string FormatString;
        }

        /// <summary>
        /// Input variable names whose ordinals are the indexes used by Input's mapping attributes.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Locale,
            [Variable(Direction.Input)]
            Product,
            [Variable(Direction.Input)]
            Category,
        }
    }
}
