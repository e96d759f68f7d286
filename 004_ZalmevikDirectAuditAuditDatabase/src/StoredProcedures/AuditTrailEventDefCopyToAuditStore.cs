/*
 * Copies event-definition data into six audit tables inside one transaction on the SQL Server
 * context connection. Each byte[] argument is binary-deserialized as an array of byte arrays, and
 * each inner array becomes one Dictionary<string, object> row keyed by column name.
 * updateTableData builds one INSERT from the first row's keys and runs it for every row, turning
 * IDENTITY_INSERT on around the tables flagged true. A custom SerializationBinder limits which
 * types deserialization may create. Any exception rolls the whole copy back before it is rethrown.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Microsoft.SqlServer.Server;
using Microsoft.Win32;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public partial class AuditTrailEventDefCopyToAuditStore : AuditDatabaseStoredProcedure<AuditTrailEventDefCopyToAuditStore, AuditTrailEventDefCopyToAuditStore.Input, AuditTrailEventDefCopyToAuditStore.Output, AuditTrailEventDefCopyToAuditStore.Variables>
    {
        /// <summary>
        /// Empty because the procedure returns nothing to its caller; failures surface only as
        /// exceptions.
        /// </summary>
        public struct Output { }
        private const Int32 status_Success = 0;
        private const Int32 status_NoProductID = -1;
        private const Int32 status_ParametersMismatch = -2;
        private const Int32 status_SqlExceptionStatus = -3;

        #region Stored Procedure
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy="managementdb")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "AuditTrailEventDefCopyToAuditStore")]
        public static void StoredProcedure(String clientVersion,
        byte[] auditTrailProductData,
        byte[] auditTrailCategoryData,
        byte[] auditTrailBaseEventData,
        byte[] auditTrailParameterData,
        byte[] auditTrailEventStringsData,
        byte[] auditTrailLookupEventGroupData)
        {
            CheckVersion(clientVersion);

            // One list per table, each entry one row keyed by column name; all are filled before
            // the connection opens, so a blob that fails to deserialize ends the call before any
            // SQL runs.
            List<Dictionary<string, object>> productData = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> categoryData = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> baseEventData = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> paramData = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> eventStringData = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> eventGroupData = new List<Dictionary<string, object>>();

            using (MemoryStream memStreamProduct = new MemoryStream(auditTrailProductData))
            {
                // The outer blob holds one serialized byte[] per row, and each inner array is
                // deserialized on its own into a row dictionary; the same two-step pattern repeats
                // for the other five blobs.
                byte[][] datas = BinaryDeserialize<byte[][]>(auditTrailProductData);
                foreach (byte[] data in datas)
                {
                    productData.Add(BinaryDeserialize<Dictionary<string, object>>(data));
                }
            }

            using (MemoryStream memStreamCategory = new MemoryStream(auditTrailCategoryData))
            {
                byte[][] datas = BinaryDeserialize<byte[][]>(auditTrailCategoryData);
                foreach (byte[] data in datas)
                {
                    categoryData.Add(BinaryDeserialize<Dictionary<string, object>>(data));
                }
            }

            using (MemoryStream memStreamBaseEvent = new MemoryStream(auditTrailBaseEventData))
            {
                byte[][] datas = BinaryDeserialize<byte[][]>(auditTrailBaseEventData);
                foreach (byte[] data in datas)
                {
                    baseEventData.Add(BinaryDeserialize<Dictionary<string, object>>(data));
                }
            }

            using (MemoryStream memStreamParam = new MemoryStream(auditTrailParameterData))
            {
                byte[][] datas = BinaryDeserialize<byte[][]>(auditTrailParameterData);
                foreach (byte[] data in datas)
                {
                    paramData.Add(BinaryDeserialize<Dictionary<string, object>>(data));
                }
            }

            using (MemoryStream memStreamString = new MemoryStream(auditTrailEventStringsData))
            {
                byte[][] datas = BinaryDeserialize<byte[][]>(auditTrailEventStringsData);
                foreach (byte[] data in datas)
                {
                    eventStringData.Add(BinaryDeserialize<Dictionary<string, object>>(data));
                }
            }

            using (MemoryStream memStreamGroup = new MemoryStream(auditTrailLookupEventGroupData))
            {
                byte[][] datas = BinaryDeserialize<byte[][]>(auditTrailLookupEventGroupData);
                foreach (byte[] data in datas)
                {
                    eventGroupData.Add(BinaryDeserialize<Dictionary<string, object>>(data));
                }
            }

            // The context connection is the caller's own session, so the identity switches and
            // inserts below run in that session.
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlTransaction tran = connection.BeginTransaction())
                {
                    // Tables are filled in a fixed order: product, category, base event,
                    // parameters, event strings, event groups. The four flagged true get
                    // IDENTITY_INSERT so that the identity values carried in the rows are written
                    // as given.
                    try
                    {                        
                        //update AuditTrailProduct
                        updateTableData(connection, tran, "AuditTrailProduct", true, productData);
                        //update AuditTrailCategory
                        updateTableData(connection, tran, "AuditTrailCategory", true, categoryData);
                        //update BaseAuditTrailEvent
                        updateTableData(connection, tran, "BaseAuditTrailEvent", true, baseEventData);
                        //update AuditParameter
                        updateTableData(connection, tran, "AuditParameter", false, paramData);
                        //update AuditEventStrings
                        updateTableData(connection, tran, "AuditEventStrings", false, eventStringData);
                        //update BaseAuditEventGroup
                        updateTableData(connection, tran, "BaseAuditEventGroup", true, eventGroupData);

                        // Reached only after all six tables return; an exception in any of them
                        // skips the commit and goes to the rollback.
                        tran.Commit();
                    }
                    catch
                    {
                        // A failed rollback is only traced, so the bare throw below still rethrows
                        // the original exception rather than the rollback error.
                        try
                        {
                            tran.Rollback();
                        }
                        catch(Exception ex)
                        {
                            SqlTrace.Trace(connection, "AuditTrailEventDefCopyToAuditStore - Failed to rollback transaction. {0}", ex.Message);
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Each call creates a new BinaryFormatter with the restricting binder and reads one object
        /// from the buffer; the cast to T throws InvalidCastException if the stored object has
        /// another type.
        /// </summary>
        static private T BinaryDeserialize<T>(Byte[] buffer)
        {
            var formatter = new BinaryFormatter();
            formatter.Binder = new EventDefinitionDataBinder();
            using (var ms = new MemoryStream(buffer))
            {
                return (T)formatter.Deserialize(ms);
            }
        }

        /// <summary>
        /// BinaryFormatter asks this binder about every type named in the stream; returning a type
        /// lets it be created, and throwing stops the whole deserialization.
        /// </summary>
        private sealed class EventDefinitionDataBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, a name that cannot be resolved gives null, which raises
                // the same SerializationException as a type outside the allowed set.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowedType(type))
                {
                    throw new SerializationException("Type not allowed in event definition data: " + typeName);
                }
                return type;
            }

            /// <summary>
            /// Decides recursively: arrays by their element type, generics by their definition and
            /// every argument, and everything else against a fixed list. Example: byte[][] leads to
            /// byte[] and then to byte, a primitive, so it is allowed; Dictionary&lt;string,
            /// object&gt; passes because string and object are both listed.
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowedType(type.GetElementType());
                }
                // Lets through string comparer types from the core library, since a serialized
                // Dictionary carries its key comparer and that type must bind too.
                if (type.Assembly == typeof(object).Assembly && typeof(IEqualityComparer<string>).IsAssignableFrom(type))
                {
                    return true;
                }
                if (type.IsGenericType)
                {
                    Type definition = type.GetGenericTypeDefinition();
                    // Only Dictionary and KeyValuePair generics are accepted; a List<string>, for
                    // example, returns false.
                    if (definition != typeof(Dictionary<,>) && definition != typeof(KeyValuePair<,>))
                    {
                        return false;
                    }
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowedType(argument))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return type.IsPrimitive
                    || type == typeof(object)
                    || type == typeof(string)
                    || type == typeof(decimal)
                    || type == typeof(DateTime)
                    || type == typeof(DateTimeOffset)
                    || type == typeof(TimeSpan)
                    || type == typeof(Guid)
                    || type == typeof(DBNull);
            }
        }

        /// <summary>
        /// Requires a letter or underscore first and only letters, digits or underscores after it.
        /// So 'LocaleID' and '_x1' pass, while '1ID', 'Format String' and a null or empty name
        /// fail. Char.IsLetter also accepts non-ASCII letters.
        /// </summary>
        private static bool IsValidColumnName(string name)
        {
            if (String.IsNullOrEmpty(name) || !(Char.IsLetter(name[0]) || name[0] == '_'))
            {
                return false;
            }
            foreach (char c in name)
            {
                if (!(Char.IsLetterOrDigit(c) || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
         static private Int32 updateTableData(SqlConnection connection, SqlTransaction tran, String tableName, Boolean bIdentity, List<Dictionary<string, object>> tblData)
        {
            Int32 status = status_SqlExceptionStatus;
            String sql = "";

            // SQL Server allows IDENTITY_INSERT ON for only one table per session at a time, so it
            // is turned on here and off again at the end, before the next table is handled.
            if (bIdentity)
            {
                sql = "SET IDENTITY_INSERT  " + tableName + " ON";
                using (SqlCommand sqlCmd = new SqlCommand(sql, connection, tran))
                {
                    sqlCmd.ExecuteNonQuery();
                }
            }

            //get columns
            ArrayList columns = new ArrayList();
            // Only the first dictionary supplies column names, and the break leaves after one row.
            // With an empty list there are no columns and the insert loop below never runs, though
            // the identity switches still do.
            foreach (Dictionary<string, object> data in tblData)
            {
                foreach (string key in data.Keys)
                {
                    columns.Add(key);
                }

                break;
            }

            StringBuilder sqlInsert = new StringBuilder();

            sqlInsert.Append("BEGIN TRY INSERT INTO ");
            sqlInsert.Append(tableName);
            sqlInsert.Append("(");
            // Puts a comma before every column except the first, so keys Id and Name give
            // 'Id,Name'.
            bool bFirst = false;
            foreach (string column in columns)
            {
                if (bFirst)
                {
                    sqlInsert.Append(",");
                }
                if (bFirst == false)
                {
                    bFirst = true;
                }

                sqlInsert.Append(column);
            }

            sqlInsert.Append(") VALUES(");
            bFirst = false;
            // Uses the same order as the column list, so Id and Name give '@Id,@Name', matching
            // the parameter names added for each row.
            foreach (string column in columns)
            {
                if (bFirst)
                {
                    sqlInsert.Append(",");
                }
                if (bFirst == false)
                {
                    bFirst = true;
                }
                
                sqlInsert.Append("@");
                sqlInsert.Append(column);
            }
            // The T-SQL TRY/CATCH swallows errors raised by the insert, such as a duplicate key,
            // so that row is skipped and the loop goes on to the next one.
            sqlInsert.Append(") END TRY BEGIN CATCH END CATCH ");
            foreach (Dictionary<string, object> data in tblData)
            {
                // A new command is created for each row, so parameters from one row never carry
                // over to the next.
                using (SqlCommand sqlCmd = new SqlCommand(sqlInsert.ToString(), connection, tran))
                {
                    foreach (KeyValuePair<string, object> one in data)
                    {
                        // The check runs before the name becomes a parameter, and for the first
                        // row also before the text built from the same keys is executed.
                        if (!IsValidColumnName(one.Key))
                        {
                            throw new ArgumentException("Invalid column name in event definition data: " + one.Key);
                        }
                        // The value is passed as is, and SqlParameter infers the SQL type from the
                        // value's runtime type.
                        sqlCmd.Parameters.Add(new SqlParameter("@" + one.Key, one.Value));
                    }

                    sqlCmd.ExecuteNonQuery();
                }
            }

            if (bIdentity)
            {
                sql = "SET IDENTITY_INSERT  " + tableName + " OFF";
                using (SqlCommand sqlCmd = new SqlCommand(sql, connection, tran))
                {
                    sqlCmd.ExecuteNonQuery();
                }
            }

            // Reached only when every statement ran without a .NET exception; errors swallowed by
            // the T-SQL CATCH do not change the result.
            status = status_Success;
            return status;
        }
        #endregion

        #region Input and Variables
        /// The Input structure represents our input parameters.
        public struct Input
        {
            /// AuditTrailProductData to be copied.
            [InputMapping(Variables.AuditTrailProductData)]
            public Byte[] AuditTrailProductData;

            /// AuditTrailCategoryData to be copied.
            [InputMapping(Variables.AuditTrailCategoryData)]
            public Byte[] AuditTrailCategoryData;

            /// AuditTrailBaseEventData to be copied.
            [InputMapping(Variables.AuditTrailBaseEventData)]
            public Byte[] AuditTrailBaseEventData;

            /// AuditTrailParameterData to be copied.
            [InputMapping(Variables.AuditTrailParameterData)]
            public Byte[] AuditTrailParameterData;

            /// AuditTrailEventStringsData to be copied.
            [InputMapping(Variables.AuditTrailEventStringsData)]
            public Byte[] AuditTrailEventStringsData;

            /// AuditTrailLookupEventGroupData to be copied.
            [InputMapping(Variables.AuditTrailLookupEventGroupData)]
            public Byte[] AuditTrailLookupEventGroupData;
        }

        /// This enum describes the stored procedure's variables. For each variable, we indicate
        /// the direction used when calling the procedure. Input means the variable is an input
        /// from the caller. Output means the output is output from the procedure (whether by way
        /// of an output parameter or result set).
        public enum Variables
        {
            /// <summary>
            /// Every variable is an input, matching the six Input fields; there is no output
            /// because Output is empty.
            /// </summary>
            [Variable(Direction.Input)]
            AuditTrailProductData,

            [Variable(Direction.Input)]
            AuditTrailCategoryData,

            [Variable(Direction.Input)]
            AuditTrailBaseEventData,

            [Variable(Direction.Input)]
            AuditTrailParameterData,

            [Variable(Direction.Input)]
            AuditTrailEventStringsData,

            [Variable(Direction.Input)]
            AuditTrailLookupEventGroupData,
                        
        }
        #endregion
    }
}
