/*
 * Wraps another data access object and answers metadata requests from a static map of cache
 * entries that every instance shares, falling through to the next object on a miss and storing
 * what it returns. The map key is the connection's auto cache key plus hashes of its non-string,
 * non-"_persist_" property values, so instances whose connections build the same key share one
 * entry. Each metadata method checks a per-kind flag read once in the constructor, and when the
 * flag is off the call goes straight to next, as do transactions, queries and connection calls. A
 * lookup reads the entry without a lock, then takes a per-request lock object from the entry,
 * reads again, fetches from next and stores the result under a second lock. The constructor
 * increments a count on an existing entry, ExpireEntry decrements it, and RefreshKey moves the
 * entry to a freshly built key.
 */
using System;
using IDataAccess = EvdeFen.Sql.IDataAccess;
using EvdeFen.Sql;
using Pid = MetadataCache.DataAccessProvider;

namespace MetadataCache {
    internal partial class CachingDataAccess : IDataAccess, IDataNode {

        /// <summary>
        /// Lifetime in seconds that is passed to the shared entry on every cached metadata call; it
        /// comes from the "schemacacheduration" property, with 3600 as the fallback.
        /// </summary>
        int MetadataCacheDuration;
        /// <summary>
        /// Set only through SetParent and returned by GetParent; nothing else in this class reads
        /// it.
        /// </summary>
        IDataNode parent;
        /// <summary>
        /// The wrapped object. When it is null, metadata methods return empty arrays,
        /// GetIsolationLevel and GetAutoCommit return 0 and false, and the other calls do nothing.
        /// </summary>
        IDataAccess next;
        /// <summary>
        /// Computed once in the constructor; SetConnection does not recompute it.
        /// </summary>
        CacheFlags flags;
        /// <summary>
        /// Key into the static cache; replaced by RefreshKey and rebuilt by CacheWrapperName when
        /// it is null or empty.
        /// </summary>
        protected string CacheKey;
        protected ConnectionWrapper Connection;

        /// <summary>
        /// Static, so it is shared by every instance in the process; adding, moving and removing
        /// entries happen under lock(cache).
        /// </summary>
        static EntryMap<string, CacheEntry> cache = new EntryMap<string, CacheEntry>();
        /// <summary>
        /// One switch per metadata kind. FromConnection fills catalogs and schemas from the same
        /// option, and tables and views from the same option.
        /// </summary>
        internal sealed class CacheFlags {
            public bool CacheCatalogs;
            public bool CacheSchemas;
            public bool CacheTables;
            public bool CacheViews;
            public bool CacheProcedures;
            public bool CacheColumns;
            public bool CacheIndexes;
            public bool CacheProcedureParameters;
        }

        /// <summary>
        /// The order matters: Connection must be assigned before FromConnection,
        /// GetDurationFromConnectionProperties and CreateAutoKey, because all three read it. The
        /// cast throws if conn is not a ConnectionWrapper.
        /// </summary>
        public CachingDataAccess(IDataConnection conn, IDataAccess da) {
            next = da;
            Connection = (ConnectionWrapper)conn;
            flags = FromConnection(Connection);
            MetadataCacheDuration = GetDurationFromConnectionProperties(3600);
            this.CacheKey = CreateAutoKey();
            CacheEntry gmcd;
            // Only an existing entry is counted here; no entry is created, so the first cached
            // metadata call creates it through GetOrCreateEntry.
            lock (cache) {
                if (cache.ContainsKey(this.CacheKey)) {
                    gmcd = cache.Get(this.CacheKey);
                    gmcd.Increment();
                }
            }
        }

        /// <summary>
        /// Swaps in a new empty map instead of emptying the old one. Entries that running calls
        /// already hold stay usable by those calls, but later lookups no longer find them by key.
        /// </summary>
        public static void ClearCache() {
            lock (cache) {
                cache = new EntryMap<string, CacheEntry>();
            }
        }

