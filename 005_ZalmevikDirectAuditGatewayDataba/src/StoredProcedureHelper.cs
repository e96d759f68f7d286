/*
 * Checks a caller's version string against the database version and reports mismatches as SQL
 * RAISERROR messages sent over the SQL CLR pipe. CheckVersion parses both versions, chooses an
 * ErrorState for each incompatible case and passes it to RaiseError. RaiseError builds a RAISERROR
 * command with a fixed level of 16.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
namespace Zalmevik.DirectAudit.GatewayDatabase
{
    class StoredProcedureHelper
    {
        public static void CheckVersion(string clientVersion)
        {
            // A null or empty client version skips the check, so callers that send no version are
            // never rejected.
            if (!string.IsNullOrEmpty(clientVersion))
            {
                Version cver = new Version(clientVersion);
                Version dver = new Version(SqlHelper.GetDatabaseVersion());
                int compareres = cver.CompareTo(dver);
                if (compareres > 0) {
                    if (cver.Major > dver.Major)
                    {
                        RaiseError(ErrorState.IncompatibleMajorNewerClientVersion,
                                    string.Format("Client version '{0}' is major newer than the database version '{1}'", cver, dver));
                    }
                    else {
                        // Any newer client with the same major ends up here, even for a build-only
                        // difference: client 2.3.1 against database 2.3.0 counts as minor newer.
                        RaiseError(ErrorState.IncompatibleMinorNewerClientVersion ,
                                    string.Format("Client version '{0}' is minor newer than the database version '{1}'", cver, dver));
                    }
                }
                else if (compareres < 0) { 
                    // compare major
                    if (cver.Major < dver.Major) {
                        // An older client is rejected only when its major is lower, so client 2.1
                        // against database 2.3 passes.
                        RaiseError(ErrorState.IncompatibleMajorOlderClientVersion,
                        string.Format("Client version '{0}' is older than the database version '{1}'", cver, dver));
                    }
                }
            }
        }

        /// <summary>
        /// Issues SQL throw exception with fully defined error
        /// This function ALWAYS may throw an exception, please do not enclose it in try-catch
        /// </summary>
        /// <param name="error">The error code</param>
        /// <param name="msg">The message to put to log and report to client</param>
        public static void RaiseError(ErrorState error, string msg)
        {
            // The enum is narrowed to a byte, which keeps the RAISERROR state argument within 0 to
            // 255.
            int severity = (byte)error;
            string newError = severity.ToString();
            string cmdText = string.Format(" RAISERROR (  @msg  ,16,  {0}  ) ",
                                  // @message, @level, @state
                                  newError);
            using (SqlCommand cmd = SqlHelper.CreateCommand(cmdText))
            {
                // Only the numeric state is formatted into the command text, while the message is
                // passed as the @msg parameter.
                cmd.Parameters.AddWithValue("@msg", msg);
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }
    }
}
