/*
 * Defines attributes that describe database objects declaratively. Enums carry table, view,
 * constraint, index and full-text attributes, and enum fields carry column, property, mapping and
 * variable attributes. Columns are referred to by int numbers. ColumnMappingAttribute resolves
 * such a number by matching it against the constant values of an enum's members. Most members only
 * store constructor arguments. The exceptions are empty-list fallbacks for included columns,
 * argument checks in UniqueIndexAttribute, and ReturnType, which stays empty unless AsFunction is
 * set. ColumnMappingAttribute.Name alone does reflection work.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    //============================= Constraints: Classes

    [AttributeUsage(AttributeTargets.Enum)]
    public class UniqueConstraintAttribute : Attribute
    {
        /// <summary>
        /// Stores the column numbers as given; Columns hands back this same array without a copy.
        /// </summary>
        private int[] m_columns;

        public UniqueConstraintAttribute(int[] columns)
            : base()
        {
            m_columns = columns;
        }

        /// <summary>
        /// Arrays implement IList&lt;int&gt;, so callers can read and replace items, but Add or
        /// Remove throw NotSupportedException.
        /// </summary>
        public IList<int> Columns
        {
            get { return m_columns; }
        }
    }

    /// <summary>
    /// Uses the same column-list storage as UniqueConstraintAttribute under its own type, so the
    /// two can be told apart by attribute type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class PrimaryConstraintAttribute : Attribute
    {
        private int[] m_columns;

        public PrimaryConstraintAttribute(int[] columns)
            : base()
        {
            m_columns = columns;
        }

        public IList<int> Columns
        {
            get { return m_columns; }
        }
    }

    /// <summary>
    /// AllowMultiple lets one enum carry several indexes, each with its own key columns and
    /// optional included columns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = true)]
    public class IndexAttribute : Attribute
    {
        private int[] m_columns;

        private int[] m_includedColumns;

        public IndexAttribute(int[] columns)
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
            get { return m_columns; }
        }
        /// <summary>
        /// Returns a new empty list when no included columns were given, so callers can loop
        /// without a null check; Columns has no such fallback.
        /// </summary>
        public IList<int> IncludedColumns
        {
            get
            {
                if (m_includedColumns == null) { return new List<int>(); }
                return m_includedColumns;
            }
        }
    }

    /// <summary>
    /// Names the table for an enum; ColumnMappingAttribute.Name reads this Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class TableAttribute : Attribute
    {
        private string m_name;

        /// <summary>
        /// Stays false unless the two-argument constructor sets it.
        /// </summary>
        private bool m_suppressCreation;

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
            get { return m_name; }
        }

        public bool SuppressCreation
        {
            get { return m_suppressCreation; }
        }

    }

    /// <summary>
    /// Names a view for an enum; ColumnMappingAttribute.Name prefers this name over a
    /// TableAttribute name on the same type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class ViewAttribute : Attribute
    {
        private string m_name;

        private bool m_suppressCreation;

        public string Name
        {
            get { return m_name; }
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
    }



    /// <summary>
    /// Describes one column on an enum member: SQL type, optional length, nullability, identity,
    /// optional default and optional foreign key. The constructor overloads let any unset part keep
    /// its default: no length (null), not nullable, not identity, no default, no foreign table,
    /// foreign key 0, and delete action true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ColumnAttribute : Attribute
    {
        private System.Data.SqlDbType m_type;

        private int? m_maxLength;

        private bool m_isNullable;

        private bool m_isIdentity;

        private Type m_foreignTable;

        private int m_foreignKey;

        /// <summary>
        /// Defaults to true; only the overload taking fkDeleteAction can make it false.
        /// </summary>
        private bool m_foreignKeyDeleteAction = true;

        /// <summary>
        /// Stored alongside DefaultValue and returned as IsDefaultQuoted; nothing in this class
        /// applies quoting to the value.
        /// </summary>
        private bool m_isDefaultQuoted;

        private string m_defaultValue;

        /// <summary>
        /// Example: [Column(SqlDbType.Int)] chains to (type, false), giving a non-nullable,
        /// non-identity column with no length.
        /// </summary>
        public ColumnAttribute(System.Data.SqlDbType type) : this(type, false)
        {
            m_maxLength = null;
        }

        public ColumnAttribute(System.Data.SqlDbType type, bool isNullable)
        {
            m_type = type;
            m_maxLength = null;
            m_isNullable = isNullable;
            m_isIdentity = false;
        }

        public ColumnAttribute(System.Data.SqlDbType type, bool isNullable, string defaultValue, bool isDefaultQuoted)
            : this(type, isNullable)
        {
            m_defaultValue = defaultValue;
            m_isDefaultQuoted = isDefaultQuoted;
        }

        public ColumnAttribute(System.Data.SqlDbType type, bool isNullable, bool isIdentity)
            : this(type, isNullable)
        {
            m_maxLength = null;
            m_isIdentity = isIdentity;
        }

        public ColumnAttribute(System.Data.SqlDbType type, bool isNullable, bool isIdentity, string defaultValue, bool isDefaultQuoted)
            : this(type, isNullable, isIdentity)
        {
            m_maxLength = null;
            m_defaultValue = defaultValue;
            m_isDefaultQuoted = isDefaultQuoted;
        }

        /// <summary>
        /// ForeignKey is stored as a column number of the ForeignTable type, and the delete action
        /// stays true.
        /// </summary>
        public ColumnAttribute(System.Data.SqlDbType type, bool isNullable, bool isIdentity, Type foreignTable, int foreignKey)
            : this(type, isNullable, isIdentity)
        {
            m_foreignTable = foreignTable;
            m_foreignKey = foreignKey;
        }

        public ColumnAttribute(System.Data.SqlDbType type, bool isNullable, bool isIdentity, Type foreignTable, int foreignKey, bool fkDeleteAction)
            : this(type, isNullable, isIdentity, foreignTable, foreignKey)
        {
            this.m_foreignKeyDeleteAction = fkDeleteAction;
        }

        /// <summary>
        /// Example: [Column(SqlDbType.NVarChar, 255)] gives a non-nullable NVarChar column with
        /// MaxLength 255, as on DatabaseVersionGetResultset.Version.
        /// </summary>
        public ColumnAttribute(System.Data.SqlDbType type, int maxLength) : this(type, maxLength, false)
        {
        }

        public ColumnAttribute(System.Data.SqlDbType type, int maxLength, bool isNullable)
        {
            m_type = type;
            m_maxLength = maxLength;
            m_isNullable = isNullable;
            m_isIdentity = false;
        }

        public ColumnAttribute(System.Data.SqlDbType type, int maxLength, bool isNullable, string defaultValue, bool isDefaultQuoted)
            : this(type, maxLength, isNullable)
        {
            m_defaultValue = defaultValue;
            m_isDefaultQuoted = isDefaultQuoted;
        }

        /// <summary>
        /// Sets all four values itself instead of chaining, and leaves default, foreign table and
        /// delete action at their field initial values.
        /// </summary>
        public ColumnAttribute(System.Data.SqlDbType type, int maxLength, bool isNullable, bool isIdentity)
        {
            m_type = type;
            m_maxLength = maxLength;
            m_isNullable = isNullable;
            m_isIdentity = isIdentity;
        }

        public ColumnAttribute(System.Data.SqlDbType type, int maxLength, bool isNullable, bool isIdentity, Type foreignTable, int foreignKey)
            : this(type, maxLength, isNullable, isIdentity)
        {
            m_foreignTable = foreignTable;
            m_foreignKey = foreignKey;
        }

        public System.Data.SqlDbType Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// Null means no length was given, which differs from a length of 0.
        /// </summary>
        public int? MaxLength
        {
            get { return m_maxLength; }
        }

        public bool IsNullable
        {
            get { return m_isNullable; }
        }

        public bool IsIdentity
        {
            get { return m_isIdentity; }
        }

        public Type ForeignTable
        {
            get { return m_foreignTable; }
        }

        public int ForeignKey
        {
            get { return m_foreignKey; }
        }

        public bool FkDeleteAction
        {
            get { return m_foreignKeyDeleteAction; }
        }

        public bool IsDefaultQuoted
        {
            get { return m_isDefaultQuoted; }
        }

        public string DefaultValue
        {
            get { return m_defaultValue; }
        }

    }

    [AttributeUsage(AttributeTargets.Field)]
    public class VariableAttribute : Attribute
    {
        private Direction m_direction;

        public VariableAttribute(Direction direction)
        {
            m_direction = direction;
        }

        public Direction Direction
        {
            get { return m_direction; }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InputMappingAttribute : Attribute
    {
        private int m_variable;


        public InputMappingAttribute(int variable)
        {
            m_variable = variable;
        }

        public int Variable
        {
            get { return m_variable; }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class OutputMappingAttribute : Attribute
    {
        private int m_variable;

        private System.Data.SqlDbType m_dbType;

        private int m_size;

        /// <summary>
        /// Size stays 0 with this two-argument constructor.
        /// </summary>
        public OutputMappingAttribute(int variable, System.Data.SqlDbType dbType)
        {
            m_variable = variable;
            m_dbType = dbType;
        }

        public OutputMappingAttribute(int variable, System.Data.SqlDbType dbType, int size)
        {
            m_variable = variable;
            m_dbType = dbType;
            m_size = size;
        }

        public int Variable
        {
            get { return m_variable; }
        }

        public System.Data.SqlDbType DbType
        {
            get { return m_dbType; }
        }

        public int Size
        {
            get { return m_size; }
        }
    }

    /// <summary>
    /// Carries no data; its presence on a field is the whole signal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MaskTraceValueAttribute : Attribute
    {
    }

    /// <summary>
    /// Points at one column of a table or view enum by type and member value; Name turns that into
    /// a bracketed SQL identifier.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ColumnMappingAttribute : Attribute
    {

        private Type m_table;

        private int m_column;

        /// <summary>
        /// Leaves the table null and the column 0.
        /// </summary>
        public ColumnMappingAttribute()
        {
        }

        public ColumnMappingAttribute(Type table, int column)
        {
            m_table = table;
            m_column = column;
        }

        /// <summary>
        /// Resolves the name through reflection on every read; nothing is cached.
        /// </summary>
        public string Name
        {
            get
            {
                string tableName = null;

                TableAttribute attr = System.Attribute.GetCustomAttribute(m_table, typeof(TableAttribute)) as TableAttribute;

                if (attr != null)
                {
                    tableName = attr.Name;
                }

                // Checked after TableAttribute, so a type with both attributes resolves to the
                // view name.
                ViewAttribute attr1 = System.Attribute.GetCustomAttribute(m_table, typeof(ViewAttribute)) as ViewAttribute;
                if (attr1 != null)
                {
                    tableName = attr1.Name;
                }

                if (tableName == null)
                {
                    throw new Exception("Table name is not defined.  Please use TableAttribute to define the table name");
                }

                // Enum members are the enum's public static fields; their raw constant values are
                // compared with m_column, and the first match wins.
                foreach (FieldInfo field in m_table.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // The cast to int needs an int-based enum; any other underlying type throws
                    // InvalidCastException here.
                    if ((int)field.GetRawConstantValue() == m_column)
                    {
                        // Example: a type marked [Table("Session")] with member Id = 2 and column
                        // 2 gives [Session].[Id].
                        return string.Concat("[", tableName, "].[", field.Name, "]");
                    }
                }

                // Reached when no member of the type has the mapped value.
                throw new Exception("Unknown column mapped by ColumnMappingAttribute");
            }
        }
    }

    /// <summary>
    /// Marks classes; it holds no data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ContainsStoredProcedureAttribute : Attribute
    {
    }

    /// <summary>
    /// Has no AttributeUsage, so the language default applies: any target, once per element,
    /// inherited. Its settings are named properties, e.g. [StoredProcedure(AsFunction = true,
    /// ReturnType = "int")].
    /// </summary>
    public class StoredProcedureAttribute : Attribute
    {
        /// <summary>
        /// Holds the enum's zero member until ExecuteAs is assigned.
        /// </summary>
        private System.Security.Principal.WellKnownSidType m_executeAs;

        private string m_executeBy;

        private bool m_asFunction;

        private string m_returnType;

        private bool m_doNotRegister;

        /// <summary>
        /// Indicates whether or not to register a stored procedure to SQL
        /// You cannot see error message from C# unit tests in registering
        /// a stored procedure. Therefore, we have to add this attribute
        /// so that we are able to register a stored procedure to get meaningful
        /// error message and register an assembly. This flag should be used
        /// for testing only since it creates a dependency between production code
        /// and test code.
        /// </summary>
        public bool DoNotRegister
        {
            get { return m_doNotRegister; }
            set { m_doNotRegister = value; }
        }

        public bool AsFunction
        {
            get { return m_asFunction; }
            set { m_asFunction = value; }
        }

        public System.Security.Principal.WellKnownSidType ExecuteAs
        {
            get { return m_executeAs; }
            set { m_executeAs = value; }
        }

        public string ExecuteBy
        {
            get { return m_executeBy; }
            set { m_executeBy = value; }
        }

        public string ReturnType
        {
            // Reads as an empty string unless AsFunction is true, whatever was assigned; the
            // stored value appears again once AsFunction becomes true.
            get { return m_asFunction == false ? "" : m_returnType; }
            set { m_returnType = value; }
        }
    }

    /// <summary>
    /// Also has no AttributeUsage. HasDefaultValue separates having no default from having a
    /// default whose value is null, and MaxSize is 0 when unset.
    /// </summary>
    public class StoredProcedureParameterAttribute : Attribute
    {
        public bool HasDefaultValue
        {
            get;
            set;
        }

        public object DefaultValue
        {
            get;
            set;
        }

        public int MaxSize
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Uses the same column-list storage as UniqueConstraintAttribute under its own type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class FullTextColumnAttribute : Attribute
    {
        private int[] m_columns;

        public FullTextColumnAttribute(int[] columns)
            : base()
        {
            m_columns = columns;
        }

        public IList<int> Columns
        {
            get { return m_columns; }
        }
    }

    /// <summary>
    /// Holds a type and an optional length for a field; MaxLength stays null with the one-argument
    /// constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PropertyAttribute : Attribute
    {
        private System.Data.SqlDbType m_type;

        private int? m_maxLength;

        public PropertyAttribute(System.Data.SqlDbType type)
        {
            m_type = type;
            m_maxLength = null;
        }

        public PropertyAttribute(System.Data.SqlDbType type, int maxLength)
        {
            m_type = type;
            m_maxLength = maxLength;
        }

        public System.Data.SqlDbType Type
        {
            get { return m_type; }
        }

        public int? MaxLength
        {
            get { return m_maxLength; }
        }
    }

    /// <summary>
    /// Describes a unique index on an enum, with optional included columns, optional per-column
    /// sort orders and an ignore-duplicate-key flag. Every constructor routes through the first
    /// one, which rejects null columns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class UniqueIndexAttribute : Attribute
    {
        private int[] m_columns;
        private int[] m_includedColumns;
        private SortOrder[] m_sortOrders;
        private bool m_ignoreDuplicateKey;

        public UniqueIndexAttribute(int[] columns, bool ignoreDuplicateKey)
        {
            if (columns == null)
            {
                throw new ArgumentNullException("columns");
            }

            m_columns = columns;
            m_ignoreDuplicateKey = ignoreDuplicateKey;
        }

        /// <summary>
        /// Included columns may be null, and IncludedColumns then returns an empty list.
        /// </summary>
        public UniqueIndexAttribute(int[] columns, int[] includedColumns, bool ignoreDuplicateKey)
            : this(columns, ignoreDuplicateKey)
        {
            m_includedColumns = includedColumns;
        }

        /// <summary>
        /// this(columns, ...) runs first, so null columns throw before sortOrders is checked and
        /// columns.Length is never read on null. Example: columns {1, 3} with sortOrders
        /// {Ascending} throws InvalidOperationException, while {Ascending, Descending} is accepted.
        /// </summary>
        public UniqueIndexAttribute(int[] columns, SortOrder[] sortOrders, bool ignoreDuplicateKey)
            : this(columns, ignoreDuplicateKey)
        {
            if (sortOrders == null)
            {
                throw new ArgumentNullException("sortOrders");
            }

            if (columns.Length != sortOrders.Length)
            {
                throw new InvalidOperationException("Number of elements specified in columns argument must match the number of elements specified in sortOrders argument.");
            }

            m_sortOrders = sortOrders;
        }

        public UniqueIndexAttribute(int[] columns, int[] includedColumns, SortOrder[] sortOrders, bool ignoreDuplicateKey)
            : this(columns, sortOrders, ignoreDuplicateKey)
        {
            m_includedColumns = includedColumns;
        }

        public IList<int> Columns
        {
            get { return m_columns; }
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
            get { return m_ignoreDuplicateKey; }
        }

        /// <summary>
        /// Null when no sort orders were given; unlike IncludedColumns, there is no empty fallback.
        /// </summary>
        public IList<SortOrder> SortOrders
        {
            get { return m_sortOrders; }
        }

        /// <summary>
        /// Nested here, so attribute arguments spell it UniqueIndexAttribute.SortOrder.Ascending.
        /// </summary>
        public enum SortOrder
        {
            Ascending,
            Descending
        }
    }
}
