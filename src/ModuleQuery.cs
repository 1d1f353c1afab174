/*
 * Executes a parsed SQL statement against a CRM module and returns its rows as a result set.
 * Execute classifies the statement, loads the module's columns and, when the module exists,
 * ensures its schema and fills FieldSettings headers such as filter, fields, order_by, values and
 * id. Choose then picks a direct, streamed or paged query to run the request. For reads, the whole
 * WHERE is applied again in memory, and Result projects the rows onto the result columns.
 * ProcedureRunner reuses Result and RowColumns to shape the rows a procedure emits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EvdeFen.Sql;
using Newtonsoft.Json.Linq;

namespace MetadataCache
{
    /// <summary>
    /// Runs SELECT, INSERT, UPDATE and DELETE on a CRM module. A SELECT on "{Module}_Deleted" reads
    /// the module's deleted records. Reads are direct, paged when the PageSize property is set or
    /// the statement has LIMIT or OFFSET, and streamed when the StreamResults property is true.
    /// </summary>
    internal static class ModuleQuery
    {
        /// <summary>
        /// Stripped from a SELECT's table name to read deleted records; for example
        /// "Accounts_Deleted" becomes kind 4 on table "Accounts".
        /// </summary>
        private const string DeletedSuffix = "_Deleted";

        public static IResultSet Execute(ConnectionWrapper connection, IDataAccess dataAccess, SQLQuery query, QueryParameterCollection parameters)
        {
            SqlParser parser = query.GetQuery();
            int kind;
            string table = Statement(parser, out kind);
            // The length check keeps a bare "_Deleted" from becoming a read of a module with an
            // empty name.
            if (kind == 0 && table.EndsWith(DeletedSuffix, StringComparison.OrdinalIgnoreCase) && table.Length > DeletedSuffix.Length)
            {
                kind = 4;
                table = table.Substring(0, table.Length - DeletedSuffix.Length);
            }
            QueryExecutionContext context = new QueryExecutionContext(connection, dataAccess);
            // When this is null (no module, or a ParseException), no headers are built and the
            // result has no columns, yet the request still runs with the raw table name as its
            // source.
            ColumnInfo[] columns = TableColumns(dataAccess, table);
            FieldSettings headers = new FieldSettings();
            ColumnInfo[] resultColumns = columns ?? new ColumnInfo[0];
            // For kind 4 this is the name with the suffix already removed.
            object source = table;
            TableMetadata metadata = new TableMetadata(resultColumns);
            if (columns != null)
            {
                EnsureSchema(context, table);
                headers.A("table", ModuleName(dataAccess, table));
                SugarCrmJsonBuilder builder = new SugarCrmJsonBuilder(metadata, connection.GetConnectionProperty("Culture"));
                if (kind == 0 || kind == 4)
                {
                    string filter = builder.BuildFilter(parser, MetadataProvider.SupportsEnhancedSql(connection));
                    // The builder's fragment is wrapped in braces so it parses as a JSON object,
                    // and only its "filter" member is sent, serialized without indentation.
                    if (!string.IsNullOrEmpty(filter)) headers.A("filter", SugarCrmConnectionFactory.Json("{" + filter + "}")["filter"].ToString(Newtonsoft.Json.Formatting.None));
                    resultColumns = SelectedColumns(parser, metadata, table);
                    // Fields are trimmed only when there is no WHERE, because Matching
                    // re-evaluates the WHERE on the returned rows and may need columns outside the
                    // select list.
                    if (resultColumns.Length < columns.Length && parser.GetSelect().GetCriteria() == null)
                    {
                        List<string> names = new List<string>();
                        foreach (ColumnInfo column in resultColumns) names.Add(column.GetColumnName());
                        headers.A("fields", string.Join(",", names.ToArray()));
                    }
                    if (parser.GetSelect().GetOrderBy().Count > 0) headers.A("order_by", builder.BuildOrderBy(parser));
                }
                else
                {
                    // Kind 1 sends the insert values and kind 2 the update values, both normalized
                    // to compact JSON by Values.
                    if (kind == 1 || kind == 2) headers.A("values", Values(kind == 1 ? builder.BuildInsertValues(parser) : builder.BuildUpdateValues(parser)));
                    // UPDATE and DELETE address one record, so a missing WHERE Id = value fails
                    // here, before anything is sent.
                    if (kind == 2 || kind == 3) headers.A("id", RecordId(parser, parameters, table));
                }
            }
            QueryRequest request = new QueryRequest(query, parameters, 0, source, kind, SourceKind.Table, headers);
            QueryBase run = Choose(connection, context, request, parser, kind);
            // Only the reference is kept, so any new StateMessage assignment during the run counts
            // as a change, even one with the same text.
            string state = connection.StateMessage;
            run.Execute();
            StringList<FieldInfo> rows = run.GetResults();
            // A changed message with state code 2 is raised as InvalidObjectName instead of
            // returning the rows.
            if (!ReferenceEquals(state, connection.StateMessage) && connection.StateCode == 2)
                throw new ParseException("InvalidObjectName", connection.StateMessage);
            if (kind == 0 || kind == 4) rows = Matching(rows, parser.GetSelect().GetCriteria(), parameters, metadata);
            return Result(resultColumns, rows);
        }

        /// <summary>
        /// The rows that meet the whole WHERE. The server's filter carries only what
        /// SugarCrmJsonBuilder can send (it leaves out &lt;&gt;, and in enhanced mode what it cannot
        /// map), so the rest is applied here. A date column's value is compared as a date.
        /// </summary>
        private static StringList<FieldInfo> Matching(StringList<FieldInfo> rows, SqlConditionNode where, QueryParameterCollection parameters, TableMetadata metadata)
        {
            if (where == null) return rows;
            StringList<FieldInfo> kept = new StringList<FieldInfo>();
            foreach (FieldInfo row in rows)
                if (where.IsTrue(name => metadata.w(name)?.GetDataType() == 5 ? TypeConverter.Value(row.Get(name), 5) : row.Get(name), parameters)) kept.Add(row);
            return kept;
        }

        private static QueryBase Choose(ConnectionWrapper connection, QueryExecutionContext context, QueryRequest request, SqlParser parser, int kind)
        {
            // Writes and other non-read kinds always run directly, with no paging.
            if (kind != 0 && kind != 4) return new DirectQuery(context, request);
            int pageSize, limit, offset;
            // A missing, unparsable or negative PageSize becomes 0, meaning no page size was set.
            if (!int.TryParse(connection.GetConnectionProperty("PageSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out pageSize) || pageSize < 0) pageSize = 0;
            Limits(parser, out limit, out offset);
            // Streaming takes precedence over paging; without a PageSize it falls back to the
            // engine default page size.
            if (connection.GetConnectionProperty("StreamResults", false))
                return new StreamQuery(context, request, new PageSource(pageSize > 0 ? pageSize : EngineDefaults.Settings().PageSize, limit));
            // A limit below zero counts as no LIMIT. For example, with no PageSize, LIMIT 50
            // OFFSET 100 gives OffsetPageSource(50, 50, 100), while LIMIT 0 uses the engine
            // default page size.
            if (pageSize > 0 || limit >= 0 || offset > 0)
            {
                // A GUID in "N" format (32 hex digits, no dashes) is stored once per connection
                // and reused by later paged reads.
                if (connection.GetConnectionProperty("_userconnection") == null)
                    connection.SetConnectionProperty("_userconnection", Guid.NewGuid().ToString("N"));
                return new PagedQuery(context, request, new OffsetPageSource(pageSize > 0 ? pageSize : (limit > 0 ? limit : EngineDefaults.Settings().PageSize), limit, offset));
            }
            return new DirectQuery(context, request);
        }

        /// <summary>The columns of the module, or null when the server has no such module.</summary>
        private static ColumnInfo[] TableColumns(IDataAccess dataAccess, string table)
        {
            // Only a ParseException is turned into null; other exceptions propagate to the caller.
            try
            {
                ColumnInfo[] columns = dataAccess.GetColumns(null, null, table);
                return columns != null && columns.Length > 0 ? columns : null;
            }
            catch (ParseException)
            {
                return null;
            }
        }

        /// <summary>The module's name as the server spells it.</summary>
        private static string ModuleName(IDataAccess dataAccess, string table)
        {
            // The search ignores case and returns the first match, so the header carries the
            // server's spelling even if the SQL used another case.
            foreach (TableInfo info in dataAccess.GetTables(null, null, null))
                if (string.Equals(info.GetTableName(), table, StringComparison.OrdinalIgnoreCase)) return info.GetTableName();
            return table;
        }

        /// <summary>Creates the module's schema with CreateSchema when the schema store lacks it.</summary>
        private static void EnsureSchema(QueryExecutionContext context, string table)
        {
            // A script-kind context is created only to resolve the schema key and to run the
            // procedure.
            IProcedureContext procedureContext = context.CreateRequest(new QueryRequest(null, null, 0, null, -1, SourceKind.Script, null), null);
            // When the schema already exists, the method returns early and CreateSchema is not run
            // again.
            if (context.GetSchema().h(StringHelper.E(procedureContext, table)) != null) return;
            ((ProcedureContext)procedureContext).Values["tableName"] = table;
            procedureContext.Run(new CreateSchemaProcedure());
        }

        /// <summary>The statement's table and method kind: 0 SELECT, 1 INSERT, 2 UPDATE, 3 DELETE.</summary>
        private static string Statement(SqlParser parser, out int kind)
        {
            // The first statement part present wins. Kind 4 is never produced here, because
            // Execute derives it from the table name.
            if (parser.GetSelect() != null) { kind = 0; return parser.GetSelect().GetTableName(); }
            if (parser.GetInsert() != null) { kind = 1; return parser.GetInsert().GetTableName(); }
            if (parser.GetUpdate() != null) { kind = 2; return parser.GetUpdate().GetTableName(); }
            if (parser.GetDelete() != null) { kind = 3; return parser.GetDelete().GetTableName(); }
            throw new ParseException("NotSupported", "Only SELECT, INSERT, UPDATE and DELETE statements run on a module.");
        }

        /// <summary>The module columns the select list names, all for *; a name the module lacks is an error.</summary>
        private static ColumnInfo[] SelectedColumns(SqlParser parser, TableMetadata columns, string table)
        {
            List<ColumnInfo> selected = new List<ColumnInfo>();
            foreach (SqlColumn column in parser.GetSelect().GetColumns())
            {
                string name = column.GetColumnName();
                // A * anywhere in the list returns every column, ignoring any columns named before
                // it.
                if (name == "*") return columns.r();
                ColumnInfo found = columns.w(name);
                if (found == null) throw new ParseException("ColumnNotFound", "Column '" + name + "' does not exist in table '" + table + "'.");
                selected.Add(found);
            }
            // An empty select list is treated the same as *.
            return selected.Count == 0 ? columns.r() : selected.ToArray();
        }

        private static void Limits(SqlParser parser, out int limit, out int offset)
        {
            limit = parser.GetSelect().GetLimit();
            // A negative offset is clamped to 0, while the limit stays as parsed so Choose can
            // tell when there is no LIMIT.
            offset = Math.Max(0, parser.GetSelect().GetOffset());
        }

        /// <summary>The record an UPDATE or DELETE names with WHERE Id = value.</summary>
        private static string RecordId(SqlParser parser, QueryParameterCollection parameters, string table)
        {
            SqlStatement statement = parser.GetUpdate() != null ? (SqlStatement)parser.GetUpdate() : parser.GetDelete();
            // Only an id condition in the WHERE is taken; any other condition on the UPDATE or
            // DELETE is not sent.
            SqlExpression id = DataTypeMapper.c(statement.GetCriteria(), "id", false);
            if (id == null) throw new ParseException("NotSupported", "UPDATE and DELETE on " + table + " need WHERE Id = value.");
            // The value is evaluated without a row, so it can be a literal or a bound parameter.
            return id.Evaluate(null, parameters).GetValueAsString("");
        }

        private static string Values(string json)
        {
            // Null becomes empty, and bare members are wrapped in braces; for example "name":"x"
            // becomes {"name":"x"} before it is reparsed and serialized compactly.
            json = (json ?? "").Trim();
            if (!json.StartsWith("{")) json = "{" + json + "}";
            return SugarCrmConnectionFactory.Json(json).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>The rows as a result set; each column reads the row field of the same name, case aside.</summary>
        internal static IResultSet Result(ColumnInfo[] columns, StringList<FieldInfo> rows)
        {
            string[] fields = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++) fields[i] = columns[i].GetColumnName();
            StringList<FieldInfo> matched = new StringList<FieldInfo>();
            foreach (FieldInfo row in rows)
            {
                FieldInfo copy = new FieldInfo();
                // Matching ignores case and renames each field to the column's spelling. Fields
                // that no column names are dropped, and columns missing from a row stay absent in
                // its copy.
                foreach (string name in row.Names())
                    for (int i = 0; i < fields.Length; i++)
                        if (string.Equals(fields[i], name, StringComparison.OrdinalIgnoreCase)) copy.Set(fields[i], row.Get(name));
                matched.Add(copy);
            }
            return new RowResultSet(columns, fields, matched);
        }

        /// <summary>A text column for each field name the rows carry, in the order first met.</summary>
        internal static ColumnInfo[] RowColumns(string table, StringList<FieldInfo> rows)
        {
            // Names come from RowHelper.Names, so columns follow the order in which fields are
            // first met across the rows.
            List<string> names = RowHelper.Names(rows);
            ColumnInfo[] columns = new ColumnInfo[names.Count];
            for (int i = 0; i < columns.Length; i++)
                columns[i] = new ColumnInfo(null, null, table, names[i], 16, TypeConverter.s(16), 2000, 0, 0, true, false, true, null);
            return columns;
        }
    }

    /// <summary>Runs a registered procedure on a fresh procedure context and returns the rows it emits.</summary>
    internal static class ProcedureRunner
    {
        public static IResultSet Run(Type procedureType, ConnectionWrapper connection, IDataAccess dataAccess, SQLQuery query, QueryParameterCollection parameters)
        {
            QueryExecutionContext context = new QueryExecutionContext(connection, dataAccess);
            // The procedure type itself is the request source, with kind -1 and script source
            // kind, so no module lookup or headers are involved.
            DirectQuery run = new DirectQuery(context, new QueryRequest(query, parameters, 0, procedureType, -1, SourceKind.Script, null));
            run.Execute();
            StringList<FieldInfo> rows = run.GetResults();
            // The result columns are named after the procedure type and built from whatever fields
            // the emitted rows carry.
            return ModuleQuery.Result(ModuleQuery.RowColumns(procedureType.Name, rows), rows);
        }
    }
}