        /// <summary>
        /// The first Get runs without a lock for the common hit. On a miss, the key is checked
        /// again under lock(cache), so two racing threads end up with one entry. A new entry is
        /// seeded with the connection's current catalog and schema names.
        /// </summary>
        protected static CacheEntry GetOrCreateEntry(string autokey, ConnectionWrapper conn) {
            CacheEntry ret = cache.Get(autokey);
            if (ret != null) {
                return ret;
            } else {
                lock (cache) {
                    if (cache.ContainsKey(autokey)) {
                        return cache.Get(autokey);
                    } else {
                        ret = new CacheEntry(conn.GetCatalogName(), conn.GetSchemaName());
                        cache.Put(autokey, ret);
                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a metadata kind to a connection property. The property value wins, and the global
        /// option is used as the default, which itself defaults to true. Catalogs and schemas share
        /// "cachemetadataschema", and tables and views share "cachemetadatatable". Any other kind
        /// returns false, so it is never cached.
        /// </summary>
        private static bool GetCacheMetadataOptions(MetadataKind grd, ConnectionWrapper gmcc) {
            switch(grd) {
                case MetadataKind.GetCatalogs:
                case MetadataKind.GetSchemas: return gmcc.GetConnectionProperty("cachemetadataschema", Pid.optionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.CacheMetadataSchemas, true));
                case MetadataKind.GetTables:
                case MetadataKind.GetViews: return gmcc.GetConnectionProperty("cachemetadatatable", Pid.optionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.CacheMetadataTables, true));
                case MetadataKind.GetColumns: return gmcc.GetConnectionProperty("cachemetadatatablecolumns", Pid.optionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.CacheMetadataTableColumns, true));
                case MetadataKind.GetProcedures: return gmcc.GetConnectionProperty("cachemetadataprocedures", Pid.optionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.CacheMetadataProcedures, true));
                case MetadataKind.GetProcedureParameters: return gmcc.GetConnectionProperty("cachemetadataprocedureparameters", Pid.optionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.CacheMetadataProcedureParameters, true));
                case MetadataKind.GetIndexes: return gmcc.GetConnectionProperty("cachemetadataindex", Pid.optionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.CacheMetadataIndex, true));
                default: return false;
            }
        }

        /// <summary>
        /// Marks qualifiers VALID down to the most specific non-null argument, testing tab first.
        /// For example, (null, "s", null) gives VALID, VALID, INVALID even though the catalog is
        /// null, and ("c", null, "T") gives all three VALID.
        /// </summary>
        private static CacheScope GetQualifierLevels(string cat, string sch, string tab) {
            if (tab != null) return new CacheScope(ScopeLevel.VALID, ScopeLevel.VALID, ScopeLevel.VALID);
            if (sch != null) return new CacheScope(ScopeLevel.VALID, ScopeLevel.VALID, ScopeLevel.INVALID);
            if (cat != null) return new CacheScope(ScopeLevel.VALID, ScopeLevel.INVALID, ScopeLevel.INVALID);
            return new CacheScope(ScopeLevel.INVALID, ScopeLevel.INVALID, ScopeLevel.INVALID);
        }

        public void SetParent(IDataNode node) {
            this.parent = node;
        }

        public IDataNode GetParent() {
            return this.parent;
        }

        public DbOption GetDbOption() {
            return this.Connection.GetDbOption();
        }

        public IDataAccess GetNext() {
            return this.next;
        }

        public int GetIsolationLevel() {
            if (next != null) return next.GetIsolationLevel();
            return 0;
        }

        public bool GetAutoCommit() {
            if (next != null) return next.GetAutoCommit();
            return false;
        }

        /// <summary>
        /// Every cached metadata method below follows this same shape. If the unlocked read misses,
        /// the second read inside the lock lets a thread that waited while another thread filled
        /// the entry return the stored array instead of calling next again.
        /// </summary>
        public string[] GetCatalogs() {
            if (next == null) return new string[] { };
            if (this.flags.CacheCatalogs) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                // Runs before the lookup on every call, so each request hands this instance's
                // duration to the shared entry.
                wrapper.SetLifetimeInSeconds(MetadataCacheDuration);
                string[] ret = wrapper.GetCatalogs();
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetCachedMetaObj();
                lock (oTokenm) {
                    ret = wrapper.GetCatalogs();
                    if (ret != null) {
                        return ret;
                    }
                    // Only one thread at a time per lock object reaches the call to next, so
                    // concurrent misses on the same request issue a single fetch.
                    ret = next.GetCatalogs();
                    var oTokenc = wrapper.GetCacheConnectObj();
                    lock (oTokenc) {
                        wrapper.SetCatalogs(ret);
                        // Storing the catalogs and moving the entry's scope happen together under
                        // the entry-wide connect lock.
                        wrapper.TransitionTo(CacheScope.BOTTOM);
                    }
                }
                return ret;
            } else {
                return next.GetCatalogs();
            }
        }

        /// <summary>
        /// The lock object comes from the entry for this catalog argument. The scope comes from the
        /// catalog alone: a non-null catalog gives VALID, INVALID, INVALID, and null gives all
        /// INVALID.
        /// </summary>
        public SchemaInfo[] GetSchemas(string catalog) {
            if (next == null) return new SchemaInfo[] { };
            if (this.flags.CacheSchemas) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                wrapper.SetLifetimeInSeconds(MetadataCacheDuration);
                SchemaInfo[] ret = wrapper.GetSchemas(catalog);
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetSchemasMetaObj(catalog);
                lock (oTokenm) {
                    ret = wrapper.GetSchemas(catalog);
                    if (ret != null) {
                        return ret;
                    }
                    ret = next.GetSchemas(catalog);
                    var oTokenc = wrapper.GetCacheConnectObj();
                    lock (oTokenc) {
                        wrapper.SetSchemas(catalog, ret);
                        var l = GetQualifierLevels(catalog, null, null);
                        wrapper.TransitionTo(catalog, l);
                    }
                }
                return ret;
            } else {
                return next.GetSchemas(catalog);
            }
        }

        /// <summary>
        /// The scope is computed with tableType in the table slot. Any non-null type therefore
        /// marks catalog, schema and table VALID, whatever the catalog and schema are.
        /// </summary>
        public TableInfo[] GetTables(string catalog, string schema, string tableType) {
            if (next == null) return new TableInfo[] { };
            if (this.flags.CacheTables) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                wrapper.SetLifetimeInSeconds(MetadataCacheDuration);
                TableInfo[] ret = wrapper.GetTables(catalog,schema,tableType);
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetTablesMetaObj(catalog, schema, tableType);
                lock (oTokenm) {
                    ret = wrapper.GetTables(catalog, schema, tableType);
                    if (ret != null) {
                        return ret;
                    }
                    ret = next.GetTables(catalog, schema, tableType);
                    var oTokenc = wrapper.GetCacheConnectObj();
                    lock (oTokenc) {
                        // The result is stored under catalog and schema only, while the lookups
                        // above also pass tableType.
                        wrapper.SetTables(catalog, schema, ret);
                        var l = GetQualifierLevels(catalog, schema, tableType);
                        wrapper.TransitionTo(catalog, schema, MetadataKind.GetTables, l);
                    }
                }
                return ret;
            } else {
                return next.GetTables(catalog, schema, tableType);
            }
        }

        /// <summary>
        /// Mirrors GetTables with the view kind. CacheViews is on exactly when CacheTables is,
        /// because both come from one option.
        /// </summary>
        public TableInfo[] GetViews(string catalog, string schema, string tableType) {
            if (next == null) return new TableInfo[]{};
            if(this.flags.CacheViews) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                wrapper.SetLifetimeInSeconds(MetadataCacheDuration);
                TableInfo[] ret = wrapper.GetViews(catalog, schema, tableType);
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetViewsMetaObj(catalog, schema, tableType);
                lock (oTokenm) {
                    ret = wrapper.GetViews(catalog, schema, tableType);
                    if (ret != null) {
                        return ret;
                    }
                    ret = next.GetViews(catalog,schema,tableType);
                    var oTokenc = wrapper.GetCacheConnectObj();
                    lock (oTokenc) {
                        wrapper.SetViews(catalog, schema, ret);
                        var l = GetQualifierLevels(catalog, schema, tableType);
                        wrapper.TransitionTo(catalog, schema, MetadataKind.GetViews, l);
                    }
                }
                return ret;
            } else {
                return next.GetViews(catalog, schema, tableType);
            }
        }

        /// <summary>
        /// procedureFilter fills the third scope slot, so a non-null filter marks every level
        /// VALID, as tableType does for tables.
        /// </summary>
        public SpInfo[] GetProcedures(string catalog, string schema, string procedureFilter) {
            if (next == null) return new SpInfo[] { };
            if(this.flags.CacheProcedures) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                wrapper.SetLifetimeInSeconds(MetadataCacheDuration);
                SpInfo[] ret = wrapper.GetProcedures(catalog,schema,procedureFilter);
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetProceduresMetaObj(catalog, schema, procedureFilter);
                lock (oTokenm) {
                    ret = wrapper.GetProcedures(catalog, schema, procedureFilter);
                    if (ret != null) {
                        return ret;
                    }
                    ret = next.GetProcedures(catalog, schema, procedureFilter);
                    var oTokenc = wrapper.GetCacheConnectObj();
                    lock (oTokenc) {
                        wrapper.SetProcedures(catalog, schema, ret);
                        var l = GetQualifierLevels(catalog, schema, procedureFilter);
                        wrapper.TransitionTo(catalog, schema, MetadataKind.GetProcedures, l);
                    }
                }
                return ret;
            } else {
                return next.GetProcedures(catalog, schema, procedureFilter);
            }
        }

        /// <summary>
        /// Unlike the methods above, this uses a column-specific lifetime setter and a connect lock
        /// obtained for the same three arguments instead of the entry-wide one, and it makes no
        /// scope transition after storing.
        /// </summary>
        public ColumnInfo[] GetColumns(string catalog, string schema, string tableName) {
            if (next == null) return new ColumnInfo[] { };
            if (this.flags.CacheColumns) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                wrapper.SetColumnsLifetimeInSeconds(MetadataCacheDuration);
                ColumnInfo[] ret = wrapper.GetColumns(catalog, schema, tableName);
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetColumnsMetaObj(catalog, schema, tableName);
                lock (oTokenm) {
                    ret = wrapper.GetColumns(catalog, schema, tableName);
                    if (ret != null) {
                        return ret;
                    }
                    ret = next.GetColumns(catalog, schema, tableName);
                    var oTokenc = wrapper.GetColumnsConnectObj(catalog, schema, tableName);
                    lock (oTokenc) {
                        wrapper.SetColumns(false, catalog, schema, tableName, ret);
                    }
                }
                return ret;
            } else {
                return next.GetColumns(catalog, schema, tableName);
            }
        }

        /// <summary>
        /// Same shape as GetColumns, with index-specific lifetime, lock objects and storage.
        /// </summary>
        public IndexInfo[] GetIndexes(string catalog, string schema, string tableName) {
            if (next == null) return new IndexInfo[] { };
            if (this.flags.CacheIndexes) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                wrapper.SetIndexesLifetimeInSeconds(MetadataCacheDuration);
                IndexInfo[] ret = wrapper.GetIndexes(catalog, schema, tableName);
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetIndexesMetaObj(catalog, schema, tableName);
                lock (oTokenm) {
                    ret = wrapper.GetIndexes(catalog, schema, tableName);
                    if (ret != null) {
                        return ret;
                    }
                    ret = next.GetIndexes(catalog, schema, tableName);
                    var oTokenc = wrapper.GetIndexesConnectObj(catalog, schema, tableName);
                    lock (oTokenc) {
                        wrapper.SetIndexes(false, catalog, schema, tableName, ret);
                    }
                }
                return ret;
            } else {
                return next.GetIndexes(catalog, schema, tableName);
            }
        }

        /// <summary>
        /// Same shape as GetColumns, keyed by catalog, schema and procedure name.
        /// </summary>
        public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedureName) {
            if (next == null) return new SpParameterInfo[] { };
            if (this.flags.CacheProcedureParameters) {
                var wrapper = GetOrCreateEntry(CacheWrapperName(), this.Connection);
                wrapper.SetProcedureParametersLifetimeInSeconds(MetadataCacheDuration);
                SpParameterInfo[] ret = wrapper.GetProcedureParameters(catalog, schema, procedureName);
                if (ret != null) {
                    return ret;
                }
                var oTokenm = wrapper.GetProcedureParametersMetaObj(catalog, schema, procedureName);
                lock (oTokenm) {
                    ret = wrapper.GetProcedureParameters(catalog, schema, procedureName);
                    if (ret != null) {
                        return ret;
                    }
                    ret = next.GetProcedureParameters(catalog, schema, procedureName);
                    var oTokenc = wrapper.GetProcedureParametersConnectObj(catalog, schema, procedureName);
                    lock (oTokenc) {
                        wrapper.SetProcedureParameters(false, catalog, schema, procedureName, ret);
                    }
                }
                return ret;
            } else {
                return next.GetProcedureParameters(catalog, schema, procedureName);
            }
        }

        /// <summary>
        /// Forwards to next and passes its result back; without next it returns null.
        /// </summary>
        public IResultSet PrepareQuery(SQLQuery query) {
            if (next != null) {
                return next.PrepareQuery(query);
            }
            return null;
        }

        /// <summary>
        /// Like PrepareQuery, it forwards the call and returns what next produced.
        /// </summary>
        public IResultSet ExecuteQuery(SQLQuery query, QueryParameterCollection qic, int queryTimeout) {
            if (next != null) {
                return next.ExecuteQuery(query, qic, queryTimeout);
            }
            return null;
        }

        public void TestConnection() {
            if (next != null) {
                next.TestConnection();
            }
        }

        public void Connect() {
            if (next != null) {
                next.Connect();
            }
        }

        public void Disconnect() {
            if (next != null) {
                next.Disconnect();
            }
        }

        public void Reset() {
            if (next != null) {
                next.Reset();
            }
        }

        /// <summary>
        /// Only the reference changes. The flags, duration and CacheKey stay as computed from the
        /// earlier connection until RefreshKey rebuilds the key.
        /// </summary>
        public void SetConnection(IDataConnection conn) {
            this.Connection = (ConnectionWrapper)conn;
        }

        public void SetAutoCommit(bool autoCommit) {
            if (next != null) {
                next.SetAutoCommit(autoCommit);
            }
        }

        public void BeginTransaction() {
            if (next != null) {
                next.BeginTransaction();
            }
        }

        public void CommitTransaction() {
            if (next != null) {
                next.CommitTransaction();
            }
        }

        public void RollbackTransaction() {
            if (next != null) {
                next.RollbackTransaction();
            }
        }

        public void SetIsolationLevel(int level) {
            if (next != null) {
                next.SetIsolationLevel(level);
            }
        }

        /// <summary>
        /// Rebuilds the key from the current connection properties. If the key changed and the old
        /// key has an entry, that entry moves under the new key and replaces anything already
        /// stored there. Otherwise nothing moves, and a later cached call creates an entry for the
        /// new key.
        /// </summary>
        public void RefreshKey() {
            CacheEntry ccmd;
            string oldKey;
            bool whackMe;
            lock (cache) {
                ccmd = null;
                oldKey = this.CacheKey;
                this.CacheKey = CreateAutoKey();
                whackMe = oldKey.Equals(this.CacheKey) || !cache.ContainsKey(oldKey);
                if (!whackMe) {
                    ccmd = cache.Get(oldKey);
                    cache.Remove(oldKey);
                    cache.Put(this.CacheKey, ccmd);
                }
            }
        }

        /// <summary>
        /// Lowers the count on this instance's entry if it is present; the entry itself stays in
        /// the map.
        /// </summary>
        public void ExpireEntry() {
            CacheEntry ccmd;
            lock (cache) {
                if (cache.ContainsKey(this.CacheKey)) {
                    ccmd = cache.Get(this.CacheKey);
                    ccmd.Decrement();
                }
            }
        }

        /// <summary>
        /// Starts from the connection's auto cache key and appends ";name=hash" for each property
        /// that is not a string and whose name does not start with "_persist_". For example, base
        /// "host=a" and an int property timeout=30 give "host=a;timeout=30", which upper-cases to
        /// "HOST=A;TIMEOUT=30", since an int's hash code is its value. The order of the appended
        /// pairs follows the property listing.
        /// </summary>
        private string CreateAutoKey() {
            string ret = this.Connection.CreateAutoCacheKey(true);
            foreach (string key in this.Connection.ListConnectionPropertyNames()) {
                if (!key.StartsWith("_persist_")) {
                    var oVal=this.Connection.GetConnectionPropertyValue(key);
                    if (!(oVal is string)) {
                        ret = ret + ";" + key+ "=" + oVal.GetHashCode();
                    }
                }
            }
            // Upper-casing makes keys that differ only in letter case map to the same entry.
            return ret.ToUpper();
        }

        /// <summary>
        /// A null or empty property returns defaultVal. A ParseException records a state on the
        /// connection with code 3 and also falls back to defaultVal.
        /// </summary>
        private int GetDurationFromConnectionProperties(int defaultVal) {
            string val = this.Connection.GetConnectionProperty("schemacacheduration");
            if (!StringHelper.IsNullOrEmpty(val)) {
                try {
                    return StringHelper.ParseInt(val, defaultVal);
                } catch (ParseException) {
                    this.Connection.SetState("The QueryCache property requires a numeric value.", 3);
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// Seven flags come from five options: catalogs copy the schema setting and views copy the
        /// table setting.
        /// </summary>
        private CacheFlags FromConnection(ConnectionWrapper conn) {
            CacheFlags ret = new CacheFlags();
            ret.CacheCatalogs = ret.CacheSchemas = GetCacheMetadataOptions(MetadataKind.GetSchemas, conn);
            ret.CacheViews = ret.CacheTables = GetCacheMetadataOptions(MetadataKind.GetTables, conn);
            ret.CacheColumns = GetCacheMetadataOptions(MetadataKind.GetColumns, conn);
            ret.CacheProcedures = GetCacheMetadataOptions(MetadataKind.GetProcedures, conn);
            ret.CacheProcedureParameters = GetCacheMetadataOptions(MetadataKind.GetProcedureParameters, conn);
            ret.CacheIndexes = GetCacheMetadataOptions(MetadataKind.GetIndexes, conn);
            return ret;
        }

        /// <summary>
        /// Every cached metadata method goes through here, so an empty key is rebuilt and stored
        /// before the map is touched.
        /// </summary>
        private string CacheWrapperName() {
            if (StringHelper.IsNullOrEmpty(this.CacheKey)) {
                this.CacheKey = CreateAutoKey();
            }
            return this.CacheKey;
        }
    }
}
