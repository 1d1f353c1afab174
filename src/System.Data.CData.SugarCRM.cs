/*
 * Caches catalog metadata in three nested levels: ServerCache maps keys to DatabaseCache objects,
 * each DatabaseCache maps keys to SchemaNode objects, and each SchemaNode keeps separate maps for
 * tables, views and stored procedures. Every level carries integer load states that start at 1.
 * Lookups treat state 3 as the only state in which a name missing from a map is a definite empty
 * answer; in any other state they return null, so the caller knows the cache cannot answer. The
 * query methods on ServerCache walk down the levels, merge the lists from below, and create empty
 * database and schema entries along the way when a specific name is asked for. Load, AddSchema and
 * the Add methods fill the maps, while the public loadState fields and SetState mark a level as
 * far enough along for the Get methods to answer completely.
 */
using System.Windows.Forms;
using System.Management;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using CData.Sql;
using EvdeFen.Sql;
namespace MetadataCache
{
    /// <summary>
    /// Root of the cache. It holds one DatabaseCache per key and answers catalog queries either
    /// across all databases or for one named database, combining the answers of the lower levels.
    /// </summary>
    internal sealed class ServerCache : CacheItem
    {
        /// <summary>
        /// Starts at 1. The all-database paths in GetDatabaseNames, GetSchemas, GetViews, GetTables
        /// and GetProcedures return null unless it is 3, because only then is the set of databases
        /// in the map treated as the full set.
        /// </summary>
        public int loadState;
        public EntryMap<string, DatabaseCache> databases;
        /// <summary>
        /// Every DatabaseCache created later receives this object's v and p, so the same pair
        /// reaches every level below.
        /// </summary>
        public ServerCache(string baseName, string defaultSchema) : base(baseName, defaultSchema)
        {
            this.loadState = 1;
            this.databases = new EntryMap<string, DatabaseCache>();
        }
        /// <summary>
        /// Replaces rather than merges. For each name, any DatabaseCache already stored under the
        /// same key is removed and a fresh one is stored, with loadState 1 and no schemas, so
        /// schemas, tables, views and procedures cached earlier for that database are lost. If the
        /// array repeats a name, only its last occurrence survives. An empty array changes nothing.
        /// This method never touches loadState, so marking the database list complete is a separate
        /// step.
        /// </summary>
        public void Load(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                string key = I(name);
                if (!this.databases.ContainsKey(key))
                {
                    this.databases.w(key, new DatabaseCache(name, this.v, this.p));
                }
                else
                {
                    this.databases.M(key);
                    this.databases.w(key, new DatabaseCache(name, this.v, this.p));
                };
            };
        }
        /// <summary>
        /// Returns null both when r reports true for flags and when loadState is not 3, so callers
        /// cannot tell these cases apart from the result. The names come from each DatabaseCache's
        /// GetName, so they are the names as passed in, not the map keys.
        /// </summary>
        public string[] GetDatabaseNames(int flags)
        {
            string[] result = null;
            if (!this.r(flags))
            {
                if (this.loadState == 3)
                {
                    StringList<string> names = new StringList<string>();
                    KeyEnumerator keys = this.databases.Y();
                    while (keys.BP())
                    {
                        string key = (string)keys.Bd();
                        DatabaseCache database = this.databases.x(key);
                        names.Add(database.GetName());
                    };
                    result = names.v();
                };
            };
            return result;
        }
        /// <summary>
        /// Every lookup for a specific database goes through here. Asking about a name that was
        /// never loaded therefore creates an empty entry at loadState 1, and the map grows with
        /// each new name asked for. That new entry makes the lower-level lookups return null until
        /// it is filled or marked.
        /// </summary>
        public DatabaseCache GetOrAddDatabase(string name)
        {
            DatabaseCache database = null;
            string key = I(name);
            if (this.databases.ContainsKey(key))
            {
                database = this.databases.x(key);
            }
            else
            {
                database = new DatabaseCache(name, this.v, this.p);
                this.databases.w(key, database);
            };
            return database;
        }
        /// <summary>
        /// Builds a new list on each call, so changing the list does not change the map; the
        /// DatabaseCache objects in it are the same ones the map holds.
        /// </summary>
        public StringList<DatabaseCache> GetDatabases()
        {
            StringList<DatabaseCache> result = new StringList<DatabaseCache>();
            KeyEnumerator keys = this.databases.Y();
            while (keys.BP())
            {
                result.Add(this.databases.x((string)keys.Bd()));
            };
            return result;
        }
        /// <summary>
        /// Without a database name, every database must answer. The first database that returns
        /// null makes the whole result null, so one unloaded database hides the schemas of all the
        /// others. With a name, the database is fetched or created, and a null answer from it makes
        /// this call return null as well.
        /// </summary>
        public StringList<SchemaInfo> GetSchemas(string databaseName, string schemaName, int flags)
        {
            StringList<SchemaInfo> result = new StringList<SchemaInfo>();
            if (databaseName == null)
            {
                // The database map has to be complete first; otherwise databases absent from the
                // cache would be left out of the answer without any sign.
                if (this.loadState != 3)
                {
                    return null;
                }
                else
                {
                    KeyEnumerator keys = this.databases.Y();
                    while (keys.BP())
                    {
                        string key = (string)keys.Bd();
                        DatabaseCache database = this.databases.x(key);
                        StringList<SchemaInfo> schemas = database.GetSchemas(schemaName, flags);
                        if (schemas == null)
                        {
                            return null;
                        }
                        else
                        {
                            result.I(schemas);
                        };
                    };
                };
            }
            else
            {
                // Unlike the all-database path, the server's own loadState is not checked here;
                // only the named database's state and schemas decide the outcome.
                DatabaseCache database = this.GetOrAddDatabase(databaseName);
                StringList<SchemaInfo> schemas = database.GetSchemas(schemaName, flags);
                if (schemas == null)
                {
                    return null;
                }
                else
                {
                    result.I(schemas);
                };
            };
            return result;
        }
        /// <summary>
        /// Views follow a looser rule than schemas when a whole database is scanned. When
        /// schemaName is null, the database must be at loadState 3, and then every schema node is
        /// searched. Nodes whose viewState is not 3 mark the scan incomplete, yet null comes back
        /// only if nothing was gathered by the end. When a schema is named, it is fetched or
        /// created, and a null answer from it makes the whole call null.
        /// </summary>
        public StringList<TableInfo> GetViews(string databaseName, string schemaName, string viewName, int flags)
        {
            StringList<TableInfo> result = new StringList<TableInfo>();
            if (databaseName == null)
            {
                if (this.loadState != 3)
                {
                    return null;
                }
                else
                {
                    // result is shared by every pass of this loop, so what earlier databases added
                    // also counts in the emptiness test further down.
                    KeyEnumerator keys = this.databases.Y();
                    while (keys.BP())
                    {
                        string key = (string)keys.Bd();
                        DatabaseCache database = this.databases.x(key);
                        if (schemaName == null)
                        {
                            // A database whose schema list is not at state 3 could be hiding
                            // schemas the cache has never seen, so the whole call gives up.
                            if (database.GetLoadState() != 3)
                            {
                                return null;
                            }
                            else
                            {
                                bool incomplete = false;
                                StringList<SchemaNode> nodes = database.GetSchemaNodes();
                                for (int index = 0; index < nodes.b(); index++)
                                {
                                    SchemaNode node = nodes.id(index);
                                    // Example: schema s1 is at viewState 3 without the view, and
                                    // schema s2 is at viewState 1. s1 yields an empty list, while
                                    // s2 yields null because FindEntries cannot rule the view out,
                                    // and incomplete is set. The call then ends in null unless
                                    // some view was found elsewhere.
                                    if (node.viewState != 3)
                                    {
                                        incomplete = true;
                                    };
                                    // A node that cannot answer returns null and adds nothing
                                    // here; it has already set incomplete above.
                                    StringList<TableInfo> views = node.FindViews(viewName, flags);
                                    if (views != null)
                                    {
                                        result.I(views);
                                    };
                                };
                                if (incomplete == true && result.b() == 0)
                                {
                                    return null;
                                };
                            };
                        }
                        else
                        {
                            // An unknown schema gets a fresh node at viewState 1 with an empty
                            // map, so FindViews returns null for it and this call returns null
                            // too.
                            SchemaNode node = database.GetOrAddSchema(schemaName);
                            StringList<TableInfo> views = node.FindViews(viewName, flags);
                            if (views == null)
                            {
                                return null;
                            }
                            else
                            {
                                result.I(views);
                            };
                        };
                    };
                };
            }
            else
            {
                // Only this database's state is consulted here, not the server's loadState.
                DatabaseCache database = this.GetOrAddDatabase(databaseName);
                if (schemaName == null)
                {
                    if (database.GetLoadState() != 3)
                    {
                        return null;
                    }
                    else
                    {
                        // The same partial-result rule as the all-database branch, limited to this
                        // one database's schema nodes.
                        bool incomplete = false;
                        StringList<SchemaNode> nodes = database.GetSchemaNodes();
                        for (int index = 0; index < nodes.b(); index = index + 1)
                        {
                            SchemaNode node = nodes.id(index);
                            if (node.viewState != 3)
                            {
                                incomplete = true;
                            };
                            StringList<TableInfo> views = node.FindViews(viewName, flags);
                            if (views != null)
                            {
                                result.I(views);
                            };
                        };
                        if (incomplete == true && result.b() == 0)
                        {
                            return null;
                        };
                    };
                }
                else
                {
                    // A schema never loaded before is created here as a side effect, which leaves
                    // an empty node in this database's schema map.
                    SchemaNode node = database.GetOrAddSchema(schemaName);
                    StringList<TableInfo> views = node.FindViews(viewName, flags);
                    if (views == null)
                    {
                        return null;
                    }
                    else
                    {
                        result.I(views);
                    };
                };
            };
            return result;
        }
        /// <summary>
        /// Same structure and null rules as GetViews, but driven by each schema node's tableState
        /// and tableMap.
        /// </summary>
        public StringList<TableInfo> GetTables(string databaseName, string schemaName, string tableName, int flags)
        {
            StringList<TableInfo> result = new StringList<TableInfo>();
            if (databaseName == null)
            {
                if (this.loadState != 3)
                {
                    return null;
                }
                else
                {
                    KeyEnumerator keys = this.databases.Y();
                    while (keys.BP())
                    {
                        string key = (string)keys.Bd();
                        DatabaseCache database = this.databases.x(key);
                        if (schemaName == null)
                        {
                            if (database.GetLoadState() != 3)
                            {
                                return null;
                            }
                            else
                            {
                                bool incomplete = false;
                                StringList<SchemaNode> nodes = database.GetSchemaNodes();
                                for (int index = 0; index < nodes.b(); index++)
                                {
                                    SchemaNode node = nodes.id(index);
                                    // A schema whose tables are not marked complete cannot rule
                                    // out a match, so it only counts against the answer when
                                    // nothing at all was found.
                                    if (node.tableState != 3)
                                    {
                                        incomplete = true;
                                    };
                                    StringList<TableInfo> tables = node.FindTables(tableName, flags);
                                    if (tables != null)
                                    {
                                        result.I(tables);
                                    };
                                };
                                if (incomplete == true && result.b() == 0)
                                {
                                    return null;
                                };
                            };
                        }
                        else
                        {
                            // A fresh or unloaded schema node returns null here, which discards
                            // anything earlier databases contributed to result.
                            SchemaNode node = database.GetOrAddSchema(schemaName);
                            StringList<TableInfo> tables = node.FindTables(tableName, flags);
                            if (tables == null)
                            {
                                return null;
                            }
                            else
                            {
                                result.I(tables);
                            };
                        };
                    };
                };
            }
            else
            {
                DatabaseCache database = this.GetOrAddDatabase(databaseName);
                if (schemaName == null)
                {
                    if (database.GetLoadState() != 3)
                    {
                        return null;
                    }
                    else
                    {
                        // Each schema node is searched even after incomplete is set, so cached
                        // tables from loaded schemas are still returned.
                        bool incomplete = false;
                        StringList<SchemaNode> nodes = database.GetSchemaNodes();
                        for (int index = 0; index < nodes.b(); index = index + 1)
                        {
                            SchemaNode node = nodes.id(index);
                            if (node.tableState != 3)
                            {
                                incomplete = true;
                            };
                            StringList<TableInfo> tables = node.FindTables(tableName, flags);
                            if (tables != null)
                            {
                                result.I(tables);
                            };
                        };
                        if (incomplete == true && result.b() == 0)
                        {
                            return null;
                        };
                    };
                }
                else
                {
                    SchemaNode node = database.GetOrAddSchema(schemaName);
                    StringList<TableInfo> tables = node.FindTables(tableName, flags);
                    if (tables == null)
                    {
                        return null;
                    }
                    else
                    {
                        result.I(tables);
                    };
                };
            };
            return result;
        }
        /// <summary>
        /// Same structure and null rules as GetViews and GetTables, but driven by procedureState
        /// and procedureMap, with procedures matched by a key derived from their name through I.
        /// </summary>
        public StringList<SpInfo> GetProcedures(string databaseName, string schemaName, string procedureName, int flags)
        {
            StringList<SpInfo> result = new StringList<SpInfo>();
            if (databaseName == null)
            {
                if (this.loadState != 3)
                {
                    return null;
                }
                else
                {
                    KeyEnumerator keys = this.databases.Y();
                    while (keys.BP())
                    {
                        string key = (string)keys.Bd();
                        DatabaseCache database = this.databases.x(key);
                        if (schemaName == null)
                        {
                            if (database.GetLoadState() != 3)
                            {
                                return null;
                            }
                            else
                            {
                                bool incomplete = false;
                                StringList<SchemaNode> nodes = database.GetSchemaNodes();
                                for (int index = 0; index < nodes.b(); index++)
                                {
                                    SchemaNode node = nodes.id(index);
                                    // A schema whose procedures are not at state 3 marks the scan
                                    // incomplete, even if that same schema supplied a match.
                                    if (node.procedureState != 3)
                                    {
                                        incomplete = true;
                                    };
                                    StringList<SpInfo> procedures = node.FindProcedures(procedureName, flags);
                                    if (procedures != null)
                                    {
                                        result.I(procedures);
                                    };
                                };
                                if (incomplete == true && result.b() == 0)
                                {
                                    return null;
                                };
                            };
                        }
                        else
                        {
                            SchemaNode node = database.GetOrAddSchema(schemaName);
                            StringList<SpInfo> procedures = node.FindProcedures(procedureName, flags);
                            if (procedures == null)
                            {
                                return null;
                            }
                            else
                            {
                                result.I(procedures);
                            };
                        };
                    };
                };
            }
            else
            {
                DatabaseCache database = this.GetOrAddDatabase(databaseName);
                if (schemaName == null)
                {
                    if (database.GetLoadState() != 3)
                    {
                        return null;
                    }
                    else
                    {
                        bool incomplete = false;
                        StringList<SchemaNode> nodes = database.GetSchemaNodes();
                        for (int index = 0; index < nodes.b(); index = index + 1)
                        {
                            SchemaNode node = nodes.id(index);
                            if (node.procedureState != 3)
                            {
                                incomplete = true;
                            };
                            StringList<SpInfo> procedures = node.FindProcedures(procedureName, flags);
                            if (procedures != null)
                            {
                                result.I(procedures);
                            };
                        };
                        // Null here tells the caller that no procedure was found and that at least
                        // one schema could still hold one.
                        if (incomplete == true && result.b() == 0)
                        {
                            return null;
                        };
                    };
                }
                else
                {
                    // Creates the schema node if it is unknown, so the schema map can grow through
                    // a lookup alone.
                    SchemaNode node = database.GetOrAddSchema(schemaName);
                    StringList<SpInfo> procedures = node.FindProcedures(procedureName, flags);
                    if (procedures == null)
                    {
                        return null;
                    }
                    else
                    {
                        result.I(procedures);
                    };
                };
            };
            return result;
        }
    }
    /// <summary>
    /// Holds one database's schemas; its loadState decides whether a query for all schemas, or for
    /// an unknown schema, can be answered from the map.
    /// </summary>
    internal sealed class DatabaseCache : CacheItem
    {
        /// <summary>
        /// Starts at 1. Only state 3 lets GetSchemas list every schema or report an unknown schema
        /// as absent, and ServerCache needs it at 3 before scanning all of a database's schema
        /// nodes.
        /// </summary>
        public int loadState;
        /// <summary>
        /// Kept as given. GetName returns it, and GetOrAddSchema puts it into the SchemaInfo of new
        /// nodes.
        /// </summary>
        private string name;
        private EntryMap<string, SchemaNode> schemaMap;
        public DatabaseCache(string name, string baseName, string defaultSchema) : base(baseName, defaultSchema)
        {
            this.name = name;
            this.loadState = 1;
            // Uses the same key form that ServerCache uses for this database's map entry.
            this.atv = I(name);
            this.schemaMap = new EntryMap<string, SchemaNode>();
        }
        public int GetLoadState()
        {
            int state = this.loadState;
            return state;
        }
        public string GetName()
        {
            string result = this.name;
            return result;
        }
        /// <summary>
        /// Replacing an existing key stores a brand-new SchemaNode, so the old node's tables,
        /// views, procedures and their states are discarded and reset to 1. Adding a schema again
        /// after its contents were loaded therefore loses them. loadState is not changed here.
        /// </summary>
        public void AddSchema(SchemaInfo schema)
        {
            string schemaName = schema.GetSchemaName();
            string key = I(schemaName);
            if (!this.schemaMap.ContainsKey(key))
            {
                this.schemaMap.w(key, new SchemaNode(schema, this.v, this.p));
            }
            else
            {
                this.schemaMap.M(key);
                this.schemaMap.w(key, new SchemaNode(schema, this.v, this.p));
            };
        }
        /// <summary>
        /// Three outcomes. Null comes back when r reports true for flags, or when all schemas are
        /// asked for and loadState is not 3. For a named schema the result is a one-item list if it
        /// is cached, an empty list if it is absent but loadState is 3, and null otherwise. Unlike
        /// the ServerCache lookups, this method never creates a schema entry.
        /// </summary>
        public StringList<SchemaInfo> GetSchemas(string schemaName, int flags)
        {
            StringList<SchemaInfo> result = new StringList<SchemaInfo>();
            if (!this.r(flags))
            {
                if (schemaName == null)
                {
                    if (this.loadState == 3)
                    {
                        KeyEnumerator keys = this.schemaMap.Y();
                        while (keys.BP())
                        {
                            string key = (string)keys.Bd();
                            SchemaNode node = this.schemaMap.x(key);
                            result.Add(node.GetSchemaInfo());
                        };
                    }
                    else
                    {
                        return null;
                    };
                }
                else
                {
                    string key = I(schemaName);
                    // Example: schema "sales" is not in the map. At loadState 1 the result is
                    // null, and the server has to be asked. At loadState 3 the result is an empty
                    // list, because the schema does not exist. A cached "sales" is returned
                    // whatever the loadState is.
                    if (this.schemaMap.ContainsKey(key) || this.loadState == 3)
                    {
                        if (this.schemaMap.ContainsKey(key))
                        {
                            result.Add(this.schemaMap.x(key).GetSchemaInfo());
                        };
                    }
                    else
                    {
                        return null;
                    };
                };
                return result;
            };
            return null;
        }
        /// <summary>
        /// Creates a node whose SchemaInfo carries this database's name, the given schema name and
        /// no FieldSettings. The node starts with all three states at 1, so it cannot answer any
        /// query until it is filled or marked.
        /// </summary>
        public SchemaNode GetOrAddSchema(string schemaName)
        {
            SchemaNode node = null;
            string key = I(schemaName);
            if (this.schemaMap.ContainsKey(key))
            {
                node = this.schemaMap.x(key);
            }
            else
            {
                node = new SchemaNode(new SchemaInfo(this.name, schemaName, (FieldSettings)null), this.v, this.p);
                this.schemaMap.w(key, node);
            };
            return node;
        }
        /// <summary>
        /// A fresh list of the nodes currently in the map, in the map's enumeration order;
        /// ServerCache uses it for whole-database scans.
        /// </summary>
        public StringList<SchemaNode> GetSchemaNodes()
        {
            StringList<SchemaNode> result = new StringList<SchemaNode>();
            KeyEnumerator keys = this.schemaMap.Y();
            while (keys.BP())
            {
                result.Add(this.schemaMap.x((string)keys.Bd()));
            };
            return result;
        }
    }
    /// <summary>
    /// Per schema, tables, views and procedures each have their own map and state, so the tables
    /// can be complete while the views are still unknown.
    /// </summary>
    internal sealed class SchemaNode : CacheItem
    {
        private SchemaInfo schemaInfo;
        /// <summary>
        /// All three start at 1. Only state 3 lets FindEntries list every entry or report a name as
        /// absent. SetState never moves a state off 3, though the fields are public and can be
        /// assigned directly.
        /// </summary>
        public int tableState;
        public int viewState;
        public int procedureState;
        public FieldSettings tableMap;
        public FieldSettings viewMap;
        public FieldSettings procedureMap;
        public SchemaNode(SchemaInfo schemaInfo, string baseName, string defaultSchema) : base(baseName, defaultSchema)
        {
            this.schemaInfo = schemaInfo;
            // A schema without a name takes its key from p instead, so it still has a key.
            if (schemaInfo.GetSchemaName() == null)
            {
                this.atv = I(this.p);
            }
            else
            {
                this.atv = I(schemaInfo.GetSchemaName());
            };
            this.tableState = 1;
            this.viewState = 1;
            this.procedureState = 1;
            this.tableMap = new FieldSettings();
            this.viewMap = new FieldSettings();
            this.procedureMap = new FieldSettings();
        }
        public SchemaInfo GetSchemaInfo()
        {
            SchemaInfo result = this.schemaInfo;
            return result;
        }
        /// <summary>
        /// The last view added under a key wins. viewState does not change, so adding views alone
        /// lets only named lookups of those views succeed; listing all views still returns null
        /// until viewState reaches 3.
        /// </summary>
        public void AddView(TableInfo view)
        {
            string viewName = view.GetTableName();
            string key = I(viewName);
            if (!this.viewMap.ContainsKey(key))
            {
                this.viewMap.A(key, view);
            }
            else
            {
                this.viewMap.w(key);
                this.viewMap.A(key, view);
            };
        }
        /// <summary>
        /// Copies FindEntries' matches into a typed list and passes null through unchanged. The
        /// cast expects TableInfo values; any other value type in viewMap would throw
        /// InvalidCastException.
        /// </summary>
        public StringList<TableInfo> FindViews(string name, int flags)
        {
            EntryList entries = FindEntries(name, flags, this.viewState, this.viewMap);
            if (entries != null)
            {
                StringList<TableInfo> views = new StringList<TableInfo>();
                for (int index = 0; index < entries.u(); index = index + 1)
                {
                    TableInfo view = (TableInfo)entries.x(index);
                    views.Add(view);
                };
                return views;
            }
            else
            {
                return null;
            };
        }
        /// <summary>
        /// Same replace-on-duplicate rule as AddView, applied to tableMap; tableState is left as it
        /// is.
        /// </summary>
        public void AddTable(TableInfo table)
        {
            string tableName = table.GetTableName();
            string key = I(tableName);
            if (!this.tableMap.ContainsKey(key))
            {
                this.tableMap.A(key, table);
            }
            else
            {
                this.tableMap.w(key);
                this.tableMap.A(key, table);
            };
        }
        /// <summary>
        /// Same as FindViews, but reads tableState and tableMap.
        /// </summary>
        public StringList<TableInfo> FindTables(string name, int flags)
        {
            EntryList entries = FindEntries(name, flags, this.tableState, this.tableMap);
            if (entries != null)
            {
                StringList<TableInfo> tables = new StringList<TableInfo>();
                for (int index = 0; index < entries.u(); index = index + 1)
                {
                    TableInfo table = (TableInfo)entries.x(index);
                    tables.Add(table);
                };
                return tables;
            }
            else
            {
                return null;
            };
        }
        /// <summary>
        /// Keyed by the procedure name from GetProcedureName. A second procedure with the same key
        /// replaces the first, and procedureState is left as it is.
        /// </summary>
        public void AddProcedure(SpInfo procedure)
        {
            string procedureName = procedure.GetProcedureName();
            string key = I(procedureName);
            if (!this.procedureMap.ContainsKey(key))
            {
                this.procedureMap.A(key, procedure);
            }
            else
            {
                this.procedureMap.w(key);
                this.procedureMap.A(key, procedure);
            };
        }
        /// <summary>
        /// Same as FindViews, but reads procedureState and procedureMap and casts to SpInfo.
        /// </summary>
        public StringList<SpInfo> FindProcedures(string name, int flags)
        {
            EntryList entries = FindEntries(name, flags, this.procedureState, this.procedureMap);
            if (entries != null)
            {
                StringList<SpInfo> procedures = new StringList<SpInfo>();
                for (int index = 0; index < entries.u(); index = index + 1)
                {
                    SpInfo procedure = (SpInfo)entries.x(index);
                    procedures.Add(procedure);
                };
                return procedures;
            }
            else
            {
                return null;
            };
        }
        /// <summary>
        /// Kind 4 targets views, 8 tables and 16 procedures; other kinds are ignored. Once a state
        /// reaches 3 it stays there. Example: with tableState at 1, SetState(8, 3) sets it to 3,
        /// and a later SetState(8, 2) leaves it at 3.
        /// </summary>
        public void SetState(int kind, int state)
        {
            switch (kind)
            {
                case 4:
                    if (this.viewState != 3)
                    {
                        this.viewState = state;
                    };
                    break;
                case 8:
                    if (this.tableState != 3)
                    {
                        this.tableState = state;
                    };
                    break;
                case 16:
                    if (this.procedureState != 3)
                    {
                        this.procedureState = state;
                    };
                    break;
                default:
                    break;
            };
        }
        /// <summary>
        /// Shared lookup for all three maps. When name is null, every entry is returned if state is
        /// 3, and null otherwise. When a name is given, its entry is returned if it is present, an
        /// empty collection comes back if it is absent and state is 3, and null otherwise. Example:
        /// "Orders" missing gives null at state 1 and an empty collection at state 3.
        /// </summary>
        private static EntryList FindEntries(string name, int flags, int state, FieldSettings map)
        {
            EntryList found = new EntryList();
            if (name == null)
            {
                if (state != 3)
                {
                    return null;
                }
                else
                {
                    KeyEnumerator keys = map.L();
                    while (keys.BP())
                    {
                        object key = keys.Bd();
                        found.Add(map.Y(key));
                    };
                };
            }
            else
            {
                string key = I(name);
                // A cached entry is returned even when the state is not 3, so names added one at a
                // time can be found before the whole map is marked complete.
                if (map.ContainsKey(key) || state == 3)
                {
                    if (map.ContainsKey(key))
                    {
                        found.Add(map.Y(key));
                    };
                }
                else
                {
                    return null;
                };
            };
            return found;
        }
    }
}
