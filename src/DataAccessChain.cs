/*
 * Two proxy links of the data access chain, each passing calls to the next link through the
 * ProxyIDataAccess base. LoggingDataAccess wraps every metadata, query and connect call in Logged,
 * which times it and reports to the logger of the connection FindConnection returns.
 * ProcedureDataAccess registers itself with that connection when built and intercepts
 * ExecuteQuery. A statement naming a procedure is looked up in the provider's procedure registry
 * and run by ProcedureRunner; any other statement goes on down the chain.
 */
using System;
using System.Diagnostics;
using EvdeFen.Sql;

namespace MetadataCache
{
    /// <summary>Passes every call on and writes each query and metadata call, its time and any failure to the connection's logger.</summary>
    internal partial class LoggingDataAccess : ProxyIDataAccess
    {
        public LoggingDataAccess(IDataAccess next) : base(next) { }

        private T Logged<T>(string call, Func<T> run)
        {
            // The logger is looked up on each call; with no connection or no logger the call still
            // runs and nothing is written.
            ConnectionLogger logger = FindConnection()?.GetLogger();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                T result = run();
                // The time covers only run(); success is logged at level 2 and failure at level 1.
                logger?.Log(2, call + " took " + watch.ElapsedMilliseconds + " ms");
                return result;
            }
            catch (Exception e)
            {
                logger?.Log(1, call + " failed after " + watch.ElapsedMilliseconds + " ms: " + e.Message);
                // The bare throw passes the original exception on with its stack trace once it has
                // been logged.
                throw;
            }
        }

        public override string[] GetCatalogs() { return Logged("GetCatalogs", () => base.GetCatalogs()); }
        public override SchemaInfo[] GetSchemas(string catalog) { return Logged("GetSchemas " + catalog, () => base.GetSchemas(catalog)); }
        /// <summary>
        /// Null names concatenate as empty text, so GetTables("db", null, …) logs "GetTables db.".
        /// </summary>
        public override TableInfo[] GetTables(string catalog, string schema, string tableType) { return Logged("GetTables " + catalog + "." + schema, () => base.GetTables(catalog, schema, tableType)); }
        public override TableInfo[] GetViews(string catalog, string schema, string tableType) { return Logged("GetViews " + catalog + "." + schema, () => base.GetViews(catalog, schema, tableType)); }
        public override SpInfo[] GetProcedures(string catalog, string schema, string procedureFilter) { return Logged("GetProcedures " + procedureFilter, () => base.GetProcedures(catalog, schema, procedureFilter)); }
        public override ColumnInfo[] GetColumns(string catalog, string schema, string tableName) { return Logged("GetColumns " + tableName, () => base.GetColumns(catalog, schema, tableName)); }
        public override IndexInfo[] GetIndexes(string catalog, string schema, string tableName) { return Logged("GetIndexes " + tableName, () => base.GetIndexes(catalog, schema, tableName)); }
        public override SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedureName) { return Logged("GetProcedureParameters " + procedureName, () => base.GetProcedureParameters(catalog, schema, procedureName)); }
        public override IResultSet PrepareQuery(SQLQuery query) { return Logged("PrepareQuery " + query, () => base.PrepareQuery(query)); }
        public override IResultSet ExecuteQuery(SQLQuery query, QueryParameterCollection qic, int queryTimeout) { return Logged("ExecuteQuery " + query, () => base.ExecuteQuery(query, qic, queryTimeout)); }
        /// <summary>
        /// Connect and Disconnect return nothing, so each is wrapped in a lambda returning 0 to fit
        /// Logged's result type.
        /// </summary>
        public override void Connect() { Logged("Connect", () => { base.Connect(); return 0; }); }
        public override void Disconnect() { Logged("Disconnect", () => { base.Disconnect(); return 0; }); }
    }

    /// <summary>
    /// The top of the chain: it registers itself with the connection below as the chain's top, and
    /// runs a procedure call by the name registered in DataAccessProvider.procedureTypes.
    /// </summary>
    internal partial class ProcedureDataAccess : ProxyIDataAccess
    {
        public ProcedureDataAccess(IDataAccess next) : base(next)
        {
            // Registration happens in the constructor; when FindConnection returns null nothing is
            // registered.
            FindConnection()?.SetDataAccess(this);
        }

        public override IResultSet ExecuteQuery(SQLQuery query, QueryParameterCollection qic, int queryTimeout)
        {
            string name = ProcedureName(query);
            // Statements without a procedure name go down the chain unchanged.
            if (name == null) return base.ExecuteQuery(query, qic, queryTimeout);
            Type type = FindProcedureType(name);
            // An unknown procedure name fails here, before anything reaches the links below.
            if (type == null) throw new ParseException("ProcedureNotFound", "Procedure '" + name + "' does not exist.");
            return ProcedureRunner.Run(type, FindConnection(), this, query, qic);
        }

        private static string ProcedureName(SQLQuery query) { return query.GetQuery().GetExec()?.GetProcedureName(); }

        /// <summary>
        /// Matches the full registry key, or a short name against the key's last segment, without
        /// regard to case: "TestConnection" finds MELMETRO.SUGARCRMADOOPS.TESTCONNECTION.
        /// </summary>
        internal static Type FindProcedureType(string name)
        {
            // With no dot LastIndexOf gives -1, so the short name is the whole name.
            string shortName = name.Substring(name.LastIndexOf('.') + 1);
            Type match = null;
            KeyEnumerator keys = DataAccessProvider.procedureTypes.Y();
            while (keys.BP())
            {
                string key = (string)keys.Bd();
                // A full-name match returns at once, even if a short-name match was found earlier.
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return DataAccessProvider.procedureTypes.Get(key);
                // Only the first short-name match in registry order is kept: with keys A.RUN and
                // B.RUN, "run" finds A.RUN's type.
                if (match == null && string.Equals(key.Substring(key.LastIndexOf('.') + 1), shortName, StringComparison.OrdinalIgnoreCase)) match = DataAccessProvider.procedureTypes.Get(key);
            }
            return match;
        }
    }
}
