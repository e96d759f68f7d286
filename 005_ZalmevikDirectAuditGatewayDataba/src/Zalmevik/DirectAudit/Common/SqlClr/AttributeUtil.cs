/*
 * Declares attributes that describe database objects and stored procedures as metadata on code,
 * plus a few shared constants. Tables and views are modeled as enums: TableAttribute or
 * ViewAttribute names the object, and ColumnAttribute on each enum constant gives that column's
 * type and options. Constraint, index and full-text attributes list columns as int values.
 * ColumnMappingAttribute resolves such a value by finding the enum constant that equals it and
 * forming a bracketed table-and-column name. The remaining attributes hold only what their
 * constructors or setters store: variable mappings, stored procedure options and parameter
 * settings.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Columns are int values in the order written; an attribute written with no arguments stores
    /// an empty array through params. The getter returns the stored array as an IList, which, being
    /// an array, cannot grow.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class UniqueConstraintAttribute : Attribute
    {
        public UniqueConstraintAttribute(params int[] columns)
        {
            m_columns = columns;
        }

        public IList<int> Columns
        {
            get
            {
                return m_columns;
            }
        }

        int[] m_columns;
    }

    /// <summary>
    /// Same shape as UniqueConstraintAttribute; allowed at most once per enum, since AllowMultiple
    /// is left at its default of false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class PrimaryConstraintAttribute : Attribute
    {
        public PrimaryConstraintAttribute(params int[] columns)
        {
            m_columns = columns;
        }

        public IList<int> Columns
        {
            get
            {
                return m_columns;
            }
        }

        int[] m_columns;
    }

    /// <summary>
    /// AllowMultiple lets one enum declare several indexes, each with its own key columns and
    /// optional included columns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = true)]
    public class IndexAttribute : Attribute
    {
        public IndexAttribute(params int[] columns)
        {
            m_columns = columns;
        }

        public IndexAttribute(int[] columns, int[] includedColumns)
        {
            m_columns = columns;
            m_includedColumns = includedColumns;
        }

        public IList<int> Columns
        {
            get 
            {
                return m_columns;
            }
        }

        public IList<int> IncludedColumns
        {
            get
            {
                // When no included columns were given, a new empty list is returned on each read,
                // so callers can iterate without a null check; adding to that list does not change
                // the attribute.
                if (m_includedColumns == null)
                {
                    return new List<int>();
                }
                return m_includedColumns;
            }
        }

        int[] m_columns;
        int[] m_includedColumns;
    }

    /// <summary>
    /// SuppressCreation is false unless the two-argument constructor sets it, as
    /// DatabaseVersionGetResultset does with true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            m_name = name;
        }

        public TableAttribute(string name, bool suppressCreation)
        {
            m_name = name;
            m_suppressCreation = suppressCreation;
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public bool SuppressCreation
        {
            get
            {
                return m_suppressCreation;
            }
        }

        string m_name;
        bool m_suppressCreation;
    }

    /// <summary>
    /// Name is read by ColumnMappingAttribute.Name, where it takes precedence over a TableAttribute
    /// on the same enum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class ViewAttribute : Attribute
    {
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public ViewAttribute(string name)
        {
            m_name = name;
        }

        public ViewAttribute(string name, bool suppressCreation)
        {
            m_name = name;
            m_suppressCreation = suppressCreation;
        }

        string m_name;
        bool m_suppressCreation;
    }

    /// <summary>
    /// The overloads differ by whether a max length, nullability, identity, default value or
    /// foreign key is given. A field an overload does not set keeps its default: null length, false
    /// flags, null default text and foreign table, and 0 for the foreign key. Example:
    /// Column(SqlDbType.NVarChar, 255) binds to the (type, int maxLength) overload, because int
    /// matches exactly ahead of the optional long size, giving MaxLength 255 and IsNullable false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(SqlDbType type) : this(type, false)
        {
            m_maxLength = null;
        }

        /// <summary>
        /// The field initializer runs before every constructor body, so this stays true unless the
        /// fkDeleteAction overload replaces it.
        /// </summary>
        bool m_foreignKeyDeleteAction = true;  //true=cascade
        public ColumnAttribute(SqlDbType type, bool isNullable)
        {
            m_type = type;
            m_maxLength = null;
            m_isNullable = isNullable;
            m_isIdentity = false;
        }

        /// <summary>
        /// Chains to (type, isNullable), so the length stays null and identity false, then stores
        /// the default text and its quoted flag.
        /// </summary>
        public ColumnAttribute(SqlDbType type, bool isNullable, string defaultValue, bool isDefaultQuoted) : this(type, isNullable)
        {
            m_defaultValue = defaultValue;
            m_isDefaultQuoted = isDefaultQuoted;
        }

        public ColumnAttribute(SqlDbType type, bool isNullable, bool isIdentity) : this(type, isNullable)
        {
            m_maxLength = null;
            m_isIdentity = isIdentity;
        }

        public ColumnAttribute(SqlDbType type, bool isNullable, bool isIdentity, string defaultValue, bool isDefaultQuoted) : this(type, isNullable, isIdentity)
        {
            m_maxLength = null;
            m_defaultValue = defaultValue;
            m_isDefaultQuoted = isDefaultQuoted;
        }

        /// <summary>
        /// Chains through (type, isNullable, isIdentity); foreignKey is an int column value paired
        /// with the foreignTable type.
        /// </summary>
        public ColumnAttribute(SqlDbType type, bool isNullable, bool isIdentity, Type foreignTable, int foreignKey) : this(type, isNullable, isIdentity)
        {
            m_foreignTable = foreignTable;
            m_foreignKey = foreignKey;
        }

        public ColumnAttribute(SqlDbType type, bool isNullable, bool isIdentity, Type foreignTable, int foreignKey, bool fkDeleteAction) : this(type, isNullable, isIdentity, foreignTable, foreignKey)
        {
            m_foreignKeyDeleteAction = fkDeleteAction;
        }
        public ColumnAttribute(SqlDbType type, int maxLength) : this(type, maxLength, false)
        {
        }

        public ColumnAttribute(SqlDbType type, int maxLength, bool isNullable)
        {
            m_type = type;
            m_maxLength = maxLength;
            m_isNullable = isNullable;
            m_isIdentity = false;
        }

        public ColumnAttribute(SqlDbType type, int maxLength, bool isNullable, string defaultValue, bool isDefaultQuoted) : this(type, maxLength, isNullable)
        {
            m_defaultValue = defaultValue;
            m_isDefaultQuoted = isDefaultQuoted;
        }

        /// <summary>
        /// Sets all four fields itself instead of chaining, so the default value stays null.
        /// </summary>
        public ColumnAttribute(SqlDbType type, int maxLength, bool isNullable, bool isIdentity)
        {
            m_type = type;
            m_maxLength = maxLength;
            m_isNullable = isNullable;
            m_isIdentity = isIdentity;
        }

        public ColumnAttribute(SqlDbType type, int maxLength, bool isNullable, bool isIdentity, Type foreignTable, int foreignKey) : this(type, maxLength, isNullable, isIdentity)
        {
            m_foreignTable = foreignTable;
            m_foreignKey = foreignKey;
        }

        /// <summary>
        /// For callers that name their arguments (size:, isNullable:, isIdentity:, foreignKeyTable:,
        /// foreignKeyColumn:); a size of 0 means the column has no length.
        /// </summary>
        public ColumnAttribute(SqlDbType type, long size = 0, bool isNullable = false, bool isIdentity = false, Type foreignKeyTable = null, int foreignKeyColumn = 0)
        {
            // A size of 0 becomes a null MaxLength; any other value is cast to int, so size 4000
            // gives MaxLength 4000. A positional int size such as 255 binds to the (type, int ...)
            // overloads instead of this one.
            m_type = type;
            m_maxLength = size == 0 ? (int?)null : (int)size;
            m_isNullable = isNullable;
            m_isIdentity = isIdentity;
            m_foreignTable = foreignKeyTable;
            m_foreignKey = foreignKeyColumn;
        }

        public SqlDbType Type
        {
            get
            {
                return m_type;
            }
        }

        /// <summary>
        /// Null means no length was given.
        /// </summary>
        public int? MaxLength
        {
            get
            {
                return m_maxLength;
            }
        }

        public bool IsNullable
        {
            get
            {
                return m_isNullable;
            }
        }

        public bool IsIdentity
        {
            get
            {
                return m_isIdentity;
            }
        }

        public Type ForeignTable
        {
            get
            {
                return m_foreignTable;
            }
        }

        public int ForeignKey
        {
            get
            {
                return m_foreignKey;
            }
        }

        public bool FkDeleteAction
        {
            get
            {
                return m_foreignKeyDeleteAction;
            }
        }
    

        public bool IsDefaultQuoted
        {
            get
            {
                return m_isDefaultQuoted;
            }
        }

        public string DefaultValue
        {
            get
            {
                return m_defaultValue;
            }
        }

        SqlDbType m_type;
        int? m_maxLength;
        bool m_isNullable;
        bool m_isIdentity;
        Type m_foreignTable;
        int m_foreignKey;
        bool m_isDefaultQuoted;
        string m_defaultValue;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class VariableAttribute : Attribute
    {
        public VariableAttribute(Direction direction)
        {
            m_direction = direction;
        }

        public Direction Direction
        {
            get
            {
                return m_direction;
            }
        }

        Direction m_direction;
    }

    /// <summary>
    /// Variable and MapValue read and write the same field, so setting MapValue by name also
    /// changes Variable; with the parameterless constructor both read 0 until then.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class InputMappingAttribute : Attribute
    {
        public InputMappingAttribute(int order)
        {
            m_variable = order;
        }

        /// <summary>
        /// For callers that set MapValue by name.
        /// </summary>
        public InputMappingAttribute()
        {
        }

        /// <summary>
        /// For callers that give the variable as ordinal: by name.
        /// </summary>
        public InputMappingAttribute(long ordinal) : this((int)ordinal)
        {
        }

        /// <summary>
        /// For callers that give the Variables enum constant itself.
        /// </summary>
        public InputMappingAttribute(object variable) : this(Convert.ToInt32(variable))
        {
        }

        /// <summary>
        /// An enum constant argument is not implicitly an int or a long, so it binds to the object
        /// overload. There Convert.ToInt32 turns it into its numeric value: a constant defined as 3
        /// gives 3.
        /// </summary>
        public int Variable
        {
            get
            {
                return m_variable;
            }
        }

        public int MapValue
        {
            get
            {
                return m_variable;
            }
            set
            {
                m_variable = value;
            }
        }

        int m_variable;
    }

    /// <summary>
    /// Size stays 0 unless a size overload is used; the long and object overloads narrow their
    /// argument to int before storing it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class OutputMappingAttribute : Attribute
    {
        public OutputMappingAttribute(int order, SqlDbType type)
        {
            m_variable = order;
            m_dbType = type;
        }

        /// <summary>
        /// For callers that name the arguments ordinal: and dataType:.
        /// </summary>
        public OutputMappingAttribute(long ordinal, SqlDbType dataType) : this((int)ordinal, dataType)
        {
        }

        /// <summary>
        /// For callers that give the Variables enum constant itself.
        /// </summary>
        public OutputMappingAttribute(object variable, SqlDbType dbType) : this(Convert.ToInt32(variable), dbType)
        {
        }

        public OutputMappingAttribute(int variable, SqlDbType dbType, int size)
        {
            m_variable = variable;
            m_dbType = dbType;
            m_size = size;
        }

        /// <summary>
        /// For callers that give the Variables enum constant and a size.
        /// </summary>
        public OutputMappingAttribute(object variable, SqlDbType dbType, int size) : this(Convert.ToInt32(variable), dbType, size)
        {
        }

        public int Variable
        {
            get
            {
                return m_variable;
            }
        }

        public SqlDbType DbType
        {
            get
            {
                return m_dbType;
            }
        }

        public int Size
        {
            get
            {
                return m_size;
            }
        }

        int m_variable;
        SqlDbType m_dbType;
        int m_size;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MaskTraceValueAttribute : Attribute
    {
        public MaskTraceValueAttribute()
        {
        }
    }
    
    /// <summary>
    /// The parameterless constructor leaves the table null and the column 0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ColumnMappingAttribute : Attribute
    {
        public ColumnMappingAttribute()
        {
        }

        public ColumnMappingAttribute(Type table, int column)
        {
            m_table = table;
            m_column = column;
        }

        /// <summary>
        /// For callers that give the column enum constant itself.
        /// </summary>
        public ColumnMappingAttribute(Type table, object column) : this(table, Convert.ToInt32(column))
        {
        }

        /// <summary>
        /// Reads the name from TableAttribute, then from ViewAttribute, so a view name wins when
        /// both are present; with neither, it throws. It then scans the enum's public static
        /// fields, which are its constants, and returns the first whose raw value equals the stored
        /// column, formatted as [name].[field]. Example: an enum tagged Table("Session") whose
        /// constant StartTime = 2, mapped with column 2, gives [Session].[StartTime]; an unmatched
        /// value throws.
        /// </summary>
        public string Name
        {
            get
            {
                string name = null;

                TableAttribute tableAttribute = (Attribute.GetCustomAttribute(m_table, typeof(TableAttribute)) as TableAttribute);
                if (tableAttribute != null)
                {
                    name = tableAttribute.Name;
                }

                ViewAttribute viewAttribute = (Attribute.GetCustomAttribute(m_table, typeof(ViewAttribute)) as ViewAttribute);
                if (viewAttribute != null)
                {
                    name = viewAttribute.Name;
                }

                if (name == null)
                {
                    throw new Exception("Table name is not defined.  Please use TableAttribute to define the table name");
                }

                foreach (System.Reflection.FieldInfo field in m_table.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                {
                    // Unboxing to int requires the enum's underlying type to be int; an enum based
                    // on long would throw InvalidCastException here.
                    if ((int)field.GetRawConstantValue() == m_column)
                    {
                        return "[" + name + "].[" + field.Name + "]";
                    }
                }

                throw new Exception("Unknown column mapped by ColumnMappingAttribute");
            }
        }

        Type m_table;
        int m_column;
    }

    /// <summary>
    /// Marker with no data; only its presence on a class carries meaning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ContainsStoredProcedureAttribute : Attribute
    {
        public ContainsStoredProcedureAttribute()
        {
        }
    }

    /// <summary>
    /// Without AttributeUsage it may be placed on any target, once per target. ExecuteAs holds the
    /// enum's zero value until set.
    /// </summary>
    public class StoredProcedureAttribute : Attribute
    {
        public StoredProcedureAttribute()
        {            
            m_asFunction = false;
            m_doNotRegister = false;
        }

        public bool DoNotRegister
        {
            get
            {
                return m_doNotRegister;
            }
            set
            {
                m_doNotRegister = value;
            }
        }

        public System.Security.Principal.WellKnownSidType ExecuteAs
        {
            get
            {
                return m_executeAs;
            }
            set
            {
                m_executeAs = value;
            }
        }

        public string ExecuteBy
        {
            get
            {
                return m_executeBy;
            }
            set
            {
                m_executeBy = value;
            }
        }

        public bool AsFunction
        {
            get
            {
                return m_asFunction;
            }
            set
            {
                m_asFunction = value;
            }
        }

        public string ReturnType
        {
            get
            {
                // Returns an empty string whenever AsFunction is false, even if a return type was
                // set. Example: ReturnType = "int" with AsFunction false reads back ""; setting
                // AsFunction to true makes "int" visible again.
                if (!m_asFunction)
                {
                    return "";
                }

                return m_returnType;
            }
            set
            {
                m_returnType = value;
            }
        }

        System.Security.Principal.WellKnownSidType m_executeAs;
        string m_executeBy;
        bool m_asFunction;
        string m_returnType; // should only exists if it is a function
        bool m_doNotRegister;
    }

    public class StoredProcedureParameterAttribute : Attribute
    {
        /// <summary>
        /// HasDefaultValue is kept apart from DefaultValue, so a null default can be told apart
        /// from having no default; MaxSize is 0 unless set.
        /// </summary>
        public bool HasDefaultValue { get; set; }

        public object DefaultValue { get; set; }

        public int MaxSize { get; set; }
    }

    /// <summary>
    /// Same shape as UniqueConstraintAttribute: column ints in the order written.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class FullTextColumnAttribute : Attribute
    {
        public FullTextColumnAttribute(params int[] columns)
        {
            m_columns = columns;
        }

        public IList<int> Columns
        {
            get 
            {
                return m_columns;
            }
        }

        int[] m_columns;
    }

    /// <summary>
    /// A type and an optional length for a field; the length is null when the one-argument
    /// constructor is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PropertyAttribute : Attribute
    {
        public PropertyAttribute(SqlDbType type)
        {
            m_type = type;
            m_maxLength = null;
        }

        public PropertyAttribute(SqlDbType type, int maxLength)
        {
            m_type = type;
            m_maxLength = maxLength;
        }

        public SqlDbType Type
        {
            get
            {
                return m_type;
            }
        }

        public int? MaxLength
        {
            get
            {
                return m_maxLength;
            }
        }

        SqlDbType m_type;
        int? m_maxLength;
    }

    /// <summary>
    /// Unlike IndexAttribute, this validates its arguments: columns must be non-null, and sort
    /// orders, when given, must be non-null and match the columns one for one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class UniqueIndexAttribute : Attribute
    {
        public enum SortOrder
        {
            Ascending,
            Descending
        }

        public UniqueIndexAttribute(int[] columns, bool ignoreDuplicateKey)
        {
            if (columns == null)
            {
                throw (new ArgumentNullException("columns"));
            }
            m_columns = columns;
            m_ignoreDuplicateKey = ignoreDuplicateKey;
        }

        public UniqueIndexAttribute(int[] columns, int[] includedColumns, bool ignoreDuplicateKey)
            : this(columns, ignoreDuplicateKey)
        {
            m_includedColumns = includedColumns;
        }

        public UniqueIndexAttribute(int[] columns, SortOrder[] sortOrders, bool ignoreDuplicateKey)
        : this(columns, ignoreDuplicateKey)
        {
            if (sortOrders == null)
            {
                throw (new ArgumentNullException("sortOrders"));
            }
            // Example: columns {1, 2} with sortOrders {Descending} throws
            // InvalidOperationException, since each column needs its own order.
            if (columns.Length != sortOrders.Length)
            {
                throw (new InvalidOperationException("Number of elements specified in columns argument must match the number of elements specified in sortOrders argument."));
            }
            m_sortOrders = sortOrders;
        }

        /// <summary>
        /// Chains through the sort-order constructor, so its checks run before the included columns
        /// are stored.
        /// </summary>
        public UniqueIndexAttribute(int[] columns, int[] includedColumns, SortOrder[] sortOrders, bool ignoreDuplicateKey)
            : this(columns, sortOrders, ignoreDuplicateKey)
        {
            m_includedColumns = includedColumns;
        }

        public IList<int> Columns
        {
             get 
            {
                return m_columns;
            }
        }

        public IList<int> IncludedColumns
        {
            get
            {
                if (m_includedColumns == null)
                {
                    return new List<int>();
                }
                return m_includedColumns;
            }
        }

        public bool IgnoreDuplicateKey
        {
            get
            {
                return m_ignoreDuplicateKey;
            }
        }

        /// <summary>
        /// Null when a constructor without sortOrders was used; there is no empty fallback like the
        /// one IncludedColumns has.
        /// </summary>
        public IList<SortOrder> SortOrders
        {
            get
            {
                return m_sortOrders;
            }
        }

        int[] m_columns;
        int[] m_includedColumns;
        SortOrder[] m_sortOrders;
        bool m_ignoreDuplicateKey;
    }

    public class InternalExtendedPropertyName
    {
        public const string V1_DIRECTAUDIT_SCP = "serviceConnectionPoint"; //for V1 GW and V1 Collector
        public const string EXECUTE_AS_SERVICE_ACCOUNT = "Zalmevik.Database.StoredProcedures.ServiceAccount"; //for V3 Gateway
    }

    public class SessionProperty
    {
        /// <summary>
        /// SqlDateTime.MinValue converted to DateTime: the earliest value a SQL datetime column
        /// accepts, so this marker can be stored in such a column unchanged.
        /// </summary>
        public static readonly DateTime UNKNOWN_SESSION_DATE_TIME = System.Data.SqlTypes.SqlDateTime.MinValue.Value; //"1753/1/1 12:00:00 AM"
    }

    /// <summary>
    /// NAME, DEFAULT_VALUE and MAX_SIZE match the three settings of
    /// StoredProcedureParameterAttribute; ExcludedStoredProcedures lists procedure names as exact
    /// strings.
    /// </summary>
    public class ClientVersionParameter
    {
        public const string NAME = "clientVersion";
        /// <summary>
        /// A const of type object can only be null, which is the value here.
        /// </summary>
        public const object DEFAULT_VALUE = null;
        public const int MAX_SIZE = 255;
        public static readonly string[] ExcludedStoredProcedures = {"DatabaseVersionGet", 
                                                                    "AuditStoreDatabaseDatabaseVersionGet", 
                                                                    "AuditStoreDatabaseDatabaseVersionGetV1",
                                                                    "DatabaseTypeGet", 
                                                                    "AuditStoreDatabaseTypeGet", 
                                                                    "AuditStoreDatabaseTypeGetV1",
                                                                    "IsV1DirectAuditDatabase", 
                                                                    "IsV1DirectAuditDatabaseV1",
                                                                    "AuditStoreDatabaseIsV1DirectAuditDatabase", 
                                                                    "AuditStoreDatabaseIsV1DirectAuditDatabaseV1",
                                                                    "DatabaseGuidGet", 
                                                                    "AuditStoreDatabaseGuidGet",
                                                                    "AuditStoreDatabaseGuidGetV1",
                                                                    "DatabaseInstallationGet",
                                                                    "AuditStoreDatabaseInstallationGet",
                                                                    "AuditStoreDatabaseInstallationGetV1",
                                                                    "ExecuteAsServiceAccountGet",
                                                                    "AuditStoreExecuteAsServiceAccountGet",
                                                                    "AuditStoreExecuteAsServiceAccountGetV1"};
    }
}
