using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace MetadataCache
{
    internal partial interface IProcedureContext
    {
        /// <summary>Runs a procedure on this context; the rows it emits also go to the attached result set.</summary>
        void Run(IProcedure procedure);

        /// <summary>Runs a script file: a schema file that names its module and columns.</summary>
        void Run(string scriptPath);
    }

    /// <summary>
    /// What a procedure reads and what it emits.
    /// Values (names case-insensitive): connection (ConnectionWrapper), statement, dataaccess, query
    /// (SqlParser), parameters (QueryParameterCollection), behavior, queryid, logger, and the input
    /// parameters of a procedure call by name (e.g. tableName).
    /// Headers for a module operation: "@x-http-method" (GET, POST, MERGE, DELETE, GETDELETED),
    /// "table" (the module), "filter" (JSON array text, absent = no filter), "fields" (comma-separated
    /// server field names, absent = all), "order_by" (e.g. "name:ASC"), "offset" (default 0),
    /// "max_num" (page size; absent = read every page), "values" (JSON object text of the fields
    /// to write, POST and MERGE), "id" (the record, MERGE and DELETE). After reading one page the
    /// procedure sets "next_offset" to the server's next_offset (-1 at the end).
    /// Rows: the rows the procedure emits, in order, keyed by server field name.
    /// </summary>
    internal partial class ProcedureContext : StatementContext, IProcedureContext
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<FieldInfo> Rows = new List<FieldInfo>();
        internal readonly List<ContextHandler> Handlers = new List<ContextHandler>();
        internal ResultSink Sink;
        private readonly ProcedureStatement statement;

        public ProcedureContext() { statement = new ProcedureStatement(this); }

        public override ProcedureStatement L() { return statement; }

        /// <summary>A named value, else the first handler that knows the name.</summary>
        public object GetValue(string name)
        {
            object value;
            if (Values.TryGetValue(name, out value)) return value;
            foreach (ContextHandler handler in Handlers)
            {
                value = handler.Resolve(name);
                if (value != null) return value;
            }
            return null;
        }

        public void Run(IProcedure procedure)
        {
            int start = Rows.Count;
            procedure.Execute(this);
            if (Sink != null)
                for (int i = start; i < Rows.Count; i++) Sink.Add(Rows[i]);
        }

        public void Run(string scriptPath)
        {
            SchemaScript script = new SchemaScript(scriptPath);
            script.w();
            script.BF(statement);
        }
    }
}
