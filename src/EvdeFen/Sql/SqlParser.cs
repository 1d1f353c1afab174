/*
 * Turns one SQL statement into a tree of statement and expression objects. SqlTokenizer splits the
 * text into typed tokens with one token of lookahead, and SqlParser's nested Reader consumes them
 * by recursive descent to build a SELECT, INSERT, UPDATE, DELETE or EXEC statement whose nodes
 * point back at the parser through Owner. SQLQuery keeps the text and parses it only on the first
 * GetQuery call. Every syntax error is raised as a ParseException. Named values live in a
 * QueryParameterCollection that a caller attaches to a parser with SetParameters after parsing,
 * and ExpressionParser reuses the Reader, with no owner, to read a lone expression.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvdeFen.Sql
{
    public partial class ParseException : Exception
    {
        /// <summary>
        /// Category string for the error; every ParseException built in this file uses
        /// "SyntaxError".
        /// </summary>
        private readonly string code;
        public ParseException(string code, string message) : base(message) { this.code = code; }
        public string GetCode() { return code; }
    }

    public partial class QueryParameter
    {
        private readonly string name;
        private object value;
        public QueryParameter(string name, object value) { this.name = name; this.value = value; }
        public string GetName() { return name; }
        public object GetValue() { return value; }
        public void SetValue(object value) { this.value = value; }
        /// <summary>
        /// A new SqlValue wraps the current value on each call, so the text reflects any SetValue
        /// made since construction.
        /// </summary>
        public string GetValueAsString() { return new SqlValue(value).GetValueAsString(null); }
    }

    /// <summary>Named parameters; a name is found with or without its leading @ or :, regardless of case.</summary>
    public partial class QueryParameterCollection : IEnumerable<QueryParameter>
    {
        private readonly List<QueryParameter> items = new List<QueryParameter>();

        private static string Key(string name) { return (name ?? "").TrimStart('@', ':'); }

        /// <summary>
        /// Behaves as an upsert. If a parameter with the same key exists, its value is replaced and
        /// that object is returned with its original name spelling, so no two items ever share a
        /// key.
        /// </summary>
        public QueryParameter Add(string name, object value)
        {
            QueryParameter p = Get(name);
            if (p != null) { p.SetValue(value); return p; }
            p = new QueryParameter(name, value);
            items.Add(p);
            return p;
        }

        /// <summary>
        /// Linear scan that returns the first item whose key equals the requested key, ignoring
        /// case. A null name matches a parameter whose key is empty.
        /// </summary>
        public QueryParameter Get(string name)
        {
            foreach (QueryParameter p in items)
                if (string.Equals(Key(p.GetName()), Key(name), StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        public int Count { get { return items.Count; } }
        public QueryParameter this[int index] { get { return items[index]; } }
        public IEnumerator<QueryParameter> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>The text of a statement, parsed on first use.</summary>
    public partial class SQLQuery
    {
        private readonly string sql;
        /// <summary>
        /// A fresh GUID formatted as 32 hex digits without hyphens. It is unique per instance and
        /// does not depend on the SQL text.
        /// </summary>
        private readonly string queryId = Guid.NewGuid().ToString("N");
        private SqlParser parser;

        public SQLQuery(string sql) { this.sql = sql; }
        public string GetSql() { return sql; }
        public string GetQueryId() { return queryId; }
        /// <summary>
        /// The first call constructs the parser, which parses at once and may throw ParseException.
        /// After a failure the field stays null, so the next call parses again.
        /// </summary>
        public SqlParser GetQuery() { return parser ?? (parser = new SqlParser(sql)); }
        public override string ToString() { return sql; }
    }

    /// <summary>
    /// End is returned once the input is exhausted, and again on every later read.
    /// </summary>
    public enum SqlTokenType { Identifier, QuotedIdentifier, String, Number, Parameter, Symbol, End }

    public sealed class SqlToken
    {
        public SqlTokenType Type;
        public string Value;
        /// <summary>
        /// Zero-based character offset of the token's first character, counted after skipped
        /// whitespace. Error messages report this number.
        /// </summary>
        public int Position;

        /// <summary>
        /// Only Identifier and Symbol tokens can match, so a quoted name "SELECT" or a string 'AND'
        /// is never taken for a keyword.
        /// </summary>
        public bool Is(string word)
        {
            return (Type == SqlTokenType.Identifier || Type == SqlTokenType.Symbol) && string.Equals(Value, word, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() { return Type == SqlTokenType.End ? "end of statement" : "'" + Value + "'"; }
    }

    /// <summary>Splits SQL text into tokens: words, "quoted", [bracketed] or `quoted` names, 'strings', numbers, @parameters and symbols.</summary>
    public partial class SqlTokenizer
    {
        private readonly string text;
        /// <summary>
        /// Index of the next unread character in text.
        /// </summary>
        private int pos;
        /// <summary>
        /// Holds at most one lookahead token, or null when nothing has been peeked.
        /// </summary>
        private SqlToken peeked;

        public SqlTokenizer(string text) { this.text = text ?? ""; }

        /// <summary>
        /// Peeks rather than reads, so checking for the end consumes nothing.
        /// </summary>
        public bool EOF() { return PeekToken().Type == SqlTokenType.End; }

        public SqlToken PeekToken() { return peeked ?? (peeked = Read()); }

        /// <summary>
        /// Hands out the peeked token and clears the slot, so the following Peek reads on from pos.
        /// </summary>
        public SqlToken NextToken()
        {
            SqlToken t = PeekToken();
            peeked = null;
            return t;
        }

        /// <summary>
        /// The token is consumed even when it does not match, and the thrown error reports it.
        /// </summary>
        public SqlToken EnsureNextToken(string expected)
        {
            SqlToken t = NextToken();
            if (!t.Is(expected)) throw Error(t, "'" + expected + "' expected");
            return t;
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw Error(...). An
        /// example message is "Syntax error at position 7 near 'FROM': name expected."
        /// </summary>
        public static ParseException Error(SqlToken t, string what)
        {
            return new ParseException("SyntaxError", "Syntax error at position " + t.Position + " near " + t + ": " + what + ".");
        }

        private SqlToken Read()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            SqlToken t = new SqlToken { Position = pos };
            if (pos >= text.Length) { t.Type = SqlTokenType.End; t.Value = ""; return t; }
            char ch = text[pos];
            // A single quote opens a string. A double quote, backtick or [ opens a quoted
            // identifier that closes on the same character, or on ] for [.
            if (ch == '\'' || ch == '"' || ch == '`' || ch == '[')
            {
                char close = ch == '[' ? ']' : ch;
                StringBuilder sb = new StringBuilder();
                pos++;
                while (true)
                {
                    // Reaching the end before the closing character fails, and the message says
                    // "string" for a quote and "name" for the other delimiters.
                    if (pos >= text.Length) throw new ParseException("SyntaxError", "Syntax error at position " + t.Position + ": unterminated " + (ch == '\'' ? "string" : "name") + ".");
                    if (text[pos] == close)
                    {
                        // A doubled closing character is an escape: 'it''s' yields it's, and
                        // [a]]b] yields a]b.
                        if (pos + 1 < text.Length && text[pos + 1] == close) { sb.Append(close); pos += 2; continue; }
                        pos++;
                        break;
                    }
                    sb.Append(text[pos++]);
                }
                t.Type = ch == '\'' ? SqlTokenType.String : SqlTokenType.QuotedIdentifier;
                // The value excludes the delimiters, so a quoted identifier and a bare word with
                // the same letters produce the same Value.
                t.Value = sb.ToString();
                return t;
            }
            int start = pos;
            // A number starts with a digit, or with a dot followed by a digit. Digits and dots are
            // then taken freely, so "1.2.3" becomes one token that Reader.Number later rejects as
            // malformed.
            if (char.IsDigit(ch) || (ch == '.' && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))
            {
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                // Optional exponent with an optional sign. "1e5" is one token, while "1e" is also
                // one token and fails later when parsed.
                if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
                {
                    pos++;
                    if (pos < text.Length && (text[pos] == '+' || text[pos] == '-')) pos++;
                    while (pos < text.Length && char.IsDigit(text[pos])) pos++;
                }
                t.Type = SqlTokenType.Number;
            }
            else if ((ch == '@' || ch == ':' || ch == '?') && (ch == '?' || (pos + 1 < text.Length && IsWordChar(text[pos + 1]))))
            {
                pos++;
                while (pos < text.Length && IsWordChar(text[pos])) pos++;
                t.Type = SqlTokenType.Parameter;
            }
            else if (IsWordChar(ch))
            {
                while (pos < text.Length && IsWordChar(text[pos])) pos++;
                t.Type = SqlTokenType.Identifier;
            }
            else
            {
                // Only <>, !=, <= and >= are read as two-character operators. Any other character
                // is a one-character symbol, so "=<" yields "=" and then "<".
                string two = pos + 1 < text.Length ? text.Substring(pos, 2) : null;
                pos += two == "<>" || two == "!=" || two == "<=" || two == ">=" ? 2 : 1;
                t.Type = SqlTokenType.Symbol;
            }
            t.Value = text.Substring(start, pos - start);
            return t;
        }

        /// <summary>
        /// A digit is a word character too, but a word cannot start with one, because a leading
        /// digit takes the number branch first.
        /// </summary>
        private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#'; }
    }

    /// <summary>Expression parsing on a tokenizer, for callers outside a full statement.</summary>
    public static partial class ExpressionParser
    {
        /// <summary>Parses one expression or condition; a parenthesised list of several gives a SqlExpressionList.</summary>
        public static SqlExpression Parse(SqlTokenizer tokenizer, SqlStatement statement)
        {
            // The Reader gets no owning parser, so nodes built here have a null Owner. With lists
            // allowed, "(1, 2)" returns a SqlExpressionList. The tokenizer is left just after the
            // expression, and no end-of-input check is made.
            return new SqlParser.Reader(tokenizer, null).Item(true);
        }

        /// <summary>True when the expression is a parameter reference such as @name.</summary>
        public static bool IsParameter(SqlExpression expression)
        {
            return expression is SqlValueExpression && ((SqlValueExpression)expression).IsParameter();
        }
    }

    /// <summary>
    /// Recursive-descent parser for SELECT (column list, FROM, WHERE, ORDER BY, LIMIT/OFFSET, TOP),
    /// INSERT ... VALUES, UPDATE ... SET, DELETE and EXEC/EXECUTE of a procedure with arguments.
    /// </summary>
    public partial class SqlParser
    {
        private readonly string sql;
        private readonly SqlStatement statement;
        /// <summary>
        /// Stays null until SetParameters is called.
        /// </summary>
        private QueryParameterCollection parameters;

        /// <summary>
        /// Parsing happens eagerly in the constructor, so a malformed statement throws here. One
        /// trailing semicolon is allowed, and any other token after the statement, such as a second
        /// statement, throws.
        /// </summary>
        public SqlParser(string sql)
        {
            this.sql = sql;
            SqlTokenizer tokens = new SqlTokenizer(sql);
            statement = new Reader(tokens, this).Statement();
            // The Reader stamps the nodes it builds, and the statement root is stamped here after
            // it returns.
            statement.Owner = this;
            if (tokens.PeekToken().Is(";")) tokens.NextToken();
            if (!tokens.EOF()) throw SqlTokenizer.Error(tokens.PeekToken(), "end of statement expected");
        }

        public string GetSql() { return sql; }
        public SqlStatement GetStatement() { return statement; }
        public StatementType GetStatementType() { return statement.GetStatementType(); }
        public SqlQueryStatement GetSelect() { return statement as SqlQueryStatement; }
        public SqlInsertStatement GetInsert() { return statement as SqlInsertStatement; }
        public SqlUpdateStatement GetUpdate() { return statement as SqlUpdateStatement; }
        public SqlDeleteStatement GetDelete() { return statement as SqlDeleteStatement; }
        public SqlExecStatement GetExec() { return statement as SqlExecStatement; }
        public string GetTableName() { return statement.GetTableName(); }

        /// <summary>The values that parameter references (@name) of this statement evaluate to.</summary>
        public void SetParameters(QueryParameterCollection parameters) { this.parameters = parameters; }
        public QueryParameterCollection GetParameters() { return parameters; }

        /// <summary>
        /// The copy re-parses the same text, so it gets its own statement tree. It shares the same
        /// parameter collection instance, because only the reference is assigned.
        /// </summary>
        public object Clone()
        {
            SqlParser copy = new SqlParser(sql);
            copy.parameters = parameters;
            return copy;
        }

        public override string ToString() { return sql; }

        /// <summary>
        /// One Reader consumes one tokenizer. Each method reads exactly the tokens of its construct
        /// and leaves the tokenizer on the first token it did not use.
        /// </summary>
        internal sealed class Reader
        {
            private readonly SqlTokenizer t;
            private readonly SqlParser owner;

            public Reader(SqlTokenizer tokens, SqlParser owner) { t = tokens; this.owner = owner; }

            /// <summary>
            /// Stamps a node with the owning parser, which is null when the Reader was made by
            /// ExpressionParser.
            /// </summary>
            private T Own<T>(T e) where T : SqlExpression { e.Owner = owner; return e; }
            private bool Peek(string w) { return t.PeekToken().Is(w); }
            private bool Accept(string w) { if (!Peek(w)) return false; t.NextToken(); return true; }

            /// <summary>
            /// Accepts a quoted identifier or a bare word. Keywords are not rejected at this point.
            /// </summary>
            private string Name()
            {
                SqlToken tok = t.NextToken();
                if (tok.Type == SqlTokenType.QuotedIdentifier || (tok.Type == SqlTokenType.Identifier && !char.IsDigit(tok.Value[0]))) return tok.Value;
                throw SqlTokenizer.Error(tok, "name expected");
            }

            /// <summary>
            /// NumberStyles.None admits digits only, so "1.5", a value above int.MaxValue, or "-1"
            /// (a "-" symbol token) all fail with "whole number expected".
            /// </summary>
            private int Integer()
            {
                SqlToken tok = t.NextToken();
                int n;
                if (tok.Type == SqlTokenType.Number && int.TryParse(tok.Value, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return n;
                throw SqlTokenizer.Error(tok, "whole number expected");
            }

            /// <summary>
            /// Dispatches on the first word, and CALL is handled the same as EXEC and EXECUTE.
            /// </summary>
            public SqlStatement Statement()
            {
                SqlToken first = t.NextToken();
                if (first.Is("SELECT")) return Select();
                if (first.Is("INSERT")) return Insert();
                if (first.Is("UPDATE")) return Update();
                if (first.Is("DELETE")) return Delete();
                if (first.Is("EXEC") || first.Is("EXECUTE") || first.Is("CALL")) return Exec();
                throw SqlTokenizer.Error(first, "SELECT, INSERT, UPDATE, DELETE or EXEC expected");
            }

            /// <summary>
            /// Up to three dot-separated parts are passed right-aligned, with missing leading parts
            /// as null: "s.t" gives (null, "s", "t") and "db.s.t" gives ("db", "s", "t").
            /// </summary>
            private SqlTable Table()
            {
                List<string> parts = new List<string> { Name() };
                while (Accept(".")) parts.Add(Name());
                // The error is reported at the token after the name, not at the surplus part.
                if (parts.Count > 3) throw SqlTokenizer.Error(t.PeekToken(), "table name has too many parts");
                string alias = null;
                if (Accept("AS")) alias = Name();
                else if (t.PeekToken().Type == SqlTokenType.Identifier && !IsKeyword(t.PeekToken()) || t.PeekToken().Type == SqlTokenType.QuotedIdentifier) alias = Name();
                int n = parts.Count;
                return new SqlTable(n > 2 ? parts[n - 3] : null, n > 1 ? parts[n - 2] : null, parts[n - 1], alias);
            }

            /// <summary>
            /// Words that end a bare alias and that Expression refuses as column names. For
            /// example, WHERE after a table name starts the clause rather than becoming an alias.
            /// </summary>
            private static readonly string[] Keywords = { "WHERE", "ORDER", "LIMIT", "OFFSET", "SET", "VALUES", "FROM", "AS", "AND", "OR", "NOT", "ON", "JOIN", "INNER", "LEFT", "GROUP" };

            private static bool IsKeyword(SqlToken tok)
            {
                foreach (string k in Keywords) if (tok.Is(k)) return true;
                return false;
            }

            /// <summary>
            /// Handles a single table only. A following JOIN or GROUP is neither an alias nor a
            /// clause handled here, so the constructor's end-of-statement check rejects it.
            /// </summary>
            private SqlStatement Select()
            {
                SqlSelectStatement s = new SqlSelectStatement(null);
                if (Accept("DISTINCT")) s.SetDistinct();
                // Set to -1 when TOP is absent, and becomes the limit unless LIMIT or FETCH
                // supplies one.
                int top = -1;
                if (Accept("TOP")) top = Integer();
                do
                {
                    SqlColumn col;
                    if (Accept("*")) col = Own(new SqlGeneralColumn(null, "*"));
                    else
                    {
                        SqlExpression e = Expression();
                        // A plain or qualified column, including "t.*", stays a SqlColumn. A
                        // literal or parameter is wrapped in a SqlFormulaColumn so that it can
                        // carry an alias.
                        col = e is SqlColumn ? (SqlColumn)e : Own(new SqlFormulaColumn(e, null));
                        if (Accept("AS")) col.SetAlias(Name());
                        else if ((t.PeekToken().Type == SqlTokenType.Identifier && !IsKeyword(t.PeekToken())) || t.PeekToken().Type == SqlTokenType.QuotedIdentifier) col.SetAlias(Name());
                    }
                    s.GetColumns().Add(col);
                } while (Accept(","));
                t.EnsureNextToken("FROM");
                s.SetTable(Table());
                if (Accept("WHERE")) s.SetCriteria(Condition());
                if (Accept("ORDER"))
                {
                    t.EnsureNextToken("BY");
                    do
                    {
                        SqlExpression e = Expression();
                        // DESC is tested first. ASC is optional and only tried when DESC was not
                        // given, and ascending is the default.
                        SqlOrderSpec o = new SqlOrderSpec(e, Accept("DESC") ? SqlOrderOptions.DESC : SqlOrderOptions.ASC);
                        if (!(o.GetOrder() == SqlOrderOptions.DESC)) Accept("ASC");
                        // ORDER BY may name a select-list alias. "SELECT price AS p FROM t ORDER
                        // BY p" calls Resolve("price") for each aliased general column whose alias
                        // matches, ignoring case. Aliases on formula columns are not looked up.
                        if (e is SqlGeneralColumn)
                            foreach (SqlColumn c in s.GetColumns())
                                if (c.HasAlias() && c is SqlGeneralColumn && string.Equals(c.GetAlias(), ((SqlColumn)e).GetColumnName(), StringComparison.OrdinalIgnoreCase))
                                    o.Resolve(c.GetColumnName());
                        s.GetOrderBy().Add(o);
                    } while (Accept(","));
                }
                int limit = top, offset = 0;
                if (Accept("LIMIT"))
                {
                    limit = Integer();
                    // "LIMIT 10, 20" means offset 10 and limit 20, while "LIMIT 20 OFFSET 10"
                    // gives the same pair the other way round.
                    if (Accept(",")) { offset = limit; limit = Integer(); }
                    else if (Accept("OFFSET")) offset = Integer();
                }
                else if (Accept("OFFSET"))
                {
                    offset = Integer();
                    if (!Accept("ROWS")) Accept("ROW");
                    if (Accept("FETCH"))
                    {
                        if (!Accept("NEXT")) t.EnsureNextToken("FIRST");
                        limit = Integer();
                        if (!Accept("ROWS")) t.EnsureNextToken("ROW");
                        t.EnsureNextToken("ONLY");
                    }
                }
                // When both TOP and LIMIT are present, the LIMIT or FETCH value wins.
                s.SetLimit(limit, offset);
                return s;
            }

            /// <summary>
            /// Requires INTO and an explicit column list, and reads exactly one VALUES row. Each
            /// value is attached in order to its column through SetValueExpr.
            /// </summary>
            private SqlStatement Insert()
            {
                t.EnsureNextToken("INTO");
                SqlInsertStatement s = new SqlInsertStatement(null);
                s.SetTable(Table());
                List<SqlColumn> cols = new List<SqlColumn>();
                t.EnsureNextToken("(");
                do cols.Add(Own(new SqlGeneralColumn(null, Name()))); while (Accept(","));
                t.EnsureNextToken(")");
                SqlToken at = t.EnsureNextToken("VALUES");
                t.EnsureNextToken("(");
                int i = 0;
                do
                {
                    // An extra value is reported at its own position, and a shortfall is reported
                    // at the VALUES keyword.
                    if (i >= cols.Count) throw SqlTokenizer.Error(t.PeekToken(), "more values than columns");
                    cols[i++].SetValueExpr(Expression());
                } while (Accept(","));
                if (i < cols.Count) throw SqlTokenizer.Error(at, "fewer values than columns");
                t.EnsureNextToken(")");
                // Columns are added to the statement only after the closing parenthesis, so a
                // failed parse never leaves a half-built column list.
                foreach (SqlColumn c in cols) s.GetColumns().Add(c);
                return s;
            }

            /// <summary>
            /// Each assignment becomes a column that carries its value expression. Target names
            /// come from Name, so "SET t.a = 1" fails when "=" is expected and "." is found.
            /// </summary>
            private SqlStatement Update()
            {
                SqlUpdateStatement s = new SqlUpdateStatement(null);
                s.SetTable(Table());
                t.EnsureNextToken("SET");
                do
                {
                    SqlColumn c = Own(new SqlGeneralColumn(null, Name()));
                    t.EnsureNextToken("=");
                    c.SetValueExpr(Expression());
                    s.GetColumns().Add(c);
                } while (Accept(","));
                if (Accept("WHERE")) s.SetCriteria(Condition());
                return s;
            }

            private SqlStatement Delete()
            {
                // FROM is optional, so "DELETE t WHERE ..." and "DELETE FROM t WHERE ..." give the
                // same result.
                Accept("FROM");
                SqlDeleteStatement s = new SqlDeleteStatement(null);
                s.SetTable(Table());
                if (Accept("WHERE")) s.SetCriteria(Condition());
                return s;
            }

            /// <summary>
            /// The last part of the dotted name is the procedure, and it also fills the table slot
            /// right-aligned as in Table. Parentheses around the arguments are optional.
            /// </summary>
            private SqlStatement Exec()
            {
                List<string> parts = new List<string> { Name() };
                while (Accept(".")) parts.Add(Name());
                SqlExecStatement s = new SqlExecStatement(null, parts[parts.Count - 1]);
                s.SetTable(new SqlTable(parts.Count > 2 ? parts[parts.Count - 3] : null, parts.Count > 1 ? parts[parts.Count - 2] : null, parts[parts.Count - 1], null));
                bool paren = Accept("(");
                // There are no arguments when the statement ends, or when ; or ) comes next.
                if (!t.EOF() && !Peek(";") && !Peek(")"))
                {
                    do
                    {
                        // Peeked before Expression consumes it, so it is the first token of the
                        // argument and keeps a parameter's prefix.
                        SqlToken tok = t.PeekToken();
                        SqlExpression value = Expression();
                        string name = null;
                        if (Accept("="))
                        {
                            // "@id = 5" gives the name "id". Substring(1) drops one leading
                            // character, so ":id" and "?id" also give "id". An unqualified bare
                            // word is taken as-is, and anything else before = fails.
                            if (tok.Type == SqlTokenType.Parameter) name = tok.Value.Substring(1);
                            else if (value is SqlGeneralColumn && ((SqlColumn)value).GetTable() == null) name = ((SqlColumn)value).GetColumnName();
                            else throw SqlTokenizer.Error(tok, "parameter name expected");
                            value = Expression();
                        }
                        // A positional argument gets a null name.
                        SqlColumn arg = Own(new SqlGeneralColumn(null, name));
                        arg.SetValueExpr(value);
                        s.GetColumns().Add(arg);
                    } while (Accept(","));
                }
                if (paren) t.EnsureNextToken(")");
                return s;
            }

            /// <summary>
            /// OR has the lowest precedence and is left-associative: "a=1 OR b=2 AND c=3" builds
            /// Or(a=1, And(b=2, c=3)).
            /// </summary>
            public SqlConditionNode Condition()
            {
                SqlConditionNode left = AndCondition();
                while (Accept("OR")) left = Own(new SqlCondition(left, SqlLogicalOperator.Or, AndCondition()));
                return left;
            }

            private SqlConditionNode AndCondition()
            {
                SqlConditionNode left = NotCondition();
                while (Accept("AND")) left = Own(new SqlCondition(left, SqlLogicalOperator.And, NotCondition()));
                return left;
            }

            /// <summary>
            /// A leading NOT applies to the next NOT-level condition and is pushed down at once. A
            /// bare value where a condition belongs fails at its first token.
            /// </summary>
            private SqlConditionNode NotCondition()
            {
                if (Accept("NOT")) return Negate(NotCondition());
                SqlToken at = t.PeekToken();
                SqlExpression e = Item(false);
                if (e is SqlConditionNode) return (SqlConditionNode)e;
                throw SqlTokenizer.Error(at, "condition expected");
            }

            /// <summary>NOT pushed down to the comparisons (De Morgan), so the tree holds only AND, OR and comparisons.</summary>
            private SqlConditionNode Negate(SqlConditionNode node)
            {
                // A single comparison negates itself. Any other node is cast to SqlCondition, and
                // its operands are negated with the operator swapped: NOT (a=1 AND b=2) becomes
                // Negate(a=1) OR Negate(b=2).
                if (node is SqlCriteria) return ((SqlCriteria)node).Negate();
                SqlCondition c = (SqlCondition)node;
                return Own(new SqlCondition(Negate(c.GetLeft()), c.GetLogicOp() == SqlLogicalOperator.And ? SqlLogicalOperator.Or : SqlLogicalOperator.And, Negate(c.GetRight())));
            }

            /// <summary>An expression with an optional comparison; a parenthesised group is a condition, a value or (when lists are allowed) a list.</summary>
            public SqlExpression Item(bool allowList)
            {
                SqlExpression left;
                if (Peek("("))
                {
                    t.NextToken();
                    List<SqlExpression> items = new List<SqlExpression>();
                    do
                    {
                        SqlExpression e = Item(allowList);
                        if (e is SqlConditionNode)
                        {
                            SqlConditionNode node = (SqlConditionNode)e;
                            // Continues a condition inside the group with the same precedence as
                            // Condition: AND takes a NOT-level operand and OR an AND-level one.
                            // "(a=1 AND b=2 OR c=3)" therefore gives Or(And(a=1, b=2), c=3).
                            while (Peek("AND") || Peek("OR"))
                            {
                                bool and = t.NextToken().Is("AND");
                                node = Own(new SqlCondition(node, and ? SqlLogicalOperator.And : SqlLogicalOperator.Or, and ? NotCondition() : AndCondition()));
                            }
                            e = node;
                        }
                        items.Add(e);
                    } while (allowList && Accept(","));
                    t.EnsureNextToken(")");
                    // Several items form a list, which is only possible with allowList. With lists
                    // not allowed, a comma inside the group fails at EnsureNextToken(")").
                    if (items.Count > 1) return Own(new SqlExpressionList(items.ToArray()));
                    left = items[0];
                    // A parenthesised condition is returned without a trailing comparison, while a
                    // parenthesised value such as "(a) = 1" still goes through Predicate.
                    if (left is SqlConditionNode) return left;
                }
                else left = Expression();
                return Predicate(left);
            }

            /// <summary>
            /// Adds at most one comparison, whose right side is a plain Expression, so "a = b = c"
            /// stops after "a = b". With no operator the left value is returned unchanged.
            /// </summary>
            private SqlExpression Predicate(SqlExpression left)
            {
                SqlToken tok = t.PeekToken();
                if (tok.Type == SqlTokenType.Symbol && (tok.Value == "=" || tok.Value == "<>" || tok.Value == "!=" || tok.Value == "<" || tok.Value == ">" || tok.Value == "<=" || tok.Value == ">="))
                {
                    t.NextToken();
                    // != is normalised to <>, so later code only sees <>.
                    return Own(new SqlCriteria(left, tok.Value == "!=" ? "<>" : tok.Value, Expression()));
                }
                if (Accept("IS"))
                {
                    string op = Accept("NOT") ? "IS NOT" : "IS";
                    t.EnsureNextToken("NULL");
                    // IS NULL and IS NOT NULL become a comparison against a null literal.
                    return Own(new SqlCriteria(left, op, Own(new SqlValueExpression(new SqlValue(null)))));
                }
                bool not = Accept("NOT");
                if (Accept("LIKE")) return Own(new SqlCriteria(left, not ? "NOT LIKE" : "LIKE", Expression()));
                if (Accept("IN"))
                {
                    t.EnsureNextToken("(");
                    List<SqlExpression> items = new List<SqlExpression>();
                    do items.Add(Expression()); while (Accept(","));
                    t.EnsureNextToken(")");
                    return Own(new SqlCriteria(left, not ? "NOT IN" : "IN", Own(new SqlExpressionList(items.ToArray()))));
                }
                // A NOT that is followed by neither LIKE nor IN fails here.
                if (not) throw SqlTokenizer.Error(t.PeekToken(), "LIKE or IN expected after NOT");
                return left;
            }

            /// <summary>A value: literal, parameter or column reference (optionally qualified).</summary>
            public SqlExpression Expression()
            {
                SqlToken tok = t.NextToken();
                switch (tok.Type)
                {
                    case SqlTokenType.String: return Own(new SqlValueExpression(new SqlValue(tok.Value)));
                    case SqlTokenType.Number: return Own(new SqlValueExpression(new SqlValue(Number(tok))));
                    case SqlTokenType.Parameter: return Own(new SqlValueExpression(tok.Value, true));
                    case SqlTokenType.Symbol:
                        // A sign is folded into a following number literal, so "-5" yields the
                        // long -5 and "-1.5" yields the double -1.5. A sign before anything else,
                        // such as "-a", fails.
                        if ((tok.Value == "-" || tok.Value == "+") && t.PeekToken().Type == SqlTokenType.Number)
                        {
                            object n = Number(t.NextToken());
                            // "-9223372036854775808" does not fit a long before negation, so
                            // Number returns a double and the result is the double
                            // -9.223372036854776E18.
                            return Own(new SqlValueExpression(new SqlValue(tok.Value == "+" ? n : n is long ? (object)(-(long)n) : -(double)n)));
                        }
                        if (tok.Value == "(")
                        {
                            SqlExpression e = Expression();
                            t.EnsureNextToken(")");
                            return e;
                        }
                        break;
                    case SqlTokenType.Identifier:
                        // NULL, TRUE and FALSE are matched only as bare words, so a quoted "NULL"
                        // is read as a column.
                        if (tok.Is("NULL")) return Own(new SqlValueExpression(new SqlValue(null)));
                        if (tok.Is("TRUE") || tok.Is("FALSE")) return Own(new SqlValueExpression(new SqlValue(tok.Is("TRUE"))));
                        // A listed keyword cannot stand as a column name and falls through to the
                        // error below.
                        if (IsKeyword(tok)) break;
                        return Column(tok.Value);
                    case SqlTokenType.QuotedIdentifier:
                        return Column(tok.Value);
                }
                throw SqlTokenizer.Error(tok, "value or column expected");
            }

            /// <summary>
            /// Dotted parts are read, and the last one may be *. With up to three qualifiers, the
            /// qualifiers go right-aligned into a SqlTable: "s.t.col" gives SqlTable(null, "s",
            /// "t") and column "col", while a lone name has a null table.
            /// </summary>
            private SqlExpression Column(string first)
            {
                List<string> parts = new List<string> { first };
                while (Accept(".")) parts.Add(Accept("*") ? "*" : Name());
                int n = parts.Count;
                SqlTable table = n > 1 ? new SqlTable(n > 3 ? parts[n - 4] : null, n > 2 ? parts[n - 3] : null, parts[n - 2], null) : null;
                return Own(new SqlGeneralColumn(table, parts[n - 1]));
            }

            /// <summary>
            /// Tries a long first with digits only, so whole numbers stay exact ("12" gives 12L).
            /// Otherwise it tries a double, so "1.5" and "1e5" give doubles, and "1.2.3" fails as
            /// malformed.
            /// </summary>
            private static object Number(SqlToken tok)
            {
                long l;
                if (long.TryParse(tok.Value, NumberStyles.None, CultureInfo.InvariantCulture, out l)) return l;
                double d;
                if (double.TryParse(tok.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                throw SqlTokenizer.Error(tok, "malformed number");
            }
        }
    }
}
