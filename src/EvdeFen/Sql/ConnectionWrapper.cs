/*
 * Holds a connection's named properties and last state, builds its logger from those properties,
 * and lets data access layers wrap each other in a chain above the connection.
 * SetConnectionProperty and the property readers share one lock. Changing Logfile or Verbosity
 * drops the cached ConnectionLogger, so GetLogger builds a fresh one on its next call. When a
 * ProxyIDataAccess is built, it makes itself the parent of the layer it wraps, so a chain can be
 * walked down through GetNext and up through GetParent. SetConnection passes the connection down
 * every layer, which lets any layer reach the ConnectionWrapper at the bottom.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvdeFen.Sql
{
    /// <summary>
    /// A live connection: its properties (names case-insensitive, listed in the order first set),
    /// its last reported state, its logger and the top of the data access chain built on it.
    /// </summary>
    internal abstract partial class ConnectionWrapper : IDataConnection
    {
        /// <summary>
        /// One lock guards names, properties and logger. GetLogger re-enters it through
        /// GetConnectionProperty, which C# locks allow on the same thread.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Property names in the order first set, with the spelling first used. A later set under
        /// another case keeps the original entry.
        /// </summary>
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by SetDataAccess; while it is unset, v() falls back to the connection.
        /// </summary>
        private IDataAccess top;
        /// <summary>
        /// Built lazily by GetLogger, and reset to null when Logfile or Verbosity changes.
        /// </summary>
        private ConnectionLogger logger;

        public string StateMessage { get; private set; }
        public int StateCode { get; private set; }

        public void SetConnectionProperty(string name, object value)
        {
            lock (sync)
            {
                // A null name makes the dictionary throw ArgumentNullException here, before
                // anything is stored.
                if (!properties.ContainsKey(name)) names.Add(name);
                properties[name] = value;
                // The cached logger captured the old file and level, so it is dropped and the next
                // GetLogger call reads the new values.
                if (string.Equals(name, "Logfile", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Verbosity", StringComparison.OrdinalIgnoreCase)) logger = null;
            }
        }

        public object GetConnectionPropertyValue(string name)
        {
            lock (sync)
            {
                object value;
                // A null name gives null instead of an exception, and a missing name gives null
                // too.
                return name != null && properties.TryGetValue(name, out value) ? value : null;
            }
        }

        public string GetConnectionProperty(string name)
        {
            object value = GetConnectionPropertyValue(name);
            // Non-string values are formatted with the invariant culture, so a decimal 1.5 reads
            // "1.5" on any machine.
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool GetConnectionProperty(string name, bool defaultValue)
        {
            object value = GetConnectionPropertyValue(name);
            // A stored bool is returned as is; anything else goes through its text. For example,
            // the int 1 becomes "1" and reads true, while "maybe" gives defaultValue.
            if (value is bool) return (bool)value;
            return StringHelper.ParseBoolean(value as string ?? (value == null ? null : Convert.ToString(value)), defaultValue);
        }

        public StringList<string> ListConnectionPropertyNames()
        {
            StringList<string> list = new StringList<string>();
            // The names are copied under the lock, so the caller can enumerate the returned list
            // while other threads set properties.
            lock (sync) foreach (string name in names) list.Add(name);
            return list;
        }

        /// <summary>
        /// "name=value" for every string property, joined by ";" in listing order. With
        /// skipSecrets the password is left out. No properties give an empty key.
        /// </summary>
        public string CreateAutoCacheKey(bool skipSecrets)
        {
            List<string> parts = new List<string>();
            lock (sync)
            {
                foreach (string name in names)
                {
                    // Values that are not strings, such as an int Port, are skipped, as are
                    // properties set to null.
                    string value = properties[name] as string;
                    if (value == null || (skipSecrets && string.Equals(name, "Password", StringComparison.OrdinalIgnoreCase))) continue;
                    parts.Add(name + "=" + value);
                }
            }
            // Example: User="a", Password="p" and Port=5 give "User=a;Password=p", or just
            // "User=a" with skipSecrets.
            return string.Join(";", parts.ToArray());
        }

        public abstract string GetCatalogName();

        public abstract string GetSchemaName();

        public abstract DbOption GetDbOption();

        /// <summary>The folder that holds schema and script files: the "Location" property.</summary>
        public string GetLocation() { return GetConnectionProperty("Location"); }

        /// <summary>
        /// Resolves a folder against the application's base folder; an empty one is the base folder
        /// itself. With create set, the folder is created when missing.
        /// </summary>
        public string ResolveFolder(string path, bool create)
        {
            // Path.Combine returns a rooted path unchanged, so "data" becomes the base folder's
            // data subfolder while an absolute path is kept. GetFullPath then normalises segments
            // such as "..".
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? AppDomain.CurrentDomain.BaseDirectory : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
            // CreateDirectory does nothing when the folder already exists.
            if (create) Directory.CreateDirectory(full);
            return full;
        }

        /// <summary>The file of this provider's assembly.</summary>
        public string GetAssemblyPath() { return typeof(ConnectionWrapper).Assembly.Location; }

        /// <summary>Records a message with its code (2 a warning, 3 an error) and logs it.</summary>
        public void SetState(string message, int code)
        {
            StateMessage = message;
            StateCode = code;
            // Errors (code 3 or more) log at level 1 and everything else at level 2. With the
            // default verbosity of 1, a warning with code 2 is recorded in StateMessage but not
            // written to the log.
            GetLogger().Log(code >= 3 ? 1 : 2, "state " + code + ": " + message);
        }

        public ConnectionLogger GetLogger()
        {
            lock (sync)
            {
                if (logger == null)
                {
                    int verbosity;
                    // A missing or non-integer Verbosity falls back to 1.
                    if (!int.TryParse(GetConnectionProperty("Verbosity"), out verbosity)) verbosity = 1;
                    logger = new ConnectionLogger(GetConnectionProperty("Logfile"), verbosity);
                }
                return logger;
            }
        }

        /// <summary>The top of the data access chain built on this connection, or the connection itself.</summary>
        public IDataAccess v() { return top ?? this as IDataAccess; }

        public void SetDataAccess(IDataAccess chainTop) { top = chainTop; }

        public abstract TableInfo[] GetTables(string catalog, string schema, string tableType);

        public abstract ColumnInfo[] GetColumns(string catalog, string schema, string tableName);
    }

    /// <summary>Appends timestamped lines to the "Logfile" property's file, up to the "Verbosity" level.</summary>
    internal sealed partial class ConnectionLogger
    {
        /// <summary>
        /// Static, so every logger in the process takes the same lock and appended lines do not
        /// interleave, even when two connections name the same file.
        /// </summary>
        private static readonly object fileLock = new object();
        private readonly string file;
        private readonly int verbosity;

        public ConnectionLogger(string file, int verbosity)
        {
            this.file = file;
            this.verbosity = verbosity;
        }

        public void Log(int level, string message)
        {
            // No Logfile means logging is off. Levels above the verbosity are dropped, e.g. level
            // 2 with verbosity 1.
            if (string.IsNullOrEmpty(file) || level > verbosity) return;
            lock (fileLock) File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
        }
    }

    /// <summary>A statement: the node at the top of a data access chain's parents.</summary>
    internal partial class StatementNode : IDataNode
    {
        private readonly IDataNode parent;
        public StatementNode(IDataNode parent) { this.parent = parent; }
        public IDataNode GetParent() { return parent; }
    }

    /// <summary>
    /// Passes every call to the wrapped object; with none, metadata calls give empty arrays and the
    /// other calls do nothing. The parent is the node above it in the chain.
    /// </summary>
    internal partial class ProxyIDataAccess : IDataAccess, IDataNode
    {
        /// <summary>
        /// The layer below. When it is null, this proxy is the end of the chain and each call falls
        /// back to a default.
        /// </summary>
        protected IDataAccess next;
        /// <summary>
        /// Set by SetConnection and checked first by FindConnection.
        /// </summary>
        protected IDataConnection connection;
        private IDataNode parent;

        public ProxyIDataAccess(IDataAccess next)
        {
            this.next = next;
            // Makes this proxy the parent of the layer it wraps, so GetParent walks from the
            // bottom layer up to the outermost one.
            if (next is ProxyIDataAccess) ((ProxyIDataAccess)next).SetParent(this);
            else if (next is MetadataCache.CachingDataAccess) ((MetadataCache.CachingDataAccess)next).SetParent(this);
        }

        public void SetParent(IDataNode node) { parent = node; }
        public IDataNode GetParent() { return parent; }
        public IDataAccess GetNext() { return next; }

        /// <summary>The connection at the bottom of the chain.</summary>
        protected ConnectionWrapper FindConnection()
        {
            // The connection handed down by SetConnection wins. Otherwise the chain is walked
            // through GetNext until a layer that is a ConnectionWrapper; null when none is found.
            if (connection is ConnectionWrapper) return (ConnectionWrapper)connection;
            for (IDataAccess d = next; d != null; d = d.GetNext())
                if (d is ConnectionWrapper) return (ConnectionWrapper)d;
            return null;
        }

        /// <summary>
        /// At the end of the chain the options come from the connection. With neither a next layer
        /// nor a connection, the result is null.
        /// </summary>
        public virtual DbOption GetDbOption() { return next == null ? FindConnection()?.GetDbOption() : next.GetDbOption(); }
        public virtual int GetIsolationLevel() { return next == null ? 0 : next.GetIsolationLevel(); }
        /// <summary>
        /// With no next layer, auto-commit reads false and the isolation level reads 0.
        /// </summary>
        public virtual bool GetAutoCommit() { return next != null && next.GetAutoCommit(); }
        public virtual string[] GetCatalogs() { return next == null ? new string[0] : next.GetCatalogs(); }
        public virtual SchemaInfo[] GetSchemas(string catalog) { return next == null ? new SchemaInfo[0] : next.GetSchemas(catalog); }
        public virtual TableInfo[] GetTables(string catalog, string schema, string tableType) { return next == null ? new TableInfo[0] : next.GetTables(catalog, schema, tableType); }
        public virtual TableInfo[] GetViews(string catalog, string schema, string tableType) { return next == null ? new TableInfo[0] : next.GetViews(catalog, schema, tableType); }
        public virtual SpInfo[] GetProcedures(string catalog, string schema, string procedureFilter) { return next == null ? new SpInfo[0] : next.GetProcedures(catalog, schema, procedureFilter); }
        public virtual ColumnInfo[] GetColumns(string catalog, string schema, string tableName) { return next == null ? new ColumnInfo[0] : next.GetColumns(catalog, schema, tableName); }
        public virtual IndexInfo[] GetIndexes(string catalog, string schema, string tableName) { return next == null ? new IndexInfo[0] : next.GetIndexes(catalog, schema, tableName); }
        public virtual SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedureName) { return next == null ? new SpParameterInfo[0] : next.GetProcedureParameters(catalog, schema, procedureName); }
        /// <summary>
        /// Query calls give null when there is no next layer, so callers must handle a missing
        /// result set.
        /// </summary>
        public virtual IResultSet PrepareQuery(SQLQuery query) { return next == null ? null : next.PrepareQuery(query); }
        public virtual IResultSet ExecuteQuery(SQLQuery query, QueryParameterCollection qic, int queryTimeout) { return next == null ? null : next.ExecuteQuery(query, qic, queryTimeout); }
        public virtual void TestConnection() { if (next != null) next.TestConnection(); }
        public virtual void Connect() { if (next != null) next.Connect(); }
        public virtual void Disconnect() { if (next != null) next.Disconnect(); }
        public virtual void Reset() { if (next != null) next.Reset(); }
        /// <summary>
        /// The connection is kept here and also passed down, so every layer of the chain learns it
        /// from one call at the top.
        /// </summary>
        public virtual void SetConnection(IDataConnection conn) { connection = conn; if (next != null) next.SetConnection(conn); }
        public virtual void SetAutoCommit(bool autoCommit) { if (next != null) next.SetAutoCommit(autoCommit); }
        public virtual void BeginTransaction() { if (next != null) next.BeginTransaction(); }
        public virtual void CommitTransaction() { if (next != null) next.CommitTransaction(); }
        public virtual void RollbackTransaction() { if (next != null) next.RollbackTransaction(); }
        public virtual void SetIsolationLevel(int level) { if (next != null) next.SetIsolationLevel(level); }
    }
}
