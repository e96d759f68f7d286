using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Implements stored procedure for setting site and forest information.
    /// </summary>
    public class SiteInformationSet : GatewayStoredProcedure<SiteInformationSet, SiteInformationSet.Input, SiteInformationSet.Output, SiteInformationSet.Variables>
    {
        /// <summary>
        /// Defines input parameters of stored procedure SiteInformationSet.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Indicates the Site and Forest information.
            /// </summary>
            [InputMapping(0)]
            public string SiteAndForestInformation;

            /// <summary>
            /// Constructs a new instance of Input structure.
            /// </summary>
            /// <param name="siteAndForestInformation">Indicates the Site and Forest information</param>
            public Input(string siteAndForestInformation)
            {
                this.SiteAndForestInformation = siteAndForestInformation;
            }
        }

        /// <summary>
        /// Defines variables used by stored procedures SiteInformationSet.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Indicates the Site and Forest information.
            /// </summary>
            [Variable(Direction.Input)]
            SiteAndForestInformation
        }

        /// <summary>
        /// Stores the site and forest information.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string siteAndForestInformation)
        {
            CheckVersion(clientVersion);

            // Only callers allowed to manage the site may change the stored information.
            if (!CanManageSite())
            {
                RaiseUnauthorizedException("You have no permission to execute SiteInformationSet stored procedure.");
            }

            // This is an add-or-update on a database-level extended property. Unlike the
            // write-once pass phrase, every call replaces the stored value.
            var sql = StoredProcedure<SiteInformationSet, Input, Output, Variables>.Build(
                "IF NOT EXISTS(SELECT value FROM sys.extended_properties WHERE name =",
                QuoteCharUnicode("Zalmevik.SiteAndForest"),
                ")",
                "BEGIN",
                "EXEC sp_addextendedproperty @name=",
                QuoteCharUnicode("Zalmevik.SiteAndForest"),
                ", @value= @SiteAndForestInformation",
                "END",
                "ELSE BEGIN",
                "EXEC sp_updateextendedproperty @name=",
                QuoteCharUnicode("Zalmevik.SiteAndForest"),
                ", @value= @SiteAndForestInformation",
                "END"
                );
            using (SqlCommand command = StoredProcedure<SiteInformationSet, Input, Output, Variables>.CreateCommand(sql))
            {
                // The site and forest text is bound as a parameter, so its content is never
                // spliced into the SQL text.
                command.Parameters.AddRange(StoredProcedure<SiteInformationSet, Input, Output, Variables>.Parameters(
                    new Input(
                        siteAndForestInformation
                    )));
                SqlContext.Pipe.ExecuteAndSend(command);
            }            
        }
        public struct Output { }
    }
}
