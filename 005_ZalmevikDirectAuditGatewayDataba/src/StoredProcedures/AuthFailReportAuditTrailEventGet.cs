/*
 * Builds and runs a query that returns authorization-failure audit trail events from one audit
 * store database. When hosted as a CLR stored procedure, it streams the rows back through the
 * SqlContext pipe. StoredProcedure checks the client version and builds a SELECT from the
 * GetColumns list, joined through the event strings, category and product tables and filtered by
 * product, category, a sanitized event id list and an optional time predicate. It then reads each
 * row into one reused SqlDataRecord. CreateDataRecord, PublishDataRecord and GetOrdinalToColumnMap
 * all follow the GetColumns order, so that array fixes the output schema. Execute is the
 * client-side caller: it resolves the audit store for a database id, invokes the procedure by name
 * and yields QueryRun.Output rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Microsoft.SqlServer.Server;
using System.Collections;
using System.Transactions;
using System.Reflection;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
using Zalmevik.DirectAudit.GatewayDatabase;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [Obsolete( "19.73.0.0" )]
        [ContainsStoredProcedure]
    public class AuthFailReportAuditTrailEventGet
    {
        /// <summary>
        /// Both constants go into the WHERE clause as quoted literals; neither contains a single
        /// quote, so wrapping them in '{0}' keeps the SQL well-formed.
        /// </summary>
        const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        const string DZWIN_CATEGORY = "DirectAuthorize - Windows";
        

                /// <summary>
        /// Stored procedure for getting AuditTrailEvent data for Auth failure report
        /// </summary>
        /// <param name="clientVersion">csv of client version digits to check against. e.g. "1.1.2.1"</param>
        /// <param name="eventIds_DZWin">ids for DZWin AuditTrack events</param>
        /// <param name="timeSql">predicate segment for filtering event time</param>
        /// <param name="auditDatabaseId">id of the audit store database to query</param>
        [SqlProcedure(Name = "AuthFailReportAuditTrailEventGet")]
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure( ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user" )]
        public static void StoredProcedure( string clientVersion, string eventIds_DZWin, string timeSql, int auditStoreId, int auditDatabaseId )
        {
            // The version check runs before any query text is built or any connection is opened.
            StoredProcedureHelper.CheckVersion( clientVersion );

            // This object is built on the in-process context connection and is used only to look
            // up the audit store database's connection string by id.
            AccessRight accessRight = new AccessRight( "context connection=true" );

            var columns = GetColumns();
            bool first = true;
            StringBuilder selectBuilder = new StringBuilder();
            foreach( Enum column in columns )
            {
                // A column whose name matches Session.AuditStoreId or Session.SessionType is
                // emitted as a constant aliased to that name: the auditStoreId argument, or the
                // Windows session type converted to tinyint. Every other column is rendered by
                // SqlHelper.Build(column).
                string param = column.ToString() == Session.AuditStoreId.ToString() ? SqlHelper.Build( auditStoreId, "AS", string.Format( "[{0}]", Session.AuditStoreId.ToString() ) ) :
                                column.ToString() == Session.SessionType.ToString() ? SqlHelper.Build( SqlHelper.Convert( SqlDbType.TinyInt, SessionType.Windows ), "AS", string.Format( "[{0}]", Session.SessionType.ToString() ) ) :
                                SqlHelper.Build( column );

                // A comma goes before every column but the first, so three columns give "a,b,c".
                if( first )
                {
                    selectBuilder.Append( param );
                    first = false;
                }
                else
                    selectBuilder.AppendFormat( ",{0}", param );
            }

            // The parentheses group the category test and the event id IN list as a single AND
            // term. The time predicate is appended only when timeSql is non-empty. Rows come back
            // newest first by EventTime.
            string cmd = SqlHelper.Build
                                (
                                "SELECT", selectBuilder.ToString(),
                                "FROM", typeof( AuditTrailEvent ),
                                /* inner join to AuditTrailEvent */
                                "INNER JOIN", typeof( BaseAuditTrailEvent ), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                                "INNER JOIN", typeof( AuditEventStrings ), "ON", AuditEventStrings.Id, "=", BaseAuditTrailEvent.Id,
                                /* inner join to AuditTrailCategory */
                                "INNER JOIN", typeof( AuditTrailCategory ), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                                /* inner join to AuditTrailProduct */
                                "INNER JOIN", typeof( AuditTrailProduct ), "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
                                "WHERE", AuditTrailProduct.Name, "=", string.Format( "'{0}'", ZALMEVIK_SUITE_PRODUCTNAME ),
                                /* Zalmevik Suite is too general product type, DZWin category type is required to identify the session type*/
                                "AND", "(", AuditTrailCategory.Category, "=", string.Format( "'{0}'", DZWIN_CATEGORY ), // DZWin events
                                "AND", BaseAuditTrailEvent.EventID, "IN", "(", SanitizeIdList( eventIds_DZWin ), ")",
                                ")",
                                string.IsNullOrEmpty( timeSql ) ? SqlHelper.Build( string.Empty ) : SqlHelper.Build( "AND", Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates.StringPredicate.GetFirstSQLString( timeSql ) ),
                                "ORDER BY", AuditTrailEvent.EventTime, "DESC"
                                );
            
            // The error flag is set only on paths that rethrow, so the finally block skips
            // SendResultsEnd for a result set that failed partway.
            SqlConnection conn = null;
            bool error = false;
            // The record is created before connecting because SendResultsStart needs its schema.
            // The same instance is refilled and resent for every row.
            SqlDataRecord record = CreateDataRecord();
            try
            {
                // This connection goes to the audit store database chosen by auditDatabaseId, not
                // to the context connection.
                conn = new SqlConnection( accessRight.GetAuditStoreDatabaseConnectionStringById( auditDatabaseId ) );
                conn.Open();
                // The result set is opened before the command executes, so even a query that fails
                // immediately leaves the pipe in the sending state.
                SqlContext.Pipe.SendResultsStart( record );
                using( SqlCommand command = SqlHelper.CreateCommand( conn, cmd ) )
                {
                    using( SqlDataReader reader = command.ExecuteReader() )
                    {
                        try
                        {
                            while( reader.Read() )
                            {
                                PublishDataRecord( reader, record );
                                SqlContext.Pipe.SendResultsRow( record );
                            }
                        }
                        catch( Exception )
                        {
                            // Cancelling the command stops the server-side query, so disposing the
                            // reader need not consume the rest of its rows before the exception
                            // propagates.
                            command.Cancel();
                            throw;
                        }
                    }
                }
            }
            catch( SqlException ex )
            {
                // While a result set is open, the pipe cannot execute another command, so the
                // error is rethrown. Otherwise it is reported as a RAISERROR such as "208 -
                // message".
                if( SqlContext.Pipe.IsSendingResults )
                {
                    error = true;
                    throw;
                }
                RaiseError( ErrorState.EmbeddedError, string.Format( "{0} - {1}", ex.Number, ex.Message ) );
            }
            catch( Exception )
            {
                // Any non-SQL exception always propagates and is marked as an error, so the open
                // result set is not ended normally.
                error = true;
                throw;
            }
            finally
            {
                if( conn != null )
                    conn.Close();

                // The connection closes on every path. The result set is ended only when one is
                // open and no error was rethrown.
                if( SqlContext.Pipe.IsSendingResults && !error )
                    SqlContext.Pipe.SendResultsEnd();
            }
        }

        /// <summary>
        /// An empty or null list returns "NULL", giving "IN ( NULL )", which is valid SQL and
        /// matches no rows. Each comma-separated part is parsed as an invariant-culture int and
        /// rewritten in canonical form, so " 4625, 0012" becomes "4625,12". A part that is empty
        /// (as in "1,,2"), non-numeric or out of int range throws ArgumentException naming
        /// eventIds_DZWin.
        /// </summary>
        static string SanitizeIdList( string ids )
        {
            if( string.IsNullOrEmpty( ids ) )
                return "NULL";

            string[] parts = ids.Split( ',' );
            for( int i = 0; i < parts.Length; i++ )
            {
                int id;
                if( !int.TryParse( parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id ) )
                    throw new ArgumentException( "Invalid event id list.", "eventIds_DZWin" );
                parts[i] = id.ToString( CultureInfo.InvariantCulture );
            }
            return string.Join( ",", parts );
        }

        /// <summary>
        /// The error state becomes the numeric state argument through its byte value. Single quotes
        /// in the message are doubled, so can't becomes 'can''t'. The error is raised at severity
        /// 16 and sent through the pipe.
        /// </summary>
        static void RaiseError( ErrorState error, string msg )
        {
            string strErrorCode = ( ( byte )error ).ToString();

            string escapedMsg = string.Format( "'{0}'", msg.Replace( "'", "''" ) );

            string cmd = SqlHelper.Build( "RAISERROR (", escapedMsg, ",16,", strErrorCode, ")" );
            using( SqlCommand command = SqlHelper.CreateCommand( cmd ) )
            {
                SqlContext.Pipe.ExecuteAndSend( command );
            }
        }

        /// <summary>
        /// Metadata is added only for columns that carry a ColumnAttribute, named by
        /// SqlHelper.Build(column) with surrounding spaces trimmed. For Decimal, MaxLength is used
        /// as the precision with scale 0, so it must be set. Other types include a length only when
        /// MaxLength has a value.
        /// </summary>
        static SqlDataRecord CreateDataRecord()
        {
            List<SqlMetaData> metaDatas = new List<SqlMetaData>();
            Enum[] columns = GetColumns();
            foreach( Enum column in columns )
            {
                FieldInfo fieldInfo = column.GetType().GetField( column.ToString() );
                var col = Attribute.GetCustomAttribute( fieldInfo, typeof( ColumnAttribute ) ) as ColumnAttribute;
                if( col != null )
                {
                    if( col.Type == SqlDbType.Decimal )
                        metaDatas.Add( new SqlMetaData( SqlHelper.Build( column ).Trim(), col.Type, ( byte )col.MaxLength.Value, 0 ) );
                    else
                        metaDatas.Add( col.MaxLength.HasValue ? new SqlMetaData( SqlHelper.Build( column ).Trim(), col.Type, col.MaxLength.Value ) : new SqlMetaData( SqlHelper.Build( column ).Trim(), col.Type ) );
                }
            }

            return new SqlDataRecord( metaDatas.ToArray() );
        }

        /// <summary>
        /// Reader ordinals 0 to FieldCount-1 are copied into the record in order, which relies on
        /// the SELECT list and the record sharing the GetColumns order. DBNull values pass through
        /// unchanged.
        /// </summary>
        static void PublishDataRecord( SqlDataReader reader, SqlDataRecord record )
        {
            int count = record.FieldCount;
            object[] values = new object[count];

            for( int index = 0; index < count; index++ )
            {
                values[index] = reader[index];
            }
            record.SetValues( values );
        }
        /// <summary>
        /// This array sets the SELECT order, the record schema and the ordinal map: six columns,
        /// with Username at position 0 and FormatString at position 5.
        /// </summary>
        static Enum[] GetColumns()
        {
            Enum[] columns = new Enum[] 
            {
                AuditTrailEvent.Username,
                AuditTrailEvent.Machine,
                AuditTrailEvent.EventTime, 
                BaseAuditTrailEvent.EventID, 
                AuditTrailEvent.Parameters,
                AuditEventStrings.FormatString
            };

            return columns;
        }

        /// <summary>
        /// Maps each reader ordinal to its column, for example 0 to Username and 3 to EventID, so
        /// CreateFromQueryRunResult2 can interpret positional values.
        /// </summary>
        static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            Dictionary<int, Enum> dict = new Dictionary<int, Enum>();
            Enum[] cols = GetColumns();
            int limit = cols.Length;
            for( int i = 0; i < limit; i++ )
            {
                dict[i] = cols[i];
            }

            return dict;
        }

        /// <summary>
        /// Because this method is an iterator, none of its work runs until enumeration begins,
        /// including both lookups. Stopping the enumeration early disposes the reader, command and
        /// connection.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute( string connectionString, Input input )
        {
            // The value -1 is only a placeholder; the resolved store id replaces it before it is
            // used.
            int auditStoreId = -1;
            int auditDatabaseId = input.AuditDatabaseId;
            var colsToReadMap = GetOrdinalToColumnMap();
            // get audit store id
            var dbresult = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery( connectionString, new AuditStoreDatabaseGetByIdV1.Input( auditDatabaseId ) );
            // A database id with no matching row stops the call with an exception that includes
            // the id.
            if( dbresult.Count <= 0 )
            {
                string strMsg = string.Format( "Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId );
                throw new Exception( strMsg );
            }

            // The audit store lookup acts as an existence check; its result is used only for the
            // Count test.
            var storeResult = Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery( connectionString, new AuditStoreGetByIdV3.Input( dbresult.AuditStoreId ) );
            if( storeResult.Count <= 0 )
            {
                string strMsg = string.Format( "Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", dbresult.AuditStoreId );
                throw new Exception( strMsg );
            }

            auditStoreId = dbresult.AuditStoreId;

            using( SqlConnection conn = new SqlConnection( connectionString ) )
            {
                conn.Open();
                using( SqlCommand command = SqlHelper.CreateCommand( conn, "AuthFailReportAuditTrailEventGet", true ) )
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue( "@eventIds_DZWin", input.EventIds_DZWin );
                    command.Parameters.AddWithValue( "@timeSql", input.TimeSql );
                    command.Parameters.AddWithValue( "@AuditStoreId", auditStoreId );
                    command.Parameters.AddWithValue( "@auditDatabaseId", input.AuditDatabaseId );
                    using( SqlDataReader reader = command.ExecuteReader() )
                    {
                        while( reader.Read() )
                        {
                            // Rows that CreateFromQueryRunResult2 returns as null are skipped
                            // rather than yielded.
                            QueryRun.Output row = QueryRun.Output.CreateFromQueryRunResult2( colsToReadMap, reader );
                            if( row != null )
                            {
                                yield return row;
                            }
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// Input carries the caller's arguments for Execute. It holds no audit store id, because
        /// Execute derives that from AuditDatabaseId.
        /// </summary>
        public struct Input
        {
            public string TimeSql;
            public string EventIds_DZWin;
            public int AuditDatabaseId;

            public Input( string eventIds_DZWin, string timeSql, int auditDatabaseId )
            {
                TimeSql = timeSql;
                EventIds_DZWin = eventIds_DZWin;
                AuditDatabaseId = auditDatabaseId;
            }
        }
        

    }
}
