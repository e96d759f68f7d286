/*
 * Builds T-SQL deployment scripts as plain text for a SQL Server database that hosts a CLR
 * assembly; it runs none of them. Each public Generate…Script method starts its own StringBuilder
 * and hands it to private helpers that append in a fixed order. The order is: the assembly as a
 * hex binary literal, then tables, indexes and full-text indexes read from attributes on the
 * assembly's types, then CLR procedure or function wrappers, grants, a trustworthy-reset
 * procedure, and, optionally, catalogue rows from an embedded XML resource. "GO" lines split the
 * output into batches, so whoever runs it must split on them and run the batches in order. The
 * assembly name is built once per call by GetAssemblyName, and CREATE ASSEMBLY, EXTERNAL NAME and
 * the upgrade's old-assembly drop all use it, so they always agree.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Data.SqlTypes;
using System.Data;
using System.IO;
using System.Text;
using System.Security;
using System.Reflection;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Globalization;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Every member is static and the only fields are constants, so the class keeps no state
    /// between calls; each public method builds its script only from its arguments, the reflected
    /// types and the embedded resource.
    /// </summary>
    public class SqlScript
    {
        /// <summary>
        /// Name of the T-SQL procedure built by GenerateResetTrustworthyStoredProcedureScript; the
        /// same constant feeds its existence check, its CREATE or ALTER, and its GRANT, so the
        /// three always refer to one object.
        /// </summary>
        private const string RESET_TRUSTWORTHY_STORED_PROCEDURE_NAME = "ResetTrustworthy";
        /// <summary>
        /// Prefix of a T-SQL binary literal; with no bytes appended, a null or empty array becomes
        /// "0x", an empty binary value.
        /// </summary>
        private const string EMPTY_BINARY_STRING = "0x";
        /// <summary>
        /// Writes each byte as two uppercase hex digits after the prefix, using the invariant
        /// culture so the output does not vary with the machine's settings; for example the bytes
        /// {10, 255} become "0x0AFF". The whole assembly file goes through here, so the literal
        /// holds two characters per byte of the file.
        /// </summary>
        private static string GetSqlBinaryString(byte[] bytes)
        {
            var sqlBinaryString = new StringBuilder(EMPTY_BINARY_STRING);
            if (bytes != null)
            {
                foreach (var b in bytes)
                {
                    sqlBinaryString.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
            }
            return sqlBinaryString.ToString();
        }

        /// <summary>
        /// Doubles every closing bracket so the name stays inside its [ ] delimiters, e.g. "a]b"
        /// becomes "a]]b"; null passes through as null. It is applied to the database name in the
        /// trustworthy scripts.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles every single quote so the value stays inside a '…' literal, e.g. "it's" becomes
        /// "it''s"; null passes through as null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Shortest form, used by setup and the procedure-only script: it emits a plain CREATE
        /// ASSEMBLY and then the version-writing batch.
        /// </summary>
        static void GenerateAssemblyScript(StringBuilder sql, Assembly assembly, Stream assemblyStream, string assemblyName)
        {
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName, false);
        }

        /// <summary>
        /// Middle form that leaves isForUpgrade false, so the version-writing batch is still
        /// appended after the assembly.
        /// </summary>
        static void GenerateAssemblyScript(StringBuilder sql, Assembly assembly, Stream assemblyStream, string assemblyName, bool alterIfExists)
        {
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName, alterIfExists, false);
        }

        /// <summary>
        /// Emits the batch that puts the assembly bytes into the database. With alterIfExists it
        /// wraps CREATE in an IF/ELSE so an existing assembly is altered instead. With isForUpgrade
        /// it leaves out the version write, which GenerateUpgradeDatabaseScript appends itself at
        /// the very end.
        /// </summary>
        static void GenerateAssemblyScript(StringBuilder sql, Assembly assembly, Stream assemblyStream, string assemblyName, bool alterIfExists, bool isForUpgrade)
        {
            // Check for external access.  The default is SAFE access, which is enough for us. Thus we're only checking if
            // there's external access.
            var assemblyAccessSetting = string.Empty;
            // Only the first type named AssemblyAccessType, in any letter case, is examined, and
            // the loop stops there. If that type has no public static EXTERNAL_ACCESS field, or
            // the field is false, the WITH clause stays empty and the server's default permission
            // set applies.
            foreach (var type in assembly.GetTypes())
            {
                if (type.Name.Equals("AssemblyAccessType", StringComparison.InvariantCultureIgnoreCase))
                {
                    var field = type.GetField("EXTERNAL_ACCESS", BindingFlags.Static | BindingFlags.Public);
                    // The field's value is cast to bool, so a field of any other type throws
                    // InvalidCastException here.
                    if ((field != null) && ((bool)field.GetValue(null)))
                    {
                        assemblyAccessSetting = "WITH PERMISSION_SET = EXTERNAL_ACCESS";
                    }
                    break;
                }
            }

            // The buffer is sized from Length and the position is reset to 0 before reading. The
            // stream must therefore be seekable, and a stream that was already read from still
            // yields the file from its first byte.
            var assemblyBytes = new byte[assemblyStream.Length];
            assemblyStream.Position = 0;
            assemblyStream.Read(assemblyBytes, 0, assemblyBytes.Length);

            // The whole file becomes one literal, and the same string is reused for both the ALTER
            // and the CREATE branches below.
            var assemblyBinaryCode = GetSqlBinaryString(assemblyBytes);

            sql.AppendLine("");
            // Alter path. If an assembly with this name exists, it is replaced only when its
            // stored MvID differs from this build's module version id. Any files attached earlier,
            // such as the .pdb added by GenerateAssemblySymbolScript, are dropped first inside
            // TRY/CATCH, and the empty CATCH discards any error from that step. If the assembly
            // does not exist, the ELSE opened here leads to the CREATE below.
            if (alterIfExists)
            {
                sql.AppendFormat("IF EXISTS(SELECT name FROM sys.assemblies WHERE name = '{0}')", assemblyName);
                sql.AppendLine();
                sql.AppendLine("BEGIN");

                // A module version id is a GUID that changes with every compilation, so an equal
                // value means the same binary is already loaded and the ALTER is skipped. ISNULL
                // turns a missing property into '' so that it compares unequal.
                Guid id = assembly.ManifestModule.ModuleVersionId;
                var version = id.ToString();
                sql.AppendFormat("IF CAST(ISNULL(ASSEMBLYPROPERTY('{0}' , 'MvID'), '') AS VARCHAR(MAX)) <> '{1}'", assemblyName, version);
                sql.AppendLine("BEGIN");
                sql.AppendLine("BEGIN TRY");
                sql.Append("ALTER ASSEMBLY ").AppendLine("[" + assemblyName + "]");
                sql.AppendLine("DROP FILE ALL");
                sql.AppendLine("END TRY");
                sql.AppendLine("BEGIN CATCH");
                sql.AppendLine("END CATCH");
                sql.Append("ALTER ASSEMBLY ").AppendLine("[" + assemblyName + "]");
                sql.AppendLine("FROM");
                sql.AppendLine(assemblyBinaryCode);
                sql.AppendLine("END");
                sql.AppendLine("END");
                // This ELSE BEGIN is closed by the "END" appended after the CREATE, so in the
                // alter path CREATE ASSEMBLY runs only when the IF EXISTS test failed.
                sql.AppendLine("ELSE");
                sql.AppendLine("BEGIN");
            }

            // Recreate assembly
            sql.Append("CREATE ASSEMBLY ");
            // The assembly is always owned by dbo. The access clause goes after the binary
            // literal, and an empty clause just leaves a blank line.
            sql.AppendLine("[" + assemblyName + "]");
            sql.AppendLine("AUTHORIZATION [dbo]");
            sql.AppendLine("FROM ");
            sql.AppendLine(assemblyBinaryCode);
            sql.AppendLine(assemblyAccessSetting);

            // Closes the ELSE block opened above, and only when that block was opened; a literal
            // CRLF is appended here in place of AppendLine.
            sql.Append(alterIfExists ? "END\r\n" : string.Empty);

            // Ending the batch here means later batches, which create procedures with EXTERNAL
            // NAME, run only after the assembly exists.
            sql.AppendLine("GO");

            // Setup and the procedure-only script record the version right after the assembly. The
            // upgrade path skips it here and writes it after the older assembly has been dropped.
            if (!isForUpgrade)
            {
                sql.AppendLine(DatabaseVersion.GenerateWriteDatabaseVersionSql(assembly, assemblyName));
                sql.AppendLine("GO");
            }
            
        }

        /// <summary>
        /// Writes one CREATE TABLE for a type marked with TableAttribute, unless SuppressCreation
        /// is set; other types add nothing. Columns come from public fields carrying
        /// ColumnAttribute, in reflection order. Constraint and index column lists are attribute
        /// integers that are turned into names through the type's public static int constants: a
        /// constant whose value is 2 names column number 2. Each column line ends with a comma so
        /// the constraint clauses can follow.
        /// </summary>
        static void GenerateTableScript(StringBuilder sql, Type type)
        {
            var tableAttribute = Attribute.GetCustomAttribute(type, typeof(TableAttribute), false) as TableAttribute;
            if (tableAttribute != null && !tableAttribute.SuppressCreation)
            {
                sql.Append("CREATE TABLE ");
                sql.AppendLine(tableAttribute.Name);
                sql.AppendLine("(");

                foreach (var field in type.GetFields())
                {
                    var columnAttribute = Attribute.GetCustomAttribute(field, typeof(ColumnAttribute), false) as ColumnAttribute;
                    if (columnAttribute != null)
                    {
                        // Example: a field Name with type NVarChar, MaxLength 256 and not nullable
                        // gives "    [Name] [NVarChar](256) NOT NULL". The SQL type is the enum
                        // name in brackets, except that Variant is written as sql_variant because
                        // the enum name is not a SQL type.
                        sql.Append("    [" + field.Name + "]");
                        sql.Append(" ");
                        if (columnAttribute.Type == SqlDbType.Variant)
                        {
                            sql.Append("[" + "sql_variant" + "]");
                        }
                        else
                        {
                            sql.Append("[" + columnAttribute.Type + "]");
                        }
                        if (columnAttribute.MaxLength != null)
                        {
                            // A MaxLength of -1 means MAX, so -1 gives "(MAX)" and 50 gives
                            // "(50)"; a null MaxLength adds no length at all.
                            sql.AppendFormat("({0})", (columnAttribute.MaxLength == -1 && columnAttribute.MaxLength != null) ? "MAX" : columnAttribute.MaxLength.ToString());
                        }
                        sql.Append(" ");
                        // Identity always seeds at 1 and steps by 1. An identity column also gets
                        // no DEFAULT, because the default branch below runs only for columns that
                        // are neither foreign keys nor identities.
                        sql.Append(columnAttribute.IsIdentity ? "IDENTITY(1,1) " : "");
                        sql.Append(columnAttribute.IsNullable ? "NULL" : "NOT NULL");

                        // ForeignTable must be a type that also carries TableAttribute, otherwise
                        // no constraint is written. Its public static int constants are mapped
                        // from value to name, and ForeignKey chooses the referenced column. For
                        // example, table Events, field UserId, foreign table Users and key 0
                        // mapped to "Id" give "CONSTRAINT [FK_Events_UserId] FOREIGN KEY([UserId])
                        // REFERENCES [Users]([Id])". A key with no matching constant throws
                        // KeyNotFoundException.
                        if (columnAttribute.ForeignTable != null)
                        {
                            var fkTableAttribute = Attribute.GetCustomAttribute(columnAttribute.ForeignTable, typeof(TableAttribute), false) as TableAttribute;
                            if (fkTableAttribute != null)
                            {
                                var foreignFields = new Dictionary<int, string>();
                                foreach (var fkField in columnAttribute.ForeignTable.GetFields(BindingFlags.Static | BindingFlags.Public))
                                {
                                    // GetRawConstantValue works only on const fields, and the cast
                                    // needs an int. Every public static field of a type used this
                                    // way must therefore be an int constant, and if two constants
                                    // share a value the later one wins.
                                    foreignFields[(int)fkField.GetRawConstantValue()] = fkField.Name;
                                }
                                sql.Append(string.Format(" CONSTRAINT [FK_{0}_{1}] FOREIGN KEY([{1}]) REFERENCES [{2}]([{3}])", tableAttribute.Name, field.Name, fkTableAttribute.Name, foreignFields[columnAttribute.ForeignKey]));
                                if (columnAttribute.FkDeleteAction)
                                {
                                    sql.Append(" ON DELETE CASCADE ");
                                }
                            }
                        }
                        else if (!columnAttribute.IsIdentity)
                        {
                            var defValue = (string)null;
                            if (columnAttribute.DefaultValue != null)
                            {
                                defValue = columnAttribute.DefaultValue;
                                if (columnAttribute.IsDefaultQuoted)
                                {
                                    sql.Append(" DEFAULT '" + defValue + "'");
                                }
                                else
                                {
                                    sql.Append(" DEFAULT " + defValue);
                                }
                            }
                        }
                        sql.AppendLine(",");
                    }
                }

                // The unique constraint is named UK_ plus the table name, so a table can have only
                // one. Its columns are listed in the order the attribute gives them, resolved
                // through the same constant-to-name map as the foreign keys.
                var uniqueConstraintAttribute = Attribute.GetCustomAttribute(type, typeof(UniqueConstraintAttribute), false) as UniqueConstraintAttribute;
                if (uniqueConstraintAttribute != null)
                {
                    sql.Append("    CONSTRAINT [UK_");
                    sql.Append(tableAttribute.Name);
                    sql.AppendLine("] UNIQUE NONCLUSTERED");
                    sql.AppendLine("    (");
                    var ukFields = new Dictionary<int, string>();
                    foreach (var ukField in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    {
                        ukFields[(int)ukField.GetRawConstantValue()] = ukField.Name;
                    }
                    bool isKeyColumnFirst = true;
                    foreach (var column in uniqueConstraintAttribute.Columns)
                    {
                        if (isKeyColumnFirst)
                        {
                            isKeyColumnFirst = false;
                        }
                        else
                        {
                            sql.AppendLine(",");
                        }
                        sql.Append("        [" + ukFields[column] + "]");
                    }
                    sql.AppendLine("");
                    sql.AppendLine("    )");
                }

                var primaryConstraintAttribute = Attribute.GetCustomAttribute(type, typeof(PrimaryConstraintAttribute), false) as PrimaryConstraintAttribute;
                if (primaryConstraintAttribute != null)
                {
                    // The unique block ends without a comma, so a primary key that follows it
                    // starts with one. Without a unique constraint the primary key begins directly
                    // after the last column's trailing comma.
                    if (uniqueConstraintAttribute != null)
                    {
                        sql.Append("    ,CONSTRAINT [PK_");
                    }
                    else
                    {
                        sql.Append("    CONSTRAINT [PK_");
                    }
                    sql.Append(tableAttribute.Name);
                    sql.AppendLine("] PRIMARY KEY CLUSTERED");
                    sql.AppendLine("    (");
                    // The map is rebuilt from the same public static constants. The primary key is
                    // always clustered and is named PK_ plus the table name, and the full-text
                    // step below looks it up by that name.
                    var pkFields = new Dictionary<int, string>();
                    foreach (var pkField in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    {
                        pkFields[(int)pkField.GetRawConstantValue()] = pkField.Name;
                    }
                    bool isKeyColumnFirst = true;
                    foreach (var column in primaryConstraintAttribute.Columns)
                    {
                        if (isKeyColumnFirst)
                        {
                            isKeyColumnFirst = false;
                        }
                        else
                        {
                            sql.AppendLine(",");
                        }
                        sql.Append("        [" + pkFields[column] + "]");
                    }
                    sql.AppendLine("");
                    sql.AppendLine("    )");
                }
                // Closing the table and ending the batch makes the table exist before any of the
                // index statements that follow, each of which runs in its own batch.
                sql.AppendLine(")");
                sql.AppendLine("");
                sql.AppendLine("GO");
                sql.AppendLine("");

                // Indexes
                var indexAttributes = Attribute.GetCustomAttributes(type, typeof(IndexAttribute), false) as IndexAttribute[];
                if (indexAttributes != null)
                {
                    var indexFields = new Dictionary<int, string>();
                    foreach (var indexField in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    {
                        indexFields[(int)indexField.GetRawConstantValue()] = indexField.Name;
                    }

                    foreach (var indexAttribute in indexAttributes)
                    {
                        // Index attributes with no key columns are skipped. The name joins the
                        // table and column names: table Events with columns Time and UserId gives
                        // "CREATE INDEX [IX_Events_Time_UserId] ON [Events] ([Time], [UserId])".
                        // Two index attributes with the same key columns would therefore produce
                        // the same index name.
                        if (indexAttribute.Columns.Count > 0)
                        {
                            var tableName = tableAttribute.Name;

                            var columns = new List<string>();
                            foreach (var column in indexAttribute.Columns)
                            {
                                columns.Add(indexFields[column]);
                            }

                            var includedColumns = new List<string>();
                            foreach (var column in indexAttribute.IncludedColumns)
                            {
                                includedColumns.Add(indexFields[column]);
                            }

                            var indexName = string.Format(CultureInfo.InvariantCulture, "IX_{0}_{1}",
                                tableName, string.Join("_", columns.ToArray()));
                            var columnsText = "[" + string.Join("], [", columns.ToArray()) + "]";
                            // Included columns go in an INCLUDE clause only when the attribute
                            // lists some, resolved through the same constant map as the key
                            // columns.
                            if (includedColumns.Count == 0)
                            {
                                sql.AppendLine(
                                    string.Format(CultureInfo.InvariantCulture, "CREATE INDEX [{0}] ON [{1}] ({2})",
                                        indexName, tableName, columnsText));
                            }
                            else
                            {
                                var includedColumnsText = "[" + string.Join("], [", includedColumns.ToArray()) + "]";
                                sql.AppendLine(
                                    string.Format(CultureInfo.InvariantCulture,
                                        "CREATE INDEX [{0}] ON [{1}] ({2}) INCLUDE ({3})",
                                        indexName, tableName, columnsText, includedColumnsText));
                            }
                            sql.AppendLine("GO");
                            sql.AppendLine();
                        }
                    }
                }

                // Unique Index
                var uniqueIndexAttributes = Attribute.GetCustomAttributes(type, typeof(UniqueIndexAttribute), false) as UniqueIndexAttribute[];
                if (uniqueIndexAttributes != null)
                {
                    var indexFields = new Dictionary<int, string>();
                    foreach (var indexField in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                    {
                        indexFields[(int)indexField.GetRawConstantValue()] = indexField.Name;
                    }

                    foreach (var indexAttribute in uniqueIndexAttributes)
                    {
                        if (indexAttribute.Columns.Count > 0)
                        {
                            var tableName = tableAttribute.Name;

                            var columns = new List<string>();
                            foreach (var column in indexAttribute.Columns)
                            {
                                columns.Add(indexFields[column]);
                            }

                            var includedColumns = new List<string>();
                            foreach (var column in indexAttribute.IncludedColumns)
                            {
                                includedColumns.Add(indexFields[column]);
                            }

                            var indexName = string.Format(CultureInfo.InvariantCulture, "UX_{0}_{1}",
                                tableName, string.Join("_", columns.ToArray()));
                            var columnsText = "[" + string.Join("], [", columns.ToArray()) + "]";
                            if (includedColumns.Count == 0)
                            {
                                sql.AppendLine(
                                    string.Format(CultureInfo.InvariantCulture,
                                        "CREATE UNIQUE NONCLUSTERED INDEX [{0}] ON [{1}] ({2})",
                                        indexName, tableName, columnsText));
                            }
                            else
                            {
                                var includedColumnsText = "[" + string.Join("], [", includedColumns.ToArray()) + "]";
                                sql.AppendLine(
                                    string.Format(CultureInfo.InvariantCulture,
                                        "CREATE UNIQUE NONCLUSTERED INDEX [{0}] ON [{1}] ({2}) INCLUDE ({3})",
                                        indexName, tableName, columnsText, includedColumnsText));
                            }

                            // The option is appended on the next line, still before GO, so it
                            // belongs to the same CREATE statement. With IGNORE_DUP_KEY ON, SQL
                            // Server discards a row with a duplicate key and raises a warning in
                            // place of an error.
                            if (indexAttribute.IgnoreDuplicateKey)
                            {
                                sql.AppendLine(" WITH (IGNORE_DUP_KEY = ON)");
                            }

                            sql.AppendLine("GO");
                            sql.AppendLine();
                        }
                    }
                }

                // Full-text catalog
                var fullTextColumnAttribute = Attribute.GetCustomAttribute(type, typeof(FullTextColumnAttribute), false) as FullTextColumnAttribute;
                if (fullTextColumnAttribute != null)
                {
                    // Name of index that uniquely identifies the rows (PK or UK)
                    string fullTextAttributeKeyIndexName = String.Empty;

                    if (primaryConstraintAttribute != null && primaryConstraintAttribute.Columns.Count == 1)
                    {
                        // table has primary key with single column
                        fullTextAttributeKeyIndexName = string.Format(CultureInfo.CurrentCulture, "[PK_{0}]", tableAttribute.Name);
                    }
                    else if (uniqueConstraintAttribute != null && uniqueConstraintAttribute.Columns.Count == 1)
                    {
                        // table has unique key with single column
                        fullTextAttributeKeyIndexName = string.Format(CultureInfo.CurrentCulture, "[UK_{0}]", tableAttribute.Name);
                    }
                    // The constraint names used here match those written into CREATE TABLE above,
                    // since both are built from the same PK_ or UK_ prefix and table name.
                    if (!string.IsNullOrEmpty(fullTextAttributeKeyIndexName)) // Found unique index
                    {
                        sql.Append("CREATE FULLTEXT INDEX ON ");
                        sql.Append(tableAttribute.Name);
                        sql.Append("(");

                        List<string> ftIndexColumns = new List<string>();
                        var ftIndexFields = new Dictionary<int, string>();
                        foreach (var ftIndexField in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                        {
                            ftIndexFields[(int)ftIndexField.GetRawConstantValue()] = ftIndexField.Name;
                        }

                        // Full-text columns are resolved through the same constant-to-name map,
                        // bracketed, and joined with commas, in the attribute's order.
                        foreach (var column in fullTextColumnAttribute.Columns)
                        {
                            ftIndexColumns.Add(string.Format(CultureInfo.CurrentCulture, "[{0}]", ftIndexFields[column]));
                        }
                        sql.Append(string.Join(",", ftIndexColumns.ToArray()));

                        sql.Append(") KEY INDEX ");
                        sql.Append(fullTextAttributeKeyIndexName);
                        sql.AppendLine(" WITH CHANGE_TRACKING AUTO "); // Use SQL Server default schedule
                        sql.AppendLine("");
                        sql.AppendLine("GO");
                        sql.AppendLine("");
                    }
                }
            }
        }

        /// <summary>
        /// Drop-and-create form, used by setup and the procedure-only script.
        /// </summary>
        static void GenerateStoredProcedureScript(StringBuilder sql, Type type, string assemblyName, string customExecuteAs)
        {
            GenerateStoredProcedureScript(sql, type, assemblyName, false, customExecuteAs);
        }

        /// <summary>
        /// For each type that IsStoredProcedureType accepts, every public static method carrying
        /// StoredProcedureAttribute, and not marked DoNotRegister, becomes a CLR procedure or
        /// function. The SQL object takes the type's name. The method name appears only in EXTERNAL
        /// NAME, so every registered method of one type targets the same object name.
        /// </summary>
        static void GenerateStoredProcedureScript(StringBuilder sql, Type type, string assemblyName, bool alterIfExists, string customExecuteAs)
        {
            if (IsStoredProcedureType(type))
            {
                foreach (var mi in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    var attribute = Attribute.GetCustomAttribute(mi, typeof(StoredProcedureAttribute)) as StoredProcedureAttribute;
                    if (attribute != null)
                    {
                        var asFunction = attribute.AsFunction;
                        if (false == attribute.DoNotRegister)
                        {
                            // Generate store procedure definition
                            var definition = string.Empty;
                            if (asFunction)
                            {
                                definition = GenerateFunctionDefinitionScript(type, assemblyName, mi, attribute, customExecuteAs);
                            }
                            else
                            {
                                definition = GenerateStoreProcedureDefinitionScript(type, assemblyName, mi, attribute, customExecuteAs);
                            }

                            // This IF is shared by both modes. xtype FS is a CLR scalar function
                            // and PC is a CLR stored procedure, so the type test matches what the
                            // branch is about to drop or alter.
                            sql.AppendLine(string.Format("if exists(select 1 from sysobjects where id=object_id('[dbo].{0}') and xtype='{1}')", type.Name, asFunction ? "FS" : "PC"));
                            // CREATE and ALTER PROCEDURE must be the first statement in a batch
                            // and cannot sit inside an IF. Both are therefore run through
                            // sp_executesql, with the definition's quotes doubled so that it
                            // survives inside the N'…' literal. This keeps the whole upgrade step
                            // in a single batch.
                            if (alterIfExists) //first check if the procedure exist, if so, alter, otherwise create
                            {
                                var safeDefinition = definition.Replace("'", "''");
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
                                sql.AppendLine(safeDefinition);
                                sql.AppendLine("'");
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
                                sql.AppendLine(safeDefinition);
                                sql.AppendLine("'");
                                sql.AppendLine("END");
                            }
                            else//first drop it if it exists, the create it
                            {
                                // Drop mode deletes the existing object inside the IF, then uses
                                // GO so that the following CREATE starts its own batch. The
                                // definition is appended raw because it is not inside a literal.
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

                            // Grant Execute permission
                            var executeByRoles = GetExecuteByRoles(attribute);
                            if (executeByRoles.Length > 0)
                            {
                                for (int i = 0; i < executeByRoles.Length; i++)
                                {
                                    executeByRoles[i] = "[" + executeByRoles[i] + "]";
                                }
                                var executeBy = string.Join(",", executeByRoles);
                                sql.Append("GRANT EXECUTE ON [dbo].");
                                sql.Append(type.Name);
                                sql.Append(" TO ");
                                sql.AppendLine(executeBy);
                                sql.AppendLine(" GO");
                            }
                            sql.AppendLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Emits procedure ResetTrustworthy, which runs as its owner and turns TRUSTWORTHY off and
        /// then on again for the given database. It uses the same alter-or-drop pattern as the CLR
        /// procedures, but checks xtype P, a T-SQL procedure. EXECUTE permission goes to one fixed
        /// set of roles chosen by databaseType.
        /// </summary>
        private static void GenerateResetTrustworthyStoredProcedureScript(StringBuilder sql, string databaseName, InternalDatabaseType databaseType, bool alterIfExists)
        {
            string procName = RESET_TRUSTWORTHY_STORED_PROCEDURE_NAME;

            //Definition
            StringBuilder spDef = new StringBuilder();
            spDef.Append("WITH EXECUTE AS OWNER ");
            spDef.AppendLine("AS");
            spDef.AppendLine("BEGIN");
            spDef.AppendLine(string.Format("ALTER DATABASE [{0}] SET trustworthy OFF", EscapeIdentifier(databaseName)));
            spDef.AppendLine(string.Format("ALTER DATABASE [{0}] SET trustworthy ON", EscapeIdentifier(databaseName)));
            spDef.AppendLine("END");
            string storeprocudure = spDef.ToString();
            // The quote-doubled copy is used only inside sp_executesql in the alter path; the drop
            // path appends the original text directly after CREATE.
            string safeDef = storeprocudure.Replace("'", "''");
            sql.AppendLine(" ");
            sql.AppendLine(string.Format("if exists(select 1 from sysobjects where id=object_id('[dbo].{0}') and xtype='{1}')", procName, "P"));
            if (alterIfExists) //first check if the procedure exist, if so, alter it, otherwise create 
            {
                sql.AppendLine("BEGIN");
                sql.AppendLine("EXECUTE sp_executesql N'");
                sql.Append("ALTER PROCEDURE [dbo].");
                sql.AppendLine(procName);
                sql.AppendLine(safeDef);
                sql.AppendLine("'");
                sql.AppendLine("END");
                sql.AppendLine("ELSE");
                sql.AppendLine("BEGIN");
                sql.AppendLine("EXECUTE sp_executesql N'");
                sql.Append("CREATE PROCEDURE [dbo].");
                sql.AppendLine(procName);
                sql.AppendLine(safeDef);
                sql.AppendLine("'");
                sql.AppendLine("END");
            }
            else //first drop it if it exists 
            {
                sql.AppendLine("BEGIN");
                sql.Append("Drop Procedure [dbo].");
                sql.AppendLine(procName);
                sql.AppendLine("END");
                sql.AppendLine("GO");
                sql.Append("CREATE PROCEDURE [dbo].");
                sql.AppendLine(procName);
                sql.AppendLine(storeprocudure);
            }
            sql.AppendLine("GO");
            // Grant Execute permission
            sql.Append("GRANT EXECUTE ON [dbo].");
            sql.Append(procName);
            sql.Append(" TO ");
          
            // Only grant it to the account used to deploy the database
            if (databaseType == InternalDatabaseType.Audit)
            {
                sql.AppendLine("[user]");
            }
            else if (databaseType == InternalDatabaseType.Reporting)
            {
                sql.AppendLine("[reportingengine]");
            }
            else
            {
                sql.AppendLine("[collector],[managementdb],[setup_user]");
            }
            sql.AppendLine(" GO");
            sql.AppendLine();
        }


        /// <summary>
        /// Resolves the LocalSystem SID to its account name on this machine instead of using a
        /// fixed string, so a localized account name is still matched. It then adds that login to
        /// sysadmin only if IS_SRVROLEMEMBER does not report it as a member. No GO follows, so
        /// these lines share a batch with whatever comes next.
        /// </summary>
        static void GenerateAddLocalSystemSidToSysAdminRole(StringBuilder sql)
        {
            string localSystemAccount = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)).ToString();
            sql.AppendLine("IF IS_SRVROLEMEMBER('sysadmin', N'" + localSystemAccount + "') <> 1");
            sql.AppendLine("BEGIN");
            sql.AppendLine("EXEC sp_addsrvrolemember @loginame = N'" + localSystemAccount + "', @rolename = N'sysadmin'");
            sql.AppendLine("END");
        }

        /// <summary>
        /// Builds the text that follows "CREATE FUNCTION [dbo].Name". Parameters are placed in
        /// parentheses, one per line, followed by RETURNS with the attribute's ReturnType. An
        /// optional EXECUTE AS comes next, and finally EXTERNAL NAME [assembly].[type full
        /// name].[method]. An empty ReturnType throws, naming the type.
        /// </summary>
        static string GenerateFunctionDefinitionScript(Type type, string assemblyName, MethodInfo mi, StoredProcedureAttribute attr, string customExecuteAs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('(');

            bool isFirst = true;
            foreach (var pi in mi.GetParameters())
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine(",");
                }
                sb.Append(GenerateStoredProcedureParameterDefinitionScript(pi));
            }
            // The closing line break is added only when there are parameters, so a method without
            // parameters gives "()".
            if (mi.GetParameters().Length > 0)
            {
                sb.AppendLine();
            }
            sb.Append(')');
            if (string.IsNullOrEmpty(attr.ReturnType))
            {
                throw new Exception(string.Format("Function {0} has no return value defined.", type.Name));
            }

            sb.Append(" RETURNS ");
            sb.Append(attr.ReturnType);

            // A non-empty customExecuteAs takes priority over the attribute's ExecuteAs and is
            // written as a quoted literal with its quotes doubled. Otherwise the attribute's value
            // is turned into a SecurityIdentifier and translated to an account name, unless it is
            // None.
            if (!string.IsNullOrEmpty(customExecuteAs))
            {
                sb.Append(" WITH EXECUTE AS ");
                sb.AppendLine("'" + EscapeLiteral(customExecuteAs) + "'");
            }
            else if (attr.ExecuteAs != ExecuteAsType.None)
            {
                sb.Append(" WITH EXECUTE AS ");
                string account = new SecurityIdentifier(attr.ExecuteAs, null).Translate(typeof(NTAccount)).ToString();
                sb.AppendLine("'" + account + "'");
            }

            sb.AppendLine("AS");
            sb.AppendFormat("EXTERNAL NAME [{0}].[{1}].[{2}];", assemblyName, type.FullName, mi.Name);
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Same layout as the function builder, but with no parentheses around the parameters and
        /// no RETURNS clause. WITH EXECUTE AS starts a new line because a procedure's parameter
        /// list ends with a line break.
        /// </summary>
        static string GenerateStoreProcedureDefinitionScript(Type type, string assemblyName, MethodInfo mi, StoredProcedureAttribute attr, string customExecuteAs)
        {
            StringBuilder sb = new StringBuilder();

            bool isFirst = true;
            foreach (var pi in mi.GetParameters())
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine(",");
                }
                sb.Append(GenerateStoredProcedureParameterDefinitionScript(pi));
            }
            if (mi.GetParameters().Length > 0)
            {
                sb.AppendLine();
            }

            if (!string.IsNullOrEmpty(customExecuteAs))
            {
                sb.Append("WITH EXECUTE AS ");
                sb.AppendLine("'" + EscapeLiteral(customExecuteAs) + "'");
            }
            else if (attr.ExecuteAs != ExecuteAsType.None)
            {
                sb.Append("WITH EXECUTE AS ");
                string account = new SecurityIdentifier(attr.ExecuteAs, null).Translate(typeof(NTAccount)).ToString();
                sb.AppendLine("'" + account + "'");
            }

            sb.AppendLine("AS");
            sb.AppendFormat("EXTERNAL NAME [{0}].[{1}].[{2}];", assemblyName, type.FullName, mi.Name);
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Upgrade-time schema change. For each sized Char, NChar, VarChar, NVarChar, Binary or
        /// VarBinary column, it writes an ALTER COLUMN that runs only when INFORMATION_SCHEMA
        /// reports a smaller CHARACTER_MAXIMUM_LENGTH. For example, MaxLength 512 against a current
        /// 256 gives "ALTER COLUMN [Field] NVarChar(512) NOT NULL", while a current 1024 leaves the
        /// column alone. It adds no columns or constraints, ignores SuppressCreation, and appends
        /// GO for every table type, even when no ALTER was written.
        /// </summary>
        static void GenerateAlterTableScript(StringBuilder sql, Type type)
        {
            var tableAttribute = Attribute.GetCustomAttribute(type, typeof(TableAttribute), false) as TableAttribute;
            if (tableAttribute != null)
            {
                foreach (var field in type.GetFields())
                {
                    var columnAttribute = Attribute.GetCustomAttribute(field, typeof(ColumnAttribute), false) as ColumnAttribute;
                    if (columnAttribute != null)
                    {
                        // Taken together with the null check inside, only columns with a fixed
                        // length (not null and not -1) reach the type test; MAX and unsized
                        // columns are never altered here.
                        if (columnAttribute.MaxLength != -1 || columnAttribute.MaxLength == null)
                        {
                            if (columnAttribute.MaxLength != null)
                            {
                                if (columnAttribute.Type == SqlDbType.Char ||
                                    columnAttribute.Type == SqlDbType.NChar ||
                                    columnAttribute.Type == SqlDbType.VarChar ||
                                    columnAttribute.Type == SqlDbType.NVarChar ||
                                    columnAttribute.Type == SqlDbType.Binary ||
                                    columnAttribute.Type == SqlDbType.VarBinary)
                                {
                                    sql.AppendLine("IF EXISTS(");
                                    sql.AppendLine(string.Format("SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='{0}' AND COLUMN_NAME='{1}' AND CHARACTER_MAXIMUM_LENGTH<{2})", tableAttribute.Name, field.Name, columnAttribute.MaxLength));
                                    sql.AppendLine("BEGIN");
                                    sql.AppendLine(string.Format("ALTER TABLE [{0}]", tableAttribute.Name));
                                    sql.AppendLine(string.Format("ALTER COLUMN [{0}] {1}({2}) {3}", field.Name, columnAttribute.Type, columnAttribute.MaxLength, columnAttribute.IsNullable ? "NULL" : "NOT NULL"));
                                    sql.AppendLine("END");
                                }
                            }
                        }
                    }
                }

                sql.AppendLine("");
                sql.AppendLine("GO");
                sql.AppendLine("");
            }
        }

        /// <summary>
        /// Full install, in this order. First the LocalSystem sysadmin step, only when
        /// customExecuteAs is null. Then the assembly and its version record. Then, for each type
        /// in GetTypes order, its table and then its procedures. After that the service-account
        /// property, the catalogue rows if requested, and finally the reset procedure in
        /// drop-and-create mode. databaseName is used only by that reset procedure.
        /// </summary>
        public static string GenerateSetupDatabaseScript(Assembly assembly, Stream assemblyStream, string databaseName, InternalDatabaseType databaseType, bool populateTables, string customExecuteAs)
        {
            var sql = new StringBuilder();
            var assemblyName = GetAssemblyName(assembly);

            // Add local system account as the sysadmin first, otherwise, the following scripts won't succeeded since they are executed as NT AUTHORITY/SYSTEM.
            if (customExecuteAs == null)
            {
                GenerateAddLocalSystemSidToSysAdminRole(sql);
            }

            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName);
            foreach (var type in assembly.GetTypes())
            {
                GenerateTableScript(sql, type);
                GenerateStoredProcedureScript(sql, type, assemblyName, customExecuteAs);
            }
            GenerateSetCustomExecuteAsScript(sql, customExecuteAs);

            // The catalogue rows throw NotSupportedException for a Reporting database, so setup
            // with populateTables set cannot be used for that type.
            if (populateTables)
            {
                // Add Audit trail info
                sql.Append(GenerateAuditTrailScripts(databaseType));
            }

            GenerateResetTrustworthyStoredProcedureScript(sql, databaseName, databaseType, false);

            return sql.ToString();
        }

        /// <summary>
        /// Upgrade, in this order. The assembly is altered in place or created, and its version
        /// record is held back. Columns are widened unless this is a V1 audit database. Procedures
        /// and the reset procedure are altered or created through sp_executesql. Finally one older
        /// assembly is dropped and the version is written.
        /// </summary>
        public static string GenerateUpgradeDatabaseScript(Assembly assembly, Stream assemblyStream, string databaseName, bool isV1DirectAuditDatabase, InternalDatabaseType databaseType, string customExecuteAs)
        {
            var sql = new StringBuilder();
            var assemblyName = GetAssemblyName(assembly);

            // Add local system account as the sysadmin first, otherwise, the following scripts won't succeeded since they are executed as NT AUTHORITY/SYSTEM.
            if (customExecuteAs == null)
            {
                GenerateAddLocalSystemSidToSysAdminRole(sql);
            }

            // alterIfExists keeps an identical build in place, and isForUpgrade defers the version
            // write until after the old assembly is gone.
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName, true, true);
            foreach (var type in assembly.GetTypes())
            {
                // no need to modify the database schema for Audit V1
                if (!isV1DirectAuditDatabase)
                {
                    GenerateAlterTableScript(sql, type);
                }

                GenerateStoredProcedureScript(sql, type, assemblyName, true, customExecuteAs);
            }
            GenerateSetCustomExecuteAsScript(sql, customExecuteAs);

            GenerateResetTrustworthyStoredProcedureScript(sql, databaseName, databaseType, true);

            // Exec the following SQLs in separate GO Transact-SQL statements.
            sql.AppendLine("GO");

            // A V1 audit database still has the CLR procedure DatabaseVersionGet. It is dropped in
            // its own batch before the assembly cleanup, because a CLR procedure still bound to an
            // assembly blocks DROP ASSEMBLY on it.
            if (databaseType == InternalDatabaseType.Audit)
            {
                // Drop the old version procedure of an Audit V1 database
                if (isV1DirectAuditDatabase)
                {
                    sql.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[DatabaseVersionGet]') AND type = N'PC')");
                    sql.AppendLine("DROP PROCEDURE [dbo].DatabaseVersionGet");
                    sql.AppendLine("GO");
                }
            }

            // Picks a single other assembly whose name starts with this assembly's simple name and
            // drops it through dynamic SQL. For example, with current name "Lib.2.1", an existing
            // "Lib.2.0" is matched. Only one such assembly is removed per run.
            sql.AppendLine("DECLARE @oldassembly nvarchar(max)");
            sql.AppendLine("DECLARE @sql nvarchar(max)");
            sql.AppendFormat("SELECT TOP(1) @oldassembly = sys.assemblies.name FROM sys.assemblies WHERE sys.assemblies.name <> '{0}' AND sys.assemblies.name LIKE '{1}%'", assemblyName, assembly.GetName().Name);
            sql.AppendLine();
            sql.AppendLine("SET @sql = N'DROP ASSEMBLY [' + @oldassembly + N']'");
            sql.AppendLine("EXEC(@sql)");
            sql.AppendLine("GO");
            sql.AppendLine(DatabaseVersion.GenerateWriteDatabaseVersionSql(assembly, assemblyName));
            sql.AppendLine("GO");

            return sql.ToString();
        }

        /// <summary>
        /// Procedure-only deployment. It uses a plain CREATE ASSEMBLY with no existence check, the
        /// drop-and-create pattern for CLR objects, and the alter-or-create pattern for the reset
        /// procedure. No tables and no LocalSystem step are emitted.
        /// </summary>
        public static string GenerateDatabaseStoredProcedureScript(Assembly assembly, Stream assemblyStream, string databaseName, InternalDatabaseType databaseType, string customExecuteAs)
        {
            var sql = new StringBuilder();
            var assemblyName = GetAssemblyName(assembly);
            GenerateAssemblyScript(sql, assembly, assemblyStream, assemblyName);

            foreach (var type in assembly.GetTypes())
            {
                GenerateStoredProcedureScript(sql, type, assemblyName, customExecuteAs);
            }
            GenerateSetCustomExecuteAsScript(sql, customExecuteAs);
            GenerateResetTrustworthyStoredProcedureScript(sql, databaseName, databaseType, true);

            return sql.ToString();
        }

        /// <summary>
        /// Tables, indexes and full-text indexes only, plus the catalogue rows when
        /// sqlPopulateTables is set; the same Reporting restriction applies to those rows.
        /// </summary>
        public static string GenerateDatabaseTableScript(Assembly assembly, Stream assemblyStream, InternalDatabaseType databaseType, bool sqlPopulateTables)
        {
            var sql = new StringBuilder();
            foreach (var type in assembly.GetTypes())
            {
                GenerateTableScript(sql, type);
            }

            if (sqlPopulateTables)
            {
                // Add Audit trail info
                sql.Append(GenerateAuditTrailScripts(databaseType));
            }

            return sql.ToString();
        }

        /// <summary>
        /// Attaches the stream's bytes to the existing assembly as a file named
        /// "&lt;assemblyName&gt;.pdb". Any file of that name is dropped first inside an ignored
        /// TRY/CATCH, so running the script again replaces the file instead of failing on a
        /// duplicate name. The assembly must already exist.
        /// </summary>
        public static string GenerateAssemblySymbolScript(Assembly assembly, Stream assemblyStream)
        {
            var assemblyName = GetAssemblyName(assembly);

            var sql = new StringBuilder();

            var assemblyBytes = new byte[assemblyStream.Length];
            assemblyStream.Position = 0;
            assemblyStream.Read(assemblyBytes, 0, assemblyBytes.Length);

            var assemblyBinaryCode = GetSqlBinaryString(assemblyBytes);
            sql.AppendLine("");

            sql.Append("BEGIN TRY ALTER ASSEMBLY ");
            sql.AppendLine("[" + assemblyName + "]");
            sql.Append("DROP FILE '");
            sql.Append(assemblyName);
            sql.AppendLine(".pdb' END TRY BEGIN CATCH END CATCH");

            sql.Append("ALTER ASSEMBLY ");
            sql.AppendLine("[" + assemblyName + "]");
            sql.AppendLine("ADD FILE FROM ");
            sql.AppendLine(assemblyBinaryCode);
            sql.AppendLine(" AS ");
            sql.Append("'");
            sql.Append(assemblyName);
            sql.AppendLine(".pdb'");
            sql.AppendLine("GO");

            return sql.ToString();
        }

        /// <summary>
        /// Turns TRUSTWORTHY on only when sys.databases shows it off. The name is escaped as a
        /// literal in the lookup and as an identifier in ALTER DATABASE. An unknown database name
        /// makes the IF false, so the script does nothing.
        /// </summary>
        public static string GenerateSetTrustworthyScript(string database)
        {
            var sql = new StringBuilder();
            
            sql.AppendLine("-- Set TRUSTWORTHY ON (sysadmin)");
            sql.AppendFormat("IF EXISTS(SELECT sys.databases.is_trustworthy_on FROM sys.databases WHERE sys.databases.name = '{0}' AND sys.databases.is_trustworthy_on = 0)", EscapeLiteral(database));
            sql.AppendLine();
            sql.AppendLine("BEGIN");
            sql.AppendFormat("ALTER DATABASE [{0}] SET TRUSTWORTHY ON", EscapeIdentifier(database));
            sql.AppendLine();
            sql.AppendLine("END");
            sql.AppendLine("GO");

            return sql.ToString();
        }

        /// <summary>
        /// A type counts as a procedure holder if its base class, or its base's base class, is a
        /// closed form of StoredProcedure&lt;,,,&gt;, or if it carries
        /// ContainsStoredProcedureAttribute. A type three or more levels below
        /// StoredProcedure&lt;,,,&gt; that lacks that attribute is not recognised.
        /// </summary>
        private static bool IsStoredProcedureType(Type type)
        {
            var isTypedStoredProcedure = ((type.BaseType != null) && type.BaseType.IsGenericType && (type.BaseType.GetGenericTypeDefinition() == typeof(StoredProcedure<,,,>))) ||
                ((type.BaseType != null) && (type.BaseType.BaseType != null) && type.BaseType.BaseType.IsGenericType && (type.BaseType.BaseType.GetGenericTypeDefinition() == typeof(StoredProcedure<,,,>)));
            var isMergedStoredProcedure = Attribute.GetCustomAttribute(type, typeof(ContainsStoredProcedureAttribute)) != null;

            if (isTypedStoredProcedure || isMergedStoredProcedure)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the comma-separated roles with empty entries removed. A null attribute or null
        /// ExecuteBy gives an empty array, which makes the caller write no GRANT.
        /// </summary>
        private static string[] GetExecuteByRoles(StoredProcedureAttribute attribute)
        {
            if ((attribute != null) && (attribute.ExecuteBy != null))
            {
                return attribute.ExecuteBy.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        /// <summary>
        /// The name is the simple name plus the database version, e.g. simple name "Lib" and
        /// version "2.1" give "Lib.2.1". The upgrade's LIKE 'Lib%' lookup depends on this prefix.
        /// </summary>
        private static string GetAssemblyName(Assembly assembly)
        {
            return string.Format("{0}.{1}", assembly.GetName().Name, DatabaseVersion.Get(assembly));
        }

        private static string GenerateStoredProcedureParameterDefinitionScript(ParameterInfo pi)
        {
            string size = string.Empty;
            StoredProcedureParameterAttribute spa = null;
            // Only the first StoredProcedureParameterAttribute is used; without one, size and
            // default fall back to the rules in the two helpers below.
            var spas = pi.GetCustomAttributes(typeof(StoredProcedureParameterAttribute), false) as StoredProcedureParameterAttribute[];
            if (spas != null && spas.Length > 0)
            {
                spa = spas[0];
            }
            SqlDbType t;
            if (pi.ParameterType == typeof(bool) || pi.ParameterType == Type.GetType("System.Boolean&"))
            {
                t = SqlDbType.Bit;
            }
            else if (pi.ParameterType == typeof(Int16) || pi.ParameterType == typeof(SqlInt16) || pi.ParameterType == Type.GetType("System.Int16&") || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlInt16&"))
            {
                t = SqlDbType.SmallInt;
            }
            else if (pi.ParameterType == typeof(Int32) || pi.ParameterType == typeof(SqlInt32) || pi.ParameterType == Type.GetType("System.Int32&") || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlInt32&"))
            {
                t = SqlDbType.Int;
            }
            else if (pi.ParameterType == typeof(Int64) || pi.ParameterType == typeof(SqlInt64) || pi.ParameterType == Type.GetType("System.Int64&") || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlInt64&"))
            {
                t = SqlDbType.BigInt;
            }
            else if (pi.ParameterType == typeof(string) || pi.ParameterType == typeof(SqlString) || pi.ParameterType == Type.GetType("System.String&"))
            {
                t = SqlDbType.NVarChar;
                size = GetStoredProcedureParameterTypeSize(pi, spa);
            }
            else if (pi.ParameterType == Type.GetType("System.Byte") || pi.ParameterType == Type.GetType("System.Byte&"))
            {
                t = SqlDbType.TinyInt;
            }
            else if (pi.ParameterType == typeof(byte[]) || pi.ParameterType == typeof(SqlBinary) || pi.ParameterType == Type.GetType("System.Byte[]&"))
            {
                t = SqlDbType.VarBinary;
                size = GetStoredProcedureParameterTypeSize(pi, spa);
            }
            else if (pi.ParameterType == typeof(Guid) || pi.ParameterType == Type.GetType("System.Guid&"))
            {
                t = SqlDbType.UniqueIdentifier;
            }
            else if (pi.ParameterType == typeof(DateTime) || pi.ParameterType == typeof(SqlDateTime) || pi.ParameterType == Type.GetType("System.DateTime&") || pi.ParameterType.FullName.Equals("System.Data.SqlTypes.SqlDateTime&"))
            {
                t = SqlDbType.DateTime;
            }
            else if (pi.ParameterType == Type.GetType("System.Object&"))
            {
                t = SqlDbType.Variant;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Failed to deploy stored procedure because the input parameter '{0}' cannot be converted to SqlDbType.  Please use the type defined in System.Data.SqlTypes.", pi.ParameterType.FullName));
            }

            StringBuilder param = new StringBuilder();

            // Parameter Name
            param.AppendFormat("    @{0} ", pi.Name);

            // Parameter Type
            param.Append(t == SqlDbType.Variant ? "sql_variant" : t.ToString());

            // Parameter Size
            if (!string.IsNullOrEmpty(size))
            {
                param.AppendFormat(" ({0})", size);
            }

            // Parameter Default Value 
            string definition;
            if (GetDefaultValueDefinition(pi, spa, t, out definition))
            {
                param.AppendFormat(" = {0}", definition);
            }

            // Output?
            if (pi.IsOut)
            {
                param.Append(" OUTPUT");
            }

            return param.ToString();
        }

        /// <summary>
        /// NVarChar and VarBinary sizes. A parameter named exactly "clientVersion" always gets 255.
        /// Otherwise the attribute's MaxSize is used when it is positive, so MaxSize 64 gives
        /// "(64)". Anything else gives "(MAX)".
        /// </summary>
        private static string GetStoredProcedureParameterTypeSize(ParameterInfo parameterInfo, StoredProcedureParameterAttribute attribute)
        {
            string size = "MAX";
            if (parameterInfo.Name.Equals("clientVersion"))
            {
                size = 255.ToString();
            }
            else if ((attribute != null) && (attribute.MaxSize > 0))
            {
                size = attribute.MaxSize.ToString();
            }
            return size;
        }

        /// <summary>
        /// Decides whether the parameter line gets "= value" and builds that value. "clientVersion"
        /// always defaults to NULL. Otherwise the attribute's HasDefaultValue and DefaultValue
        /// apply. A non-by-ref SqlInt16, SqlInt32, SqlInt64 or SqlDateTime with no declared default
        /// gets NULL, so callers may omit it. All other parameters have no default.
        /// </summary>
        private static bool GetDefaultValueDefinition(ParameterInfo parameterInfo, StoredProcedureParameterAttribute attribute, SqlDbType valueType, out string definition)
        {
            definition = string.Empty;
            object value = null;
            bool hasValue = false;
            if (parameterInfo.Name.Equals("clientVersion"))
            {
                value = null;
                hasValue = true;
            }
            else if (attribute != null)
            {
                value = attribute.DefaultValue;
                hasValue = attribute.HasDefaultValue;
            }

            if (!hasValue)
            {
                if (parameterInfo.ParameterType == typeof(SqlInt16) ||
                    parameterInfo.ParameterType == typeof(SqlInt32) ||
                    parameterInfo.ParameterType == typeof(SqlInt64) ||
                    parameterInfo.ParameterType == typeof(SqlDateTime))
                {
                    hasValue = true;
                    value = null;
                }
            }

            if (hasValue)
            {
                definition = GetDefaultValueDefinition(valueType, value);
            }

            return hasValue;
        }

        /// <summary>
        /// Formats a default by SQL type. Null becomes NULL. VarBinary goes through
        /// SqlHelper.BytesToHexString. NVarChar, UniqueIdentifier and DateTime values are wrapped
        /// in single quotes around their ToString text. Bit and the integer types are written bare,
        /// so 5 gives "5". Any other type gives an empty string.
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
                definition = Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.BytesToHexString((byte[])value);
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
        /// Stores customExecuteAs, with its quotes doubled, in a fixed database extended property,
        /// adding it if missing and updating it otherwise, then ends the batch. A null or empty
        /// value writes nothing. The public methods test only for null before the LocalSystem step,
        /// so an empty string skips that step as well as this one.
        /// </summary>
        static void GenerateSetCustomExecuteAsScript(StringBuilder sql, string customExecuteAs)
        {
            if (!string.IsNullOrEmpty(customExecuteAs))
            {
                string script = string.Format("IF NOT EXISTS(SELECT value FROM sys.extended_properties WHERE name = '{0}') BEGIN EXEC sp_addextendedproperty '{0}', '{1}' END ELSE EXEC sp_updateextendedproperty '{0}', '{1}'", "Zalmevik.Database.StoredProcedures.ServiceAccount", customExecuteAs.Replace("'", "''"));
                sql.AppendLine(script);
                sql.AppendLine("GO");
            }
        }

        /// <summary>
        /// Builds the catalogue load from the embedded AuditTrailEvents.xml. Management databases write
        /// to the *Copy tables and audit databases to the base tables. Reporting throws
        /// NotSupportedException.
        /// </summary>
        public static string GenerateAuditTrailScripts(InternalDatabaseType databaseType)
        {
            if (databaseType == InternalDatabaseType.Reporting)
            {
                // not supported for reporting database yet
                throw new System.NotSupportedException();
            }

            // Management databases target the tables with the Copy suffix, and audit databases
            // target the base tables.
            string copyString = (databaseType == InternalDatabaseType.Management) ? "Copy" : string.Empty;
            StringBuilder sql = new StringBuilder();

            AuditTrailEventMessage auditTrailEventMessage = null;
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The XML is read from the executing assembly's resource "<its simple
            // name>.AuditTrailEvents.xml", not from the assembly passed to the other methods. If
            // the resource is missing, GetManifestResourceStream returns null and the StreamReader
            // constructor throws.
            string assemblyName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", assembly.GetName().Name, "AuditTrailEvents.xml");
            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(assemblyName)))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AuditTrailEventMessage));
                auditTrailEventMessage = (AuditTrailEventMessage)serializer.Deserialize(reader);
            }
            if (auditTrailEventMessage != null)
            {
                // Event-group rows are deleted and then inserted again in full. Product, category,
                // event, parameter and string rows are upserted: an UPDATE runs first, then INSERT
                // if @@ROWCOUNT is 0. Rows that no longer appear in the XML therefore remain in
                // those tables.
                sql.AppendLine(string.Format("DELETE FROM [dbo].[BaseAuditEventGroup{0}];", copyString));
                // These variables are declared once and reused for every product, category and
                // event. The generated text contains no GO, so it must run as a single batch for
                // them to stay in scope.
                sql.AppendLine("DECLARE @CDATOOL_PRODUCT_ID smallint;");
                sql.AppendLine("DECLARE @CDATOOL_CATEGORY_ID smallint;");
                sql.AppendLine("DECLARE @CDATOOL_EVENT_ID int;");
                foreach (var product in auditTrailEventMessage.Products)
                {
                    // Event groups are looked up by ID within each product only; if IDs repeat,
                    // the later group replaces the earlier one.
                    Dictionary<int, AuditEventGroup> auditEventGroups = new Dictionary<int, AuditEventGroup>();
                    if (product.AuditEventGroups != null)
                    {
                        foreach (var auditEventGroup in product.AuditEventGroups)
                        {
                            auditEventGroups[auditEventGroup.ID] = auditEventGroup;
                        }
                    }

                    // Products are matched by Name. The INSERT relies on the column order Name,
                    // Vendor, Version, and the new or existing ProductId is then read into the
                    // variable for the category rows.
                    sql.AppendLine(string.Format("UPDATE [dbo].[AuditTrailProduct{0}] SET [Vendor] = '{1}', [version] = '{2}' WHERE [Name] = '{3}';", copyString, product.Vendor, product.Version, product.Name));
                    sql.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[AuditTrailProduct{0}] VALUES ('{1}', '{2}', '{3}');", copyString, product.Name, product.Vendor, product.Version));
                    sql.AppendLine(string.Format("SELECT @CDATOOL_PRODUCT_ID = [ProductId] FROM [dbo].[AuditTrailProduct{0}] WHERE [Name] = '{1}';", copyString, product.Name));

                    foreach (var category in product.Categories)
                    {
                        // Categories are keyed by product plus CategoryID, and their UniqueId
                        // becomes the parent key for the event rows below.
                        sql.AppendLine(string.Format("UPDATE [dbo].[AuditTrailCategory{0}] SET [Category] = '{1}' WHERE [ProductId] = @CDATOOL_PRODUCT_ID AND [CategoryID] = {2};", copyString, category.Name, category.CategoryID));
                        sql.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[AuditTrailCategory{0}] VALUES (@CDATOOL_PRODUCT_ID, {1}, '{2}');", copyString, category.CategoryID, category.Name));
                        sql.AppendLine(string.Format("SELECT @CDATOOL_CATEGORY_ID = [UniqueId] FROM [dbo].[AuditTrailCategory{0}] WHERE [ProductId] = @CDATOOL_PRODUCT_ID AND [CategoryId] = {1};", copyString, category.CategoryID));

                        foreach (var eventId in category.EventIDs)
                        {
                            // Missing Parameters or Formats are replaced with empty arrays on the
                            // deserialized object, so the count and the loops below see zero
                            // entries instead of null.
                            if (eventId.Parameters == null)
                            {
                                eventId.Parameters = new Parameter[] { };
                            }
                            if (eventId.Formats == null)
                            {
                                eventId.Formats = new Format[] { };
                            }
                            // ParameterCount is simply the number of Parameter entries. Result
                            // "Success" in any case becomes 0 and anything else 1; AuditType
                            // "Windows" becomes 0 and anything else 1; HasRole becomes 1 or 0. For
                            // example, Result "failure" with AuditType "windows" stores Result 1
                            // and Type 0.
                            int parameterCount = eventId.Parameters.Length;
                            sql.AppendLine(string.Format("UPDATE [dbo].[BaseAuditTrailEvent{0}] SET [Level] = {1}, [ParameterCount] = {2}, [EventName] = '{3}', [Result] = {5}, [Type] = {6}, [HasRole] = {7} WHERE [CategoryId] = @CDATOOL_CATEGORY_ID AND [EventID] = {4};", copyString, eventId.Level, parameterCount, eventId.EventName, eventId.Id, string.Equals(eventId.Result, "Success", StringComparison.OrdinalIgnoreCase) ? "0" : "1", string.Equals(eventId.AuditType, "Windows", StringComparison.OrdinalIgnoreCase) ? "0" : "1", eventId.HasRole ? 1 : 0));
                            sql.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[BaseAuditTrailEvent{0}] VALUES (@CDATOOL_CATEGORY_ID, {1}, {2}, {3}, '{4}', {5}, {6}, {7});", copyString, eventId.Id, eventId.Level, parameterCount, eventId.EventName, string.Equals(eventId.Result, "Success", StringComparison.OrdinalIgnoreCase) ? "0" : "1", string.Equals(eventId.AuditType, "Windows", StringComparison.OrdinalIgnoreCase) ? "0" : "1", eventId.HasRole ? 1 : 0));
                            sql.AppendLine(string.Format("SELECT @CDATOOL_EVENT_ID = [Id] FROM [dbo].[BaseAuditTrailEvent{0}] WHERE [CategoryId] = @CDATOOL_CATEGORY_ID AND [EventID] = {1} ;", copyString, eventId.Id));

                            foreach (var parameter in eventId.Parameters)
                            {
                                // Descriptions have their quotes doubled and a null description
                                // becomes an empty string. Parameters are keyed by event plus
                                // parameter Id.
                                string description = parameter.Description != null ? parameter.Description.Replace("'", "''") : string.Empty;
                                sql.AppendLine(string.Format("UPDATE [dbo].[AuditParameter{0}] SET [ParameterType] = {1}, [Description] = '{2}', [Name] = '{3}' WHERE [AuditEventID] = @CDATOOL_EVENT_ID AND [Parameter] = {4};", copyString, parameter.Type, description, parameter.Name, parameter.Id));
                                sql.AppendLine(string.Format("IF @@ROWCOUNT = 0 INSERT INTO [dbo].[AuditParameter{0}] VALUES (@CDATOOL_EVENT_ID, {1}, {2}, '{3}', '{4}');", copyString, parameter.Id, parameter.Type, description, parameter.Name));
                            }

                            foreach (var format in eventId.Formats)
                            {
                                // Strings are keyed by event plus LocaleID, so each locale's
                                // message and short description is upserted on its own.
                                string formatString = format.Message != null ? format.Message.Replace("'", "''") : string.Empty;
                                string formatDescription = format.Description != null ? format.Description.Replace("'", "''") : string.Empty;
                                sql.AppendLine(string.Format("UPDATE [dbo].[AuditEventStrings{0}] SET [FormatString] = '{1}', [ShortDescription] = '{2}' WHERE [Id] = @CDATOOL_EVENT_ID AND [LocaleID] = {3};", copyString, formatString, formatDescription, format.Locale));
                                sql.AppendLine(string.Format("IF @@ROWCOUNT = 0  INSERT INTO [dbo].[AuditEventStrings{0}] VALUES (@CDATOOL_EVENT_ID, {1}, '{2}', '{3}');", copyString, format.Locale, formatString, formatDescription));
                            }

                            // EventGroup
                            foreach (EventGroup eventGroup in eventId.EventGroups)
                            {
                                AuditEventGroup currentEventGroup = null;
                                auditEventGroups.TryGetValue(eventGroup.ID, out currentEventGroup);
                                string eventGroupDescription = (currentEventGroup != null && currentEventGroup.Description != null) ? currentEventGroup.Description.Replace("'", "''") : string.Empty;
                                if (!string.IsNullOrEmpty(eventGroupDescription))
                                {
                                    sql.AppendLine(string.Format("INSERT INTO [dbo].[BaseAuditEventGroup{0}] ([EventGroup], [EventGroupDescription], [Category], [EventID], [Level], [HasRole], [LocaleID], [Visible], [AuditEventType]) VALUES ('{1}', '{2}', '{3}', {4}, {5}, {6}, {7}, {8}, {9});", copyString, currentEventGroup.Name, eventGroupDescription, category.Name, eventId.Id, string.Equals(eventId.Result, "Success", StringComparison.OrdinalIgnoreCase) ? "0" : "1", eventId.HasRole ? "1" : "0", currentEventGroup.LocaleID, eventGroup.Visible ? "1" : "0", string.Equals(eventId.AuditType, "Windows", StringComparison.OrdinalIgnoreCase) ? "0" : "1"));
                                }
                            }
                        }
                    }
                }
            }

            return sql.ToString();
        }
    }
}
