using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using MetadataCache;
using Newtonsoft.Json.Linq;

namespace EvdeFen.Sql
{
    /// <summary>A query run: Execute gathers or prepares the rows, GetResults hands them out.</summary>
    internal abstract partial class QueryBase
    {
        protected readonly QueryExecutionContext W;
        protected readonly QueryRequest f;
        protected readonly ConnectionWrapper connection;

        protected QueryBase(QueryExecutionContext context, QueryRequest request)
        {
            W = context;
            f = request;
            connection = context.GetConnection();
        }

        public abstract void Execute();
        public abstract StringList<FieldInfo> GetResults();

        /// <summary>The procedure the request's source names: an instance, or a procedure type to create; else null.</summary>
        protected IProcedure s()
        {
            object source = f.GetSourceData();
            if (source is Type) return (IProcedure)Activator.CreateInstance((Type)source, true);
            return source as IProcedure;
        }
    }

    /// <summary>What a request's source data is: 0 a script path or raw source, 1 a table name.</summary>
    internal enum SourceKind { Script = 0, Table = 1 }

    /// <summary>Keys in a fixed order kept in R; subclasses say how two keys compare.</summary>
    internal abstract partial class FixedOrderComparer<T> : IComparer<T>
    {
        protected readonly List<T> R;
        protected FixedOrderComparer(T[] keys) { R = new List<T>(keys); }
        public abstract int Compare(T left, T right);
        protected internal abstract T TransformKey(T key);
    }

    /// <summary>Rows gathered in memory, read as a result set over the given columns.</summary>
    internal partial class RowResultSet : IResultSet
    {
        private StringList<FieldInfo> rows = new StringList<FieldInfo>();
        private ColumnInfo[] columns = new ColumnInfo[0];
        private string[] fields = new string[0];
        private int position = -1;

        public RowResultSet() { }

        /// <summary>fieldNames[i] is the row field read for columns[i].</summary>
        public RowResultSet(ColumnInfo[] columns, string[] fieldNames, StringList<FieldInfo> rows)
        {
            this.columns = columns;
            this.fields = fieldNames;
            this.rows = rows ?? new StringList<FieldInfo>();
        }

        public StringList<FieldInfo> s() { return rows; }

        internal void Add(FieldInfo row) { lock (rows) rows.Add(row); }

        public ColumnInfo[] GetMetadata() { return columns; }

        public bool Next()
        {
            if (position < rows.b()) position++;
            return position < rows.b();
        }

        /// <summary>The value of column index in the current row, converted to the type code (16 text, 3 bool, 11 int, 1 long, 7 decimal, 8 double, 5/6 date).</summary>
        public object GetValue(int index, int type)
        {
            if (position < 0 || position >= rows.b()) throw new InvalidOperationException("No current row.");
            string text = rows.id(position).Get(fields[index]);
            return TypeConverter.Value(text, type);
        }

        public void Close() { position = rows.b(); }
    }

    /// <summary>Passes the rows a procedure emits to a result set.</summary>
    internal sealed partial class ResultSink
    {
        private readonly RowResultSet target;
        public ResultSink(RowResultSet target) { this.target = target; }
        public void Add(FieldInfo row) { target.Add(row); }
    }

    /// <summary>A procedure context seen as a statement.</summary>
    internal abstract partial class StatementContext
    {
        public abstract ProcedureStatement L();
    }

    internal sealed partial class ProcedureStatementFlags
    {
        public bool bha;
        public bool G;
    }

    /// <summary>Where relative script paths are resolved: Relative turns it on, BaseFile is the file they are relative to.</summary>
    internal sealed partial class ProcedureStatementPaths
    {
        public bool Relative;
        public string BaseFile;
    }

    /// <summary>The statement of a procedure context: its named values, flags and result sink.</summary>
    internal sealed partial class ProcedureStatement
    {
        public readonly ProcedureContext Context;
        public readonly ProcedureStatementFlags P = new ProcedureStatementFlags();
        private readonly ProcedureStatementPaths paths = new ProcedureStatementPaths();

        public ProcedureStatement(ProcedureContext context) { Context = context; }

        public void v(string name, object value) { Context.Values[name] = value; }
        public void SetSink(ResultSink sink) { Context.Sink = sink; }
        public ProcedureStatementPaths Paths() { return paths; }
    }

