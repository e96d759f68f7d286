/*
 * Manages one server-side SQL Trace per database. It records procedure and statement starts, user
 * error messages and user-configurable events into rollover files stored next to the database's
 * data file. Enable and Disable take a transaction-owned application lock, read the trace's ID and
 * status with GetStatus, and then create, start or stop the trace. GetTraceFiles lists the trace
 * files in rollover order, and Export returns rows from one file filtered by time, login and host.
 * The Trace extension methods write diagnostic text into the same trace as user-configurable
 * events in 128-character pieces, or pass it to a configured handler when no SQL CLR context
 * exists.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Transactions;
using Microsoft.SqlServer.Server;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public static class SqlTrace
    {
        public const string MASKED_TRACE_VALUE = "****************";

        /// <summary>
        /// GetTraceFiles uses this member's value as the column ordinal of its one-column result
        /// record.
        /// </summary>
        [Table("TraceGetFilesResultset", true)]
        public enum TraceGetFilesResultset
        {
            [Column(SqlDbType.NVarChar, 245)]
            TraceFile = 0
        }

        /// <summary>
        /// Finds the first non-default trace whose file path matches this database's naming
        /// pattern. When none matches, both outputs are 0 and false, and Enable treats that as
        /// "create a new trace". It sends the command through SqlContext.Pipe, so it needs a SQL
        /// CLR call context.
        /// </summary>
        public static void GetStatus(out int traceId, out bool enabled)
        {
            var getStatusCommandText = new StringBuilder();
            getStatusCommandText.AppendLine("SELECT TOP 1 @traceId = id, @enabled = status");
            getStatusCommandText.AppendLine("FROM sys.traces");
            // The pattern requires the prefix, the current database name, exactly 17 digits, then
            // '.' or '_'. The 17 digits are the 8 of a yyyymmdd date and the 9 of hhmmssmmm
            // written by NewNameSqlText.
            getStatusCommandText.AppendLine("WHERE is_default = 0 AND path LIKE " + TraceFile.PathSqlPatternText);

            // ISNULL keeps both outputs non-null so the int and bool casts below succeed when no
            // trace matches.
            getStatusCommandText.AppendLine("SET @traceId = ISNULL(@traceId, 0)");
            getStatusCommandText.AppendLine("SET @enabled = ISNULL(@enabled, 0)");
            string getStatusCommand = getStatusCommandText.ToString();

            using (var getStatus = SqlHelper.CreateCommand(getStatusCommand))
            {
                getStatus.Parameters.Add(new SqlParameter("@traceId", SqlDbType.Int){Direction=ParameterDirection.Output});
                getStatus.Parameters.Add(new SqlParameter("@enabled", SqlDbType.Bit) { Direction = ParameterDirection.Output });
                // In order to retrieve output parameter, we have to use ExecuteAndSend
                SqlContext.Pipe.ExecuteAndSend(getStatus);
                traceId = (int)getStatus.Parameters["@traceId"].Value;
                enabled = (bool)getStatus.Parameters["@enabled"].Value;
            }
        }

        /// <summary>
        /// Lock resource name built from the type's full name; Enable and Disable both lock it, so
        /// their check-then-change sequences cannot interleave.
        /// </summary>
        static readonly string TraceStatusLockName = typeof(SqlTrace).FullName + ".StatusLock";

        /// <summary>
        /// Each name in ExcludedObjectNames becomes an extra not-equal ObjectName filter on a newly
        /// created trace; the filters do not change an existing trace.
        /// </summary>
        public class SqlTraceOptions
        {
            public IList<string> ExcludedObjectNames
            {
                get { return m_excludedObjectNames; }
                set { m_excludedObjectNames = value; }
            }

            IList<string> m_excludedObjectNames = new List<string>();
        }

        /// <summary>
        /// Null options mean no extra exclusions. There are three outcomes: no trace yet means
        /// create, configure and start one; a stopped trace is started; a running trace is left
        /// alone.
        /// </summary>
        public static void Enable(SqlTraceOptions options)
        {
            options = options == null ? new SqlTraceOptions() : options;

            // The ambient transaction owns the application lock, so the lock is held until the
            // scope ends; without Complete the work is rolled back.
            using (var trans = new TransactionScope(TransactionScopeOption.Required))
            {
                // The lock must come before GetStatus; otherwise two callers could both see ID 0
                // and both create a trace.
                LockTraceStatus();

                int traceId = 0;
                bool enabled = false;
                GetStatus(out traceId, out enabled);

                if (traceId == 0)
                {
                    var complexCommandText = new StringBuilder();
                    // While QUEUE_MAX_SIZE results in multiple file being generated,
                    // we use trace options TRACE_FILE_ROLLOVER = 2.
                    complexCommandText.AppendLine("DECLARE @TRACE_FILE_ROLLOVER int");
                    complexCommandText.AppendLine("DECLARE @on bit");
                    complexCommandText.AppendLine("DECLARE @maxFileSize bigint");
                    complexCommandText.AppendLine("DECLARE @fileCount int");
                    complexCommandText.AppendLine("DECLARE @databaseId int");
                    complexCommandText.AppendLine("DECLARE @traceId int");
                    complexCommandText.AppendLine("DECLARE @databaseFilePath nvarchar(260)");
                    complexCommandText.AppendLine("DECLARE @traceFile nvarchar(245)");
                    complexCommandText.AppendLine("SET @TRACE_FILE_ROLLOVER = 2");
                    complexCommandText.AppendLine("SET @on = 1");
                    // With 800 MB in total over 10 files, each file is capped at 80 MB.
                    complexCommandText.AppendLine("SET @maxFileSize = " + (TraceFile.TotalMaxSize / TraceFile.Count).ToString());
                    complexCommandText.AppendLine("SET @fileCount = " + TraceFile.Count.ToString());
                    complexCommandText.AppendLine("SET @databaseId = db_id()");

                    // Keeps the data file's directory, including its final backslash. For
                    // C:\Data\Audit.mdf, LEN is 17 and the backslash is at position 10 of the
                    // reversed text, so SUBSTRING(x, 0, 9) yields the 8 characters "C:\Data\".
                    complexCommandText.AppendLine("SELECT TOP 1 @databaseFilePath = SUBSTRING(physical_name, 0, LEN(physical_name) - CHARINDEX(N'\\', REVERSE(physical_name)) + 2) " +
                        "from sys.database_files where type = 0");
                    // The name is built on the server at run time; sp_trace_create adds the .trc
                    // extension, and rollover files get a numeric _N suffix that GetTraceFiles
                    // accounts for.
                    complexCommandText.AppendLine(string.Format("SET @traceFile = @databaseFilePath + {0}", TraceFile.NewNameSqlText));

                    // The trace is created stopped; the sp_trace_setstatus call at the end of this
                    // batch starts it after all events and filters are set.
                    complexCommandText.AppendLine("EXECUTE sp_trace_create @traceId OUTPUT, @options = @TRACE_FILE_ROLLOVER, @tracefile = @traceFile, @maxfilesize = @maxFileSize, @stoptime = NULL, @filecount = @fileCount");

                    // SP:Starting
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 14, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 64, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 8, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 9, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 12, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 11, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 1, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 34, @on");

                    // SP:StmtStarting
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 14, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 64, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 8, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 9, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 12, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 11, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 1, @on");

                    // User Error Message
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 14, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 64, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 8, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 9, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 12, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 11, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 1, @on");

                    // UserConfigurable:0
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 14, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 8, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 64, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 9, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 12, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 11, @on");
                    complexCommandText.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 1, @on");

                    // Filter DatabaseID, Equal, current database
                    complexCommandText.AppendLine("EXECUTE sp_trace_setfilter @traceId, 3, 0, 0, @databaseId");
                    // Filter ApplicationName, Equal, .Net SqlClient Data Provider
                    complexCommandText.AppendLine("EXECUTE sp_trace_setfilter @traceId, 10, 0, 0, N'.Net SqlClient Data Provider'");
                    // Filter LoginName, NotEqual, sa
                    complexCommandText.AppendLine("EXECUTE sp_trace_setfilter @traceId, 11, 0, 1, N'sa'");

                    // Filter ObjectName, NotLike, sp_%
                    complexCommandText.AppendLine("EXECUTE sp_trace_setfilter @traceId, 34, 0, 7, N'sp_%'");

                    foreach (var excludedObjectName in options.ExcludedObjectNames)
                    {
                        // Each excluded name is embedded as a literal with single quotes doubled;
                        // a null entry becomes an empty-string filter.
                        complexCommandText.AppendFormat("EXECUTE sp_trace_setfilter @traceId, 34, 0, 1, N'{0}'", (excludedObjectName ?? string.Empty).Replace("'", "''")).AppendLine();
                    }

                    // "sp_trace_setstatus @traceId, 1" ouputs a resultset. This cause a problem in the consumer.
                    complexCommandText.AppendLine("EXECUTE sp_trace_setstatus @traceId, 1");

                    string complexCommand = complexCommandText.ToString();
                    using (var complexCmd = SqlHelper.CreateCommand(complexCommand))
                    {
                        SqlContext.Pipe.ExecuteAndSend(complexCmd);
                    }
                }
                else if (!enabled)
                {
                    // There is an internal resultset returned by this stored procedure is returned.
                    // This causes problem to the consumer.
                    const string enableCommandText = "EXECUTE sp_trace_setstatus @traceId, 1";

                    using (var enableCmd = SqlHelper.CreateCommand(enableCommandText))
                    {
                        // The existing trace ID is bound as a parameter here, instead of being
                        // declared in the batch as on the create path.
                        enableCmd.Parameters.Add(new SqlParameter("@traceId", traceId));
                        SqlContext.Pipe.ExecuteAndSend(enableCmd);
                    }
                }

                trans.Complete();
            }
        }

        /// <summary>
        /// Only stops the trace; it never closes or deletes it, so the definition and its files
        /// stay in place. It does nothing when no trace exists or the trace is already stopped.
        /// </summary>
        public static void Disable()
        {
            using (var trans = new TransactionScope(TransactionScopeOption.Required))
            {
                LockTraceStatus();

                int traceId = 0;
                bool enabled = false;
                GetStatus(out traceId, out enabled);

                // A positive ID means GetStatus found the trace; 0 is its no-trace result.
                if (traceId > 0)
                {
                    // If we totally remove the trace, the starttime parameter will become unavailable.
                    // This will matter a lot for performance during exporting.
                    if (enabled)
                    {
                        // There is an internal resultset returned by this stored procedure is returned.
                        // This causes problem to the consumer.
                        const string disableCommandText = "EXECUTE sp_trace_setstatus @traceId, 0";

                        using (var disableCmd = SqlHelper.CreateCommand(disableCommandText))
                        {
                            disableCmd.Parameters.Add(new SqlParameter("@traceId", traceId));
                            SqlContext.Pipe.ExecuteAndSend(disableCmd);
                        }
                    }
                }

                trans.Complete();
            }
        }

        /// <summary>
        /// Returns the full paths of this database's trace files, one per row, ordered by base name
        /// and then rollover number. The folder and database name come from the server, so the
        /// method needs a SQL CLR context.
        /// </summary>
        public static void GetTraceFiles()
        {
            var getTraceFilesCommandText = new StringBuilder();
            getTraceFilesCommandText.AppendLine("SELECT TOP 1 @databaseFilePath = SUBSTRING(physical_name, 0, LEN(physical_name) - CHARINDEX(N'\\', REVERSE(physical_name)) + 2) " +
                "from sys.database_files where type = 0");
            getTraceFilesCommandText.AppendLine("SET @databaseName = DB_NAME()");
            string getTraceFilesCommand = getTraceFilesCommandText.ToString();

            string databaseFilePath;
            string databaseName;

            using (var getTraceFilesCmd = SqlHelper.CreateCommand(getTraceFilesCommand))
            {
                getTraceFilesCmd.Parameters.Add(new SqlParameter("@databaseFilePath", SqlDbType.NVarChar, 260) { Direction = ParameterDirection.Output });
                getTraceFilesCmd.Parameters.Add(new SqlParameter("@databaseName", SqlDbType.NVarChar, 255) { Direction = ParameterDirection.Output });
                SqlContext.Pipe.ExecuteAndSend(getTraceFilesCmd);
                databaseFilePath = (string)getTraceFilesCmd.Parameters["@databaseFilePath"].Value;
                databaseName = (string)getTraceFilesCmd.Parameters["@databaseName"].Value;
            }

            // Files shouldn't be sorted by their modification time, which may be changed by script, for instance, copy, zip/unzip
            // Instead, files shoulb be sorted by filename since the trace file has a specific Rollover numerical suffix format
            var traceFiles = Directory.GetFiles(databaseFilePath, TraceFile.GetNamePattern(databaseName), SearchOption.TopDirectoryOnly);
            traceFiles = Array.FindAll(traceFiles, f => Regex.IsMatch(Path.GetFileName(f),
                "^" + Regex.Escape(TraceFile.TraceFilePrefix + databaseName) + @"[0-9]{17}(_[0-9]+)?\.trc$", RegexOptions.IgnoreCase));
            // Sorting by file name keeps each trace's rollover files together and in sequence,
            // whatever their modification times.
            Array.Sort(traceFiles, CompareTraceFileName);

            var recordMetaData = new SqlMetaData[1];
            recordMetaData[(int)TraceGetFilesResultset.TraceFile] = new SqlMetaData("TraceFile", SqlDbType.NVarChar, 245);

            var record = new SqlDataRecord(recordMetaData);
            SqlContext.Pipe.SendResultsStart(record);

            foreach (var traceFile in traceFiles)
            {
                record.SetString((int)TraceGetFilesResultset.TraceFile, traceFile);
                SqlContext.Pipe.SendResultsRow(record);
            }

            SqlContext.Pipe.SendResultsEnd();
        }

        /// <summary>
        /// Reads only the given file; the 1 passed to fn_trace_gettable stops it from following
        /// rollover files. BETWEEN includes both time bounds, and a null path is sent as an empty
        /// string. Each BuildWhereInClause call is paired with an AddWhereInClauseParameters call
        /// for the same column name, so the clause and its parameters match.
        /// </summary>
        public static void Export(string traceFile, DateTime fromDateTime, DateTime toDateTime,
            string sessionLoginNames, string hostNames)
        {
            var paramSessionLoginNames = SqlHelper.MulitpleValueString.ConvertFromInput(sessionLoginNames);
            var paramHostNames = SqlHelper.MulitpleValueString.ConvertFromInput(hostNames);

            var commandText = new StringBuilder();
            commandText.AppendLine("SELECT StartTime, SessionLoginName, HostName, ClientProcessID, SPID, LoginName, TextData, ObjectName");
            commandText.AppendLine("FROM fn_trace_gettable(@traceFile, 1)");
            commandText.AppendLine("WHERE StartTime BETWEEN @fromDateTime AND @toDateTime");
            commandText.AppendLine(SqlHelper.MulitpleValueString.BuildWhereInClause("AND {0}", "SessionLoginName",
                paramSessionLoginNames));
            commandText.AppendLine(SqlHelper.MulitpleValueString.BuildWhereInClause("AND {0}", "HostName",
                paramHostNames));

            string command = commandText.ToString();

            using (var exportCommand = SqlHelper.CreateCommand(command))
            {
                exportCommand.Parameters.Add(new SqlParameter("@traceFile", traceFile ?? string.Empty)
                {
                    Direction = ParameterDirection.Input
                });
                exportCommand.Parameters.Add(new SqlParameter("@fromDateTime", fromDateTime)
                {
                    Direction = ParameterDirection.Input
                });
                exportCommand.Parameters.Add(new SqlParameter("@toDateTime", toDateTime)
                {
                    Direction = ParameterDirection.Input
                });
                SqlHelper.MulitpleValueString.AddWhereInClauseParameters(exportCommand, "SessionLoginName",
                    paramSessionLoginNames);
                SqlHelper.MulitpleValueString.AddWhereInClauseParameters(exportCommand, "HostName",
                    paramHostNames);

                SqlContext.Pipe.ExecuteAndSend(exportCommand);
            }
        }

        #region [Trace Log]

        /// <summary>
        /// Logs a trace data.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public static void Trace(this SqlConnection connection, string format, params object[] args)
        {
            // A format string whose placeholders do not match args throws before anything is
            // written.
            var message = string.Format(format, args);

            if (SqlContext.IsAvailable)
            {
                // The caller's connection is reused only when it is the context connection;
                // otherwise a new context connection is opened just for this message.
                if (IsContextConnection(connection))
                    WriteWithContextConnection(connection, message);
                else
                    WriteWithNewContextConnection(message);
            }
            else
            {
                // Outside SQL CLR, the message goes to the configured handler; with no handler it
                // is dropped.
                if (SqlHelper.Settings.TraceHandler != null)
                {
                    SqlHelper.Settings.TraceHandler(message);
                }
            }
        }

        /// <summary>
        /// Logs the audit data.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="message">The user info.</param>
        public static void Trace(this SqlConnection connection, string message)
        {
            // Passes the message through unformatted, so braces in it are written literally.
            if (SqlContext.IsAvailable)
            {
                if (IsContextConnection(connection))
                    WriteWithContextConnection(connection, message);
                else
                    WriteWithNewContextConnection(message);
            }
            else
            {
                if (SqlHelper.Settings.TraceHandler != null)
                {
                    SqlHelper.Settings.TraceHandler(message);
                }
            }
        }

        private static bool IsContextConnection(SqlConnection connection)
        {
            // Only an exact, case-insensitive match of the connection string counts; extra spaces
            // or keywords make it a regular connection.
            return connection != null && string.Compare(connection.ConnectionString, "context connection=true", true) == 0;
        }

        /// <summary>
        /// Open, write and dispose all happen inside the try, so any failure is swallowed by
        /// HandleWriteException.
        /// </summary>
        private static void WriteWithNewContextConnection(string message)
        {
            try
            {
                using (var trace = new SqlConnection("context connection=true"))
                {
                    trace.Open();
                    WriteWithContextConnection(trace, message);
                }
            }
            catch (Exception ex)
            {
                HandleWriteException(ex);
            }
        }

        /// <summary>
        /// Expects an open connection. Messages longer than 128 characters are sent as several
        /// events, so a 300-character message becomes pieces of 128, 128 and 44. Any exception,
        /// including one from a null message, is ignored.
        /// </summary>
        private static void WriteWithContextConnection(SqlConnection contextConnection, string message)
        {
            try
            {
                int messageLength = message.Length;

                if (messageLength <= 128)
                {
                    GenerateTraceEvent(contextConnection, message);
                }
                else
                {
                    int segmentStartOffset = 0;
                    int segmentLength = 0;
                    string segment = null;

                    // Current maximum data size of the trace is around 118KB
                    // So while for now we don't need to worry about the limit,
                    // This cutting logic is required for future extension.
                    while (segmentStartOffset < messageLength)
                    {
                        // The last piece is whatever remains, so Substring never reads past the
                        // end.
                        segmentLength = segmentStartOffset + 128 > messageLength
                            ? messageLength - segmentStartOffset
                            : 128;

                        segment = message.Substring(segmentStartOffset, segmentLength);

                        GenerateTraceEvent(contextConnection, segment);

                        segmentStartOffset += 128;
                    }
                }
            }
            catch (Exception ex)
            {
                HandleWriteException(ex);
            }
        }

        /// <summary>
        /// Raises event class 82 with the text as its user info; only a trace that captures event
        /// 82, as Enable sets up, records it.
        /// </summary>
        private static void GenerateTraceEvent(SqlConnection contextConnection, string message)
        {
            var cmdText = @"sp_trace_generateevent";

            using (var cmd = SqlHelper.CreateCommand(contextConnection, cmdText))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@event_class", 82));
                cmd.Parameters.Add(new SqlParameter("@userinfo", message));

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Without an explicit LockOwner, sp_getapplock is owned by the transaction and needs an
        /// active one, so it must be called inside the TransactionScope; the lock is released when
        /// that transaction ends.
        /// </summary>
        private static void LockTraceStatus()
        {
            // Must be LockMode=Exclusive;LockOwner=Transaction

            string lockCommand = @"EXECUTE sp_getapplock @Resource = @traceStatusLockName, @LockMode = 'Exclusive';";

            using (var cmd = SqlHelper.CreateCommand(lockCommand))
            {
                cmd.Parameters.Add(new SqlParameter("@traceStatusLockName", TraceStatusLockName));

                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        #endregion

        private static class TraceFile
        {
            /// <summary>
            /// The total size is split evenly across Count files when the trace is created.
            /// </summary>
            public static readonly int TotalMaxSize = 800; // In MB
            public static readonly int Count = 10;

            public static readonly string TraceFilePrefix = "Zalmevik.DirectAudit.";

            /// <summary>
            /// Returns SQL text evaluated on the server, not a file name: prefix + DB_NAME() +
            /// yyyymmdd (style 112) + hh:mi:ss:mmm (style 114) with the colons removed, which gives
            /// the 17 digits after the name.
            /// </summary>
            public static string NewNameSqlText			
            {
                get { return string.Format("N'{0}' + DB_NAME() + CONVERT(VARCHAR, GETDATE(),112) + REPLACE(CONVERT(VARCHAR, GETDATE(),114),':','')",
                    TraceFilePrefix); }
            }

            /// <summary>
            /// LIKE pattern used by GetStatus to find this database's trace among sys.traces paths.
            /// </summary>
            public static string PathSqlPatternText
            {
                get
                {
                    return string.Format("N'%{0}' + DB_NAME() + REPLICATE('[0-9]', 17) + '[._]%'",
                        TraceFilePrefix);
                }
            }

            /// <summary>
            /// Returns only a coarse wildcard; GetTraceFiles tightens it with a regex.
            /// </summary>
            public static string GetNamePattern(string databaseName)
            {
                // We search all trace files sharing the same database name.
                return string.Format("{0}{1}*.trc", TraceFilePrefix, databaseName);
            }
        }

        /// <summary>
        /// Compares base names first, ignoring case, then puts shorter names first, then compares
        /// text. This orders A, A_1, A_2, A_10, where plain text order would put A_10 before A_2.
        /// </summary>
        private static int CompareTraceFileName(string path1, string path2)
        {
            var filename1 = Path.GetFileNameWithoutExtension(path1);
            var filename2 = Path.GetFileNameWithoutExtension(path2);

            var result = string.Compare(GetTraceGroupName(filename1), GetTraceGroupName(filename2), true);

            if (result == 0)
            {
                var lengthdiff = filename1.Length - filename2.Length;
                result = lengthdiff == 0 ? string.Compare(filename1, filename2, true) : lengthdiff;
            }

            return result;
        }

        /// <summary>
        /// Removes a trailing underscore and digits, so a rollover file and its base file share a
        /// group name.
        /// </summary>
        private static string GetTraceGroupName(string fileName)
        {
            // Database_YYYYMMDD_R
            return Regex.Replace(fileName, @"_[0-9]*$", string.Empty);
        }

        /// <summary>
        /// Intentionally empty, so that trace write failures never reach the operation that was
        /// being traced.
        /// </summary>
        private static void HandleWriteException(Exception exception)
        {
            // Ignore exception for higher stability
        }
    }

    public class DbConnectionTimeoutException : ApplicationException
    {
        public DbConnectionTimeoutException() { }
        public DbConnectionTimeoutException(string message) : base(message) { }
        public DbConnectionTimeoutException(string message, Exception inner) : base(message, inner) { }
    }
}
