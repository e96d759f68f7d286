using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// The SQL Server Profiler CLR library
    /// </summary>
    public static class SqlTrace
    {
        public class SqlTraceOptions
        {
            public IList<string> ExcludedObjectNames
            {
                get
                {
                    return m_excludedObjectNames;
                }
                set
                {
                    m_excludedObjectNames = value;
                }
            }

            private IList<string> m_excludedObjectNames = new List<string>();
        };

        private static class TraceFile
        {
            public static readonly int TotalMaxSize = 800;
            public static readonly int Count = 10;
            public static readonly string TraceFilePrefix = "Zalmevik.DirectAudit.";

            public static string NewNameSqlText
            {
                get
                {
                    // Must stay consistent with PathSqlPatternText and GetNamePattern, which find
                    // the trace again by this same prefix and database name.
                    return string.Format("N'{0}' + DB_NAME() + CONVERT(VARCHAR, GETDATE(),112) + REPLACE(CONVERT(VARCHAR, GETDATE(),114),':','')", TraceFilePrefix);
                }
            }

            public static string PathSqlPatternText
            {
                get
                {
                    return string.Format("N'%{0}' + DB_NAME() + REPLICATE('[0-9]', 17) + '[._]%'", TraceFilePrefix);
                }
            }


            public static string GetNamePattern(string databaseName)
            {
                return string.Format("{0}{1}*.trc", TraceFilePrefix, databaseName);
            }
        }

        /// <summary>
        /// Uses the type's full name so that the application lock name is the same for every caller
        /// of this library.
        /// </summary>
        private static readonly string TraceStatusLockName = typeof(SqlTrace).FullName + ".StatusLock";
        public const string MASKED_TRACE_VALUE = "****************";

        [Table("TraceGetFilesResultset", true)]
        public enum TraceGetFilesResultset
        {
            [Column(SqlDbType.NVarChar, 245)]
            TraceFile
        }

        /// <summary>
        ///	Gets SQL Server Profiler trace status
        /// </summary>
        /// <param name="traceId">Returns the trace identifier (0 - no trace)</param>
        /// <param name="enabled">Returns True if active, otherwise false</param>

        public static void GetStatus(out int traceId, out bool enabled)
        {
            // Get the trace id
            StringBuilder select = new StringBuilder();
            select.AppendLine("SELECT TOP 1 @traceId = id, @enabled = status");
            select.AppendLine("FROM sys.traces");
            // Default traces are skipped, and only a trace whose path carries this library's
            // prefix and the current database name counts. If several match, TOP 1 picks one with
            // no ordering.
            select.AppendLine("WHERE is_default = 0 AND path LIKE " + TraceFile.PathSqlPatternText);
            // Without a matching row the output variables stay NULL, so they are set to 0 here.
            // This lets the casts below unbox to int and bool, and a trace id of 0 means there is
            // no trace.
            select.AppendLine("SET @traceId = ISNULL(@traceId, 0)");
            select.AppendLine("SET @enabled = ISNULL(@enabled, 0)");
            string selectText = select.ToString();

            // Select the trace id and status into output variables
            using (SqlCommand commandSelectTraceStatus = SqlHelper.CreateCommand(selectText))
            {
                commandSelectTraceStatus.Parameters.Add(new SqlParameter("@traceId", SqlDbType.Int) { Direction = ParameterDirection.Output });
                commandSelectTraceStatus.Parameters.Add(new SqlParameter("@enabled", SqlDbType.Bit) { Direction = ParameterDirection.Output });
                SqlContext.Pipe.ExecuteAndSend(commandSelectTraceStatus);
                traceId = (int)commandSelectTraceStatus.Parameters["@traceId"].Value;
                enabled = (bool)commandSelectTraceStatus.Parameters["@enabled"].Value;
            }
        }

        /// <summary>
        ///	Provides the list of trace files from file directory
        /// </summary>

        public static void GetTraceFiles()
        {
            //Get the database data files directory and database name
            StringBuilder select = new StringBuilder();
            // Takes everything up to and including the last backslash of the first rows-type data
            // file, which gives the directory the trace files are written to.
            select.AppendLine("SELECT TOP 1 @databaseFilePath = SUBSTRING(physical_name, 0, LEN(physical_name) - CHARINDEX(N'\\', REVERSE(physical_name)) + 2) from sys.database_files where type = 0");
            select.AppendLine("SET @databaseName = DB_NAME()");
            string selectText = select.ToString();

            // Select the database file path and name into output variables
            string databaseFilePath;
            string databaseName;
            using (SqlCommand commandSelectTraceStatus = SqlHelper.CreateCommand(selectText))
            {
                commandSelectTraceStatus.Parameters.Add(new SqlParameter("@databaseFilePath", SqlDbType.NVarChar, 260) { Direction = ParameterDirection.Output });
                commandSelectTraceStatus.Parameters.Add(new SqlParameter("@databaseName", SqlDbType.NVarChar, 255) { Direction = ParameterDirection.Output });
                SqlContext.Pipe.ExecuteAndSend(commandSelectTraceStatus);
                databaseFilePath = (string)commandSelectTraceStatus.Parameters["@databaseFilePath"].Value;
                databaseName = (string)commandSelectTraceStatus.Parameters["@databaseName"].Value;
            }

            // Get the trace file list
            string[] traceFileList = Directory.GetFiles(databaseFilePath, TraceFile.GetNamePattern(databaseName));
            traceFileList = Array.FindAll(traceFileList, f => Regex.IsMatch(Path.GetFileName(f),
                "^" + Regex.Escape(TraceFile.TraceFilePrefix + databaseName) + @"[0-9]{17}(_[0-9]+)?\.trc$", RegexOptions.IgnoreCase));
            // Sorts by trace group, then by rollover order within a group, rather than in plain
            // directory order.
            Array.Sort(traceFileList, CompareTraceFileName);

            // Define metadata
            SqlMetaData[] metadataTraceFiles = 
            {
                new SqlMetaData("TraceFile", SqlDbType.NVarChar, 245)
            };
            SqlDataRecord recordTraceFiles = new SqlDataRecord(metadataTraceFiles);
            SqlContext.Pipe.SendResultsStart(recordTraceFiles);

            // Output the trace file list
            foreach (string traceFile in traceFileList)
            {
                recordTraceFiles.SetString((int)TraceGetFilesResultset.TraceFile, traceFile);
                SqlContext.Pipe.SendResultsRow(recordTraceFiles);
            }
            SqlContext.Pipe.SendResultsEnd();
        }

        public static void Enable(SqlTraceOptions options)
        {
            // A null options object is treated as having no excluded object names.
            options = (options == null) ? new SqlTraceOptions() : options;
            using (System.Transactions.TransactionScope scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                // Lock our status so no one can mess with the status while we need to work with it
                LockTraceStatus();

                int traceId;
                bool isActive;
                GetStatus(out traceId, out isActive);

                // Only creates a trace when none exists. A trace that exists but is stopped is
                // restarted instead, so it keeps its original files and filters, and new excluded
                // names are not applied to it.
                if (traceId == 0 )
                {
                    // Create a trace file that rolls over to n trace files

                    StringBuilder create = new StringBuilder();
                    create.AppendLine("DECLARE @TRACE_FILE_ROLLOVER int");
                    create.AppendLine("DECLARE @on bit");
                    create.AppendLine("DECLARE @maxFileSize bigint");
                    create.AppendLine("DECLARE @fileCount int");
                    create.AppendLine("DECLARE @databaseId int");
                    create.AppendLine("DECLARE @traceId int");
                    create.AppendLine("DECLARE @databaseFilePath nvarchar(260)");
                    create.AppendLine("DECLARE @traceFile nvarchar(245)");
                    // Option 2 makes the server roll over to a new file when the current one
                    // fills, keeping at most the given file count.
                    create.AppendLine("SET @TRACE_FILE_ROLLOVER = 2");
                    create.AppendLine("SET @on = 1");
                    // Each file's size is the integer quotient of the total budget over the file
                    // count: 800 / 10 gives 10 per file, so the rollover set tops out at the
                    // total. A count that does not divide the total drops the remainder.
                    create.AppendLine("SET @maxFileSize = " + (TraceFile.TotalMaxSize / TraceFile.Count).ToString());
                    create.AppendLine("SET @fileCount = " + TraceFile.Count.ToString());
                    create.AppendLine("SET @databaseId = db_id()");
                    create.AppendLine("SELECT TOP 1 @databaseFilePath = SUBSTRING(physical_name, 0, LEN(physical_name) - CHARINDEX(N'\\', REVERSE(physical_name)) + 2) from sys.database_files where type = 0");
                    // The file name is the data-file directory plus the prefix, the database name,
                    // the date as yyyymmdd and the time with colons removed. This makes it match
                    // both the LIKE pattern used by GetStatus and the wildcard pattern used by
                    // GetTraceFiles.
                    create.AppendLine(string.Format("SET @traceFile = @databaseFilePath + {0}", TraceFile.NewNameSqlText));
                    create.AppendLine("EXECUTE sp_trace_create @traceId OUTPUT, @options = @TRACE_FILE_ROLLOVER, @tracefile = @traceFile, @maxfilesize = @maxFileSize, @stoptime = NULL, @filecount = @fileCount");
                    // Configure event columns
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 14, @on"); // StartTime
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 64, @on"); // SessionLoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 8, @on"); // HostName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 9, @on"); // ClientProcessID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 12, @on"); // SPID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 11, @on"); // LoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 1, @on"); // TextData
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 42, 34, @on"); // ObjectName

                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 14, @on"); // StartTime
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 64, @on"); // SessionLoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 8, @on"); // HostName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 9, @on"); // ClientProcessID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 12, @on"); // SPID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 11, @on"); // LoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 44, 1, @on"); // TextData

                    //http://msdn.microsoft.com/en-us/library/ms179877.aspx#id16
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 14, @on"); // StartTime
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 64, @on"); // SessionLoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 8, @on"); // HostName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 9, @on"); // ClientProcessID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 12, @on"); // SPID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 11, @on"); // LoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 162, 1, @on"); // TextData

                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 14, @on"); // StartTime
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 8, @on"); // HostName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 64, @on"); // SessionLoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 9, @on"); // ClientProcessID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 12, @on"); // SPID
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 11, @on"); // LoginName
                    create.AppendLine("EXECUTE sp_trace_setevent @traceId, 82, 1, @on"); // TextData
                    // Configure filters
                    // Only for the client database
                    create.AppendLine("EXECUTE sp_trace_setfilter @traceId, 3, 0, 0, @databaseId");
                    // Application name filter for the ".Net SqlClient Data Provider"
                    create.AppendLine("EXECUTE sp_trace_setfilter @traceId, 10, 0, 0, N'.Net SqlClient Data Provider'");
                    // Not for the sa login
                    create.AppendLine("EXECUTE sp_trace_setfilter @traceId, 11, 0, 1, N'sa'");
                    // Not for sp_%
                    create.AppendLine("EXECUTE sp_trace_setfilter @traceId, 34, 0, 7, N'sp_%'");
                    // Not for the specified excluded list
                    foreach (string excludedObjectName in options.ExcludedObjectNames)
                    {
                        // Quotes are doubled because each name is embedded as an N'...' literal in
                        // the batch text. A null entry becomes an empty-name filter.
                        create.AppendFormat("EXECUTE sp_trace_setfilter @traceId, 34, 0, 1, N'{0}'", (excludedObjectName ?? string.Empty).Replace("'", "''")).AppendLine();
                    }
                    // Start the trace
                    create.AppendLine("EXECUTE sp_trace_setstatus @traceId, 1");

                    string createText = create.ToString();
                    using (SqlCommand commandCreateTraceFile = SqlHelper.CreateCommand(createText))
                    {
                        SqlContext.Pipe.ExecuteAndSend(commandCreateTraceFile);
                    }
                }
                else if (isActive == false)
                {
                    // Start the trace
                    string startText = "EXECUTE sp_trace_setstatus @traceId, 1";
                    using (SqlCommand commandStartOldestTrace = SqlHelper.CreateCommand(startText))
                    {
                        commandStartOldestTrace.Parameters.Add(new SqlParameter("@traceId", traceId));
                        SqlContext.Pipe.ExecuteAndSend(commandStartOldestTrace);
                    }
                }
                // else it's already enable and running so leave it alone

                scope.Complete();
            }
        }

        public static void Disable()
        {
            using (System.Transactions.TransactionScope scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                // Lock our status so no one can mess with the status while we need to work with it
                LockTraceStatus();

                int traceId;
                bool isActive;
                GetStatus(out traceId, out isActive);

                // Stopping leaves the trace defined, so a later Enable finds it and restarts it
                // with status 1 instead of creating a new one.
                if (traceId > 0 && isActive)
                {
                    // Only stop trace if active
                    string stopText = "EXECUTE sp_trace_setstatus @traceId, 0";
                    using (SqlCommand commandStopTrace = SqlHelper.CreateCommand(stopText))
                    {
                        commandStopTrace.Parameters.Add(new SqlParameter("@traceId", traceId));
                        SqlContext.Pipe.ExecuteAndSend(commandStopTrace);
                    }                    
                }

                scope.Complete();
            }
        }

        public static void Export(string traceFile, DateTime fromDateTime, DateTime toDateTime, string sessionLoginNames, string hostNames)
        {
            IList<string> sessionLoginNameList = SqlHelper.MulitpleValueString.ConvertFromInput(sessionLoginNames);
            IList<string> hostNameList = SqlHelper.MulitpleValueString.ConvertFromInput(hostNames);

            StringBuilder select = new StringBuilder();
            select.AppendLine("SELECT StartTime, SessionLoginName, HostName, ClientProcessID, SPID, LoginName, TextData, ObjectName");
            // The second argument is 1, so only the given file is read and any rollover files
            // after it are skipped.
            select.AppendLine("FROM fn_trace_gettable(@traceFile, 1)");
            // BETWEEN includes both ends of the time range.
            select.AppendLine("WHERE StartTime BETWEEN @fromDateTime AND @toDateTime");
            // These lines add a login or host filter that is built from the parsed input lists.
            select.AppendLine(SqlHelper.MulitpleValueString.BuildWhereInClause("AND {0}", "SessionLoginName", sessionLoginNameList));
            select.AppendLine(SqlHelper.MulitpleValueString.BuildWhereInClause("AND {0}", "HostName", hostNameList));
            string selectText = select.ToString();

            using (SqlCommand commandSelectResults = SqlHelper.CreateCommand(selectText))
            {
                // A null file name is sent as an empty string instead of a NULL parameter.
                commandSelectResults.Parameters.Add(new SqlParameter("@traceFile", SqlDbType.NVarChar, 260) { Value = (object)traceFile ?? string.Empty, Direction = ParameterDirection.Input });
                commandSelectResults.Parameters.Add(new SqlParameter("@fromDateTime", fromDateTime) { Direction = ParameterDirection.Input });
                commandSelectResults.Parameters.Add(new SqlParameter("@toDateTime", toDateTime) { Direction = ParameterDirection.Input });
                SqlHelper.MulitpleValueString.AddWhereInClauseParameters(commandSelectResults, "SessionLoginName", sessionLoginNameList);
                SqlHelper.MulitpleValueString.AddWhereInClauseParameters(commandSelectResults, "HostName", hostNameList);
                SqlContext.Pipe.ExecuteAndSend(commandSelectResults);
            }
        }

        /// <summary>
        /// If we are running a CLR procedure that was built into the database using the CREATE ASSEMBLY syntax,
        /// then we will just directly use the connection object that was passed in. If we are just running as
        /// .NET code, we will create a new Context connection and use that instead.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Trace(this SqlConnection connection, string format, params object[] args)
        {
            // Formatting runs before any check, so a bad format string throws even when the
            // message would then be dropped.
            string message = string.Format(format, args);

            // Outside SQL Server the message goes only to the registered handler. With no handler
            // set, it is dropped without any error.
            if (SqlContext.IsAvailable)
            {
                // We are running in a .NET assembly that's been added with the CREATE ASSEMBLY command, which means we
                // already have access to in process SQL Server via the System.Data.SqlClient.SqlContext.Pipe property
                // so we can immediately write the event without having to pass the connection.
                if (IsContextConnection(connection))
                {
                    WriteWithContextConnection(connection, message);
                }
                else
                {
                    WriteWithNewContextConnection(message);
                }
            }
            else if (SqlHelper.Settings.TraceHandler != null)
            {
                // We are running regular .NET code (probably tests) so we need to handle it using a callback registered
                // with the SqlHelper in order to handle the logging.
                SqlHelper.Settings.TraceHandler(message);
            }
        }

        /// <summary>
        /// If we are running a CLR procedure that was built into the database using the CREATE ASSEMBLY syntax,
        /// then we will just directly use the connection object that was passed in. If we are just running as
        /// .NET code, we will create a new Context connection and use that instead.
        /// </summary>
        /// <param name="connection"></param>
        public static void Trace(this SqlConnection connection, string message)
        {
            if (SqlContext.IsAvailable)
            {
                // We are running in a .NET assembly that's been added with the CREATE ASSEMBLY command, which means we
                // already have access to in process SQL Server via the System.Data.SqlClient.SqlContext.Pipe property
                // so we can immediately write the event without having to pass the connection.
                if (IsContextConnection(connection))
                {
                    WriteWithContextConnection(connection, message);
                }
                else
                {
                    WriteWithNewContextConnection(message);
                }
            }
            else if (SqlHelper.Settings.TraceHandler != null)
            {
                // We are running regular .NET code (probably tests) so we need to handle it using a callback registered
                // with the SqlHelper in order to handle the logging.
                SqlHelper.Settings.TraceHandler(message);
            }
        }

        /// <summary>
        /// Returns true when the connection passed in is a context connection ("context connection=true"),
        /// so the event can be written in process through it without opening another connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        private static bool IsContextConnection(SqlConnection connection)
        {
            // Only the exact connection string "context connection=true", in any case, counts. Any
            // other string, including one with extra spaces, makes the write open a new context
            // connection.
            return connection != null && string.Compare(connection.ConnectionString, "context connection=true", ignoreCase: true) == 0;
        }

        /// <summary>
        /// Creates a new Context connection and uses it to write out the SQL Server Profiler event.
        /// </summary>
        /// <param name="message"></param>
        private static void WriteWithNewContextConnection(string message)
        {
            try
            {
                // Any failure in opening or writing is passed to HandleWriteException. As a
                // result, tracing never throws to the caller.
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    connection.Open();
                    WriteWithContextConnection(connection, message);
                }
            }
            catch (Exception exception)
            {
                HandleWriteException(exception);
            }
        }

        /// <summary>
        /// The caller is reponsible for opening the context SqlConnection so we can write our message out to SQL Trace
        /// using sp_trace_generateevent. Messages longer than 128 characters are written in chunks.
        /// </summary>
        /// <param name="contextConnection"></param>
        /// <param name="message"></param>
        private static void WriteWithContextConnection(SqlConnection contextConnection, string message)
        {
            // If one piece fails, the pieces after it are not written, while the pieces already
            // written stay in the trace.
            try
            {
                int length = message.Length;
                // Messages of up to 128 characters go out as one event, so the empty string also
                // yields a single event rather than none.
                if (length <= 128)
                {
                    GenerateTraceEvent(contextConnection, message);
                }
                else
                {
                    int offset = 0;
                    int chunk = 0;
                    string split = null;
                    while (offset < length)
                    {
                        // Every piece is at most 128 characters and only the last may be shorter.
                        // Example: a 300-character message gives pieces at offsets 0, 128 and 256
                        // with lengths 128, 128 and 44.
                        chunk = ((offset + 128) > length) ? (length - offset) : 128;
                        split = message.Substring(offset, chunk);
                        GenerateTraceEvent(contextConnection, split);
                        // The offset always steps by 128, even on the last short piece, which ends
                        // the loop because the offset then reaches or passes the length.
                        offset += 128;
                    }
                }
            }
            catch (Exception exception)
            {
                HandleWriteException(exception);
            }
        }

        /// <summary>
        /// Run SP to write the in-process SQL Server profiler event
        /// </summary>
        /// <param name="contextConnection"></param>
        /// <param name="message"></param>
        private static void GenerateTraceEvent(SqlConnection contextConnection, string message)
        {
            using (SqlCommand insertTrace = SqlHelper.CreateCommand(contextConnection, "sp_trace_generateevent"))
            {
                insertTrace.CommandType = CommandType.StoredProcedure;
                // Event class 82 is the same class the trace enables columns for in Enable, so
                // these messages are recorded.
                insertTrace.Parameters.Add(new SqlParameter("@event_class", 82));
                insertTrace.Parameters.Add(new SqlParameter("@userinfo", message));
                insertTrace.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// To ensure only 1 caller is changing the trace status, we need to enter a critical section.
        /// 
        /// We use the SQL Server lock manager (sp_getapplock) instead of a .NET Mutex.
        /// </summary>
        private static void LockTraceStatus()
        {
            // No timeout or lock owner is given, so the lock belongs to the transaction and is
            // released when the surrounding scope ends. That is why callers take it inside a
            // TransactionScope.
            string lockText = "EXECUTE sp_getapplock @Resource = @traceStatusLockName, @LockMode = 'Exclusive';";
            using (SqlCommand commandLockSessionId = SqlHelper.CreateCommand(lockText))
            {
                commandLockSessionId.Parameters.Add(new SqlParameter("@traceStatusLockName", TraceStatusLockName));
                SqlContext.Pipe.ExecuteAndSend(commandLockSessionId);
            }
        }

        private static int CompareTraceFileName(string path1, string path2)
        {
            string fileName1 = Path.GetFileNameWithoutExtension(path1);
            string fileName2 = Path.GetFileNameWithoutExtension(path2);
            // Files are grouped first by name without the rollover suffix, ignoring case, so each
            // trace's files stay together.
            int compare = String.Compare(GetTraceGroupName(fileName1), GetTraceGroupName(fileName2), true);
            if (compare == 0)
            {
                // Within a group the shorter name sorts first, so the base file comes before its
                // numbered rollovers. Comparing lengths before text keeps "_10" after "_9", which
                // a plain string compare would reverse.
                int shorterName = fileName1.Length - fileName2.Length;
                compare = (shorterName == 0) ? String.Compare(fileName1, fileName2, true) : shorterName;
            }
            return compare;
        }

        private static string GetTraceGroupName(string fileName)
        {
            // Strips a trailing underscore and digits, so rollover files like "X_3" and "X_12"
            // share the group name "X". Because "[0-9]*" also matches zero digits, a name ending
            // in a bare "_" loses that underscore too.
            return Regex.Replace(fileName, "_[0-9]*$", string.Empty);
        }

        private static void HandleWriteException(Exception exception)
        {
            // do nothing
        }
    }

    public class DbConnectionTimeoutException : ApplicationException
    {
        public DbConnectionTimeoutException()
        {
        }
        public DbConnectionTimeoutException(string message) : base(message)
        {
        }
        public DbConnectionTimeoutException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
