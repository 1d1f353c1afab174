/*
 * Plain holders for database catalog metadata: schemas, tables, stored procedures, columns,
 * indexes and procedure parameters. Each constructor copies its arguments into readonly fields and
 * the getters hand them back, apart from a few getters that return a fixed value or, for a
 * procedure parameter, derive one from the type name. Extra settings sit in a FieldSettings read
 * through GetExtraInfo. TableMetadata gathers ColumnInfo objects into an array it can search by
 * name and narrow with a pattern; it is the only type here whose state changes after construction.
 */
using System;

namespace EvdeFen.Sql
{
    /// <summary>
    /// Catalog and schema names exactly as passed; nothing is checked, so either getter may return
    /// null.
    /// </summary>
    public class SchemaInfo
    {
        private readonly string catalog;
        private readonly string schema;
        private readonly FieldSettings extra;

        public SchemaInfo(string catalog, string schema, FieldSettings extra)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.extra = extra;
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
    }

    public class TableInfo
    {
        private readonly string catalog;
        private readonly string schema;
        private readonly string table;
        private readonly string type;
        private readonly string remark;
        private readonly FieldSettings extra;

        public TableInfo(string catalog, string schema, string table, string type, string remark, FieldSettings extra)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.table = table;
            this.type = type;
            this.remark = remark;
            // An absent settings object becomes an empty one, so GetExtraInfo can call Y without a
            // null check.
            this.extra = extra ?? new FieldSettings();
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
        public string GetTableName() { return table; }
        public string GetTableType() { return type; }
        public string GetRemark() { return remark; }
        /// <summary>
        /// The 'as string' cast yields null when Y gives back null or a value of any other type, so
        /// callers only ever get a string or null.
        /// </summary>
        public string GetExtraInfo(string name) { return extra.Y(name) as string; }
    }

    /// <summary>
    /// A stored procedure's description; every value, the type included, is kept as text exactly as
    /// given.
    /// </summary>
    public class SpInfo
    {
        private readonly string catalog;
        private readonly string schema;
        private readonly string name;
        private readonly string description;
        private readonly string type;

        public SpInfo(string catalog, string schema, string name, string description, string type)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.name = name;
            this.description = description;
            this.type = type;
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
        public string GetProcedureName() { return name; }
        public string GetDescription() { return description; }
        public string GetProcedureType() { return type; }
    }

    public class ColumnInfo
    {
        private readonly string catalog, schema, table, name, dataTypeName, description, reference;
        private readonly int dataType, size, precision, scale, ordinal;
        private readonly bool isNullable, isKey, isReadonly;
        private readonly FieldSettings extra;

        /// <summary>
        /// ordinal defaults to -1 when the caller gives none, and extra and reference are optional;
        /// no argument is checked.
        /// </summary>
        public ColumnInfo(string catalog, string schema, string table, string name, int dataType, string dataTypeName, int size, int precision, int scale,
            bool isNullable, bool isKey, bool isReadonly, string description, int ordinal = -1, FieldSettings extra = null, string reference = null)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.table = table;
            this.name = name;
            this.dataType = dataType;
            this.dataTypeName = dataTypeName;
            this.size = size;
            this.precision = precision;
            this.scale = scale;
            this.isNullable = isNullable;
            this.isKey = isKey;
            this.isReadonly = isReadonly;
            this.description = description;
            this.ordinal = ordinal;
            // Same null default as in TableInfo: GetExtraInfo relies on extra never being null.
            this.extra = extra ?? new FieldSettings();
            this.reference = reference;
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
        public string GetTableName() { return table; }
        public string GetColumnName() { return name; }
        public int GetDataType() { return dataType; }
        public string GetDataTypeName() { return dataTypeName; }
        public int GetColumnSize() { return size; }
        public int GetPrecision() { return precision; }
        public int GetScale() { return scale; }
        public bool GetIsNullable() { return isNullable; }
        public bool GetIsKey() { return isKey; }
        public bool GetIsReadonly() { return isReadonly; }
        public string GetDescription() { return description; }
        public int GetOrdinal() { return ordinal; }
        /// <summary>
        /// These three return false whatever the constructor was given; no field backs them.
        /// </summary>
        public bool GetIsAutoIncrement() { return false; }
        public bool GetIsDbGenerated() { return false; }
        public bool GetIsHidden() { return false; }
        public string GetReference() { return reference; }
        public string GetExtraInfo(string name) { return extra.Y(name) as string; }
    }

    /// <summary>The columns of a table, found by position or by name, and narrowed by a pattern on a field.</summary>
    public class TableMetadata
    {
        private ColumnInfo[] columns;