    internal static partial class StatementHeaders
    {
        /// <summary>Copies the headers into the context's headers as text.</summary>
        public static void Copy(ProcedureStatement statement, FieldSettings headers)
        {
            KeyEnumerator keys = headers.L();
            while (keys.BP())
            {
                object key = keys.Bd();
                object value = headers.Y(key);
                statement.Context.Headers[Convert.ToString(key, CultureInfo.InvariantCulture)] = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>A handler of a procedure context: it may fill named values and answer names the context lacks.</summary>
    internal abstract partial class ContextHandler
    {
        internal virtual void Apply(ProcedureContext context) { }
        internal virtual object Resolve(string name) { return null; }
    }

    /// <summary>Answers a name with the connection property of that name.</summary>
    internal sealed partial class PropertyHandler : ContextHandler
    {
        private readonly ConnectionWrapper connection;
        public PropertyHandler(ConnectionWrapper connection) { this.connection = connection; }
        internal override object Resolve(string name) { return connection == null ? null : connection.GetConnectionPropertyValue(name); }
    }

    /// <summary>Fills the input values of a call from the statement's arguments and the query parameters (without their @), leaving values already set.</summary>
    internal sealed partial class ArgumentHandler : ContextHandler
    {
        private readonly SqlParser parser;
        private readonly QueryParameterCollection parameters;
        private readonly int behavior;

        public ArgumentHandler(SqlParser parser, QueryParameterCollection parameters, int behavior)
        {
            this.parser = parser;
            this.parameters = parameters;
            this.behavior = behavior;
        }

        internal override void Apply(ProcedureContext context)
        {
            SqlExecStatement call = parser == null ? null : parser.GetExec();
            if (call != null)
                foreach (SqlColumn argument in call.GetArguments())
                    if (argument.GetColumnName() != null) Put(context, argument.GetColumnName(), argument.GetValueExpr().Evaluate(null, parameters).GetValue());
            if (parameters != null)
                foreach (QueryParameter parameter in parameters) Put(context, parameter.GetName(), parameter.GetValue());
        }

        private static void Put(ProcedureContext context, string name, object value)
        {
            name = name.TrimStart('@');
            if (!context.Values.ContainsKey(name)) context.Values[name] = value;
        }
    }

    internal partial class EngineSettings
    {
        public int PageSize;
    }

    internal static partial class EngineDefaults
    {
        public static EngineSettings Settings() { return new EngineSettings { PageSize = 100 }; }
    }

    /// <summary>The procedure engine: it hands out procedure contexts and registers their handlers.</summary>
    internal sealed partial class ProcedureEngine
    {
        public ProcedureContext N = new ProcedureContext();

        /// <summary>Procedures are this assembly's types, so the library folder and the settings are not read.</summary>
        public ProcedureEngine(object host, string libraryPath, EngineSettings settings) { }

        /// <summary>The context prepared with the engine.</summary>
        public IProcedureContext t() { return N ?? new ProcedureContext(); }

        public IProcedureContext D() { return new ProcedureContext(); }

        public static void Register(ProcedureStatement statement, ContextHandler[] handlers)
        {
            foreach (ContextHandler handler in handlers)
            {
                statement.Context.Handlers.Add(handler);
                handler.Apply(statement.Context);
            }
        }
    }

    /// <summary>
    /// Schema texts by file name, one store per schema name, shared in the process. A schema text
    /// is JSON: {"table": module, "operation": procedure name (default ExecuteOperation),
    /// "columns": [...]}; CreateSchema stores it under StringHelper.E(context, table).
    /// </summary>
    internal sealed partial class SchemaStore
    {
        private static readonly Dictionary<string, SchemaStore> schemas = new Dictionary<string, SchemaStore>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly string Name;

        private SchemaStore(string name) { Name = name; }

        public static SchemaStore Get(string name)
        {
            lock (schemas)
            {
                SchemaStore schema;
                if (!schemas.TryGetValue(name, out schema)) schemas[name] = schema = new SchemaStore(name);
                return schema;
            }
        }

        public string h(string fileName)
        {
            lock (texts)
            {
                string text;
                return fileName != null && texts.TryGetValue(fileName, out text) ? text : null;
            }
        }

        public void Set(string fileName, string text)
        {
            lock (texts)
            {
                if (text == null) texts.Remove(fileName);
                else texts[fileName] = text;
            }
        }
    }

    /// <summary>A schema or script: it names the module and the procedure that reads and writes it.</summary>
    internal sealed partial class SchemaScript
    {
        private readonly string path;
        private string table;
        private string operation = "ExecuteOperation";

        public SchemaScript(string path) { this.path = path; }

        /// <summary>Loads the script file given to the constructor.</summary>
        public void w() { p(Path.GetDirectoryName(path), Path.GetFileName(path), File.ReadAllText(path), null, null); }

        public void p(string basePath, string fileName, string text, object inputs, object outputs)
        {
            JObject schema;
            try { schema = JObject.Parse(text); }
            catch (Newtonsoft.Json.JsonException e) { throw new ParseException("SchemaError", "The schema " + fileName + " is not valid: " + e.Message); }
            table = (string)schema["table"] ?? Path.GetFileNameWithoutExtension(fileName);
            operation = (string)schema["operation"] ?? operation;
        }

        /// <summary>Runs the schema once on the statement; its rows go to the statement's result set.</summary>
        public void BF(ProcedureStatement statement) { Run(statement.Context); }

        internal void Run(ProcedureContext context)
        {
            if (!context.Headers.ContainsKey("table")) context.Headers["table"] = table;
            Type type = ProcedureDataAccess.FindProcedureType(operation);
            if (type == null) throw new ParseException("ProcedureNotFound", "Procedure '" + operation + "' does not exist.");
            context.Run((IProcedure)Activator.CreateInstance(type, true));
        }
    }

    /// <summary>How rows are fetched: PageSize rows a request (0 all at once), at most Limit rows (-1 no limit).</summary>
    internal partial class PageSource
    {
        public readonly int PageSize;
        public readonly int Limit;
        public PageSource(int pageSize, int limit) { PageSize = pageSize; Limit = limit; }
    }

    /// <summary>Pages fetched one at a time as the reader needs them, from Offset on.</summary>
    internal partial class OffsetPageSource : PageSource
    {
        public readonly int Offset;
        public OffsetPageSource(int pageSize, int limit, int offset) : base(pageSize, limit) { Offset = offset; }
    }

    /// <summary>
    /// A row path over a source (a procedure, a schema, or a script path) run on a procedure
    /// context page by page. With an OffsetPageSource (u) the next page is read when the reader needs it;
    /// otherwise a background reader streams the rows through a bounded queue.
    /// </summary>
    internal sealed partial class ResultPath
    {
        private ProcedureContext context;
        private object source;
        private FieldSettings headers;
        private PageSource node;
        private OffsetPageSource pager;
        private int mode;
        private int maxRows = -1;
        private readonly Queue<FieldInfo> buffer = new Queue<FieldInfo>();
        private BlockingCollection<FieldInfo> stream;
        private Exception failure;
        private FieldInfo current;
        private int nextOffset;
        private int read;
        private bool finished;

        public static ResultPath Create(StatementContext statement, object source, FieldInfo parent, FieldSettings headers, PageSource node, bool owns)
        {
            ResultPath path = new ResultPath();
            path.context = statement.L().Context;
            path.source = source;
            path.headers = headers;
            path.node = node;
            return path;
        }

        public void E(int mode) { this.mode = mode; }
        public void p(int maxRows) { this.maxRows = maxRows; }
        public void u(OffsetPageSource pager) { this.pager = pager; nextOffset = pager.Offset; }

        /// <summary>True when no row is left to read.</summary>
        public bool v()
        {
            if (stream != null) return stream.IsCompleted && failure == null;
            return finished && buffer.Count == 0;
        }

        /// <summary>Moves to the next row, waiting at most timeout ms (-1 without limit); false at the end.</summary>
        public bool s(int timeout)
        {
            if (pager == null)
            {
                if (stream == null) StartStream();
                FieldInfo row;
                bool taken;
                try { taken = stream.TryTake(out row, timeout < 0 ? Timeout.Infinite : timeout); }
                catch (InvalidOperationException) { taken = false; row = null; }
                if (failure != null) throw failure;
                current = taken ? row : null;
                return taken;
            }
            if (Cap() >= 0 && read >= Cap()) finished = true;
            while (buffer.Count == 0 && !finished)
            {
                foreach (FieldInfo row in ReadPage(nextOffset, pager.PageSize, out nextOffset)) buffer.Enqueue(row);
                if (nextOffset < 0) finished = true;
            }
            if (finished && (buffer.Count == 0 || (Cap() >= 0 && read >= Cap()))) { buffer.Clear(); return false; }
            current = buffer.Dequeue();
            read++;
            return true;
        }

        public FieldInfo w() { return current; }

        private int Cap()
        {
            int limit = node == null ? -1 : node.Limit;
            if (maxRows >= 0 && (limit < 0 || maxRows < limit)) return maxRows;
            return limit;
        }

        private void StartStream()
        {
            stream = new BlockingCollection<FieldInfo>(Math.Max(16, node == null ? 0 : node.PageSize * 2));
            Thread reader = new Thread(() =>
            {
                try
                {
                    int offset = 0, count = 0, cap = Cap();
                    while (offset >= 0 && (cap < 0 || count < cap))
                        foreach (FieldInfo row in ReadPage(offset, node == null ? 0 : node.PageSize, out offset))
                        {
                            if (cap >= 0 && count >= cap) break;
                            stream.Add(row);
                            count++;
                        }
                }
                catch (Exception e) { failure = e; }
                finally { stream.CompleteAdding(); }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>Runs the source for one page; next is the offset of the following page, -1 when none.</summary>
        private List<FieldInfo> ReadPage(int offset, int pageSize, out int next)
        {
            lock (context)
            {
                context.Rows.Clear();
                if (headers != null) StatementHeaders.Copy(context.L(), headers);
                context.Headers["offset"] = offset.ToString(CultureInfo.InvariantCulture);
                if (pageSize > 0) context.Headers["max_num"] = pageSize.ToString(CultureInfo.InvariantCulture);
                else context.Headers.Remove("max_num");
                context.Headers.Remove("next_offset");
                if (source is IProcedure) context.Run((IProcedure)source);
                else if (source is SchemaScript) ((SchemaScript)source).Run(context);
                else context.Run((string)source);
                List<FieldInfo> rows = new List<FieldInfo>(context.Rows);
                string nextText;
                if (pageSize <= 0 || rows.Count == 0 || !context.Headers.TryGetValue("next_offset", out nextText) || !int.TryParse(nextText, out next)) next = -1;
                return rows;
            }
        }
    }
}
