/*
 * Switches a SQL connection's security context to the caller for the lifetime of a using block.
 * The constructor runs EXECUTE AS CALLER, and Dispose runs REVERT once on the same connection,
 * which must still be open at that point.
 */
using System;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public class ExecuteAs : IDisposable
    {
        const string REVERT_COMMAND = "REVERT;";
        const string EXECUTE_AS_COMMAND = "EXECUTE AS CALLER";
        
        SqlConnection m_connection;
        bool m_reverted = false;
        
        public ExecuteAs(SqlConnection connection)
        {
            m_connection = connection;
            //
            //  Execute as the caller
            //
            using (SqlCommand cmd = SqlHelper.CreateCommand(m_connection, EXECUTE_AS_COMMAND))
            {
                SqlTrace.Trace(m_connection, "ExecuteAs: {0}", cmd.CommandText);
                cmd.ExecuteNonQuery();
            }
        }
            
        public void Revert(bool disposing)
        {
            // m_reverted makes later calls do nothing, so calling Revert(true) early leaves
            // Dispose nothing to send; Revert(false) never sends REVERT.
            if (disposing && !m_reverted)
            {
                m_reverted = true;
                //
                //  Revert to original user to unimpersonate.
                //
                using (SqlCommand cmd = SqlHelper.CreateCommand(m_connection, REVERT_COMMAND))
                {
                    cmd.ExecuteNonQuery();
                    SqlTrace.Trace(m_connection, "ExecuteAs: {0}", cmd.CommandText);
                }
            }
        }
        protected virtual void Dispose(bool disposing)
        {
            Revert(disposing);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