        /// <summary>
        /// A null array becomes an empty one, so s() returns 0 and f, w and p find nothing instead
        /// of throwing.
        /// </summary>
        public TableMetadata(ColumnInfo[] columns) { this.columns = columns ?? new ColumnInfo[0]; }
        /// <summary>
        /// The cast throws InvalidCastException when the elements are not ColumnInfo; a null Array
        /// casts to null and is then replaced by an empty array.
        /// </summary>
        public TableMetadata(Array columns) : this((ColumnInfo[])columns) { }

        /// <summary>
        /// Returns the held array itself: changes to its elements show here, and after p runs, a
        /// reference taken earlier still holds the old, unfiltered columns.
        /// </summary>
        public ColumnInfo[] r() { return columns; }
        public int s() { return columns.Length; }
        /// <summary>
        /// Y, b and nO index straight into the array, so a position outside 0 to s()-1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public ColumnInfo Y(int index) { return columns[index]; }
        public string b(int index) { return columns[index].GetColumnName(); }
        public string nO(int index, string extraName) { return columns[index].GetExtraInfo(extraName); }

        /// <summary>The position of the named column of the table (any table when null), or -1.</summary>
        public int f(string name, string table)
        {
            // Names and tables compare case-insensitively and the first hit wins. Example: with Id
            // of table A at 0 and ID of table B at 1, f("id", "b") gives 1 and f("id", null) gives
            // 0.
            for (int i = 0; i < columns.Length; i++)
                if (string.Equals(columns[i].GetColumnName(), name, StringComparison.OrdinalIgnoreCase)
                    && (table == null || string.Equals(columns[i].GetTableName(), table, StringComparison.OrdinalIgnoreCase))) return i;
            return -1;
        }

        public ColumnInfo w(string name)
        {
            // Searches every table, so with duplicate names the lowest position is used; null when
            // nothing matches.
            int index = f(name, null);
            return index < 0 ? null : columns[index];
        }

        /// <summary>Keeps the columns whose SchemaName, TableName or ColumnName field matches the pattern by PatternMatch.Matches.</summary>
        public void p(int mode, string pattern, string field)
        {
            // The field name compares case-insensitively, and any other value, null included,
            // filters on the column name. FindAll keeps survivors in their old order in a new
            // array, so positions found before the call may no longer hold.
            columns = Array.FindAll(columns, c => PatternMatch.Matches(mode,
                string.Equals(field, "SchemaName", StringComparison.OrdinalIgnoreCase) ? c.GetSchemaName()
                    : string.Equals(field, "TableName", StringComparison.OrdinalIgnoreCase) ? c.GetTableName() : c.GetColumnName(), pattern));
        }
    }

    public class IndexInfo
    {
        private readonly string catalog, schema, table, indexName, column;
        private readonly bool isUnique, isPrimary;
        private readonly int ordinal;

        public IndexInfo(string catalog, string schema, string table, string indexName, string column, bool isUnique, bool isPrimary, int ordinal)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.table = table;
            this.indexName = indexName;
            this.column = column;
            this.isUnique = isUnique;
            this.isPrimary = isPrimary;
            this.ordinal = ordinal;
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
        public string GetTableName() { return table; }
        public string GetIndexName() { return indexName; }
        public string GetColumnName() { return column; }
        public bool GetIsUnique() { return isUnique; }
        public bool GetIsprimary() { return isPrimary; }
        /// <summary>
        /// Always "A", whatever the index was built with.
        /// </summary>
        public string GetSortOrder() { return "A"; }
        public int GetOrdinal() { return ordinal; }
    }

    public class SpParameterInfo
    {
        private readonly string catalog, schema, procedure, name, dataTypeName, description;
        private readonly int ordinal;
        private readonly bool isNullable;

        public SpParameterInfo(string catalog, string schema, string procedure, string name, int ordinal, string dataTypeName, string description, bool isNullable)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.procedure = procedure;
            this.name = name;
            this.ordinal = ordinal;
            this.dataTypeName = dataTypeName;
            this.description = description;
            this.isNullable = isNullable;
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
        public string GetProcedureName() { return procedure; }
        public string GetParameterName() { return name; }
        /// <summary>1: an input parameter, the only kind procedures declare.</summary>
        public int GetParamType() { return 1; }
        /// <summary>
        /// Worked out from the type name through TypeConverter.Code on each call rather than
        /// stored.
        /// </summary>
        public int GetDataType() { return TypeConverter.Code(dataTypeName); }
        public string GetDataTypeName() { return dataTypeName; }
        /// <summary>
        /// Precision, size and scale are fixed at -1 for every parameter.
        /// </summary>
        public int GetPrecision() { return -1; }
        public int GetColumnSize() { return -1; }
        public int GetScale() { return -1; }
        public bool GetIsNullable() { return isNullable; }
        /// <summary>
        /// Required is simply the negation of nullable.
        /// </summary>
        public bool GetIsRequired() { return !isNullable; }
        public string GetDescription() { return description; }
        public int GetOrdinal() { return ordinal; }
    }
}
