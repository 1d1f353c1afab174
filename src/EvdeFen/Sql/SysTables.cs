/*
 * Supports statements run against the provider's metadata tables. MetadataBinder walks a statement
 * through SqlVisitor, checks each column against table metadata via a ColumnResolver, and stores
 * the output columns per statement in a weak table that Bound reads back afterwards. ProviderInfo
 * describes the provider's connection properties, capabilities and operators as rows. Listings
 * narrow and sort metadata items by a pattern. Process-wide or per-connection state lives in
 * NamedResults (per connection), QueryStatsLog and SyncStatus (static), each guarded by a lock on
 * its collection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EvdeFen.Sql
{
    internal enum ResultInfo { None, Partial, Full }

    internal partial interface IQueryEvaluationResult
    {
        ResultInfo GetResultInfo();
    }

    internal partial interface IQueryEvaluation
    {
        IQueryEvaluationResult CanExecute(SQLQuery query);
    }

    internal partial class EvaluationResult : IQueryEvaluationResult
    {
        private readonly ResultInfo info;
        public EvaluationResult(ResultInfo info) { this.info = info; }
        public ResultInfo GetResultInfo() { return info; }
    }

    /// <summary>Query behaviour flags: bit 2 asks for the column layout only.</summary>
    internal static partial class QueryBehavior
    {
        /// <summary>
        /// Tests bit value 2, so behavior 3 gives true and 1 gives false.
        /// </summary>
        public static bool SchemaOnly(int behavior) { return (behavior & 2) != 0; }
    }

    internal static partial class RequestError
    {
        /// <summary>
        /// Passes an empty string as the middle argument.
        /// </summary>
        public static Exception Create(int status, string message) { return new MetadataCache.CrmRequestException(status, "", message); }
    }

    /// <summary>Finds the column a name refers to among the bound tables.</summary>
    internal abstract partial class ColumnResolver
    {
        public abstract ColumnInfo Resolve(string table, string column);
    }

    internal partial class TableColumnResolver : ColumnResolver
    {
        private readonly ConnectionWrapper connection;
        private EntryMap<string, TableMetadata> tables = new EntryMap<string, TableMetadata>();
        private SqlParser query;

        public TableColumnResolver(ConnectionWrapper connection) { this.connection = connection; }

        /// <summary>
        /// Must be called before Resolve to bind the tables; a null map is replaced by an empty
        /// one, so Resolve then finds nothing.
        /// </summary>
        public void M(SqlParser query, EntryMap<string, TableMetadata> tables)
        {
            this.query = query;
            this.tables = tables ?? new EntryMap<string, TableMetadata>();
        }

        public override ColumnInfo Resolve(string table, string column)
        {
            KeyEnumerator keys = tables.Y();
            while (keys.BP())
            {
                string key = (string)keys.Bd();
                // Keys are compared in lower case. When the requested table is among the bound
                // ones, every other key is skipped; when it is not bound, or is null, all tables
                // are searched and the first case-blind column match wins.
                if (table != null && tables.ContainsKey(table.ToLower()) && key != table.ToLower()) continue;
                foreach (ColumnInfo info in tables.Get(key).r())
                    if (string.Equals(info.GetColumnName(), column, StringComparison.OrdinalIgnoreCase)) return info;
            }
            return null;
        }
    }

    /// <summary>One output column of a bound statement: its name and the row field it reads, or its expression.</summary>
    internal sealed class BoundColumn
    {
        /// <summary>
        /// Name is the output name (alias or column); Field and Info are set for plain columns,
        /// Expression for formula and other columns.
        /// </summary>
        public string Name;
        public string Field;
        public SqlExpression Expression;
        public ColumnInfo Info;
    }

    /// <summary>
    /// Binds a statement on a metadata table: expands *, checks that every column named in the
    /// select list, the WHERE and the ORDER BY exists, and records the output columns for StatementResultSet.
    /// </summary>
    internal partial class MetadataBinder : SqlVisitor
    {
        /// <summary>
        /// Keyed weakly by statement, so an entry lives only as long as its statement and does not
        /// keep it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<SqlStatement, List<BoundColumn>> bound = new ConditionalWeakTable<SqlStatement, List<BoundColumn>>();
        private readonly ConnectionWrapper connection;
        private readonly ColumnResolver resolver;
        private readonly string catalog, schema, table;
        private readonly EntryMap<string, TableMetadata> tables;
        private List<BoundColumn> columns;

        public MetadataBinder(ConnectionWrapper connection, ColumnResolver resolver, string catalog, string schema, string table, EntryMap<string, TableMetadata> tables)
        {
            this.connection = connection;
            this.resolver = resolver;
            this.catalog = catalog;
            this.schema = schema;
            this.table = table;
            this.tables = tables;
        }

        public static List<BoundColumn> Bound(SqlStatement statement)
        {
            List<BoundColumn> list;
            return statement != null && bound.TryGetValue(statement, out list) ? list : null;
        }

        public override void VisitStatement(SqlStatement statement)
        {
            columns = new List<BoundColumn>();
            // ConditionalWeakTable.Add throws on an existing key, so a re-bound statement's old
            // entry is removed first.
            bound.Remove(statement);
            bound.Add(statement, columns);
            // An empty select list is treated as SELECT * over the bound table.
            if (statement.GetColumns().Count == 0) AddAll();
        }

        public override void VisitColumn(SqlColumn column)
        {
            // A "*" expands in place, so "a, *, b" yields a, all columns, then b.
            if (column.IsWildcard()) { AddAll(); return; }
            if (column is SqlGeneralColumn)
            {
                ColumnInfo info = Find(column.GetColumnName());
                // Find throws ParseException for an unknown column. Field uses the metadata's
                // spelling, while Name keeps the alias or the name as written.
                columns.Add(new BoundColumn { Name = column.GetAlias(), Field = info.GetColumnName(), Info = info });
            }
            else
            {
                CheckExpression(column is SqlFormulaColumn ? ((SqlFormulaColumn)column).GetExpression() : column);
                columns.Add(new BoundColumn { Name = column.GetAlias(), Expression = column });
            }
        }

        public override void VisitCriteria(SqlCriteria criteria)
        {
            // Because Accept visits columns first, a WHERE may name an output alias and pass
            // without a metadata lookup.
            CheckExpression(criteria.GetLeft());
            CheckExpression(criteria.GetRight());
        }

        public override void VisitOrderBy(SqlOrderSpec order)
        {
            SqlExpression expr = order.GetExpression();
            // Only plain columns are checked; an expression ORDER BY is left unresolved.
            if (!(expr is SqlGeneralColumn)) return;
            string name = ((SqlGeneralColumn)expr).GetColumnName();
            foreach (BoundColumn c in columns)
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return;
            order.Resolve(Find(name).GetColumnName());
        }

        /// <summary>
        /// Recurses into lists and nested comparisons; value nodes and other expressions pass
        /// without a check.
        /// </summary>
        private void CheckExpression(SqlExpression expr)
        {
            if (expr is SqlGeneralColumn)
            {
                string name = ((SqlGeneralColumn)expr).GetColumnName();
                foreach (BoundColumn c in columns)
                    if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return;
                Find(name);
            }
            else if (expr is SqlExpressionList)
                foreach (SqlExpression item in ((SqlExpressionList)expr).GetExprList()) CheckExpression(item);
            else if (expr is SqlCriteria)
            {
                CheckExpression(((SqlCriteria)expr).GetLeft());
                CheckExpression(((SqlCriteria)expr).GetRight());
            }
            else if (expr is SqlCondition)
            {
                CheckExpression(((SqlCondition)expr).GetLeft());
                CheckExpression(((SqlCondition)expr).GetRight());
            }
        }

        private ColumnInfo Find(string name)
        {
            // table may be null, in which case the resolver searches all bound tables.
            ColumnInfo info = resolver.Resolve(table, name);
            if (info == null) throw new ParseException("", Messages.Format("The column [{0}] does not exist in the table [{1}].", name, table));
            return info;
        }

        private void AddAll()
        {
            // Looks the table up in lower case; a missing or null table adds no columns and raises
            // no error.
            TableMetadata metadata = table == null ? null : tables.Get(table.ToLower());
            if (metadata == null) return;
            foreach (ColumnInfo info in metadata.r())
                columns.Add(new BoundColumn { Name = info.GetColumnName(), Field = info.GetColumnName(), Info = info });
        }
    }

    /// <summary>Connection property rows: one FieldInfo per property, with the fields named in Fields.</summary>
    internal partial class PropertyRows
    {
        /// <summary>
        /// The field order that ConnectionProperties fills values into.
        /// </summary>
        public static readonly string[] Fields = { "Name", "ShortDescription", "Type", "Values", "Default", "Category", "Required", "Value", "IsSessionProperty", "PropertyName" };
        private readonly StringList<FieldInfo> rows = new StringList<FieldInfo>();

        public int s() { return rows.b(); }
        public FieldInfo h(int index) { return rows.id(index); }

        public void b(string[] values, string[] names)
        {
            FieldInfo row = RowHelper.NewRow();
            // Pairs names with values up to the shorter array; extra entries on either side are
            // dropped.
            for (int i = 0; i < names.Length && i < values.Length; i++) row.Set(names[i], values[i]);
            rows.Add(row);
        }

        public void t()
        {
            List<FieldInfo> sorted = new List<FieldInfo>(rows);
            // Sorts a copy by the Name field case-insensitively, then writes the order back into
            // the same list.
            sorted.Sort((x, y) => string.Compare(x.Get("Name"), y.Get("Name"), StringComparison.OrdinalIgnoreCase));
            for (int i = 0; i < sorted.Count; i++) rows.N(i, sorted[i]);
        }

        public StringList<FieldInfo> b() { return rows; }
    }

    /// <summary>What this provider declares about itself: its connection properties, SQL capabilities and operators.</summary>
    internal static partial class ProviderInfo
    {
        public static readonly string ProductName = "SugarCRM";

        /// <summary>
        /// Each row holds name, description, type, allowed values, default, category and the
        /// required flag, in that order.
        /// </summary>
        private static readonly string[][] properties =
        {
            new[] { "URL", "The address of the CRM server; requests go to {URL}/rest/v10/.", "string", "", "", "Connection", "true" },
            new[] { "User", "The user name used to log in.", "string", "", "", "Authentication", "true" },
            new[] { "Password", "The password used to log in.", "string", "", "", "Authentication", "true" },
            new[] { "ClientId", "The OAuth client id sent with the login.", "string", "", "sugar", "Authentication", "false" },
            new[] { "ClientSecret", "The OAuth client secret sent with the login.", "string", "", "", "Authentication", "false" },
            new[] { "Platform", "The platform name sent with the login.", "string", "", "base", "Authentication", "false" },
            new[] { "Timeout", "Seconds to wait for a server answer.", "int", "", "60", "Connection", "false" },
            new[] { "PageSize", "Records asked for in one page.", "int", "", "200", "Miscellaneous", "false" },
            new[] { "StreamResults", "Whether rows are handed on while pages still arrive.", "bool", "true,false", "false", "Miscellaneous", "false" },
            new[] { "MaxThreads", "Pages fetched at the same time.", "int", "", "1", "Miscellaneous", "false" },
            new[] { "PseudoColumns", "Pseudo columns reported as table columns, as Table=Column pairs.", "string", "", "", "Miscellaneous", "false" },
            new[] { "Location", "The folder that holds schema files.", "string", "", "", "Caching", "false" },
            new[] { "Culture", "The culture used to read numbers and dates.", "string", "", "", "Miscellaneous", "false" },
            new[] { "Logfile", "The file that receives the log.", "string", "", "", "Logging", "false" },
            new[] { "Verbosity", "How much the log records, from 1 to 5.", "string", "1,2,3,4,5", "1", "Logging", "false" },
        };

        private static readonly HashSet<string> capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "count" };
        private static readonly string[] operators = { "=", "!=", "<>", "<", "<=", ">", ">=", "LIKE", "NOT LIKE", "IN", "NOT IN", "IS NULL", "IS NOT NULL", "AND", "OR" };

        public static PropertyRows ConnectionProperties()
        {
            PropertyRows rows = new PropertyRows();
            foreach (string[] p in properties)
                rows.b(new[] { p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[4], "False", p[0] }, PropertyRows.Fields);
            return rows;
        }

        public static string Value(string key)
        {
            // Only these two keys are known, matched case-insensitively; the version comes from
            // this assembly's version.
            if (string.Equals(key, "DataSyncVer", StringComparison.OrdinalIgnoreCase)) return typeof(ProviderInfo).Assembly.GetName().Version.ToString();
            if (string.Equals(key, "DataSyncCat", StringComparison.OrdinalIgnoreCase)) return "CRM";
            return null;
        }

        public static bool Supports(string capability) { return capability != null && capabilities.Contains(capability); }

        /// <summary>
        /// Returns a copy, so callers cannot change the shared array.
        /// </summary>
        public static string[] Operators() { return (string[])operators.Clone(); }
    }

    /// <summary>This machine's id as a node of the provider.</summary>
    internal static partial class NodeInfo
    {
        public static string Id() { return Environment.MachineName; }
    }

    /// <summary>Row helpers: an empty row and a copy of a row.</summary>
    internal static partial class RowHelper
    {
        public static FieldInfo NewRow() { return new FieldInfo(); }

        public static FieldInfo Copy(FieldInfo source)
        {
            FieldInfo copy = new FieldInfo();
            StringHelper.CopyFields(source, copy, true);
            return copy;
        }

        /// <summary>The field names the rows carry, each once (case aside), in the order first met.</summary>
        public static List<string> Names(StringList<FieldInfo> rows)
        {
            List<string> names = new List<string>();
            // Names are compared case-insensitively and the first spelling met is kept; for
            // example, rows {Id, name} and {NAME, x} give Id, name, x.
            foreach (FieldInfo row in rows)
                foreach (string name in row.Names())
                    if (!names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) names.Add(name);
            return names;
        }
    }

    /// <summary>SQL LIKE match of a value against a pattern.</summary>
    internal static partial class PatternMatch
    {
        /// <summary>
        /// A null value or pattern never matches.
        /// </summary>
        public static bool Like(string value, string pattern) { return value != null && pattern != null && SqlCriteria.Like(value, pattern); }

        /// <summary>The narrowing rule of the listings' p: mode 5 is a LIKE pattern, any other mode an exact, case-blind match.</summary>
        public static bool Matches(int mode, string value, string pattern)
        {
            return mode == 5 ? Like(value, pattern) : string.Equals(value, pattern, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A pseudo column allowed for a table.</summary>
    internal partial class PseudoColumn
    {
        public string Table;
        public string Column;
        public PseudoColumn(string table, string column) { Table = table; Column = column; }
    }

    /// <summary>A column list that knows which columns are keys and which refer to another table.</summary>
    internal partial class KeyedTableMetadata : TableMetadata
    {
        public KeyedTableMetadata(ColumnInfo[] columns) : base(columns) { }
        public bool YR(int index) { return Y(index).GetIsKey(); }
        /// <summary>
        /// A null or empty GetReference counts as no reference.
        /// </summary>
        public bool c(int index) { return !StringHelper.IsNullOrEmpty(Y(index).GetReference()); }
    }

    /// <summary>A listing of metadata items that can be narrowed by a LIKE pattern on a named field and sorted.</summary>
    internal abstract partial class MetadataListing<T>
    {
        protected List<T> items;
        /// <summary>
        /// Copies the items, so narrowing never changes the caller's sequence; a null sequence
        /// gives an empty listing.
        /// </summary>
        protected MetadataListing(IEnumerable<T> items) { this.items = new List<T>(items ?? new T[0]); }
        protected abstract string Field(T item, string name);

        public int s() { return items.Count; }

        /// <summary>Keeps the items whose field matches the pattern by PatternMatch.Matches.</summary>
        public void p(int mode, string pattern, string field)
        {
            // Replaces the list with the survivors, so repeated calls narrow further. For example,
            // mode 5 with pattern "acc%" on TableName keeps names starting with "acc" in any case.
            items = items.FindAll(item => PatternMatch.Matches(mode, Field(item, field), pattern));
        }
    }

    internal partial class TableListing : MetadataListing<TableInfo>
    {
        public TableListing(IEnumerable<TableInfo> items) : base(items) { }
        public TableInfo A(int index) { return items[index]; }
        public void t() { items.Sort((x, y) => string.Compare(x.GetTableName(), y.GetTableName(), StringComparison.OrdinalIgnoreCase)); }

        protected override string Field(TableInfo item, string name)
        {
            if (string.Equals(name, "SchemaName", StringComparison.OrdinalIgnoreCase)) return item.GetSchemaName();
            if (string.Equals(name, "CatalogName", StringComparison.OrdinalIgnoreCase)) return item.GetCatalogName();
            // An unknown field name falls back to the table name; the other listings fall back
            // likewise to their main name.
            return item.GetTableName();
        }
    }

    internal partial class IndexListing : MetadataListing<IndexInfo>
    {
        public IndexListing(IEnumerable<IndexInfo> items) : base(items) { }
        public IndexInfo x(int index) { return items[index]; }

        protected override string Field(IndexInfo item, string name)
        {
            if (string.Equals(name, "SchemaName", StringComparison.OrdinalIgnoreCase)) return item.GetSchemaName();
            if (string.Equals(name, "ColumnName", StringComparison.OrdinalIgnoreCase)) return item.GetColumnName();
            return item.GetTableName();
        }
    }

    internal partial class ProcedureListing : MetadataListing<SpInfo>
    {
        public ProcedureListing(IEnumerable<SpInfo> items) : base(items) { }
        public SpInfo u(int index) { return items[index]; }

        protected override string Field(SpInfo item, string name)
        {
            if (string.Equals(name, "SchemaName", StringComparison.OrdinalIgnoreCase)) return item.GetSchemaName();
            return item.GetProcedureName();
        }
    }

    internal partial class ProcedureParameterListing : MetadataListing<SpParameterInfo>
    {
        public ProcedureParameterListing(IEnumerable<SpParameterInfo> items) : base(items) { }
        public SpParameterInfo D(int index) { return items[index]; }

        protected override string Field(SpParameterInfo item, string name)
        {
            if (string.Equals(name, "SchemaName", StringComparison.OrdinalIgnoreCase)) return item.GetSchemaName();
            if (string.Equals(name, "ColumnName", StringComparison.OrdinalIgnoreCase)) return item.GetParameterName();
            return item.GetProcedureName();
        }
    }

    /// <summary>The outcome of the last write on a connection: the table, the per-record results, the batch and the statement.</summary>
    internal partial class LastResult
    {
        private readonly SqlTable table;
        private readonly StringList<FieldInfo> results;
        private readonly string batch;
        private readonly SqlParser parser;

        public LastResult(SqlTable table, StringList<FieldInfo> results, string batch, SqlParser parser)
        {
            this.table = table;
            this.results = results;
            this.batch = batch;
            this.parser = parser;
        }

        public SqlTable D() { return table; }
        public StringList<FieldInfo> c() { return results; }
        public string E() { return batch; }
        public SqlParser N() { return parser; }
    }

    /// <summary>Named in-memory result tables kept for a connection, such as LastResultInfo.</summary>
    internal partial class NamedResults
    {
        private static readonly ConditionalWeakTable<ConnectionWrapper, EntryMap<string, IResultSet>> sources = new ConditionalWeakTable<ConnectionWrapper, EntryMap<string, IResultSet>>();
        private readonly EntryMap<string, IResultSet> tables;

        /// <summary>
        /// GetValue creates the map once per connection, so every NamedResults for the same
        /// connection shares it, and the map goes away with the connection.
        /// </summary>
        public NamedResults(ConnectionWrapper connection) { tables = sources.GetValue(connection, c => new EntryMap<string, IResultSet>()); }

        public void Put(string name, IResultSet result) { lock (tables) tables.Put(name.ToLower(), result); }

        public IResultSet I(string name)
        {
            IResultSet result;
            lock (tables) result = name == null ? null : tables.Get(name.ToLower());
            // A null name or an unknown name both throw ParseException.
            if (result == null) throw new ParseException("", Messages.Format("The table [{0}] does not exist.", name));
            return result;
        }
    }

    /// <summary>A point in time that formats itself with a Java-style pattern, in UTC.</summary>
    internal partial class Timestamp
    {
        private readonly DateTime value;
        public Timestamp(DateTime value) { this.value = value; }
        public DateTime Value { get { return value; } }

        public string Format(string format)
        {
            // ToUniversalTime treats a local or unspecified DateTime as local time.
            DateTime utc = value.ToUniversalTime();
            // A trailing Z is stripped from the pattern and replaced by a literal "+0000" after
            // formatting in the invariant culture; any other pattern is used as is.
            return utc.ToString(format.EndsWith("Z") ? format.Substring(0, format.Length - 1) : format, System.Globalization.CultureInfo.InvariantCulture) + (format.EndsWith("Z") ? "+0000" : "");
        }
    }

    /// <summary>Statistics of one query: id, connection id, SQL text, running flag, start time and affected rows.</summary>
    internal partial class QueryStats
    {
        public string Id;
        public string ConnectionId;
        public string Sql;
        public bool IsRunning;
        public Timestamp StartTime;
        public long AffectedRows;
    }

    /// <summary>The process-wide record of queries run, kept for sys_querystats (the latest 1000).</summary>
    internal static partial class QueryStatsLog
    {
        private static readonly List<QueryStats> stats = new List<QueryStats>();

        public static QueryStats Start(string connectionId, string queryId, string sql)
        {
            // A missing query id is replaced by a new GUID in 32-digit "N" form. Start time is
            // local now; Timestamp converts it when formatting.
            QueryStats stat = new QueryStats { Id = queryId ?? Guid.NewGuid().ToString("N"), ConnectionId = connectionId, Sql = sql, IsRunning = true, StartTime = new Timestamp(DateTime.Now) };
            lock (stats)
            {
                stats.Add(stat);
                // Keeps at most 1000 entries by dropping the oldest on each overflow.
                if (stats.Count > 1000) stats.RemoveAt(0);
            }
            return stat;
        }

        public static void End(QueryStats stat, long affectedRows)
        {
            // Updated under the same lock that Find uses, so a reader never sees the row count
            // without the finished flag.
            lock (stats) { stat.AffectedRows = affectedRows; stat.IsRunning = false; }
        }

        public static QueryStats[] Find(string connectionId, string queryId)
        {
            // A null filter matches everything; the result is a copied array, safe to use outside
            // the lock.
            lock (stats)
                return stats.FindAll(s => (connectionId == null || string.Equals(s.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase))
                    && (queryId == null || string.Equals(s.Id, queryId, StringComparison.OrdinalIgnoreCase))).ToArray();
        }
    }

    /// <summary>The sync status records kept under a connection's key, read one at a time.</summary>
    internal partial class SyncStatus
    {
        public sealed class Record
        {
            public string Query, Source, Destination, Other, Info, Status;
            public Timestamp LastModTime, LastRunTime;
            public long AffectedRows;
        }

        private static readonly EntryMap<string, List<Record>> records = new EntryMap<string, List<Record>>();
        private List<Record> selected = new List<Record>();
        private readonly List<Record> all;
        private int position = -1;

        private SyncStatus(List<Record> all) { this.all = all; }

        public static SyncStatus Open(ConnectionWrapper connection, string key)
        {
            // A null key maps to "". The reader gets a snapshot copy, so later Add calls do not
            // change it.
            lock (records) return new SyncStatus(new List<Record>(records.Get(key ?? "") ?? new List<Record>()));
        }

        public static void Add(string key, Record record)
        {
            lock (records)
            {
                List<Record> list = records.Get(key ?? "");
                if (list == null) records.Put(key ?? "", list = new List<Record>());
                // A record with the same query (case aside) is replaced, and the new one goes to
                // the end of the list.
                list.RemoveAll(r => string.Equals(r.Query, record.Query, StringComparison.OrdinalIgnoreCase));
                list.Add(record);
            }
        }

        public void I(string query)
        {
            // A null query selects all records; the cursor is reset so x must be called before
            // reading.
            selected = all.FindAll(r => query == null || string.Equals(r.Query, query, StringComparison.OrdinalIgnoreCase));
            position = -1;
        }

        public bool x() { return ++position < selected.Count; }
        private Record R { get { return selected[position]; } }
        public string L() { return R.Query; }
        public string w() { return R.Source; }
        public string D() { return R.Destination; }
        public string o() { return R.Other; }
        public Timestamp M() { return R.LastModTime; }
        public Timestamp Q() { return R.LastRunTime; }
        public long Y() { return R.AffectedRows; }
        public string E() { return R.Info; }
        public string h() { return R.Status; }
    }
}
