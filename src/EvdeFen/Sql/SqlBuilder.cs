/*
 * Turns parsed SQL statements back into SQL text and helps build JSON request bodies. Dialect
 * decides quoting, parameter markers and row-limit syntax; SqlBuilder walks a statement, renders
 * each part through Render and Id under its RebuildOptions, and records the values of the markers
 * it writes in a fresh collection per Build call. DataTypeMapper, ColumnValueSet and DateParser
 * separately map column types to JSON value kinds, collect values into a JSON object and rewrite
 * date texts in ISO form.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace EvdeFen.Sql
{
    /// <summary>How a dialect spells names, parameter markers and row limits; the defaults are SQLite's.</summary>
    public abstract partial class Dialect
    {
        /// <summary>
        /// Embedded double quotes are doubled: my"col becomes "my""col".
        /// </summary>
        public virtual string QuoteIdentifier(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }
        public virtual string ParameterMarker(string name) { return "@" + name; }

        /// <summary>
        /// Example: (10, 0) gives " LIMIT 10", (10, 5) gives " LIMIT 10 OFFSET 5", (-1, 0) gives
        /// nothing and (-1, 5) gives " LIMIT -1 OFFSET 5".
        /// </summary>
        public virtual string LimitClause(int limit, int offset)
        {
            if (limit < 0 && offset <= 0) return "";
            return " LIMIT " + limit.ToString(CultureInfo.InvariantCulture) + (offset > 0 ? " OFFSET " + offset.ToString(CultureInfo.InvariantCulture) : "");
        }
    }

    internal sealed class DefaultDialect : Dialect { }

    public partial class MySQLDialect : Dialect
    {
        public override string QuoteIdentifier(string name) { return "`" + name.Replace("`", "``") + "`"; }

        public override string LimitClause(int limit, int offset)
        {
            if (limit < 0 && offset <= 0) return "";
            // The offset comes first, and with no limit the count is the largest unsigned 64-bit
            // value. Example: (10, 20) gives " LIMIT 20, 10".
            string count = limit < 0 ? "18446744073709551615" : limit.ToString(CultureInfo.InvariantCulture);
            return " LIMIT " + (offset > 0 ? offset.ToString(CultureInfo.InvariantCulture) + ", " : "") + count;
        }
    }

    public partial class OracleDialect : Dialect
    {
        public override string ParameterMarker(string name) { return ":" + name; }

        public override string LimitClause(int limit, int offset)
        {
            // Example: (10, 20) gives " OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY", (10, 0) gives "
            // FETCH FIRST 10 ROWS ONLY" and (-1, 0) gives an empty string.
            string s = offset > 0 ? " OFFSET " + offset.ToString(CultureInfo.InvariantCulture) + " ROWS" : "";
            return limit < 0 ? s : s + " FETCH " + (offset > 0 ? "NEXT " : "FIRST ") + limit.ToString(CultureInfo.InvariantCulture) + " ROWS ONLY";
        }
    }

    /// <summary>Switches for rebuilding SQL: quote every name, upper-case unquoted names, pass literal values as parameters.</summary>
    public partial class RebuildOptions
    {
        public bool QuoteIdentifiers;
        public bool UpperCaseIdentifiers;
        public bool ParameterizeValues;

        /// <summary>
        /// These presets are shared static instances: setting a field on one changes it for every
        /// builder holding it, so change a copy from Clone instead.
        /// </summary>
        public static readonly RebuildOptions SQLite = new RebuildOptions { QuoteIdentifiers = true, ParameterizeValues = true };
        public static readonly RebuildOptions MySQL = new RebuildOptions { QuoteIdentifiers = true, ParameterizeValues = true };
        public static readonly RebuildOptions Oracle = new RebuildOptions { UpperCaseIdentifiers = true, ParameterizeValues = true };

        public RebuildOptions Clone() { return (RebuildOptions)MemberwiseClone(); }
    }

    /// <summary>
    /// Writes a parsed statement back as SQL of the builder's dialect (the default dialect is SQLite's).
    /// With ParameterizeValues each literal becomes a marker p1, p2, ... whose value GetParameters() holds.
    /// </summary>
    public partial class SqlBuilder
    {
        public const string DEFAULT_DIALECT = "SQLite";
        public const string MYSQL_DIALECT = "MySQL";
        public const string ORACLE_DIALECT = "Oracle";

        private readonly Dialect dialect;
        /// <summary>
        /// A new builder starts with every switch off: plain names unquoted, case kept, literals
        /// written inline.
        /// </summary>
        private RebuildOptions options = new RebuildOptions();
        private QueryParameterCollection parameters = new QueryParameterCollection();
        /// <summary>
        /// Set only by Build(SqlParser), so it stays in effect for later Build(SqlStatement) calls.
        /// </summary>
        private QueryParameterCollection bound;

        public SqlBuilder(Dialect dialect) { this.dialect = dialect ?? new DefaultDialect(); }

        public void SetBuildOptions(RebuildOptions options) { this.options = options ?? new RebuildOptions(); }
        public RebuildOptions GetBuildOptions() { return options; }
        /// <summary>
        /// Returns the SQLite name whatever dialect the builder was given.
        /// </summary>
        public virtual string GetDialect() { return DEFAULT_DIALECT; }

        /// <summary>
        /// The copy shares the dialect object and gets its own options, but starts with empty
        /// parameters and no bound ones.
        /// </summary>
        public virtual SqlBuilder Clone()
        {
            SqlBuilder copy = new SqlBuilder(dialect);
            copy.SetBuildOptions(options.Clone());
            return copy;
        }

        public QueryParameterCollection GetParameters() { return parameters; }

        public string Build(SqlParser parser)
        {
            // bound must be set before rendering, since Render looks parameter values up there
            // first.
            bound = parser.GetParameters();
            return Build(parser.GetStatement());
        }

        public string Build(SqlStatement s)
        {
            // Reset per build, so GetParameters reflects only the latest call and literal
            // numbering restarts at p1.
            parameters = new QueryParameterCollection();
            StringBuilder sb = new StringBuilder();
            if (s is SqlQueryStatement)
            {
                SqlQueryStatement q = (SqlQueryStatement)s;
                sb.Append(q.IsDistinct() ? "SELECT DISTINCT " : "SELECT ");
                int i = 0;
                foreach (SqlColumn c in q.GetColumns())
                {
                    if (i++ > 0) sb.Append(", ");
                    sb.Append(Render(c is SqlFormulaColumn ? ((SqlFormulaColumn)c).GetExpression() : c));
                    if (c.HasAlias()) sb.Append(" AS ").Append(Id(c.GetAlias()));
                }
                sb.Append(" FROM ").Append(Table(q.GetTable())).Append(Where(q));
                i = 0;
                foreach (SqlOrderSpec o in q.GetOrderBy())
                {
                    sb.Append(i++ == 0 ? " ORDER BY " : ", ").Append(Render(o.GetExpression()));
                    if (o.GetOrder() == SqlOrderOptions.DESC) sb.Append(" DESC");
                }
                sb.Append(dialect.LimitClause(q.GetLimit(), q.GetOffset()));
            }
            else if (s is SqlInsertStatement)
            {
                StringBuilder values = new StringBuilder();
                sb.Append("INSERT INTO ").Append(Table(s.GetTable())).Append(" (");
                int i = 0;
                foreach (SqlColumn c in s.GetColumns())
                {
                    string sep = i++ > 0 ? ", " : "";
                    sb.Append(sep).Append(Id(c.GetColumnName()));
                    // Names and values are built side by side with the same separator, so the nth
                    // value lines up with the nth column.
                    values.Append(sep).Append(Render(c.GetValueExpr()));
                }
                sb.Append(") VALUES (").Append(values).Append(")");
            }
            else if (s is SqlUpdateStatement)
            {
                sb.Append("UPDATE ").Append(Table(s.GetTable())).Append(" SET ");
                int i = 0;
                foreach (SqlColumn c in s.GetColumns())
                    sb.Append(i++ > 0 ? ", " : "").Append(Id(c.GetColumnName())).Append(" = ").Append(Render(c.GetValueExpr()));
                sb.Append(Where(s));
            }
            else if (s is SqlDeleteStatement)
                sb.Append("DELETE FROM ").Append(Table(s.GetTable())).Append(Where(s));
            else
            {
                // Any other statement type is written as a procedure call: EXEC name, then each
                // argument, preceded by @name = when the column has a name.
                sb.Append("EXEC ").Append(Table(s.GetTable()));
                int i = 0;
                foreach (SqlColumn c in s.GetColumns())
                {
                    sb.Append(i++ > 0 ? ", " : " ");
                    if (c.GetColumnName() != null) sb.Append("@").Append(c.GetColumnName()).Append(" = ");
                    sb.Append(Render(c.GetValueExpr()));
                }
            }
            return sb.ToString();
        }

        private string Where(SqlStatement s) { return s.GetCriteria() == null ? "" : " WHERE " + Render(s.GetCriteria()); }

        private string Table(SqlTable t)
        {
            string name = (t.GetCatalog() != null ? Id(t.GetCatalog()) + "." : "") + (t.GetSchema() != null ? Id(t.GetSchema()) + "." : "") + Id(t.GetName());
            return t.GetAlias() == null ? name : name + " " + Id(t.GetAlias());
        }

        private static readonly Regex Plain = new Regex("^[A-Za-z_][A-Za-z0-9_$#]*$");

        private string Id(string name)
        {
            if (name == "*") return name;
            // Only plain names can stay unquoted, and only with QuoteIdentifiers off;
            // UpperCaseIdentifiers then applies. Example with the Oracle preset: name becomes
            // NAME, while first name is quoted by the dialect, here with double quotes.
            if (!options.QuoteIdentifiers && Plain.IsMatch(name)) return options.UpperCaseIdentifiers ? name.ToUpperInvariant() : name;
            return dialect.QuoteIdentifier(name);
        }

        internal string Render(SqlExpression e)
        {
            if (e is SqlCondition)
            {
                SqlCondition c = (SqlCondition)e;
                string op = c.GetLogicOp() == SqlLogicalOperator.And ? " AND " : " OR ";
                // Both sides go through Child, which brackets a nested condition using the other
                // logical operator.
                return Child(c.GetLeft(), c.GetLogicOp()) + op + Child(c.GetRight(), c.GetLogicOp());
            }
            if (e is SqlCriteria)
            {
                SqlCriteria c = (SqlCriteria)e;
                string op = c.GetOperatorAsString();
                if (op == "IS" || op == "IS NOT") return Render(c.GetLeft()) + " " + op + " NULL";
                string right = Render(c.GetRight());
                // IN and NOT IN both end in IN; a right side that is not already a list, which
                // writes its own brackets, is wrapped in brackets.
                return Render(c.GetLeft()) + " " + op + " " + (op.EndsWith("IN") && !(c.GetRight() is SqlExpressionList) ? "(" + right + ")" : right);
            }
            if (e is SqlExpressionList)
            {
                StringBuilder sb = new StringBuilder("(");
                // The builder starts with "(", so a length above 1 means an item is written and a
                // comma is needed.
                foreach (SqlExpression item in ((SqlExpressionList)e).GetExprList()) sb.Append(sb.Length > 1 ? ", " : "").Append(Render(item));
                return sb.Append(")").ToString();
            }
            if (e is SqlFormulaColumn) return Render(((SqlFormulaColumn)e).GetExpression());
            if (e is SqlColumn)
            {
                SqlColumn c = (SqlColumn)e;
                // The table is rebuilt without its alias, so the prefix is the catalog, schema and
                // table name as set.
                return (c.GetTable() != null ? Table(new SqlTable(c.GetTable().GetCatalog(), c.GetTable().GetSchema(), c.GetTable().GetName(), null)) + "." : "") + Id(c.GetColumnName());
            }
            // Anything not matched above must be a SqlValueExpression, or this cast throws
            // InvalidCastException.
            SqlValueExpression v = (SqlValueExpression)e;
            if (v.IsParameter())
            {
                // Leading @, : and ? are stripped so the name takes the dialect's own marker: @id
                // becomes :id for Oracle.
                string name = v.GetParameterName().TrimStart('@', ':', '?');
                // The parser's parameters win over the statement owner's; when neither has the
                // name, the marker is still written but no value is recorded.
                QueryParameter p = bound?.Get(name) ?? e.Owner?.GetParameters()?.Get(name);
                if (p != null) parameters.Add(name, p.GetValue());
                return dialect.ParameterMarker(name);
            }
            SqlValue value = v.GetValue();
            if (value.GetValueType() == SqlValueType.NULL) return "NULL";
            if (options.ParameterizeValues)
            {
                // Numbering follows the count recorded so far, named parameters included: after
                // one named parameter the first literal becomes p2.
                string name = "p" + (parameters.Count + 1).ToString(CultureInfo.InvariantCulture);
                parameters.Add(name, value.GetValue());
                return dialect.ParameterMarker(name);
            }
            if (value.GetValueType() == SqlValueType.NUMBER) return value.GetValueAsString(null);
            if (value.GetValueType() == SqlValueType.BOOLEAN) return value.GetValueAsString(null).ToUpperInvariant();
            // Single quotes inside are doubled: it's becomes 'it''s'.
            return "'" + value.GetValueAsString(null).Replace("'", "''") + "'";
        }

        private string Child(SqlConditionNode node, SqlLogicalOperator parent)
        {
            string s = Render(node);
            // Example: an OR inside an AND is bracketed, giving a AND (b OR c), while an AND
            // inside an AND stays flat.
            return node is SqlCondition && ((SqlCondition)node).GetLogicOp() != parent ? "(" + s + ")" : s;
        }
    }

    /// <summary>Base of the builders that turn a parsed statement into a JSON request body.</summary>
    public abstract partial class SqlToJsonBase { }

    public sealed class TypeMapTarget { }

    /// <summary>n: map to JSON value kinds; r: the kind of a value sent as raw JSON.</summary>
    public static class TypeMapConstants<T>
    {
        /// <summary>
        /// Each closed generic type has its own copy of these fields; the code here reads them
        /// through TypeMapTarget.
        /// </summary>
        public static readonly int n = 100;
        public static readonly int r = 3;
    }

    public static partial class DataTypeMapper
    {
        public const int JsonString = 0, JsonNumber = 1, JsonBoolean = 2;

        /// <summary>For target n, the JSON kind of a column data type (3 boolean; 1, 7, 8, 11 numbers; else string).</summary>
        public static int EE(int dataType, int target)
        {
            // Any other target returns the data type unchanged. Example: EE(7, n) gives JsonNumber
            // and EE(16, n) gives JsonString.
            if (target != TypeMapConstants<TypeMapTarget>.n) return dataType;
            switch (dataType)
            {
                case 3: return JsonBoolean;
                case 1: case 7: case 8: case 11: return JsonNumber;
                default: return JsonString;
            }
        }
    }

    /// <summary>Values of a JSON request body by path ("/json/name"); ToString gives the JSON object.</summary>
    public partial class ColumnValueSet
    {
        private readonly JObject values = new JObject();

        /// <summary>
        /// The key is the text after the last slash: /json/name gives name, and a path with no
        /// slash is used whole.
        /// </summary>
        private static string Key(string path) { return path.Substring(path.LastIndexOf('/') + 1); }

        /// <summary>
        /// Stored as a JSON string; a later value under the same key replaces the earlier one.
        /// </summary>
        public void s(string path, string value) { values[Key(path)] = value; }

        public void L(string path, string value, int kind)
        {
            // The value starts as a JSON string and is replaced only when it fits the kind; a
            // boolean needs exactly lowercase true or false.
            JToken token = value;
            double d;
            // Whole numbers without '.', 'e' or 'E' and below 9e15 in size become long, which a
            // double holds exactly there; others stay double. Example: 42 gives 42, 4.20 gives
            // 4.2, 1e3 gives 1000.0; text that does not parse stays a string.
            if (kind == DataTypeMapper.JsonNumber && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                token = value.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && Math.Abs(d) < 9e15 ? new JValue((long)d) : new JValue(d);
            else if (kind == DataTypeMapper.JsonBoolean && (value == "true" || value == "false"))
                token = value == "true";
            else if (kind == TypeMapConstants<TypeMapTarget>.r)
            {
                // Raw JSON that fails to parse is kept as a plain string.
                try { token = JToken.Parse(value); } catch (Newtonsoft.Json.JsonException) { token = value; }
            }
            values[Key(path)] = token;
        }

        public override string ToString() { return values.ToString(Newtonsoft.Json.Formatting.None); }
    }

    /// <summary>Reads a date or date-time text and writes it in the ISO form the CRM API takes.</summary>
    public partial class DateParser
    {
        private readonly DateTimeOffset value;
        private readonly bool hasTime, hasOffset;

        private DateParser(DateTimeOffset value, bool hasTime, bool hasOffset) { this.value = value; this.hasTime = hasTime; this.hasOffset = hasOffset; }

        /// <summary>Parses input; assumeUtc reads a time without offset as UTC, strict throws on text that is no date.</summary>
        public static DateParser G(string input, bool assumeUtc, bool strict)
        {
            string s = (input ?? "").Trim();
            DateTimeOffset v;
            // The style applies only to text without an offset; an explicit offset is kept.
            DateTimeStyles styles = assumeUtc ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal;
            if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, styles, out v))
            {
                if (strict) throw new FormatException("Not a date: [" + input + "]");
                // Lenient mode yields DateTimeOffset.MinValue instead of failing.
                v = DateTimeOffset.MinValue;
            }
            // An offset counts only at the very end: Z, or a sign and four digits with an optional
            // colon.
            bool offset = Regex.IsMatch(s, @"(Z|[+-]\d\d:?\d\d)$");
            // Any colon marks a time, so a bare date keeps the short form in N.
            return new DateParser(v, s.IndexOf(':') >= 0, offset);
        }

        /// <summary>With an empty format: yyyy-MM-dd for a date, yyyy-MM-ddTHH:mm:ss (with the offset when one was given) for a date-time.</summary>
        public string N(string format, bool utc)
        {
            // With utc the value is moved to UTC first; a non-empty format then decides the output
            // alone.
            DateTimeOffset v = utc ? value.ToUniversalTime() : value;
            if (!string.IsNullOrEmpty(format)) return v.ToString(format, CultureInfo.InvariantCulture);
            if (!hasTime) return v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The zzz offset is written when the input had one or UTC was asked for, in which case
            // it reads +00:00.
            return v.ToString(hasOffset || utc ? "yyyy-MM-dd'T'HH:mm:sszzz" : "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
