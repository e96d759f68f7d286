/*
 * Generates 32 random bytes after checking the client version and administrator rights, then
 * stores their hex text as a database extended property. The batch adds the property only when no
 * extended property with that name exists, so a later call leaves the first pass phrase in place.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Cryptography;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Implements stored procedure for generating the encrypt pass phrase.
    /// </summary>
    public class EncryptPassPhraseGenerate : GatewayStoredProcedure<EncryptPassPhraseGenerate, EncryptPassPhraseGenerate.Input, EncryptPassPhraseGenerate.Output, EncryptPassPhraseGenerate.Variables>
    {
        /// <summary>
        /// Generates a random encrypt pass phrase and stores it unless one already exists.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // Non-administrators go to RaiseUnauthorizedException before any bytes are generated.
            if (!IsManagementDatabaseAdministrator)
            {
                RaiseUnauthorizedException("You have no permission to execute EncryptPassPhraseGenerate stored procedure.");
            }
            // generate encrypt pass phrase
            byte[] keyData = new byte[32];
            RNGCryptoServiceProvider csp = new RNGCryptoServiceProvider();
            csp.GetBytes(keyData);
            // BitConverter.ToString writes each byte as two hex digits joined by hyphens, so the
            // 32 bytes become a 95-character string: 64 digits plus 31 hyphens.
            string encryptPassPhrase = BitConverter.ToString(keyData);

            var sql = StoredProcedure<EncryptPassPhraseGenerate, Input, Output, Variables>.Build(
                "IF NOT EXISTS(SELECT value FROM sys.extended_properties WHERE name =",
                QuoteCharUnicode("Zalmevik.EncryptPassPhrase"),
                ")",
                "BEGIN",
                "EXEC sp_addextendedproperty @name=",
                QuoteCharUnicode("Zalmevik.EncryptPassPhrase"),
                ", @value= @encryptPassPhrase",
                "END"
                );

            // The pass phrase is passed as a parameter bound to @encryptPassPhrase in the batch,
            // not placed in the SQL text.
            SqlParameter encryptPassPhraseParameter = new SqlParameter("@encryptPassPhrase", encryptPassPhrase) 
                                    { Direction = System.Data.ParameterDirection.Input };
            using (SqlCommand command = StoredProcedure<EncryptPassPhraseGenerate, Input, Output, Variables>.CreateCommand(sql))
            {
                command.Parameters.Add(encryptPassPhraseParameter);
                // Runs the batch on the context connection and sends any results to the caller.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        public struct Input { }
        public struct Output { }
        public enum Variables { }
    }
}
