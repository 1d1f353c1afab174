/*
 * Serves FieldInfo rows as a forward-only result with typed reads. The constructor settles the
 * column list and one ColumnInfo per column; v then filters the rows by the statement's criteria,
 * sorts them stably by ORDER BY and cuts them by offset, limit and cap, replacing the held rows
 * and rewinding. Next steps through them and GetValue reads a field or evaluates an expression for
 * the current row, with Lookup mapping column names to row fields for criteria, sorting and
 * expressions alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvdeFen.Sql
{
    /// <summary>
    /// An in-memory result over FieldInfo rows. The columns are the statement's bound column list
    /// (see MetadataBinder), or else one text column per field the rows carry. v applies the statement's WHERE,
    /// ORDER BY, OFFSET and LIMIT to the rows, and a row cap (-1 for none).
    /// </summary>
    internal partial class StatementResultSet : IResultSet
    {
        private StringList<FieldInfo> rows;
        private readonly SqlStatement statement;
        private readonly IDataConnection connection;
        private readonly StatementNode parent;
        private readonly List<BoundColumn> columns;
        private readonly ColumnInfo[] metadata;
        /// <summary>
        /// -1 sits before the first row, so Next must be called once before GetValue.
        /// </summary>
        private int position = -1;

        public StatementResultSet(StringList<FieldInfo> rows, SqlStatement statement, IDataConnection connection, StatementNode parent)
        {
            this.rows = rows ?? new StringList<FieldInfo>();
            this.statement = statement;
            this.connection = connection;
            this.parent = parent;
            // Bound columns from the statement come first; without them each field name found in
            // the rows becomes a column reading the field of that name.
            columns = MetadataBinder.Bound(statement) ?? RowColumns(this.rows);
            metadata = new ColumnInfo[columns.Count];
            string table = statement == null ? null : statement.GetTableName();
            for (int i = 0; i < metadata.Length; i++)
            {
                ColumnInfo info = columns[i].Info;
                // A bound column's ColumnInfo is reused only when its name matches the column's
                // own; otherwise, as for an alias, a new nullable, read-only ColumnInfo is made
                // under the column's name, keeping the info's type and size or, with no info, text
                // type 16 and size 2000.
                metadata[i] = info != null && string.Equals(info.GetColumnName(), columns[i].Name, StringComparison.OrdinalIgnoreCase) ? info
                    : new ColumnInfo(null, null, table, columns[i].Name, info == null ? 16 : info.GetDataType(), info == null ? TypeConverter.s(16) : info.GetDataTypeName(), info == null ? 2000 : info.GetColumnSize(), 0, 0, true, false, true, null);
            }
        }

        public void v(int maxRows)
        {
            List<FieldInfo> list = new List<FieldInfo>();
            SqlConditionNode criteria = statement == null ? null : statement.GetCriteria();
            QueryParameterCollection parameters = statement == null || statement.Owner == null ? null : statement.Owner.GetParameters();
            foreach (FieldInfo row in rows)
            {
                FieldInfo current = row;
                if (criteria == null || criteria.IsTrue(name => Lookup(current, name), parameters)) list.Add(row);
            }
            SqlQueryStatement query = statement as SqlQueryStatement;
            if (query != null && query.GetOrderBy().Count > 0)
            {
                List<FieldInfo> sorted = new List<FieldInfo>(list);
                Comparison<FieldInfo> compare = (a, b) =>
                {
                    foreach (SqlOrderSpec order in query.GetOrderBy())
                    {
                        string name = order.GetResolvedColumnName();
                        int? c = SqlValue.Compare(new SqlValue(Lookup(a, name)), new SqlValue(Lookup(b, name)));
                        // When Compare gives no result, a row with a null value sorts before one
                        // with a value and two nulls tie; DESC then flips the sign, so nulls go
                        // last.
                        int r = c ?? (Lookup(a, name) == null ? (Lookup(b, name) == null ? 0 : -1) : 1);
                        if (r != 0) return order.GetOrder() == SqlOrderOptions.DESC ? -r : r;
                    }
                    return 0;
                };
                int n = 0;
                foreach (FieldInfo f in StableSort(sorted, compare)) list[n++] = f;
            }
            // Example: OFFSET 5, LIMIT 10 and maxRows 3 give skip 5 and take 3, keeping rows 5 to
            // 7; a negative limit sets no bound and a negative offset counts as 0.
            int skip = query == null ? 0 : Math.Max(0, query.GetOffset());
            int take = query == null || query.GetLimit() < 0 ? int.MaxValue : query.GetLimit();
            if (maxRows > -1) take = Math.Min(take, maxRows);
            StringList<FieldInfo> result = new StringList<FieldInfo>();
            for (int i = skip; i < list.Count && result.b() < take; i++) result.Add(list[i]);
            // The cut rows replace the held ones, so a further call filters, sorts and cuts this
            // result again, and reading restarts before the first row.
            rows = result;
            position = -1;
        }

        public ColumnInfo[] GetMetadata() { return metadata; }

        public bool Next()
        {
            // Moves at most one step past the last row, so further calls after the end keep
            // returning false.
            if (position < rows.b()) position++;
            return position < rows.b();
        }

        /// <summary>The value of a column in the current row, converted to the type code (16 text, 3 bool, 11 int, 1 long, 7 decimal, 8 double, 5/6 date).</summary>
        public object GetValue(int index, int type)
        {
            if (position < 0 || position >= rows.b()) throw new InvalidOperationException("No current row.");
            BoundColumn column = columns[index];
            FieldInfo row = rows.id(position);
            // A column with a field, or with neither field nor expression, reads the row by field
            // or name; only an expression-only column is evaluated, its names resolved through
            // Lookup.
            string text = column.Field != null || column.Expression == null ? row.Get(column.Field ?? column.Name)
                : column.Expression.Evaluate(name => Lookup(row, name), null).GetValueAsString(null);
            return TypeConverter.Value(text, type);
        }

        /// <summary>
        /// Puts the position at the end, so Next then returns false and GetValue throws.
        /// </summary>
        public void Close() { position = rows.b(); }

        private object Lookup(FieldInfo row, string name)
        {
            // A bound column's name resolves to its field, so criteria and ORDER BY can use
            // aliases; the first match wins and any other name is read from the row as is.
            foreach (BoundColumn c in columns)
                if (c.Field != null && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return row.Get(c.Field);
            return row.Get(name);
        }

        private static List<BoundColumn> RowColumns(StringList<FieldInfo> rows)
        {
            return RowHelper.Names(rows).ConvertAll(name => new BoundColumn { Name = name, Field = name });
        }

        private static List<FieldInfo> StableSort(List<FieldInfo> items, Comparison<FieldInfo> compare)
        {
            List<KeyValuePair<int, FieldInfo>> keyed = new List<KeyValuePair<int, FieldInfo>>();
            for (int i = 0; i < items.Count; i++) keyed.Add(new KeyValuePair<int, FieldInfo>(i, items[i]));
            // List.Sort is not stable, so rows that compare equal are ordered by their original
            // index to keep input order.
            keyed.Sort((a, b) => { int r = compare(a.Value, b.Value); return r != 0 ? r : a.Key.CompareTo(b.Key); });
            return keyed.ConvertAll(k => k.Value);
        }
    }
}
