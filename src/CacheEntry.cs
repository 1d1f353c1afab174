/*
 * Keeps database metadata so catalog, schema, table, view, procedure, column, index and parameter
 * requests can be answered without the server. A null from a Get means the cache cannot answer.
 * The Set methods store fetched items, and the TransitionTo overloads raise load states (3 for a
 * whole list, 2 for a narrowed one) so Collect can tell a complete list from a partial one.
 * Column, index and parameter arrays are stored per exact kind-and-names key with their store
 * time. The Meta and Connect getters hand out one lock object per kind and name set, letting
 * callers serialize work on the same item.
 */
using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace MetadataCache
{
    /// <summary>
    /// The values are the kind numbers that SchemaNode.SetState takes for views, tables and
    /// procedures.
    /// </summary>
    internal enum MetadataKind
    {
        /// <summary>
        /// Each value is a separate bit from 1 up to 128; TransitionTo passes the number unchanged
        /// to SetState.
        /// </summary>
        GetCatalogs = 1,
        GetSchemas = 2,
        GetViews = 4,
        GetTables = 8,
        GetProcedures = 16,
        GetColumns = 32,
        GetIndexes = 64,
        GetProcedureParameters = 128
    }

    internal enum ScopeLevel
    {
        /// <summary>
        /// INVALID is the enum's zero value and so the default of an unset ScopeLevel.
        /// </summary>
        INVALID,
        VALID
    }

    /// <summary>
    /// Which qualifiers (catalog, schema, table) narrowed a request. An INVALID level means the
    /// answer covered every name at that level; BOTTOM is the unqualified request.
    /// </summary>
    internal sealed partial class CacheScope
    {
        /// <summary>
        /// With all three levels INVALID, TransitionTo(BOTTOM) marks the catalog list complete, and
        /// Databases selects every database.
        /// </summary>
        public static readonly CacheScope BOTTOM = new CacheScope(ScopeLevel.INVALID, ScopeLevel.INVALID, ScopeLevel.INVALID);
        public readonly ScopeLevel Catalog;
        public readonly ScopeLevel Schema;
        public readonly ScopeLevel Table;

        public CacheScope(ScopeLevel catalog, ScopeLevel schema, ScopeLevel table)
        {
            Catalog = catalog;
            Schema = schema;
            Table = table;
        }
    }

    /// <summary>
    /// One shared metadata cache. Catalogs, schemas, tables, views and procedures live in a
    /// ServerCache tree whose load states say which lists are complete; columns, indexes and
    /// procedure parameters are kept per exact request. Everything expires after its lifetime, and
    /// when the last user lets go of the entry (Decrement to zero) its contents are dropped.
    /// </summary>
    internal sealed partial class CacheEntry
    {
        /// <summary>
        /// A detail value with the UTC time it was stored, which Expired measures against the
        /// matching lifetime.
        /// </summary>
        private sealed class Slot
        {
            public object Value;
            public DateTime Stored;
        }

        /// <summary>
        /// Defaults that Node and SetSchemas use when a stored item and the request name no catalog
        /// or schema; they also seed each new ServerCache.
        /// </summary>
        private readonly string catalogName;
        private readonly string schemaName;
        /// <summary>
        /// Guards server, serverLoaded, users and details; every public read or store of them takes
        /// this lock.
        /// </summary>
        private readonly object sync = new object();
        private readonly object connectObj = new object();
        private readonly object metaObj = new object();
        /// <summary>
        /// Lock objects made on demand per key, guarded by locking the dictionary itself rather
        /// than sync; Decrement leaves them in place.
        /// </summary>
        private readonly Dictionary<string, object> locks = new Dictionary<string, object>();
        private readonly Dictionary<string, Slot> details = new Dictionary<string, Slot>();
        private ServerCache server;
        /// <summary>
        /// MaxValue means nothing was stored since the tree was made or reset; Expired treats it as
        /// never expired, and Touch replaces it on the first store.
        /// </summary>
        private DateTime serverLoaded = DateTime.MaxValue;
        /// <summary>
        /// The creator counts as the first user.
        /// </summary>
        private int users = 1;
        /// <summary>
        /// Each lifetime starts at -1, so nothing expires until a setter gives a non-negative
        /// number of seconds.
        /// </summary>
        private int lifetime = -1;
        private int columnsLifetime = -1;
        private int indexesLifetime = -1;
        private int parametersLifetime = -1;

        public CacheEntry(string catalogName, string schemaName)
        {
            this.catalogName = catalogName;
            this.schemaName = schemaName;
            server = new ServerCache(catalogName, schemaName);
        }

        public void Increment() { lock (sync) users++; }

        public void Decrement()
        {
            lock (sync)
            {
                // Extra calls cannot leave the count negative: a count that falls to 0 or below is
                // set back to 0 and the contents are dropped again. Lock objects and lifetimes
                // survive the reset.
                if (--users > 0) return;
                users = 0;
                server = new ServerCache(catalogName, schemaName);
                serverLoaded = DateTime.MaxValue;
                details.Clear();
            }
        }

        /// <summary>A negative lifetime never expires.</summary>
        public void SetLifetimeInSeconds(int seconds) { lifetime = seconds; }
        public void SetColumnsLifetimeInSeconds(int seconds) { columnsLifetime = seconds; }
        public void SetIndexesLifetimeInSeconds(int seconds) { indexesLifetime = seconds; }
        public void SetProcedureParametersLifetimeInSeconds(int seconds) { parametersLifetime = seconds; }

        public object GetCacheConnectObj() { return connectObj; }
        public object GetCachedMetaObj() { return metaObj; }
        /// <summary>
        /// Upper-case kind letters give the Meta locks and lower-case ones the Connect locks, so
        /// GetColumnsMetaObj and GetColumnsConnectObj for the same table return different objects,
        /// while "orders" and "ORDERS" share one.
        /// </summary>
        public object GetSchemasMetaObj(string catalog) { return Lock("S", catalog, null, null); }
        public object GetTablesMetaObj(string catalog, string schema, string tableType) { return Lock("T", catalog, schema, tableType); }
        public object GetViewsMetaObj(string catalog, string schema, string tableType) { return Lock("V", catalog, schema, tableType); }
        public object GetProceduresMetaObj(string catalog, string schema, string procedure) { return Lock("P", catalog, schema, procedure); }
        public object GetColumnsMetaObj(string catalog, string schema, string table) { return Lock("C", catalog, schema, table); }
        public object GetColumnsConnectObj(string catalog, string schema, string table) { return Lock("c", catalog, schema, table); }
        public object GetIndexesMetaObj(string catalog, string schema, string table) { return Lock("I", catalog, schema, table); }
        public object GetIndexesConnectObj(string catalog, string schema, string table) { return Lock("i", catalog, schema, table); }
        public object GetProcedureParametersMetaObj(string catalog, string schema, string procedure) { return Lock("A", catalog, schema, procedure); }
        public object GetProcedureParametersConnectObj(string catalog, string schema, string procedure) { return Lock("a", catalog, schema, procedure); }

        public string[] GetCatalogs()
        {
            // Fresh may replace an expired tree first, so a read after the lifetime sees an empty
            // tree.
            lock (sync) return Fresh().GetDatabaseNames(0);
        }

        public void SetCatalogs(string[] catalogs)
        {
            lock (sync)
            {
                List<string> missing = new List<string>();
                foreach (string name in catalogs ?? new string[0])
                    if (!server.databases.ContainsKey(Key(name))) missing.Add(name);
                server.Load(missing.ToArray());
                // Touch starts the lifetime clock only if it is not running, so later stores do
                // not extend it.
                Touch();
            }
        }

        public SchemaInfo[] GetSchemas(string catalog)
        {
            // A null schema makes Collect ask every matching database, and the lambda ignores its
            // schema argument.
            lock (sync) return Collect<SchemaInfo>(catalog, null, (db, s) => server.GetSchemas(db, null, 0));
        }

        public void SetSchemas(string catalog, SchemaInfo[] schemas)
        {
            lock (sync)
            {
                foreach (SchemaInfo schema in schemas ?? new SchemaInfo[0])
                {
                    // A schema's own catalog wins, then the requested catalog, then the entry's
                    // default.
                    DatabaseCache db = server.GetOrAddDatabase(schema.GetCatalogName() ?? catalog ?? catalogName);
                    StringList<SchemaInfo> known = db.GetSchemas(schema.GetSchemaName(), 0);
                    // A schema the database already holds is not added again.
                    if (known == null || known.b() == 0) db.AddSchema(schema);
                }
                Touch();
            }
        }

        public TableInfo[] GetTables(string catalog, string schema, string tableType)
        {
            // The type filter runs after collecting, so a cache miss stays null and is not turned
            // into an empty list.
            lock (sync) return OfType(Collect<TableInfo>(catalog, schema, (db, s) => server.GetTables(db, s, null, 0)), tableType);
        }

        public void SetTables(string catalog, string schema, TableInfo[] tables)
        {
            lock (sync)
            {
                // Node creates missing database and schema entries, so storing a table also makes
                // its schema known.
                foreach (TableInfo table in tables ?? new TableInfo[0]) Node(table.GetCatalogName() ?? catalog, table.GetSchemaName() ?? schema).AddTable(table);
                Touch();
            }
        }

        public TableInfo[] GetViews(string catalog, string schema, string tableType)
        {
            lock (sync) return OfType(Collect<TableInfo>(catalog, schema, (db, s) => server.GetViews(db, s, null, 0)), tableType);
        }

        public void SetViews(string catalog, string schema, TableInfo[] views)
        {
            lock (sync)
            {
                foreach (TableInfo view in views ?? new TableInfo[0]) Node(view.GetCatalogName() ?? catalog, view.GetSchemaName() ?? schema).AddView(view);
                Touch();
            }
        }

        public SpInfo[] GetProcedures(string catalog, string schema, string procedure)
        {
            lock (sync) return Collect<SpInfo>(catalog, schema, (db, s) => server.GetProcedures(db, s, procedure, 0));
        }

        public void SetProcedures(string catalog, string schema, SpInfo[] procedures)
        {
            lock (sync)
            {
                foreach (SpInfo sp in procedures ?? new SpInfo[0]) Node(sp.GetCatalogName() ?? catalog, sp.GetSchemaName() ?? schema).AddProcedure(sp);
                Touch();
            }
        }

        /// <summary>The catalog list is complete after the catalogs were stored.</summary>
        public void TransitionTo(CacheScope scope)
        {
            // Only a request not narrowed by catalog proves the catalog list whole; a
            // named-catalog request leaves the state unchanged.
            lock (sync) if (scope.Catalog == ScopeLevel.INVALID) server.loadState = 3;
        }

        /// <summary>
        /// After schemas were stored: the schema list of the named catalog, or of every catalog,
        /// is complete. A catalog the cache does not hold is left alone, so no empty entry appears.
        /// </summary>
        public void TransitionTo(string catalog, CacheScope scope)
        {
            lock (sync)
            {
                foreach (DatabaseCache db in Databases(catalog, scope)) db.loadState = 3;
            }
        }

        /// <summary>
        /// After tables, views or procedures were stored: the covered schema nodes reach state 3,
        /// or state 2 when the request was narrowed by a type or name, whose answer is not the whole
        /// list.
        /// </summary>
        public void TransitionTo(string catalog, string schema, MetadataKind kind, CacheScope scope)
        {
            lock (sync)
            {
                // A scope whose Table level is VALID gives 2, any other gives 3.
                int state = scope.Table == ScopeLevel.VALID ? 2 : 3;
                foreach (DatabaseCache db in Databases(catalog, scope))
                {
                    // A request not narrowed by schema also proves that database's schema list
                    // complete.
                    if (scope.Schema == ScopeLevel.INVALID) db.loadState = 3;
                    foreach (SchemaNode node in db.GetSchemaNodes())
                        if (schema == null || Key(node.GetSchemaInfo().GetSchemaName()) == Key(schema)) node.SetState((int)kind, state);
                }
            }
        }

        /// <summary>
        /// Detail returns null both for a key never stored and for a slot past columnsLifetime.
        /// </summary>
        public ColumnInfo[] GetColumns(string catalog, string schema, string table) { return (ColumnInfo[])Detail("C", catalog, schema, table, columnsLifetime); }
        /// <summary>
        /// With keepExisting, a slot that has not expired is left as it is; an expired or missing
        /// one is replaced.
        /// </summary>
        public void SetColumns(bool keepExisting, string catalog, string schema, string table, ColumnInfo[] columns) { Store(keepExisting, "C", catalog, schema, table, columns, columnsLifetime); }
        public IndexInfo[] GetIndexes(string catalog, string schema, string table) { return (IndexInfo[])Detail("I", catalog, schema, table, indexesLifetime); }
        public void SetIndexes(bool keepExisting, string catalog, string schema, string table, IndexInfo[] indexes) { Store(keepExisting, "I", catalog, schema, table, indexes, indexesLifetime); }
        public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) { return (SpParameterInfo[])Detail("A", catalog, schema, procedure, parametersLifetime); }
        public void SetProcedureParameters(bool keepExisting, string catalog, string schema, string procedure, SpParameterInfo[] parameters) { Store(keepExisting, "A", catalog, schema, procedure, parameters, parametersLifetime); }

        /// <summary>
        /// Upper-casing makes keys case-insensitive, and null maps to the same key as an empty
        /// name.
        /// </summary>
        private static string Key(string name) { return name == null ? "" : name.ToUpperInvariant(); }

        private static string Key(string kind, string catalog, string schema, string name)
        {
            return kind + "\u0001" + (catalog == null ? "\u0002" : Key(catalog)) + "\u0001" + (schema == null ? "\u0002" : Key(schema)) + "\u0001" + (name == null ? "\u0002" : Key(name));
        }

        private static bool Expired(DateTime stored, int seconds)
        {
            // A negative lifetime or a MaxValue stamp never expires. With 60 seconds, an item
            // stored 61 seconds ago has expired; with 0 it expires at the next check, as the
            // elapsed time is at least 0.
            return seconds >= 0 && stored != DateTime.MaxValue && (DateTime.UtcNow - stored).TotalSeconds >= seconds;
        }

        private object Lock(string kind, string catalog, string schema, string name)
        {
            string key = Key(kind, catalog, schema, name);
            lock (locks)
            {
                object o;
                // The first request for a key creates its object; later requests for that key
                // return the same one.
                if (!locks.TryGetValue(key, out o)) locks[key] = o = new object();
                return o;
            }
        }

        private object Detail(string kind, string catalog, string schema, string name, int seconds)
        {
            lock (sync)
            {
                Slot slot;
                if (!details.TryGetValue(Key(kind, catalog, schema, name), out slot)) return null;
                return Expired(slot.Stored, seconds) ? null : slot.Value;
            }
        }

        private void Store(bool keepExisting, string kind, string catalog, string schema, string name, object value, int seconds)
        {
            lock (sync)
            {
                string key = Key(kind, catalog, schema, name);
                Slot slot;
                if (keepExisting && details.TryGetValue(key, out slot) && !Expired(slot.Stored, seconds)) return;
                details[key] = new Slot { Value = value, Stored = DateTime.UtcNow };
            }
        }

        /// <summary>The catalog tree, replaced by an empty one once its lifetime has passed.</summary>
        /// <summary>The tree for a read: one past its lifetime is dropped first. Stores never expire it, so what a miss stores stays for the next read.</summary>
        private ServerCache Fresh()
        {
            // Only reads call this, and the reset sets serverLoaded back to MaxValue so the next
            // store restarts the clock.
            if (Expired(serverLoaded, lifetime))
            {
                server = new ServerCache(catalogName, schemaName);
                serverLoaded = DateTime.MaxValue;
            }
            return server;
        }

        private void Touch()
        {
            // The clock runs from the first store after a reset: with lifetime 300, a tree first
            // stored at 0 s is dropped at the first read from 300 s, even if more was stored at
            // 299 s.
            if (serverLoaded == DateTime.MaxValue) serverLoaded = DateTime.UtcNow;
        }

        private SchemaNode Node(string catalog, string schema)
        {
            // Null qualifiers fall back to the entry's default catalog and schema.
            return server.GetOrAddDatabase(catalog ?? catalogName).GetOrAddSchema(schema ?? schemaName);
        }

        private List<DatabaseCache> Databases(string catalog, CacheScope scope)
        {
            List<DatabaseCache> result = new List<DatabaseCache>();
            // A null catalog or an unnarrowed catalog scope selects every database and, as a side
            // effect, marks the catalog list complete.
            if (scope.Catalog == ScopeLevel.INVALID || catalog == null)
            {
                server.loadState = 3;
                result.AddRange(server.GetDatabases());
            }
            else if (server.databases.ContainsKey(Key(catalog)))
            {
                // A named catalog the tree does not hold yields an empty list, so the TransitionTo
                // callers change nothing for it.
                result.Add(server.databases.x(Key(catalog)));
            }
            return result;
        }

        /// <summary>
        /// Asks the tree one database at a time, and only about names it holds, because the tree
        /// adds an empty entry for every unknown name it is asked about. Null means the cache
        /// cannot answer; a name known to be absent gives an empty answer.
        /// </summary>
        private T[] Collect<T>(string catalog, string schema, Func<string, string, StringList<T>> query)
        {
            List<DatabaseCache> databases = new List<DatabaseCache>();
            // Fresh is called for its reset; the lines below read the server field directly.
            Fresh();
            if (catalog == null)
            {
                // Without a catalog, only a complete catalog list can answer.
                if (server.loadState != 3) return null;
                databases.AddRange(server.GetDatabases());
            }
            else if (server.databases.ContainsKey(Key(catalog)))
            {
                databases.Add(server.databases.x(Key(catalog)));
            }
            else
            {
                // An unknown catalog is an empty answer when the catalog list is complete, and a
                // miss otherwise.
                return server.loadState == 3 ? new T[0] : null;
            }
            StringList<T> result = new StringList<T>();
            foreach (DatabaseCache db in databases)
            {
                if (schema != null)
                {
                    StringList<SchemaInfo> known = db.GetSchemas(schema, 0);
                    // A null schema answer makes the whole result null; a schema the database does
                    // not hold skips that database.
                    if (known == null) return null;
                    if (known.b() == 0) continue;
                }
                StringList<T> part = query(db.GetName(), schema);
                // One database that cannot answer makes the whole result null rather than partial.
                if (part == null) return null;
                result.I(part);
            }
            return result.v();
        }

        /// <summary>The tables whose type is one of tableType's comma-separated types; all when tableType is null.</summary>
        internal static TableInfo[] OfType(TableInfo[] tables, string tableType)
        {
            // Null tables stay null, keeping the miss, and a null tableType keeps every table.
            if (tables == null || tableType == null) return tables;
            List<TableInfo> result = new List<TableInfo>();
            foreach (TableInfo table in tables)
                if (Array.Exists(tableType.Split(','), t => string.Equals(t.Trim(), table.GetTableType(), StringComparison.OrdinalIgnoreCase))) result.Add(table);
            return result.ToArray();
        }
    }
}
