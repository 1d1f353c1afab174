/*
 * Holds the parsed form of a SQL statement and evaluates its conditions. SqlValue wraps one value
 * with a type and applies the comparison rules. The SqlExpression subclasses evaluate against a
 * row lookup (column name to value) and a parameter collection; when no collection is passed, or
 * it lacks the name, parameters come from the owning parser. Conditions are two-valued per row
 * through IsTrue, and three-valued outside a row through Decide, which turns a ParseException from
 * a missing row or parameter into "unknown". Statements expose a fixed visiting order (statement,
 * table, columns, WHERE comparisons, ORDER BY) through Accept, and DataTypeMapper reads single
 * equality values out of AND-joined criteria.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvdeFen.Sql
{
    public enum SqlValueType { NULL, STRING, NUMBER, BOOLEAN, DATETIME }
    public enum SqlLogicalOperator { And, Or }
    public enum SqlOrderOptions { ASC, DESC }
    public enum StatementType { SELECT, INSERT, UPDATE, DELETE, UPSERT, EXEC }

    public partial class SqlValue
    {
        /// <summary>
        /// Normalized on construction: DBNull is stored as null, so GetValue never returns DBNull.
        /// </summary>
        private readonly object value;
        private readonly SqlValueType type;

        /// <summary>
        /// The order of the tests matters: string, bool and DateTime all implement IConvertible, so
        /// they must be caught before the NUMBER branch. That branch takes every other IConvertible
        /// value, such as int, decimal, double and enums. Anything else is typed STRING and later
        /// read through ToString.
        /// </summary>
        public SqlValue(object value)
        {
            if (value is DBNull) value = null;
            this.value = value;
            if (value == null) type = SqlValueType.NULL;
            else if (value is bool) type = SqlValueType.BOOLEAN;
            else if (value is DateTime) type = SqlValueType.DATETIME;
            else if (value is string || value is char) type = SqlValueType.STRING;
            else if (value is IConvertible) type = SqlValueType.NUMBER;
            else type = SqlValueType.STRING;
        }

        public SqlValueType GetValueType() { return type; }
        public object GetValue() { return value; }

        /// <summary>
        /// defaultValue is returned only for NULL. Numbers and dates use the invariant culture, so
        /// 1.5 always renders as "1.5" and a date as its ISO-like date and time with a 'T' and no
        /// fraction or zone.
        /// </summary>
        public string GetValueAsString(string defaultValue)
        {
            switch (type)
            {
                case SqlValueType.NULL: return defaultValue;
                case SqlValueType.BOOLEAN: return (bool)value ? "true" : "false";
                case SqlValueType.DATETIME: return ((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                case SqlValueType.NUMBER: return Convert.ToString(value, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Non-boolean values go through their string form, so NUMBER 1 or 1.0 renders "1" and
        /// gives true, "FALSE" gives false, and 2 or "yes" gives null.
        /// </summary>
        internal bool? AsBoolean()
        {
            if (type == SqlValueType.BOOLEAN) return (bool)value;
            string s = GetValueAsString(null)?.Trim();
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1") return true;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase) || s == "0") return false;
            return null;
        }

        /// <summary>
        /// Only NUMBER and STRING can yield a number; a string is parsed with the invariant culture
        /// and float styles, so "1e3" gives 1000 and "1,5" gives null.
        /// </summary>
        internal double? AsNumber()
        {
            if (type == SqlValueType.NUMBER) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            double d;
            return type == SqlValueType.STRING && double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
        }

        /// <summary>Null when either side is NULL or the sides cannot be compared.</summary>
        internal static int? Compare(SqlValue a, SqlValue b)
        {
            // The type precedence is boolean, then number, then date, then case-blind string. For
            // example, NUMBER 10 against STRING "9" compares 10 with 9 and gives 1, whereas the
            // string fallback would put "10" before "9". BOOLEAN true against "yes" gives null
            // because "yes" is not a boolean form.
            if (a.type == SqlValueType.NULL || b.type == SqlValueType.NULL) return null;
            if (a.type == SqlValueType.BOOLEAN || b.type == SqlValueType.BOOLEAN)
            {
                bool? x = a.AsBoolean(), y = b.AsBoolean();
                return x == null || y == null ? (int?)null : x.Value.CompareTo(y.Value);
            }
            // If either side fails to parse as a number, control falls through to the date test
            // and then to the string comparison, so "abc" against 5 is compared as text.
            if (a.type == SqlValueType.NUMBER || b.type == SqlValueType.NUMBER)
            {
                double? x = a.AsNumber(), y = b.AsNumber();
                if (x != null && y != null) return x.Value.CompareTo(y.Value);
            }
            if (a.type == SqlValueType.DATETIME || b.type == SqlValueType.DATETIME)
            {
                DateTime x, y;
                if (DateTime.TryParse(a.GetValueAsString(null), CultureInfo.InvariantCulture, DateTimeStyles.None, out x)
                    && DateTime.TryParse(b.GetValueAsString(null), CultureInfo.InvariantCulture, DateTimeStyles.None, out y))
                    return x.CompareTo(y);
            }
            return string.Compare(a.GetValueAsString(null), b.GetValueAsString(null), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A tree node. Evaluate(row, parameters) reads columns through row (name to value) and parameters from the collection, else from the ones bound to the parser.</summary>
    public abstract partial class SqlExpression
    {
        /// <summary>
        /// Set by the parser; supplies the fallback parameter collection for
        /// SqlValueExpression.Evaluate.
        /// </summary>
        internal SqlParser Owner;

        public SqlValue Evaluate() { return Evaluate(null, null); }
        public abstract SqlValue Evaluate(Func<string, object> row, QueryParameterCollection parameters);
        public override string ToString() { return new SqlBuilder(null).Render(this); }
    }

    public partial class SqlValueExpression : SqlExpression
    {
        private readonly SqlValue value;
        private readonly string parameterName;

        public SqlValueExpression(SqlValue value) { this.value = value ?? new SqlValue(null); }
        /// <summary>
        /// A parameter node has a null value and is resolved only at Evaluate time; the bool
        /// argument only selects this overload.
        /// </summary>
        public SqlValueExpression(string parameterName, bool isParameter) { this.parameterName = parameterName; }

        public bool IsParameter() { return parameterName != null; }
        public string GetParameterName() { return parameterName; }
        public SqlValue GetValue() { return value; }

        public override SqlValue Evaluate(Func<string, object> row, QueryParameterCollection parameters)
        {
            // The explicit collection wins, and the owner's parameters are consulted only when it
            // is null or lacks the name. A missing parameter throws ParseException, which
            // SqlConditionNode.Decide turns into an unknown outcome.
            if (parameterName == null) return value;
            QueryParameter p = parameters?.Get(parameterName) ?? Owner?.GetParameters()?.Get(parameterName);
            if (p == null) throw new ParseException("ParameterNotFound", "Parameter " + parameterName + " was not found in the parameter collection.");
            return new SqlValue(p.GetValue());
        }
    }

    public partial class SqlExpressionList : SqlExpression
    {
        private readonly SqlExpression[] items;
        public SqlExpressionList(SqlExpression[] items) { this.items = items; }
        public SqlExpression[] GetExprList() { return items; }

        public override SqlValue Evaluate(Func<string, object> row, QueryParameterCollection parameters)
        {
            // Only a one-item list has a value. IN reads the items through GetExprList instead of
            // evaluating the list.
            if (items.Length == 1) return items[0].Evaluate(row, parameters);
            throw new ParseException("Evaluate", "A list of values has no single value.");
        }
    }

    public partial class SqlTable
    {
        private readonly string catalog, schema, name, alias;
        public SqlTable(string catalog, string schema, string name, string alias)
        {
            this.catalog = catalog; this.schema = schema; this.name = name; this.alias = alias;
        }
        public string GetCatalog() { return catalog; }
        public string GetSchema() { return schema; }
        public string GetName() { return name; }
        public string GetAlias() { return alias; }
    }

    /// <summary>A select-list item, an assignment of INSERT/UPDATE (GetValueExpr) or a named EXEC argument.</summary>
    public abstract partial class SqlColumn : SqlExpression
    {
        protected string name;
        protected string alias;
        protected SqlTable table;
        protected SqlExpression valueExpr;

        public virtual string GetColumnName() { return name; }
        /// <summary>
        /// Falls back to the column name, so a bound output column is always named.
        /// </summary>
        public string GetAlias() { return alias ?? GetColumnName(); }
        public bool HasAlias() { return alias != null; }
        public SqlTable GetTable() { return table; }
        public string GetTableName() { return table?.GetName(); }
        public SqlExpression GetValueExpr() { return valueExpr; }
        /// <summary>
        /// A wildcard is recognized only by the bare name "*".
        /// </summary>
        public bool IsWildcard() { return name == "*"; }
        internal void SetAlias(string alias) { this.alias = alias; }
        internal void SetValueExpr(SqlExpression expr) { valueExpr = expr; }
    }

    public partial class SqlGeneralColumn : SqlColumn
    {
        public SqlGeneralColumn(SqlTable table, string name) { this.table = table; this.name = name; }

        public override SqlValue Evaluate(Func<string, object> row, QueryParameterCollection parameters)
        {
            // Throwing here rather than returning NULL lets Decide tell row-dependent conditions
            // apart from constant ones. The row is looked up by the bare name; the table qualifier
            // plays no part.
            if (row == null) throw new ParseException("Evaluate", "Column [" + name + "] has no value outside a row.");
            return new SqlValue(row(name));
        }
    }

    /// <summary>A select-list item that is an expression rather than a column.</summary>
    public partial class SqlFormulaColumn : SqlColumn
    {
        private readonly SqlExpression expr;
        public SqlFormulaColumn(SqlExpression expr, string alias) { this.expr = expr; this.alias = alias; }
        public SqlExpression GetExpression() { return expr; }
        /// <summary>
        /// Without an alias, the name is the expression as rendered by SqlBuilder.
        /// </summary>
        public override string GetColumnName() { return alias ?? expr.ToString(); }
        public override SqlValue Evaluate(Func<string, object> row, QueryParameterCollection parameters) { return expr.Evaluate(row, parameters); }
    }

    public abstract partial class SqlConditionNode : SqlExpression
    {
        public abstract bool IsTrue(Func<string, object> row, QueryParameterCollection parameters);

        /// <summary>Outside a row: false only when no row can satisfy the condition, else true.</summary>
        public new object Evaluate() { return Decide() != false; }

        /// <summary>The outcome that holds for every row, or null when it depends on the row or on values only a row's evaluation binds.</summary>
        internal virtual bool? Decide()
        {
            // Any condition that touches a column or an unbound parameter throws ParseException
            // here and so becomes null.
            try { return IsTrue(null, null); }
            catch (ParseException) { return null; }
        }

        public override SqlValue Evaluate(Func<string, object> row, QueryParameterCollection parameters)
        {
            return new SqlValue(IsTrue(row, parameters));
        }
    }

    public partial class SqlCondition : SqlConditionNode
    {
        private readonly SqlConditionNode left, right;
        private readonly SqlLogicalOperator op;

        public SqlCondition(SqlConditionNode left, SqlLogicalOperator op, SqlConditionNode right)
        {
            this.left = left; this.op = op; this.right = right;
        }

        public SqlLogicalOperator GetLogicOp() { return op; }
        public SqlConditionNode GetLeft() { return left; }
        public SqlConditionNode GetRight() { return right; }

        /// <summary>
        /// Three-valued logic over Decide. For "a = 1 AND 1 = 2", the left side is null and the
        /// right side false, so AND gives false; with OR the same pair gives null.
        /// </summary>
        internal override bool? Decide()
        {
            bool? l = left.Decide(), r = right.Decide();
            if (op == SqlLogicalOperator.And) return l == false || r == false ? false : l == true && r == true ? true : (bool?)null;
            return l == true || r == true ? true : l == false && r == false ? false : (bool?)null;
        }

        public override bool IsTrue(Func<string, object> row, QueryParameterCollection parameters)
        {
            // Within a row, && and || short-circuit, so the right side is not evaluated once the
            // left decides.
            return op == SqlLogicalOperator.And
                ? left.IsTrue(row, parameters) && right.IsTrue(row, parameters)
                : left.IsTrue(row, parameters) || right.IsTrue(row, parameters);
        }
    }

    /// <summary>One comparison. Operators: = &lt;&gt; &lt; &gt; &lt;= &gt;= LIKE, NOT LIKE, IN, NOT IN, IS, IS NOT (the last two with NULL on the right).</summary>
    public partial class SqlCriteria : SqlConditionNode
    {
        private readonly SqlExpression left, right;
        private readonly string op;

        public SqlCriteria(SqlExpression left, string op, SqlExpression right)
        {
            this.left = left; this.op = op; this.right = right;
        }

        public SqlExpression GetLeft() { return left; }
        public SqlExpression GetRight() { return right; }
        public string GetOperatorAsString() { return op; }
        /// <summary>
        /// For a column it is the column's name, alias aside; for anything else it is the rendered
        /// expression.
        /// </summary>
        public string GetResolvedLeftName() { return left is SqlColumn ? ((SqlColumn)left).GetColumnName() : left.ToString(); }

        /// <summary>The same comparison with its outcome reversed (NOT pushed into the operator).</summary>
        public SqlCriteria Negate()
        {
            string n;
            switch (op)
            {
                case "=": n = "<>"; break;
                case "<>": case "!=": n = "="; break;
                case "<": n = ">="; break;
                case ">=": n = "<"; break;
                case ">": n = "<="; break;
                case "<=": n = ">"; break;
                case "IS": n = "IS NOT"; break;
                case "IS NOT": n = "IS"; break;
                // Any other operator toggles a "NOT " prefix, so "IN" becomes "NOT IN" and "NOT
                // LIKE" becomes "LIKE". The copy keeps Owner so parameters still resolve.
                default: n = op.StartsWith("NOT ") ? op.Substring(4) : "NOT " + op; break;
            }
            return new SqlCriteria(left, n, right) { Owner = Owner };
        }

        public override bool IsTrue(Func<string, object> row, QueryParameterCollection parameters)
        {
            SqlValue l = left.Evaluate(row, parameters);
            // A "NOT " prefix is split off and applied only to IN and LIKE; "IS NOT" has no such
            // prefix and is matched whole.
            bool negate = op.StartsWith("NOT ");
            string o = negate ? op.Substring(4) : op;
            switch (o)
            {
                // IS and IS NOT ignore the right side entirely and test only whether the left is
                // NULL.
                case "IS": return l.GetValueType() == SqlValueType.NULL;
                case "IS NOT": return l.GetValueType() != SqlValueType.NULL;
                case "IN":
                    // A NULL left side gives false for both IN and NOT IN.
                    if (l.GetValueType() == SqlValueType.NULL) return false;
                    // A single right-hand expression is treated as a one-item list. The first item
                    // that compares equal decides; an item that cannot be compared counts as not
                    // equal.
                    SqlExpression[] items = right is SqlExpressionList ? ((SqlExpressionList)right).GetExprList() : new[] { right };
                    foreach (SqlExpression item in items)
                        if (SqlValue.Compare(l, item.Evaluate(row, parameters)) == 0) return !negate;
                    return negate;
                case "LIKE":
                    // A date is matched by its date part only, so "2%"-style patterns work against
                    // the day and not the time.
                    string s = l.GetValueType() == SqlValueType.DATETIME ? ((DateTime)l.GetValue()).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : l.GetValueAsString(null);
                    string p = right.Evaluate(row, parameters).GetValueAsString(null);
                    // A NULL on either side gives false for LIKE and NOT LIKE alike.
                    if (s == null || p == null) return false;
                    return Like(s, p) != negate;
            }
            int? c = SqlValue.Compare(l, right.Evaluate(row, parameters));
            // An uncomparable pair, including any NULL, makes every comparison false, even <>, so
            // "NULL <> 5" is false.
            if (c == null) return false;
            switch (o)
            {
                case "=": return c == 0;
                case "<>": case "!=": return c != 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
            }
            // Reached for an operator not listed above; Decide treats the exception as an unknown
            // outcome.
            throw new ParseException("Evaluate", "Unsupported operator '" + op + "'.");
        }

        /// <summary>SQL LIKE without regard to case: % is any run of characters, _ one character.</summary>
        public static bool Like(string value, string pattern)
        {
            // Regex.Escape leaves % and _ untouched, so only they become wildcards; every other
            // character matches literally. Singleline lets % span line breaks. For example, "a_c%"
            // becomes ^a.c.*$ and matches "ABCdef".
            string rx = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value, rx, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public partial class SqlOrderSpec
    {
        private readonly SqlExpression expr;
        private readonly SqlOrderOptions order;
        /// <summary>
        /// Set by MetadataBinder.VisitOrderBy to the metadata's spelling of the column; while it is
        /// null the name is derived from the expression.
        /// </summary>
        private string resolved;

        public SqlOrderSpec(SqlExpression expr, SqlOrderOptions order) { this.expr = expr; this.order = order; }
        public SqlExpression GetExpression() { return expr; }
        public SqlOrderOptions GetOrder() { return order; }
        public string GetResolvedColumnName() { return resolved ?? (expr is SqlColumn ? ((SqlColumn)expr).GetColumnName() : expr.ToString()); }
        internal void Resolve(string columnName) { resolved = columnName; }
    }

    /// <summary>
    /// Enumerates the live list, so items added during enumeration are seen. Current before the
    /// first MoveNext, or after the end, indexes out of range.
    /// </summary>
    public sealed class SqlCollectionEnum<T> : IEnumerator<T>
    {
        private readonly List<T> items;
        private int index = -1;
        internal SqlCollectionEnum(List<T> items) { this.items = items; }
        public T Current { get { return items[index]; } }
        object IEnumerator.Current { get { return Current; } }
        public bool MoveNext() { return ++index < items.Count; }
        public void Reset() { index = -1; }
        public void Dispose() { }
    }

    public partial class SqlCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public void Add(T item) { items.Add(item); }
        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index]; } }
        /// <summary>
        /// The public overload returns the concrete enumerator; the explicit interface members
        /// below forward to it.
        /// </summary>
        public SqlCollectionEnum<T> GetEnumerator() { return new SqlCollectionEnum<T>(items); }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Walks a statement: Accept calls VisitStatement, VisitTable, VisitColumn for each column, VisitCriteria for each comparison of the WHERE, VisitOrderBy for each sort item.</summary>
    public abstract partial class SqlVisitor
    {
        public virtual void VisitStatement(SqlStatement statement) { }
        public virtual void VisitTable(SqlTable table) { }
        public virtual void VisitColumn(SqlColumn column) { }
        public virtual void VisitCriteria(SqlCriteria criteria) { }
        public virtual void VisitOrderBy(SqlOrderSpec order) { }
    }

    public abstract partial class SqlStatement
    {
        protected SqlTable table;
        protected SqlConditionNode criteria;
        protected readonly SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
        protected readonly Dialect dialect;
        internal SqlParser Owner;

        protected SqlStatement(Dialect dialect) { this.dialect = dialect; }

        public abstract StatementType GetStatementType();
        public Dialect GetDialect() { return dialect; }
        public SqlTable GetTable() { return table; }
        public string GetTableName() { return table?.GetName(); }
        public SqlConditionNode GetCriteria() { return criteria; }
        public SqlCollection<SqlColumn> GetColumns() { return columns; }
        internal void SetTable(SqlTable t) { table = t; }
        internal void SetCriteria(SqlConditionNode c) { criteria = c; }

        public virtual void Accept(SqlVisitor visitor)
        {
            // Visit order is fixed: statement, table, each column, then the WHERE comparisons.
            // MetadataBinder relies on VisitStatement coming first to reset its output list.
            visitor.VisitStatement(this);
            if (table != null) visitor.VisitTable(table);
            foreach (SqlColumn c in columns) visitor.VisitColumn(c);
            VisitCriteria(criteria, visitor);
        }

        /// <summary>
        /// Walks AND/OR nodes left before right and hands only SqlCriteria leaves to the visitor;
        /// other node types are skipped.
        /// </summary>
        private static void VisitCriteria(SqlConditionNode node, SqlVisitor visitor)
        {
            if (node is SqlCondition)
            {
                VisitCriteria(((SqlCondition)node).GetLeft(), visitor);
                VisitCriteria(((SqlCondition)node).GetRight(), visitor);
            }
            else if (node is SqlCriteria) visitor.VisitCriteria((SqlCriteria)node);
        }
    }

    /// <summary>A statement that reads rows: the select list, WHERE, ORDER BY and LIMIT (-1 when none) / OFFSET.</summary>
    public partial class SqlQueryStatement : SqlStatement
    {
        protected readonly SqlCollection<SqlOrderSpec> orderBy = new SqlCollection<SqlOrderSpec>();
        /// <summary>
        /// -1 means no LIMIT; offset defaults to 0.
        /// </summary>
        protected int limit = -1, offset;
        protected bool distinct;

        public SqlQueryStatement(Dialect dialect) : base(dialect) { }
        public override StatementType GetStatementType() { return StatementType.SELECT; }
        public SqlCollection<SqlOrderSpec> GetOrderBy() { return orderBy; }
        public int GetLimit() { return limit; }
        public int GetOffset() { return offset; }
        public bool IsDistinct() { return distinct; }
        internal void SetLimit(int limit, int offset) { this.limit = limit; this.offset = offset; }
        internal void SetDistinct() { distinct = true; }

        public override void Accept(SqlVisitor visitor)
        {
            base.Accept(visitor);
            // ORDER BY is visited after the columns, so a visitor already knows every output
            // column and its alias.
            foreach (SqlOrderSpec o in orderBy) visitor.VisitOrderBy(o);
        }
    }

    public partial class SqlSelectStatement : SqlQueryStatement
    {
        public SqlSelectStatement(Dialect dialect) : base(dialect) { }
    }

    public partial class SqlInsertStatement : SqlStatement
    {
        public SqlInsertStatement(Dialect dialect) : base(dialect) { }
        public override StatementType GetStatementType() { return StatementType.INSERT; }
    }

    public partial class SqlUpdateStatement : SqlStatement
    {
        public SqlUpdateStatement(Dialect dialect) : base(dialect) { }
        public override StatementType GetStatementType() { return StatementType.UPDATE; }
    }

    public partial class SqlDeleteStatement : SqlStatement
    {
        public SqlDeleteStatement(Dialect dialect) : base(dialect) { }
        public override StatementType GetStatementType() { return StatementType.DELETE; }
    }

    /// <summary>EXEC name [@a = v, ...]: GetColumns() holds the arguments (name without @, or null when given by position; value in GetValueExpr()).</summary>
    public partial class SqlExecStatement : SqlStatement
    {
        private readonly string procedureName;
        public SqlExecStatement(Dialect dialect, string procedureName) : base(dialect) { this.procedureName = procedureName; }
        public override StatementType GetStatementType() { return StatementType.EXEC; }
        public string GetProcedureName() { return procedureName; }
        /// <summary>
        /// The same collection as GetColumns, so arguments added through either are seen by both.
        /// </summary>
        public SqlCollection<SqlColumn> GetArguments() { return columns; }
    }

    /// <summary>Looks up criteria values and parameters for callers that need a single value of a condition.</summary>
    public static partial class DataTypeMapper
    {
        /// <summary>The value compared with column name by = (or LIKE when allowPattern) in the AND-joined part of the criteria; null when none.</summary>
        public static SqlExpression c(SqlConditionNode criteria, string name, bool allowPattern)
        {
            // Recurses through AND nodes, taking the left match before the right. Any OR node met
            // on the way yields null for the whole subtree, because no single value then holds.
            if (criteria is SqlCondition)
            {
                SqlCondition cond = (SqlCondition)criteria;
                if (cond.GetLogicOp() != SqlLogicalOperator.And) return null;
                return c(cond.GetLeft(), name, allowPattern) ?? c(cond.GetRight(), name, allowPattern);
            }
            SqlCriteria crit = criteria as SqlCriteria;
            if (crit == null || name == null) return null;
            string op = crit.GetOperatorAsString();
            // With allowPattern, "name LIKE 'x%'" returns the 'x%' value node; otherwise only =
            // qualifies.
            if (op != "=" && !(allowPattern && op == "LIKE")) return null;
            // The column may stand on either side, so both "id = 5" and "5 = id" return the 5.
            // Only plain columns and value or parameter nodes qualify.
            if (IsColumn(crit.GetLeft(), name) && crit.GetRight() is SqlValueExpression) return crit.GetRight();
            if (IsColumn(crit.GetRight(), name) && crit.GetLeft() is SqlValueExpression) return crit.GetLeft();
            return null;
        }

        private static bool IsColumn(SqlExpression e, string name)
        {
            return e is SqlGeneralColumn && string.Equals(((SqlGeneralColumn)e).GetColumnName(), name, StringComparison.OrdinalIgnoreCase);
        }

        public static QueryParameter K(QueryParameterCollection parameters, string name)
        {
            // Returns null when the collection itself is null.
            return parameters?.Get(name);
        }
    }
}
