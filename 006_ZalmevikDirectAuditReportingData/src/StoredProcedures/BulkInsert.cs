using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure to bulk insert to a table
    /// </summary>
    public partial class BulkInsert : ReportingStoredProcedure<BulkInsert, BulkInsert.Input, BulkInsert.Output, BulkInsert.Variables>
    {
        public struct Output { }
        /// <summary>
        /// Encapsulated input variables of the stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Name of the table
            /// </summary>
            [InputMappingAttribute(0)]
            public String Table;

            /// <summary>
            /// Format of the input data
            /// </summary>
            [InputMappingAttribute(1)]
            public String Format;

            /// <summary>
            /// Data under insertion
            /// </summary>
            [InputMappingAttribute(2)]
            public Byte[] Data;

            [InputMappingAttribute(3)]
            public String ReportingEngine;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="table">Name of the table</param>
            /// <param name="format">Format of the input data</param>
            /// <param name="data">Data under insertion</param>
            /// <param name="reportingEngine">name of reporting engine</param>
            public Input(String table,
                          String format,
                          Byte[] data,
                          String reportingEngine)
            {
                Table = table;
                Format = format;
                Data = data;
                ReportingEngine = reportingEngine;
            }
        }

        /// <summary>
        /// Variables of the stored procedure
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Name of the table
            /// </summary>
            [Variable(Direction.Input)]
            Table,

            /// <summary>
            /// Format of the input data
            /// </summary>
            [Variable(Direction.Input)]
            Format,

            /// <summary>
            /// Data under insertion
            /// </summary>
            [Variable(Direction.Input)]
            Data,

            [Variable(Direction.Input)]
            ReportingEngine
        }

        /// <summary>
        /// Deserialize input buffer to object
        /// </summary>
        static IEnumerable<IEnumerable<object>> Deserialize(Byte[] buffer)
        {
            var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var memoryStream = new MemoryStream(buffer))
                return (IEnumerable<IEnumerable<object>>) binaryFormatter.Deserialize(memoryStream);
        }

        /// <summary>
        /// Prepare bulk inserting string
        /// </summary>
        /// <param name="node">Row of objects</param>
        /// <returns>SQL statement string of the row</returns>
        static String PrepareObjectForBulkInsert(IEnumerable<object> node, String separator)
        {
            if (node != null)
            {
                var builder = new StringBuilder();
                
                foreach (var value in node)
                {
                    builder.Append(value);
                    builder.Append(separator);
                }

                return builder.Length > separator.Length ? builder.ToString(0, builder.Length - separator.Length) : builder.ToString();
            }
            return null;
        }

        static String DetectSeparator(String format)
        {
            if (!String.IsNullOrEmpty(format))
            {
                foreach (var line in format.Split('\n'))
                {
                    var components = line.Split(separator: new char[] { ' ' }, options: StringSplitOptions.RemoveEmptyEntries);

                    if (components.Length >= 5)
                    {
                        var separator = components[4];

                        // bcp writes a tab, new line, carriage return, null or backslash in a terminator as \t, \n, \r, \0 or \\
                        return Regex.Replace(separator.Substring(1, separator.Length - 2), @"\\[tnr0\\]",
                            match => "\t\n\r\0\\".Substring("tnr0\\".IndexOf(match.Value[1]), 1));
                    }
                }
            }

            throw new ArgumentException("format");
        }

        /// <summary>
        /// Quote each part of a table name as an identifier
        /// </summary>
        static String QuoteTableName(String table)
        {
            if (String.IsNullOrEmpty(table))
                return table;

            var parts = table.Split('.');

            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];

                if (part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]"))
                    part = part.Substring(1, part.Length - 2).Replace("]]", "]");

                if (part.Length > 0)
                    parts[i] = "[" + part.Replace("]", "]]") + "]";
            }

            return String.Join(".", parts);
        }

        /// <summary>
        /// Entry point of the stored procedure
        /// </summary>
	    /// <param name="clientVersion">Client version</param>
        /// <param name="table">Name of the table</param>
        /// <param name="format">Format of the input data</param>
        /// <param name="data">Data under insertion</param>
        /// <param name="reportingEngine">Name of reporting engine</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion, String table, String format, Byte[] data, String reportingEngine)
        {
            // Require the versions to match exactly. Don't allow reporting 2.0 and 2.5 to use the same stored procedures.
            CheckVersion(clientVersion);

            var objects = Deserialize(data);

            var dataPath = Path.Combine(path1: Environment.GetFolderPath(folder: Environment.SpecialFolder.ApplicationData),
                path2: Path.GetRandomFileName());

            var formatPath = Path.Combine(path1: Environment.GetFolderPath(folder: Environment.SpecialFolder.ApplicationData),
                path2: Path.GetRandomFileName());

            var separator = DetectSeparator(format);

            try
            {
                File.WriteAllText(path: formatPath, contents: format);

                using (var streamWriter = new StreamWriter(path: dataPath, append: false))
                {
                    foreach (var node in objects)
                    {
                        streamWriter.WriteLine(PrepareObjectForBulkInsert(node: node, separator: separator));
                    }
                }

                // Grant reportingengine access to temporary files
                var security = File.GetAccessControl(dataPath);
                security.AddAccessRule(new FileSystemAccessRule(reportingEngine, FileSystemRights.Read, AccessControlType.Allow));
                File.SetAccessControl(dataPath, security);

                security = File.GetAccessControl(formatPath);
                security.AddAccessRule(new FileSystemAccessRule(reportingEngine, FileSystemRights.Read, AccessControlType.Allow));
                File.SetAccessControl(formatPath, security);

                var insertCommand = Build("BULK",
                    "INSERT", QuoteTableName(table),
                        "FROM", "'" + dataPath + "'",
                            "WITH(CHECK_CONSTRAINTS, FORMATFILE =", "'" + formatPath + "'", ")");

                using (var command = CreateCommand(insertCommand))
                {
                    SqlContext.Pipe.ExecuteAndSend(command);
                }
            }
            finally
            {
                File.Delete(dataPath);
                File.Delete(formatPath);
            }
        }
    }
}
