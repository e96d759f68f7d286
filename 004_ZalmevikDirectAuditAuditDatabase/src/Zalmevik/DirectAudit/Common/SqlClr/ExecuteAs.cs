/*
 * Scopes an EXECUTE AS CALLER context on a connection the caller opened and still owns. The
 * constructor switches context at once, and Dispose sends REVERT once, so commands inside a using
 * block run as the caller.
 */
using System;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Sets and resets a client context, which must be the same as the local argument passed to constructor, 
    /// the caller, in this case.
    /// </summary>
    public class ExecuteAs : IDisposable
    {
        private const string REVERT_COMMAND = "REVERT;";
        private const string EXECUTE_AS_COMMAND = "EXECUTE AS CALLER";

        private SqlConnection m_connection;
        /// <summary>
        /// Set before REVERT runs, so a second Dispose sends nothing.
        /// </summary>
        private bool m_reverted;

        public ExecuteAs(SqlConnection connection)
        {
            m_connection = connection;

            using (SqlCommand command = SqlHelper.CreateCommand(m_connection, EXECUTE_AS_COMMAND))
            {
                SqlTrace.Trace(m_connection, "ExecuteAs: {0}", command.CommandText);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Acts only when disposing is true, so Dispose(false) from a subclass sends nothing.
        /// Because the flag is set first, a REVERT that throws is not tried again.
        /// </summary>
        public void Revert(bool disposing)
        {
            if (disposing && !m_reverted)
            {
                m_reverted = true;

                using (SqlCommand command = SqlHelper.CreateCommand(m_connection, REVERT_COMMAND))
                {
                    command.ExecuteNonQuery();
                    SqlTrace.Trace(m_connection, "ExecuteAs: {0}", command.CommandText);
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Revert(disposing);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
