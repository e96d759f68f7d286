/*
 * Builds T-SQL deployment scripts as text by reflecting over a CLR assembly. The assembly's bytes
 * become a CREATE or ALTER ASSEMBLY hex literal. Types with TableAttribute become CREATE TABLE,
 * constraint and index batches. Public static methods marked with StoredProcedureAttribute become
 * CLR procedures or functions bound through EXTERNAL NAME. Each public Generate method creates one
 * StringBuilder and hands it to private helpers, which append GO-separated batches, so the order
 * of the calls is the order of the script. Audit-trail rows are built from an XML resource
 * embedded in the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Generates SQL statements for assemblies, tables, snapshots, and stored procedures.
    /// </summary>
    public class SqlScript
    {

        #region Fields

        /// <summary>
        /// Name of the T-SQL procedure emitted by GenerateResetTrustworthyStoredProcedureScript.
        /// The roles it is granted to depend on the database type.
        /// </summary>
        private const string RESET_TRUSTWORTHY_STORED_PROCEDURE_NAME = "ResetTrustworthy";
        /// <summary>
        /// Prefix of a T-SQL binary literal. GetSqlBinaryString always starts from it, so null or
        /// empty input yields just this prefix.
        /// </summary>
        private const string EMPTY_BINARY_STRING = @"0x";
        /// <summary>
        /// Extended property name under which GenerateSetCustomExecuteAsScript stores the custom
        /// EXECUTE AS account in the target database.
        /// </summary>
        private const string EXECUTE_AS_PROPERTY_NAME = "Zalmevik.Database.StoredProcedures.ServiceAccount";

        #endregion

        #region Private/Internal Methods

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal; for example it's
        /// becomes it''s. Null stays null, which string.Format renders as nothing.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets so the value can sit inside [...]; for example a]b becomes
        /// [a]]b] once wrapped.
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// Each byte is appended as two uppercase, culture-invariant hex digits after 0x. For
        /// example, bytes 0A and FF give 0x0AFF.
        /// </summary>
        private static string GetSqlBinaryString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(EMPTY_BINARY_STRING);
            if (bytes != null)
            {
                foreach (byte b in bytes)
                {
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shortest overload: neither alters an existing assembly nor suppresses the version write.
        /// </summary>
        private static void GenerateAssemblyScript(StringBuilder sql, Assembly assembly, Stream assemblyStream, string assemblyName)
        {
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName, false);
        }

        /// <summary>
        /// Keeps version writing on (isForUpgrade false) while letting the caller choose
        /// alter-if-exists behaviour.
        /// </summary>
        private static void GenerateAssemblyScript(StringBuilder sql, Assembly assembly, Stream assemblyStream, string assemblyName, bool alterIfExists)
        {
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName, alterIfExists, false);
        }

        /// <summary>
        /// Appends one batch that deploys the assembly's bytes under assemblyName. It creates the
        /// assembly, or in alter mode replaces its bits when the module version differs. Unless
        /// this is for an upgrade, a second batch records the database version.
        /// </summary>
        private static void GenerateAssemblyScript(StringBuilder sql, Assembly assembly, Stream assemblyStream, string assemblyName,
            bool alterIfExists, bool isForUpgrade)
        {
            // Stays empty unless the assembly declares a type named AssemblyAccessType with a
            // public static EXTERNAL_ACCESS field that reads true. An empty value leaves the WITH
            // line blank, so CREATE ASSEMBLY takes the server's default permission set.
            string WITH_PERMISSION_SET = string.Empty;
            // Find if do security test
            foreach (Type t in assembly.GetTypes())
            {
                if (t.Name.Equals("AssemblyAccessType", StringComparison.InvariantCultureIgnoreCase))
                {
                    FieldInfo fi = t.GetField("EXTERNAL_ACCESS", BindingFlags.Static | BindingFlags.Public);
                    if (fi == null)
                        break;
                    if ((bool)fi.GetValue(null))
                        WITH_PERMISSION_SET = "WITH PERMISSION_SET = EXTERNAL_ACCESS";
                    break;
                }
            }
            // The stream must be seekable, since both Length and Position are used. It is rewound
            // first, so a caller's earlier reads do not shift the bytes taken.
            byte[] bytes = new byte[assemblyStream.Length];
            assemblyStream.Position = 0;
            assemblyStream.Read(bytes, 0, bytes.Length);
            string bytesString = GetSqlBinaryString(bytes);

            // The blank line separates this batch from whatever the builder already holds.
            sql.AppendLine("");
            // In alter mode the statement becomes: if an assembly with this name exists, replace
            // its bits when needed; otherwise fall through to the CREATE emitted below, inside the
            // ELSE block.
            if (alterIfExists)
            {
                // SQLCLR Assembly Deployment
                sql.AppendFormat("IF EXISTS(SELECT name FROM sys.assemblies WHERE name = '{0}')", assemblyName);
                sql.AppendLine();
                sql.AppendLine("BEGIN");
                // The module version id is a GUID that changes with every compilation. Comparing
                // it lets a rebuilt assembly with the same versioned name still be altered, while
                // an identical one is left alone.
                string mvid = assembly.ManifestModule.ModuleVersionId.ToString();
                // ISNULL with '' turns a missing property into an empty string, so the inequality
                // still holds and the ALTER runs.
                sql.AppendFormat("IF CAST(ISNULL(ASSEMBLYPROPERTY('{0}' , 'MvID'), '') AS VARCHAR(MAX)) <> '{1}'", assemblyName, mvid);
                sql.AppendLine("BEGIN");
                // Errors from dropping attached files are swallowed by the empty CATCH, so the
                // ALTER ASSEMBLY FROM that follows always runs.
                sql.AppendLine("BEGIN TRY");
                sql.Append("ALTER ASSEMBLY ").AppendLine("[" + assemblyName + "]");
                sql.AppendLine("DROP FILE ALL");
                sql.AppendLine("END TRY");
                sql.AppendLine("BEGIN CATCH");
                sql.AppendLine("END CATCH");
                sql.Append("ALTER ASSEMBLY ").AppendLine("[" + assemblyName + "]");
                sql.AppendLine("FROM");
                sql.AppendLine(bytesString);
                sql.AppendLine("END");
                sql.AppendLine("END");
                sql.AppendLine("ELSE");
                sql.AppendLine("BEGIN");
            }
            sql.Append("CREATE ASSEMBLY ");
            sql.AppendLine("[" + assemblyName + "]");
            sql.AppendLine("AUTHORIZATION [dbo]");
            sql.AppendLine("FROM ");
            sql.AppendLine(bytesString);
            // May append an empty line when no permission-set clause was chosen.
            sql.AppendLine(WITH_PERMISSION_SET);
            // Closes the ELSE BEGIN block only when that block was opened.
            sql.Append(alterIfExists ? "END\r\n" : string.Empty);

            sql.AppendLine("GO");
            // Upgrade scripts write the version themselves at the very end, after the old assembly
            // is dropped, so the write is skipped here.
            if (!isForUpgrade)
            {
                sql.AppendLine(DatabaseVersion.GenerateWriteDatabaseVersionSql(assembly, assemblyName));
                sql.AppendLine("GO");
            }
        }

        /// <summary>
        /// Emits the CREATE TABLE batch for one TableAttribute type, then separate batches for
        /// plain indexes, unique indexes and a full-text index. Constraint and index attributes
        /// list columns as ints. These are resolved to names through the type's public static
        /// fields: each field's constant value maps to its own name. Every such field must
        /// therefore be a literal int constant, or GetRawConstantValue and the cast throw. An
        /// unknown column number throws KeyNotFoundException.
        /// </summary>
        private static void GenerateTableScript(StringBuilder sql, Type type)
        {
            TableAttribute tb = Attribute.GetCustomAttribute(type, typeof(TableAttribute), false) as TableAttribute;
            // Types without the attribute, or marked SuppressCreation, produce nothing, so callers
            // can pass every type in the assembly.
            if (tb == null || tb.SuppressCreation)
                return;
            sql.Append("CREATE TABLE ");
            // The table name is emitted without brackets or escaping, so it must already be a
            // valid T-SQL identifier.
            sql.AppendLine(tb.Name);
            sql.AppendLine("(");

            ColumnAttribute ca;
            int? maxLen;
            // One column line is emitted per public field that carries ColumnAttribute, in the
            // order GetFields returns them, and each line ends with a comma.
            foreach (FieldInfo fi in type.GetFields())
            {
                ca = Attribute.GetCustomAttribute(fi, typeof(ColumnAttribute), false) as ColumnAttribute;
                if (ca == null)
                    continue;
                sql.Append("    [" + fi.Name + "]");
                sql.Append(" ");
                // The SqlDbType enum name becomes the bracketed type name, for example [NVarChar].
                // Variant's enum name is not a T-SQL type, so it is mapped to sql_variant.
                if (ca.Type == SqlDbType.Variant)
                    sql.Append("[sql_variant]");
                else
                    sql.Append("[" + ca.Type + "]");

                // A null MaxLength adds no length suffix, -1 adds (MAX), and any other value is
                // written as is. For example, NVarChar with 50 gives [NVarChar](50).
                maxLen = ca.MaxLength;
                if (maxLen != null)
                {
                    sql.AppendFormat("({0})", ((ca.MaxLength == -1 && maxLen != null) ? "MAX" : ca.MaxLength.ToString()));

                }

                sql.Append(" ");
                // Identity columns always start at 1 and step by 1.
                sql.Append(ca.IsIdentity ? "IDENTITY(1,1) " : "");
                sql.Append(ca.IsNullable ? "NULL" : "NOT NULL");

                // A foreign key takes the referenced table's name from that type's TableAttribute
                // and resolves ForeignKey through that type's constants. For example, column A of
                // table T pointing at constant Id of table O gives CONSTRAINT [FK_T_A] FOREIGN
                // KEY([A]) REFERENCES [O]([Id]). If ForeignTable lacks a TableAttribute, no
                // constraint is written.
                if (ca.ForeignTable != null)
                {
                    TableAttribute fta = Attribute.GetCustomAttribute(ca.ForeignTable, typeof(TableAttribute), false) as TableAttribute;
                    if (fta != null)
                    {
                        Dictionary<int, string> fkToNameDict = new Dictionary<int, string>();
                        foreach (FieldInfo ffi in ca.ForeignTable.GetFields(BindingFlags.Static | BindingFlags.Public))
                            fkToNameDict[(int)ffi.GetRawConstantValue()] = ffi.Name;

                        // NOTE: Assumes ColumnAttribute.ForeignKey is (int)
                        sql.Append(string.Format(" CONSTRAINT [FK_{0}_{1}] FOREIGN KEY([{1}]) REFERENCES [{2}]([{3}])",
                            tb.Name, fi.Name, fta.Name, fkToNameDict[ca.ForeignKey]));

                        if (ca.FkDeleteAction)
                        {
                            sql.Append(" ON DELETE CASCADE ");
                        }
                    }
                }
                else if (!ca.IsIdentity)
                {
                    string sqlDefaultValue = null;

                    if (ca.DefaultValue != null)
                    {
                        sqlDefaultValue = ca.DefaultValue;
                        // The default text is inserted verbatim; IsDefaultQuoted only wraps it in
                        // single quotes. For example, abc quoted gives DEFAULT 'abc', and
                        // GETDATE() unquoted gives DEFAULT GETDATE().
                        if (ca.IsDefaultQuoted)
                            sql.Append(" DEFAULT '" + sqlDefaultValue + "'");
                        else
                            sql.Append(" DEFAULT " + sqlDefaultValue);
                    }
                }
                sql.AppendLine(",");
            }

            // A unique constraint is named UK_ plus the table name and lists its columns in
            // attribute order.
            UniqueConstraintAttribute uc = Attribute.GetCustomAttribute(type, typeof(UniqueConstraintAttribute), false) as UniqueConstraintAttribute;
            if (uc != null)
            {
                sql.Append("    CONSTRAINT [UK_");
                sql.Append(tb.Name);
                sql.AppendLine("] UNIQUE NONCLUSTERED");
                sql.AppendLine("    (");

                Dictionary<int, string> fkToNameDict = new Dictionary<int, string>();
                foreach (FieldInfo fi in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    fkToNameDict[(int)fi.GetRawConstantValue()] = fi.Name;

                // The flag puts a comma and line break only between column names, never before the
                // first one.
                bool firstTime = true;
                foreach (int index in uc.Columns)
                {
                    if (firstTime)
                        firstTime = false;
                    else
                        sql.AppendLine(",");
                    sql.Append("        [" + fkToNameDict[index] + "]");
                }
                sql.AppendLine("");
                sql.AppendLine("    )");
            }

            PrimaryConstraintAttribute pc = Attribute.GetCustomAttribute(type, typeof(PrimaryConstraintAttribute), false) as PrimaryConstraintAttribute;
            if (pc != null)
            {
                // The constraint lines carry no trailing comma, so the primary key needs a leading
                // comma when a unique constraint was written just before it.
                if (uc != null)
                    sql.Append("    ,CONSTRAINT [PK_");
                else
                    sql.Append("    CONSTRAINT [PK_");
                sql.Append(tb.Name);
                sql.AppendLine("] PRIMARY KEY CLUSTERED");
                sql.AppendLine("    (");

                Dictionary<int, string> fkToNameDict = new Dictionary<int, string>();
                foreach (FieldInfo fi in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    fkToNameDict[(int)fi.GetRawConstantValue()] = fi.Name;

                bool firstTime = true;
                foreach (int index in pc.Columns)
                {
                    if (firstTime)
                        firstTime = false;
                    else
                        sql.AppendLine(",");
                    sql.Append("        [" + fkToNameDict[index] + "]");
                }
                sql.AppendLine("");
                sql.AppendLine("    )");
            }

            // Closes the column list and ends the batch, so the index batches below run after the
            // table exists.
            sql.AppendLine(")");
            sql.AppendLine("");
            sql.AppendLine("GO");
            sql.AppendLine("");

            // One CREATE INDEX batch is written per IndexAttribute on the type. The index is named
            // IX_, then the table, then the key columns joined by underscores. For example, table
            // Events with keys Time and Host gives IX_Events_Time_Host on ([Time], [Host]).
            IndexAttribute[] ias = Attribute.GetCustomAttributes(type, typeof(IndexAttribute), false) as IndexAttribute[];
            if (ias != null)
            {
                Dictionary<int, string> fkToNameDict = new Dictionary<int, string>();
                foreach (FieldInfo fi in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    fkToNameDict[(int)fi.GetRawConstantValue()] = fi.Name;

                foreach (IndexAttribute ia in ias)
                {
                    // An index attribute with no key columns is skipped rather than producing an
                    // empty index.
                    if (ia.Columns.Count == 0)
                        continue;

                    string objName = tb.Name;
                    List<string> keys = new List<string>();
                    foreach (int index in ia.Columns)
                    {
                        keys.Add(fkToNameDict[index]);
                    }

                    List<string> includes = new List<string>();
                    foreach (int index in ia.IncludedColumns)
                    {
                        includes.Add(fkToNameDict[index]);
                    }
                    string indexName = string.Format(CultureInfo.InvariantCulture, "IX_{0}_{1}", objName, string.Join("_", keys.ToArray()));
                    string strKeys = "[" + string.Join("], [", keys.ToArray()) + "]";

                    // Included columns appear only in the INCLUDE clause and do not affect the
                    // index name.
                    if (includes.Count == 0)
                    {
                        sql.AppendLine(string.Format(CultureInfo.InvariantCulture, "CREATE INDEX [{0}] ON [{1}] ({2})", indexName, objName, strKeys));
                    }
                    else
                    {
                        string strIncludes = "[" + string.Join("], [", includes.ToArray()) + "]";
                        sql.AppendLine(string.Format(CultureInfo.InvariantCulture, "CREATE INDEX [{0}] ON [{1}] ({2}) INCLUDE ({3})", indexName, objName, strKeys, strIncludes));
                    }

                    sql.AppendLine("GO");
                    sql.AppendLine();
                }
            }

            // Same construction as the plain indexes, but with the UX_ prefix and UNIQUE
            // NONCLUSTERED.
            UniqueIndexAttribute[] uks = Attribute.GetCustomAttributes(type, typeof(UniqueIndexAttribute), false) as UniqueIndexAttribute[];
            if (uks != null)
            {
                Dictionary<int, string> fkToNameDict = new Dictionary<int, string>();
                foreach (FieldInfo fi in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    fkToNameDict[(int)fi.GetRawConstantValue()] = fi.Name;

                foreach (UniqueIndexAttribute uk in uks)
                {
                    if (uk.Columns.Count == 0)
                        continue;

                    string objName = tb.Name;
                    List<string> keys = new List<string>();
                    foreach (int index in uk.Columns)
                    {
                        keys.Add(fkToNameDict[index]);
                    }

                    List<string> includes = new List<string>();
                    foreach (int index in uk.IncludedColumns)
                    {
                        includes.Add(fkToNameDict[index]);
                    }
                    string indexName = string.Format(CultureInfo.InvariantCulture, "UX_{0}_{1}", objName, string.Join("_", keys.ToArray()));
                    string strKeys = "[" + string.Join("], [", keys.ToArray()) + "]";

                    if (includes.Count == 0)
                    {
                        sql.AppendLine(string.Format(CultureInfo.InvariantCulture, "CREATE UNIQUE NONCLUSTERED INDEX [{0}] ON [{1}] ({2})", indexName, objName, strKeys));
                    }
                    else
                    {
                        string strIncludes = "[" + string.Join("], [", includes.ToArray()) + "]";
                        sql.AppendLine(string.Format(CultureInfo.InvariantCulture, "CREATE UNIQUE NONCLUSTERED INDEX [{0}] ON [{1}] ({2}) INCLUDE ({3})", indexName, objName, strKeys, strIncludes));
                    }
                    // The IGNORE_DUP_KEY option goes on its own line after the CREATE statement
                    // and before GO, so it is still part of that statement.
                    if (uk.IgnoreDuplicateKey)
                        sql.AppendLine(" WITH (IGNORE_DUP_KEY = ON)");
                    sql.AppendLine("GO");
                    sql.AppendLine();
                }
            }

            // A full-text index needs a single-column unique key index. The primary key is
            // preferred when it has exactly one column, then the unique constraint. For example, a
            // two-column primary key with no unique constraint leaves keyIndex empty, and no
            // full-text index is written.
            FullTextColumnAttribute fc = Attribute.GetCustomAttribute(type, typeof(FullTextColumnAttribute), false) as FullTextColumnAttribute;
            if (fc != null)
            {
                string keyIndex = string.Empty;
                if (pc != null && pc.Columns.Count == 1)
                {
                    keyIndex = string.Format(CultureInfo.CurrentCulture, "[PK_{0}]", tb.Name);
                }
                else if (uc != null && uc.Columns.Count == 1)
                {
                    keyIndex = string.Format(CultureInfo.CurrentCulture, "[UK_{0}]", tb.Name);
                }

                if (!string.IsNullOrEmpty(keyIndex))
                {
                    sql.Append("CREATE FULLTEXT INDEX ON ");
                    sql.Append(tb.Name);
                    sql.Append("(");

                    List<string> keys = new List<string>();
                    Dictionary<int, string> fkToNameDict = new Dictionary<int, string>();
                    foreach (FieldInfo fi in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                        fkToNameDict[(int)fi.GetRawConstantValue()] = fi.Name;
                    foreach (int index in fc.Columns)
                    {
                        keys.Add(string.Format(CultureInfo.CurrentCulture, "[{0}]", fkToNameDict[index]));
                    }

                    sql.Append(string.Join(",", keys.ToArray()));
                    sql.Append(") KEY INDEX ");
                    sql.Append(keyIndex);
                    // Change tracking AUTO has the server keep the full-text index updated as rows
                    // change.
                    sql.AppendLine(" WITH CHANGE_TRACKING AUTO ");
                    sql.AppendLine("");
                    sql.AppendLine("GO");
                    sql.AppendLine("");
                }
            }
        }

        /// <summary>
        /// Overload that always drops and recreates each object instead of altering it.
        /// </summary>
        private static void GenerateStoredProcedureScript(StringBuilder sql, Type type, string assemblyName, string customExecuteAs)
        {
            GenerateStoredProcedureScript(sql, type, assemblyName, false, customExecuteAs);

        }

        /// <summary>
        /// Each public static method with a registrable StoredProcedureAttribute on a qualifying
        /// type becomes a CLR procedure or function. The SQL object is named after the type, not
        /// the method. An existence check is written first, then either an alter-or-create pair or
        /// a drop and create. GRANT EXECUTE statements follow for the attribute's roles.
        /// </summary>
        private static void GenerateStoredProcedureScript(StringBuilder sql, Type type, string assemblyName, bool alterIfExists, string customExecuteAs)
        {
            if (!IsStoredProcedureType(type))
                return;

            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                // This Attribute.GetCustomAttribute overload also searches inherited attributes.
                StoredProcedureAttribute attr = Attribute.GetCustomAttribute(mi, typeof(StoredProcedureAttribute)) as StoredProcedureAttribute;
                if (attr == null)
                    continue;

                bool asFunction = attr.AsFunction;


                if (attr.DoNotRegister)
                    continue;

                string definition;
                if (asFunction)
                {
                    definition = GenerateFunctionDefinitionScript(type, assemblyName, mi, attr, customExecuteAs);
                }
                else
                {
                    definition = GenerateStoreProcedureDefinitionScript(type, assemblyName, mi, attr, customExecuteAs);
                }
                // In sysobjects, xtype FS marks a CLR scalar function and PC a CLR stored
                // procedure, so the check matches only the kind being deployed.
                sql.AppendLine(string.Format("if exists(select 1 from sysobjects where id=object_id('[dbo].{0}') and xtype='{1}')",
                    type.Name,
                    (asFunction ? "FS" : "PC")));
                // Alter mode keeps an existing object, along with its grants, by using ALTER, and
                // uses CREATE otherwise. Both run through sp_executesql, because CREATE or ALTER
                // PROCEDURE must start its own batch and cannot sit directly inside IF. Quotes in
                // the definition are doubled to survive the N'...' literal; for example 'acct'
                // becomes ''acct''.
                if (alterIfExists)
                {
                    string formattedDefinition = definition.Replace("'", "''");
                    sql.AppendLine("BEGIN");
                    sql.AppendLine("EXECUTE sp_executesql N'");
                    if (asFunction)
                    {
                        sql.Append("ALTER FUNCTION [dbo].");
                    }
                    else
                    {
                        sql.Append("ALTER PROCEDURE [dbo].");
                    }
                    sql.AppendLine(type.Name);
                    sql.AppendLine(formattedDefinition);
                    sql.AppendLine(@"'");
                    sql.AppendLine("END");
                    sql.AppendLine("ELSE");
                    sql.AppendLine("BEGIN");
                    sql.AppendLine("EXECUTE sp_executesql N'");
                    if (asFunction)
                    {
                        sql.Append("CREATE FUNCTION [dbo].");
                    }
                    else
                    {
                        sql.Append("CREATE PROCEDURE [dbo].");
                    }
                    sql.AppendLine(type.Name);
                    sql.AppendLine(formattedDefinition);
                    sql.AppendLine(@"'");
                    sql.AppendLine("END");
                }

                else
                {
                    // Drop mode removes the object inside the IF. GO then ends the batch, so the
                    // CREATE that follows is the first statement of its own batch.
                    sql.AppendLine("BEGIN");

                    if (asFunction)
                    {
                        sql.Append("Drop Function [dbo].");
                    }
                    else
                    {
                        sql.Append("Drop Procedure [dbo].");
                    }
                    sql.AppendLine(type.Name);
                    sql.AppendLine("END");

                    sql.AppendLine("GO");

                    if (asFunction)
                    {
                        sql.Append("CREATE FUNCTION [dbo].");
                    }
                    else
                    {
                        sql.Append("CREATE PROCEDURE [dbo].");
                    }
                    sql.AppendLine(type.Name);
                    sql.AppendLine(definition);
                }
                sql.AppendLine("GO");

                // ExecuteBy is split on commas, skipping empty entries, and each role is
                // bracketed. For example, a,b gives [a],[b]. Spaces are kept, so a, b gives [a],[
                // b].
                string[] roles = GetExecuteByRoles(attr);
                if (roles.Length > 0)
                {
                    for (int i = 0; i < roles.Length; i++)
                    {
                        roles[i] = "[" + roles[i] + "]";
                    }
                    string roleString = string.Join(",", roles);
                    sql.Append("GRANT EXECUTE ON [dbo].");
                    sql.Append(type.Name);
                    sql.Append(" TO ");
                    sql.AppendLine(roleString);
                    sql.AppendLine(" GO");
                }
                sql.AppendLine();
            }
        }

        /// <summary>
        /// Writes a T-SQL procedure, running as its owner, that switches TRUSTWORTHY off and then
        /// on again for the named database. It uses the same alter-or-create and drop-and-create
        /// patterns as the CLR objects, but checks xtype P because this is an ordinary T-SQL
        /// procedure. The grant targets [user] for Management, [reportingengine] for Reporting, and
        /// three fixed roles for any other type.
        /// </summary>
        private static void GenerateResetTrustworthyStoredProcedureScript(StringBuilder sql, string databaseName, InternalDatabaseType databaseType, bool alterIfExists)
        {
            string storedProcedureName = RESET_TRUSTWORTHY_STORED_PROCEDURE_NAME;
            StringBuilder definitionBuilder = new StringBuilder();

            definitionBuilder.Append("WITH EXECUTE AS OWNER ");
            definitionBuilder.AppendLine("AS");
            definitionBuilder.AppendLine("BEGIN");
            // The database name is bracket-escaped because it is placed inside [...].
            definitionBuilder.AppendLine(string.Format("ALTER DATABASE [{0}] SET trustworthy OFF", EscapeSqlIdentifier(databaseName)));
            definitionBuilder.AppendLine(string.Format("ALTER DATABASE [{0}] SET trustworthy ON", EscapeSqlIdentifier(databaseName)));
            definitionBuilder.AppendLine("END");
            string definition = definitionBuilder.ToString();
            string formattedDefinition = definition.Replace("'", "''");

            sql.AppendLine(" ");

            sql.AppendLine(string.Format("if exists(select 1 from sysobjects where id=object_id('[dbo].{0}') and xtype='P')", storedProcedureName));
            if (alterIfExists)
            {
                sql.AppendLine("BEGIN");
                sql.AppendLine("EXECUTE sp_executesql N'");
                sql.Append("ALTER PROCEDURE [dbo].");
                sql.AppendLine(storedProcedureName);
                sql.AppendLine(formattedDefinition);
                sql.AppendLine(@"'");
                sql.AppendLine("END");
                sql.AppendLine("ELSE");
                sql.AppendLine("BEGIN");
                sql.AppendLine("EXECUTE sp_executesql N'");
                sql.Append("CREATE PROCEDURE [dbo].");
                sql.AppendLine(storedProcedureName);
                sql.AppendLine(formattedDefinition);
                sql.AppendLine(@"'");
                sql.AppendLine("END");
            }
            else
            {
                sql.AppendLine("BEGIN");

                sql.Append("Drop Procedure [dbo].");

                sql.AppendLine(storedProcedureName);
                sql.AppendLine("END");

                sql.AppendLine("GO");

                sql.Append("CREATE PROCEDURE [dbo].");

                sql.AppendLine(storedProcedureName);
                sql.AppendLine(definition);
            }
            sql.AppendLine("GO");

            sql.Append("GRANT EXECUTE ON [dbo].");

            sql.Append(storedProcedureName);
            sql.Append(" TO ");
            if (databaseType == InternalDatabaseType.Management)
                sql.AppendLine("[user]");
            else if (databaseType == InternalDatabaseType.Reporting)
                sql.AppendLine("[reportingengine]");
            else
                sql.AppendLine("[collector],[managementdb],[setup_user]");
            sql.AppendLine(" GO");
            sql.AppendLine();
        }

        /// <summary>
        /// Adds a check that makes the local system account a sysadmin when it is not one already.
        /// The account name comes from translating the well-known SID, so it matches the name
        /// Windows uses on the machine that generates the script.
        /// </summary>
        private static void GenerateAddLocalSystemSidToSysAdminRole(StringBuilder sql)
        {
            SecurityIdentifier localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            string localSystemAccount = localSystemSid.Translate(typeof(NTAccount)).ToString();

            // NOTE: This cannot be use USE [MASTER][GO] since the GO cause premature termination of the generated SQL script
            sql.AppendLine("IF IS_SRVROLEMEMBER('sysadmin', N'" + localSystemAccount + "') <> 1");
            sql.AppendLine("BEGIN");
            sql.AppendLine("EXEC sp_addsrvrolemember @loginame = N'" + localSystemAccount + "', @rolename = N'sysadmin'");
            sql.AppendLine("END");
        }

        /// <summary>
        /// Builds the text after CREATE or ALTER FUNCTION [dbo].Name: the parameter list in
        /// parentheses, even when empty, then RETURNS, an optional EXECUTE AS clause, and EXTERNAL
        /// NAME. For example, assembly A.1, type N.P and method Run give EXTERNAL NAME
        /// [A.1].[N.P].[Run].
        /// </summary>
        private static string GenerateFunctionDefinitionScript(Type type, string assemblyName, MethodInfo mi, StoredProcedureAttribute attr, string customExecuteAs)
        {
            StringBuilder parameterBuilder = new StringBuilder();
            parameterBuilder.Append('(');
            bool isFirstParameter = true;
            foreach (ParameterInfo pi in mi.GetParameters())
            {
                if (isFirstParameter)
                {
                    isFirstParameter = false;
                }
                else
                {
                    // Parameters go one per line, separated by commas, with no comma after the
                    // last one.
                    parameterBuilder.AppendLine(",");
                }

                parameterBuilder.Append(GenerateStoredProcedureParameterDefinitionScript(pi));
            }

            if (mi.GetParameters().Length > 0)
            {
                parameterBuilder.AppendLine();
            }

            parameterBuilder.Append(')');

            // A function must declare its SQL return type. It is checked after the parameter list
            // is built but before anything is returned.
            if (string.IsNullOrEmpty(attr.ReturnType))
            {
                throw new Exception(string.Format("Function {0} has no return value defined.", type.Name));
            }

            parameterBuilder.Append(" RETURNS ");
            parameterBuilder.Append(attr.ReturnType);

            // A non-empty customExecuteAs takes precedence over the attribute. NullSid on the
            // attribute means no EXECUTE AS clause at all.
            if (!string.IsNullOrEmpty(customExecuteAs))
            {
                parameterBuilder.Append(" WITH EXECUTE AS ");
                parameterBuilder.AppendLine(string.Format("'{0}'", EscapeSqlString(customExecuteAs)));
            }
            else if (attr.ExecuteAs != WellKnownSidType.NullSid)
            {
                parameterBuilder.Append(" WITH EXECUTE AS ");
                // The well-known SID is translated to the local account name, and that name is
                // quoted as it is.
                string executeAs = new SecurityIdentifier(attr.ExecuteAs, null).Translate(typeof(NTAccount)).ToString();
                parameterBuilder.AppendLine(string.Format("'{0}'", executeAs));
            }

            parameterBuilder.AppendLine("AS");
            parameterBuilder.AppendFormat("EXTERNAL NAME [{0}].[{1}].[{2}];", assemblyName, type.FullName, mi.Name);
            parameterBuilder.AppendLine();
            return parameterBuilder.ToString();
        }

        /// <summary>
        /// Same as the function definition, but the parameters are not in parentheses, there is no
        /// RETURNS clause, and WITH EXECUTE AS starts its own line.
        /// </summary>
        private static string GenerateStoreProcedureDefinitionScript(Type type, string assemblyName, MethodInfo mi, StoredProcedureAttribute attr, string customExecuteAs)
        {
            StringBuilder parameterBuilder = new StringBuilder();
            bool isFirstParameter = true;
            foreach (ParameterInfo pi in mi.GetParameters())
            {
                if (isFirstParameter)
                {
                    isFirstParameter = false;
                }
                else
                {
                    parameterBuilder.AppendLine(",");
                }

                parameterBuilder.Append(GenerateStoredProcedureParameterDefinitionScript(pi));
            }

            if (mi.GetParameters().Length > 0)
            {
                parameterBuilder.AppendLine();
            }

            if (!string.IsNullOrEmpty(customExecuteAs))
            {
                parameterBuilder.Append("WITH EXECUTE AS ");
                parameterBuilder.AppendLine(string.Format("'{0}'", EscapeSqlString(customExecuteAs)));
            }
            else if (attr.ExecuteAs != WellKnownSidType.NullSid)
            {
                parameterBuilder.Append("WITH EXECUTE AS ");
                string executeAs = new SecurityIdentifier(attr.ExecuteAs, null).Translate(typeof(NTAccount)).ToString();
                parameterBuilder.AppendLine(string.Format("'{0}'", executeAs));
            }

            parameterBuilder.AppendLine("AS");
            parameterBuilder.AppendFormat("EXTERNAL NAME [{0}].[{1}].[{2}];", assemblyName, type.FullName, mi.Name);
            parameterBuilder.AppendLine();

            return parameterBuilder.ToString();
        }

        #region Upgrade

        /// <summary>
        /// During upgrades, this only widens existing Char, NChar, VarChar, NVarChar, Binary and
        /// VarBinary columns. It never adds, drops or narrows columns. Each column is checked
        /// against INFORMATION_SCHEMA, so the script can be rerun. For example, NVarChar MaxLength
        /// 256 on a column currently 128 long gives ALTER COLUMN [Col] NVarChar(256) NOT NULL. A GO
        /// is appended for every TableAttribute type, even when nothing is altered.
        /// </summary>
        private static void GenerateAlterTableScript(StringBuilder sql, Type type)
        {
            TableAttribute tb = Attribute.GetCustomAttribute(type, typeof(TableAttribute), false) as TableAttribute;
            if (tb == null)
                return;

            // Enlarge columns
            foreach (FieldInfo fi in type.GetFields())
            {
                ColumnAttribute ca = Attribute.GetCustomAttribute(fi, typeof(ColumnAttribute), false) as ColumnAttribute;
                if (ca == null)
                    continue;

                // Columns declared as MAX, or with no length, are never altered by this step.
                if (ca.MaxLength == -1 || ca.MaxLength == null)
                    continue;
                if (ca.MaxLength != null)
                {
                    if ((ca.Type == SqlDbType.Char || ca.Type == SqlDbType.NChar ||
                        ca.Type == SqlDbType.VarChar || ca.Type == SqlDbType.NVarChar ||
                        ca.Type == SqlDbType.Binary || ca.Type == SqlDbType.VarBinary))
                    {
                        sql.AppendLine("IF EXISTS(");
                        sql.AppendLine(string.Format("SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='{0}' AND COLUMN_NAME='{1}' AND CHARACTER_MAXIMUM_LENGTH<{2})",
                            tb.Name, fi.Name, ca.MaxLength));
                        sql.AppendLine("BEGIN");

                        sql.AppendLine(string.Format("ALTER TABLE [{0}]", tb.Name));
                        sql.AppendLine(string.Format("ALTER COLUMN [{0}] {1}({2}) {3}", fi.Name, ca.Type, ca.MaxLength, ca.IsNullable ? "NULL" : "NOT NULL"));
                        sql.AppendLine("END");
                    }
                }
            }

            sql.AppendLine("");
            sql.AppendLine("GO");
            sql.AppendLine("");
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Generates a SQL script to set up a database using the passed in assembly.
        /// </summary>
        /// <param name="assembly">The assembly to generate the script with.</param>
        /// <param name="assemblyStream"></param>
        /// <param name="databaseName"></param>
        /// <param name="databaseType"></param>
        /// <param name="populateTables">True if populate tables when creating db.</param>
        /// <param name="customExecuteAs"></param>
        /// <returns></returns>
        public static string GenerateSetupDatabaseScript(Assembly assembly, Stream assemblyStream, string databaseName, InternalDatabaseType databaseType, bool populateTables, string customExecuteAs)
        {
            // Setup order: optional sysadmin grant, CREATE ASSEMBLY with its version record, then
            // the table and procedures for each type in GetTypes order. After that come the custom
            // EXECUTE AS property, optional audit-trail rows, and the reset-trustworthy procedure
            // in drop-and-create mode.
            StringBuilder sql = new StringBuilder();

            string assemblyName = GetAssemblyName(assembly);

            // The sysadmin step runs only for a null customExecuteAs. An empty string also skips
            // it, while the property step treats empty the same as null.
            if (customExecuteAs == null)
            {
                GenerateAddLocalSystemSidToSysAdminRole(sql);
            }

            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName);
            foreach (Type type in assembly.GetTypes())
            {
                GenerateTableScript(sql, type);
                GenerateStoredProcedureScript(sql, type, assemblyName, customExecuteAs);
            }

            GenerateSetCustomExecuteAsScript(sql, customExecuteAs);

            if (populateTables)
            {
                sql.Append(GenerateAuditTrailScripts(databaseType));
            }

            GenerateResetTrustworthyStoredProcedureScript(sql, databaseName, databaseType, false);

            return sql.ToString();
        }

        /// <summary>
        /// Generates a SQL script to upgrade a database using the passed in assembly.
        /// </summary>
        /// <param name="assembly">The assembly to generate the script with.</param>
        /// <param name="assemblyStream"></param>
        /// <param name="databaseName"></param>
        /// <param name="isV1DirectAuditDatabase"></param>
        /// <param name="databaseType"></param>
        /// <param name="customExecuteAs"></param>
        /// <returns></returns>
        public static string GenerateUpgradeDatabaseScript(Assembly assembly, Stream assemblyStream, string databaseName, bool isV1DirectAuditDatabase, InternalDatabaseType databaseType, string customExecuteAs)
        {
            // Upgrade order: optional sysadmin grant, alter-or-create of the new versioned
            // assembly, column widening and alter-or-create of procedures per type, the custom
            // EXECUTE AS property, and the reset-trustworthy procedure. The old assembly is
            // dropped next, and the version is written last.
            StringBuilder sql = new StringBuilder();

            string assemblyName = GetAssemblyName(assembly);

            if (customExecuteAs == null)
            {
                GenerateAddLocalSystemSidToSysAdminRole(sql);
            }

            // Because the name includes the version, a new version has no matching assembly and is
            // created next to the old one. Rerunning the same version alters it only if its module
            // version id differs.
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName, true, true);
            foreach (Type type in assembly.GetTypes())
            {
                // Version 1 databases skip column widening; their procedures are still redefined.
                if (!isV1DirectAuditDatabase)
                    GenerateAlterTableScript(sql, type);
                GenerateStoredProcedureScript(sql, type, assemblyName, true, customExecuteAs);
            }

            GenerateSetCustomExecuteAsScript(sql, customExecuteAs);

            GenerateResetTrustworthyStoredProcedureScript(sql, databaseName, databaseType, true);

            sql.AppendLine("GO");

            // On Audit databases upgraded from version 1, the CLR procedure DatabaseVersionGet is
            // dropped if present.
            if (databaseType == InternalDatabaseType.Audit)
            {
                if (isV1DirectAuditDatabase)
                {
                    sql.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[DatabaseVersionGet]') AND type = N'PC')");
                    sql.AppendLine("DROP PROCEDURE [dbo].DatabaseVersionGet");
                    sql.AppendLine("GO");
                }
            }

            // Finds one other assembly whose name starts with this assembly's simple name but is
            // not the new versioned name, and drops it by dynamic SQL. TOP(1) limits this to one
            // assembly per run. If none matches, @oldassembly stays NULL, so under default null
            // concatenation @sql is NULL and EXEC runs nothing.
            sql.AppendLine("DECLARE @oldassembly nvarchar(max)");
            sql.AppendLine("DECLARE @sql nvarchar(max)");
            sql.AppendFormat("SELECT TOP(1) @oldassembly = sys.assemblies.name FROM sys.assemblies WHERE sys.assemblies.name <> '{0}' AND sys.assemblies.name LIKE '{1}%'", assemblyName, assembly.GetName().Name);
            sql.AppendLine();
            sql.AppendLine("SET @sql = N'DROP ASSEMBLY [' + @oldassembly + N']'");
            sql.AppendLine("EXEC(@sql)");
            sql.AppendLine("GO");

            // The version record is written only after the old assembly has been handled.
            sql.AppendLine(DatabaseVersion.GenerateWriteDatabaseVersionSql(assembly, assemblyName));
            sql.AppendLine("GO");

            return sql.ToString();
        }

        /// <summary>
        /// Generates a SQL script to populate database stored procedures using the passed in assembly.
        /// </summary>
        /// <param name="assembly">The assembly to generate the script with.</param>
        /// <param name="assemblyStream"></param>
        /// <param name="databaseName"></param>
        /// <param name="databaseType"></param>
        /// <param name="customExecuteAs"></param>
        /// <returns></returns>
        public static string GenerateDatabaseStoredProcedureScript(Assembly assembly, Stream assemblyStream, string databaseName, InternalDatabaseType databaseType, string customExecuteAs)
        {
            // Unlike upgrade, this uses plain CREATE ASSEMBLY and drop-and-create procedures,
            // while the reset-trustworthy procedure is altered or created.
            StringBuilder sql = new StringBuilder();
            string assemblyName = GetAssemblyName(assembly);
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName);
            foreach (Type type in assembly.GetTypes())
            {
                GenerateStoredProcedureScript(sql, type, assemblyName, customExecuteAs);
            }
            GenerateSetCustomExecuteAsScript(sql, customExecuteAs);
            GenerateResetTrustworthyStoredProcedureScript(sql, databaseName, databaseType, true);

            return sql.ToString();
        }

        /// <summary>
        /// Generates a SQL script to populate database table using the passed in assembly.
        /// </summary>
        /// <param name="assembly">The assembly to generate the script with.</param>
        /// <param name="assemblyStream"></param>
        /// <param name="databaseType"></param>
        /// <param name="sqlPopulateTables"></param>
        /// <returns></returns>
        public static string GenerateDatabaseTableScript(Assembly assembly, Stream assemblyStream, InternalDatabaseType databaseType, bool sqlPopulateTables)
        {
            // Only tables and indexes are emitted, followed by audit-trail rows when requested; no
            // assembly or procedures are written.
            StringBuilder sql = new StringBuilder();
            foreach (Type type in assembly.GetTypes())
            {
                GenerateTableScript(sql, type);
            }
            if (sqlPopulateTables)
            {
                sql.Append(GenerateAuditTrailScripts(databaseType));
            }
            return sql.ToString();
        }

        /// <summary>
        /// Generates a SQL script to upload the assembly symbols.
        /// </summary>
        /// <param name="assembly">The assembly to generate the script with.</param>
        /// <param name="assemblyStream"></param>
        /// <returns></returns>
        public static string GenerateAssemblySymbolScript(Assembly assembly, Stream assemblyStream)
        {
            // Attaches the stream's bytes to the already deployed assembly as a file named after
            // it with .pdb. An attempt to drop an earlier file is wrapped in TRY/CATCH, so its
            // failure does not stop the ADD FILE.
            string assemblyName = GetAssemblyName(assembly);
            StringBuilder sql = new StringBuilder();

            byte[] bytes = new byte[assemblyStream.Length];
            assemblyStream.Position = 0;
            assemblyStream.Read(bytes, 0, bytes.Length);

            sql.AppendLine("");
            sql.Append("BEGIN TRY ALTER ASSEMBLY ");
            sql.AppendLine("[" + assemblyName + "]");
            sql.Append("DROP FILE '");
            sql.Append(assemblyName);
            sql.AppendLine("' END TRY BEGIN CATCH END CATCH");

            sql.Append("ALTER ASSEMBLY ");
            sql.AppendLine("[" + assemblyName + "]");
            sql.AppendLine("ADD FILE FROM ");
            sql.AppendLine(GetSqlBinaryString(bytes));
            sql.AppendLine(" AS ");
            sql.Append("'");
            sql.Append(assemblyName);
            sql.AppendLine(".pdb'");
            sql.AppendLine("GO");
            return sql.ToString();
        }

        /// <summary>
        /// Generates a SQL script to pass trustworthy check
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        public static string GenerateSetTrustworthyScript(string database)
        {
            // Turns TRUSTWORTHY on only when the database currently has it off. The name is
            // escaped separately for the string literal and for the identifier. For example, a'b]
            // gives 'a''b]' and [a'b]]].
            StringBuilder sql = new StringBuilder();

            sql.AppendLine("-- Set TRUSTWORTHY ON (sysadmin)");
            sql.AppendFormat("IF EXISTS(SELECT sys.databases.is_trustworthy_on FROM sys.databases WHERE sys.databases.name = '{0}' AND sys.databases.is_trustworthy_on = 0)", EscapeSqlString(database));
            sql.AppendLine();
            sql.AppendLine("BEGIN");
            sql.AppendFormat("ALTER DATABASE [{0}] SET TRUSTWORTHY ON", EscapeSqlIdentifier(database));
            sql.AppendLine();
            sql.AppendLine("END");
            sql.AppendLine("GO");

            return sql.ToString();
        }

        /// <summary>
        /// A type qualifies when its base type, or its base type's base type, is a constructed
        /// StoredProcedure&lt;,,,&gt;. It also qualifies when it carries
        /// ContainsStoredProcedureAttribute, searched with inheritance. Deeper ancestors are not
        /// examined.
        /// </summary>
        private static bool IsStoredProcedureType(Type type)
        {
            bool isStoredProcedure = ((type.BaseType != null) && (type.BaseType.IsGenericType) && (type.BaseType.GetGenericTypeDefinition() == typeof(StoredProcedure<,,,>)) ||
                ((type.BaseType != null) && (type.BaseType.BaseType != null) && (type.BaseType.BaseType.IsGenericType) && (type.BaseType.BaseType.GetGenericTypeDefinition() == typeof(StoredProcedure<,,,>))));

            bool hasAttribute = Attribute.GetCustomAttribute(type, typeof(ContainsStoredProcedureAttribute)) != null;

            return isStoredProcedure || hasAttribute;
        }

        private static string[] GetExecuteByRoles(StoredProcedureAttribute attribute)
        {
            if ((attribute != null) && (attribute.ExecuteBy != null))
            {
                // Empty entries are removed, but surrounding spaces are not trimmed.
                return attribute.ExecuteBy.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            return new string[0];
        }

        private static string GetAssemblyName(Assembly assembly)
        {
            // The name is the simple assembly name, a dot, and the database version, which lets
            // two versions coexist in sys.assemblies during an upgrade.
            return string.Format("{0}.{1}", assembly.GetName().Name, DatabaseVersion.Get(assembly));
        }

        private static string GenerateStoredProcedureParameterDefinitionScript(ParameterInfo pi)
        {
            string parameterSize = string.Empty;
            StoredProcedureParameterAttribute attribute = null;
            StoredProcedureParameterAttribute[] attributes = pi.GetCustomAttributes(typeof(StoredProcedureParameterAttribute), false) as StoredProcedureParameterAttribute[];
            if ((attributes != null) && (attributes.Length > 0))
            {
                attribute = attributes[0];
            }

            SqlDbType parameterType;
            // Type.GetType with a trailing & resolves the by-ref type of out or ref parameters.
            // The System.Data.SqlTypes by-ref types are instead compared by FullName.
            if (pi.ParameterType == typeof(bool) || pi.ParameterType == Type.GetType("System.Boolean&"))
            {
                parameterType = SqlDbType.Bit;
            }
            else if (pi.ParameterType == typeof(short) || pi.ParameterType == typeof(SqlInt16) || pi.ParameterType == Type.GetType("System.Int16&")
                || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlInt16&"))
            {
                parameterType = SqlDbType.SmallInt;
            }
            else if (pi.ParameterType == typeof(int) || pi.ParameterType == typeof(SqlInt32) || pi.ParameterType == Type.GetType("System.Int32&")
                || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlInt32&"))
            {
                parameterType = SqlDbType.Int;
            }
            else if (pi.ParameterType == typeof(long) || pi.ParameterType == typeof(SqlInt64) || pi.ParameterType == Type.GetType("System.Int64&")
                || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlInt64&"))
            {
                parameterType = SqlDbType.BigInt;
            }
            else if (pi.ParameterType == typeof(string) || pi.ParameterType == typeof(SqlString) || pi.ParameterType == Type.GetType("System.String&"))
            {
                parameterType = SqlDbType.NVarChar;
                parameterSize = GetStoredProcedureParameterTypeSize(pi, attribute);
            }
            else if (pi.ParameterType == Type.GetType("System.Byte") || pi.ParameterType == Type.GetType("System.Byte&"))
            {
                parameterType = SqlDbType.TinyInt;
            }
            else if (pi.ParameterType == typeof(byte[]) || pi.ParameterType == typeof(SqlBinary) || pi.ParameterType == Type.GetType("System.Byte[]&"))
            {
                parameterType = SqlDbType.VarBinary;
                parameterSize = GetStoredProcedureParameterTypeSize(pi, attribute);
            }
            else if (pi.ParameterType == typeof(Guid) || pi.ParameterType == Type.GetType("System.Guid&"))
            {
                parameterType = SqlDbType.UniqueIdentifier;
            }
            else if (pi.ParameterType == typeof(DateTime) || pi.ParameterType == typeof(SqlDateTime) || pi.ParameterType == Type.GetType("System.DateTime&")
                || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlDateTime&"))
            {
                parameterType = SqlDbType.DateTime;
            }
            else if (pi.ParameterType == Type.GetType("System.Object&"))
            {
                parameterType = SqlDbType.Variant;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Failed to deploy stored procedure because the input parameter '{0}' cannot be converted to SqlDbType.  Please use the type defined in System.Data.SqlTypes.", pi.ParameterType.FullName));
            }

            StringBuilder definition = new StringBuilder();
            definition.AppendFormat("    @{0} ", pi.Name);

            // The SqlDbType enum name serves as the T-SQL type name; Variant is the one case that
            // needs a different spelling.
            definition.Append(parameterType == SqlDbType.Variant ? "sql_variant" : parameterType.ToString());

            if (!string.IsNullOrEmpty(parameterSize))
            {
                definition.AppendFormat(" ({0})", parameterSize);
            }

            string valueString;
            if (GetDefaultValueDefinition(pi, attribute, parameterType, out valueString))
            {
                definition.AppendFormat(" = {0}", valueString);
            }

            // ParameterInfo.IsOut is true for out parameters but not for plain ref ones, so only
            // out parameters get OUTPUT.
            if (pi.IsOut)
            {
                definition.Append(" OUTPUT");
            }

            return definition.ToString();
        }

        /// <summary>
        /// Returns MAX by default, 255 for any parameter named clientVersion, or the attribute's
        /// MaxSize when it is positive. For example, MaxSize 64 gives 64, and MaxSize 0 gives MAX.
        /// </summary>
        private static string GetStoredProcedureParameterTypeSize(ParameterInfo parameterInfo, StoredProcedureParameterAttribute attribute)
        {
            string parameterSize = "MAX";

            if (parameterInfo.Name.Equals("clientVersion"))
            {
                int clientVersionMaxLength = 255;
                parameterSize = clientVersionMaxLength.ToString();
            }
            else if ((attribute != null) && (attribute.MaxSize > 0))
            {
                parameterSize = attribute.MaxSize.ToString();
            }
            return parameterSize;
        }

        /// <summary>
        /// Decides whether a parameter gets a default and formats it. A parameter named
        /// clientVersion always defaults to NULL. Otherwise the attribute decides. Without either,
        /// by-value SqlInt16, SqlInt32, SqlInt64 and SqlDateTime parameters default to NULL. The
        /// return value tells the caller whether to append "= definition".
        /// </summary>
        private static bool GetDefaultValueDefinition(ParameterInfo parameterInfo, StoredProcedureParameterAttribute attribute, SqlDbType valueType, out string definition)
        {
            definition = string.Empty;

            object value = null;
            bool hasDefault = false;
            if (parameterInfo.Name.Equals("clientVersion"))
            {
                value = null;
                hasDefault = true;
            }
            else if (attribute != null)
            {
                value = attribute.DefaultValue;
                hasDefault = attribute.HasDefaultValue;
            }

            if (hasDefault == false)
            {
                if (parameterInfo.ParameterType == typeof(SqlInt16) ||
                    parameterInfo.ParameterType == typeof(SqlInt32) ||
                    parameterInfo.ParameterType == typeof(SqlInt64) ||
                    parameterInfo.ParameterType == typeof(SqlDateTime))
                {
                    hasDefault = true;
                    value = null;
                }
            }

            if (hasDefault)
            {
                definition = GetDefaultValueDefinition(valueType, value);
            }

            return hasDefault;
        }

        /// <summary>
        /// Null becomes NULL, and VarBinary goes through SqlHelper.BytesToHexString, which requires
        /// a byte[]. NVarChar, UniqueIdentifier and DateTime are quoted using the value's default
        /// string form. Bit and the integer types are written with ToString. Any other type yields
        /// an empty string.
        /// </summary>
        private static string GetDefaultValueDefinition(SqlDbType valueType, object value)
        {
            string definition = string.Empty;
            if (value == null)
            {
                definition = "NULL";
            }
            else if (valueType == SqlDbType.VarBinary)
            {
                definition = SqlHelper.BytesToHexString((byte[])value);
            }
            else if (valueType == SqlDbType.NVarChar || valueType == SqlDbType.UniqueIdentifier || valueType == SqlDbType.DateTime)
            {
                definition = string.Format("'{0}'", value);
            }
            else if (valueType == SqlDbType.Bit || valueType == SqlDbType.SmallInt || valueType == SqlDbType.Int || valueType == SqlDbType.BigInt)
            {
                definition = value.ToString();
            }

            return definition;
        }

        /// <summary>
        /// Stores the custom account as a database extended property, adding it when missing and
        /// updating it otherwise. It writes nothing for a null or empty account.
        /// </summary>
        private static void GenerateSetCustomExecuteAsScript(StringBuilder sql, string customExecuteAs)
        {
            if (!string.IsNullOrEmpty(customExecuteAs))
            {
                string setExecuteAs = string.Format(
                    "IF NOT EXISTS(SELECT value FROM sys.extended_properties WHERE name = '{0}') " +
                    "BEGIN EXEC sp_addextendedproperty '{0}', '{1}' END " +
                    "ELSE EXEC sp_updateextendedproperty '{0}', '{1}'", EXECUTE_AS_PROPERTY_NAME, customExecuteAs.Replace("'", "''"));

                sql.AppendLine(setExecuteAs);
                sql.AppendLine("GO");
            }
        }

        /// <summary>
        /// Generates SQL scripts for setting audit trail events in base tables.
        /// </summary>
        /// <param name="databaseType">The type of the targeted database.</param>
        /// <returns>Generated SQL scripts.</returns>
        public static string GenerateAuditTrailScripts(InternalDatabaseType databaseType)
        {
            // Reporting databases have no audit-trail tables here, so they are rejected.
            // Management databases write to the same tables with a Copy suffix, and all other
            // types use the base names.
            if (databaseType == InternalDatabaseType.Reporting)
            {
                throw new NotSupportedException();
            }
            string copyStr = (databaseType == InternalDatabaseType.Management) ? "Copy" : string.Empty;
            StringBuilder generatedScripts = new StringBuilder();
            AuditTrailEventMessage audit = null;
            Assembly currentExeAssembly = Assembly.GetExecutingAssembly();
            // The XML comes from the assembly that contains this code, not from the assembly being
            // deployed. Its resource name is that assembly's simple name plus
            // .AuditTrailEvents.xml.
            string resourceName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", currentExeAssembly.GetName().Name, "AuditTrailEvents.xml");
            using (StreamReader reader = new StreamReader(currentExeAssembly.GetManifestResourceStream(resourceName)))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AuditTrailEventMessage));
                audit = (AuditTrailEventMessage)serializer.Deserialize(reader);
            }
            if (audit != null)
            {
                // The event-group table is cleared and refilled on every run. Products,
                // categories, events, parameters and strings are upserted instead: an UPDATE, then
                // an INSERT when @@ROWCOUNT is 0.
                generatedScripts.AppendLine(string.Format("DELETE FROM [dbo].[BaseAuditEventGroup{0}];", copyStr));
                generatedScripts.AppendLine("DECLARE @CDATOOL_PRODUCT_ID smallint;");
                generatedScripts.AppendLine("DECLARE @CDATOOL_CATEGORY_ID smallint;");
                generatedScripts.AppendLine("DECLARE @CDATOOL_EVENT_ID int;");
                foreach (Product product in audit.Products)
                {
                    // Maps group ID to the product's group definition, so events can find their
                    // group. A later duplicate ID replaces the earlier one.
                    Dictionary<int, AuditEventGroup> productEventGroup = new Dictionary<int, AuditEventGroup>();
                    if (product.AuditEventGroups != null)
                    {
                        foreach (AuditEventGroup aeg in product.AuditEventGroups)
                        {
                            productEventGroup[aeg.ID] = aeg;
                        }
                    }
                    generatedScripts.AppendLine(string.Format("UPDATE [dbo].[AuditTrailProduct{0}] SET [Vendor] = '{1}', [version] = '{2}' WHERE [Name] = '{3}';",
                        copyStr, product.Vendor, product.Version, product.Name));
                    generatedScripts.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[AuditTrailProduct{0}] VALUES ('{1}', '{2}', '{3}');",
                        copyStr, product.Name, product.Vendor, product.Version));

                    // Reads the product's key back into a variable so that its category rows can
                    // refer to it. Categories do the same for events, and events for parameters
                    // and strings.
                    generatedScripts.AppendLine(string.Format("SELECT @CDATOOL_PRODUCT_ID = [ProductId] FROM [dbo].[AuditTrailProduct{0}] WHERE [Name] = '{1}';",
                        copyStr, product.Name));
                    foreach (Category category in product.Categories)
                    {
                        generatedScripts.AppendLine(string.Format("UPDATE [dbo].[AuditTrailCategory{0}] SET [Category] = '{1}' WHERE [ProductId] = @CDATOOL_PRODUCT_ID AND [CategoryID] = {2};",
                            copyStr, category.Name, category.CategoryID));
                        generatedScripts.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[AuditTrailCategory{0}] VALUES (@CDATOOL_PRODUCT_ID, {1}, '{2}');",
                            copyStr, category.CategoryID, category.Name));

                        generatedScripts.AppendLine(string.Format("SELECT @CDATOOL_CATEGORY_ID = [UniqueId] FROM [dbo].[AuditTrailCategory{0}] WHERE [ProductId] = @CDATOOL_PRODUCT_ID AND [CategoryId] = {1};",
                            copyStr, category.CategoryID));

                        foreach (EventID eventid in category.EventIDs)
                        {
                            // Null arrays become empty, so the loops below and the parameter count
                            // work. An event with no parameters gets a ParameterCount of 0.
                            if (eventid.Parameters == null)
                            {
                                eventid.Parameters = new Parameter[0];
                            }
                            if (eventid.Formats == null)
                            {
                                eventid.Formats = new Format[0];
                            }

                            int count = eventid.Parameters.Length;
                            // Result Success becomes 0 and anything else 1; AuditType Windows
                            // becomes 0 and anything else 1, both ignoring case. For example,
                            // Result failure gives 1. The event id is placeholder {4}, used in the
                            // WHERE clause.
                            generatedScripts.AppendLine(string.Format("UPDATE [dbo].[BaseAuditTrailEvent{0}] SET [Level] = {1}, [ParameterCount] = {2}, [EventName] = '{3}', [Result] = {5}, [Type] = {6}, [HasRole] = {7} WHERE [CategoryId] = @CDATOOL_CATEGORY_ID AND [EventID] = {4};",
                                copyStr, eventid.Level, count, eventid.EventName, eventid.Id,
                                string.Equals(eventid.Result, "Success", StringComparison.OrdinalIgnoreCase) ? "0" : "1",
                                string.Equals(eventid.AuditType, "Windows", StringComparison.OrdinalIgnoreCase) ? "0" : "1",
                                eventid.HasRole ? 1 : 0));
                            // VALUES are positional, so this order must match the column order of
                            // the target table.
                            generatedScripts.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[BaseAuditTrailEvent{0}] VALUES (@CDATOOL_CATEGORY_ID, {1}, {2}, {3}, '{4}', {5}, {6}, {7});",
                                copyStr, eventid.Id, eventid.Level, count, eventid.EventName,
                                string.Equals(eventid.Result, "Success", StringComparison.OrdinalIgnoreCase) ? "0" : "1",
                                string.Equals(eventid.AuditType, "Windows", StringComparison.OrdinalIgnoreCase) ? "0" : "1",
                                eventid.HasRole ? 1 : 0));

                            generatedScripts.AppendLine(string.Format("SELECT @CDATOOL_EVENT_ID = [Id] FROM [dbo].[BaseAuditTrailEvent{0}] WHERE [CategoryId] = @CDATOOL_CATEGORY_ID AND [EventID] = {1} ;",
                                copyStr, eventid.Id));

                            foreach (Parameter parameter in eventid.Parameters)
                            {
                                // A null description becomes an empty string, and quotes are
                                // doubled for the literal.
                                string desc = parameter.Description != null ? parameter.Description.Replace("'", "''") : string.Empty;
                                generatedScripts.AppendLine(string.Format("UPDATE [dbo].[AuditParameter{0}] SET [ParameterType] = {1}, [Description] = '{2}', [Name] = '{3}' WHERE [AuditEventID] = @CDATOOL_EVENT_ID AND [Parameter] = {4};",
                                    copyStr, parameter.Type, desc, parameter.Name, parameter.Id));
                                generatedScripts.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[AuditParameter{0}] VALUES (@CDATOOL_EVENT_ID, {1}, {2}, '{3}', '{4}');",
                                    copyStr, parameter.Id, parameter.Type, desc, parameter.Name));
                            }

                            foreach (Format format in eventid.Formats)
                            {
                                // One string row is written per format, keyed by event and
                                // LocaleID; message and description are quote-escaped the same
                                // way.
                                string message = format.Message != null ? format.Message.Replace("'", "''") : string.Empty;
                                string desc = format.Description != null ? format.Description.Replace("'", "''") : string.Empty;
                                generatedScripts.AppendLine(string.Format("UPDATE [dbo].[AuditEventStrings{0}] SET [FormatString] = '{1}', [ShortDescription] = '{2}' WHERE [Id] = @CDATOOL_EVENT_ID AND [LocaleID] = {3};",
                                    copyStr, message, desc, format.Locale));
                                generatedScripts.AppendLine(string.Format("IF @@ROWCOUNT = 0  INSERT INTO [dbo].[AuditEventStrings{0}] VALUES (@CDATOOL_EVENT_ID, {1}, '{2}', '{3}');",
                                    copyStr, format.Locale, message, desc));
                            }
                            // A group row is inserted only when the event's group ID is defined
                            // for the product and has a non-empty description. Unknown IDs are
                            // skipped without error.
                            foreach (EventGroup eg in eventid.EventGroups)
                            {
                                AuditEventGroup aeg = null;
                                productEventGroup.TryGetValue(eg.ID, out aeg);
                                string eventDesc = (aeg != null && aeg.Description != null) ? aeg.Description.Replace("'", "''") : string.Empty;

                                if (!string.IsNullOrEmpty(eventDesc))
                                {
                                    generatedScripts.AppendLine(string.Format("INSERT INTO [dbo].[BaseAuditEventGroup{0}] ([EventGroup], [EventGroupDescription], [Category], [EventID], [Level], [HasRole], [LocaleID], [Visible], [AuditEventType]) VALUES ('{1}', '{2}', '{3}', {4}, {5}, {6}, {7}, {8}, {9});",
                                        copyStr, aeg.Name, eventDesc, category.Name, eventid.Id,
                                        string.Equals(eventid.Result, "Success", StringComparison.OrdinalIgnoreCase) ? 0 : 1,
                                        eventid.HasRole ? "1" : "0", aeg.LocaleID, eg.Visible ? 1 : 0,
                                        string.Equals(eventid.AuditType, "Windows", StringComparison.OrdinalIgnoreCase) ? 0 : 1));
                                }
                            }
                        }
                    }
                }
            }
            // If deserialization returns null, the result is an empty string.
            return generatedScripts.ToString();
        }

        #endregion

    }
}
