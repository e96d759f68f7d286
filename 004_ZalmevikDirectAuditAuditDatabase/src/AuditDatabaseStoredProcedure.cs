using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase
{
    using Common.SqlClr;

    /// <summary>
    /// Base class of the audit store's stored procedures: version check, owner check and the
    /// errors raised back to the SQL client.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
    public class AuditDatabaseStoredProcedure<T, TInput, TOutput, TVariables>
        : StoredProcedure<T, TInput, TOutput, TVariables>
        where TInput : struct
        where TOutput : struct
        where TVariables : struct
    {
        /// <summary>
        /// SQL Server's error number for a FOREIGN KEY conflict: the session row is missing.
        /// </summary>
        const int FOREIGN_KEY_CONFLICT = 547;

        /// <summary>
        /// Whether the caller owns the database or is a member of db_owner.
        /// </summary>
        protected static bool IsDatabaseOwner
        {
            get { return new AccessRight(SqlHelper.CONTEXT_CONNECTION).IsDatabaseOwner; }
        }

        /// <summary>
        /// Raises an error when the client's major version differs from the database's, or the
        /// client is newer. A null or empty client version skips the check.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static void CheckVersion(string clientVersion)
        {
            if (string.IsNullOrEmpty(clientVersion))
                return;

            Version client = new Version(clientVersion);
            Version database = new Version(SqlHelper.GetDatabaseVersion());
            int compare = client.CompareTo(database);
            if (compare > 0 && client.Major > database.Major)
                RaiseError(ErrorState.IncompatibleMajorNewerClientVersion, string.Format("Client version '{0}' is major newer than the database version '{1}'", client, database));
            else if (compare > 0)
                RaiseError(ErrorState.IncompatibleMinorNewerClientVersion, string.Format("Client version '{0}' is minor newer than the database version '{1}'", client, database));
            else if (client.Major < database.Major)
                RaiseError(ErrorState.IncompatibleMajorOlderClientVersion, string.Format("Client version '{0}' is older than the database version '{1}'", client, database));
        }

        protected static SqlParameter OutputParameter(string parameterName, SqlDbType dbType)
        {
            return OutputParameter(parameterName, dbType, 0);
        }

        /// <summary>
        /// A write that fails because the session row does not exist is reported as a missing
        /// session record; any other SQL error is thrown on unchanged.
        /// </summary>
        protected static void HandleSessionOperationException(SqlException exception, Guid sessionId, SessionType sessionType)
        {
            if (exception.Number != FOREIGN_KEY_CONFLICT)
                ExceptionDispatchInfo.Capture(exception).Throw();
            RaiseError(ErrorState.MissingSessionRecord, string.Format("The {0} session '{1}' has no session record.", sessionType, sessionId));
        }

        protected static void RaiseMissingSessionRecordException()
        {
            RaiseError(ErrorState.MissingSessionRecord, "The session record has not been recorded.");
        }

        protected static void RaiseInvalidDatabaseOwnerRemoveException()
        {
            RaiseError(ErrorState.AccessDenied, "You cannot remove database owner from user role.");
        }

        protected static void RaiseRequireProductSpecificationException()
        {
            RaiseError(ErrorState.ProductSpecificationRequired, "A product must be specified.");
        }

        protected static void RaiseUnsupportedProductException()
        {
            RaiseError(ErrorState.UnsupportedProductCategory, "The product category is not supported.");
        }

        /// <summary>
        /// Raises a severity 16 error whose state is the error code, on the caller's pipe; the
        /// message goes in as a parameter.
        /// </summary>
        protected static void RaiseError(ErrorState error, string message)
        {
            using (SqlCommand command = SqlHelper.CreateCommand(string.Format(" RAISERROR ( @msg , 16, {0} ) ", (byte)error)))
            {
                command.Parameters.AddWithValue("@msg", message);
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
