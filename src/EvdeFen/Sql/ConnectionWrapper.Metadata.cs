/*
 * Builds the metadata listings a connection offers from the catalog, schema, table, view,
 * procedure, column, index and parameter calls of the object v() returns. Table, view and
 * procedure lists are fetched whole and narrowed to a name here, ignoring case. The column, index
 * and parameter listings first list the matching tables or procedures, then ask for each one's
 * details in turn. The file also keeps the last result, a lazily made connection id and the sync
 * status key.
 */
using System;
using System.Collections.Generic;

namespace EvdeFen.Sql
{
    /// <summary>
    /// The metadata listings of the system tables, read through the top of the data access chain
    /// so that the metadata cache can answer. Null names mean any.
    /// </summary>
    internal abstract partial class ConnectionWrapper
    {
        private LastResult lastResult;
        private string connectionId;

        /// <summary>
        /// The id is made on first read as a 32-digit hex GUID without hyphens and reused
        /// afterwards.
        /// </summary>
        public string ConnectionId { get { return connectionId ?? (connectionId = Guid.NewGuid().ToString("N")); } }

        public string[] w() { return v().GetCatalogs(); }

        public SchemaInfo[] o(string catalog) { return v().GetSchemas(catalog); }

        /// <summary>
        /// Tables are requested with no type filter and narrowed by name afterwards.
        /// </summary>
        public TableListing D(string catalog, string schema, string table) { return new TableListing(Named(v().GetTables(catalog, schema, null), table)); }

        public TableListing N(string catalog, string schema, string table) { return new TableListing(Named(v().GetViews(catalog, schema, null), table)); }

        public TableListing s(string catalog, string schema, string table, bool viewsFirst)
        {
            List<TableInfo> all = new List<TableInfo>();
            // Both lists are fetched before merging.
            TableListing tables = D(catalog, schema, table), views = N(catalog, schema, table);
            for (int i = 0; i < tables.s(); i++) all.Add(tables.A(i));
            // With viewsFirst, view i goes to position i: tables [A, B] and views [V1, V2] give
            // [V1, V2, A, B], otherwise [A, B, V1, V2].
            for (int i = 0; i < views.s(); i++) all.Insert(viewsFirst ? i : all.Count, views.A(i));
            return new TableListing(all);
        }

        /// <summary>The columns of the named table, or of every table and view when the name is null.</summary>
        public TableMetadata w(string catalog, string schema, string table) { return new KeyedTableMetadata(Columns(catalog, schema, table)); }

        /// <summary>The same columns, for the key-column listings.</summary>
        public TableMetadata o(string catalog, string schema, string table) { return new KeyedTableMetadata(Columns(catalog, schema, table)); }

        public ProcedureListing M(string catalog, string schema, string procedure, bool any)
        {
            List<SpInfo> list = new List<SpInfo>();
            // A null list counts as empty, and a null procedure keeps every procedure.
            foreach (SpInfo sp in v().GetProcedures(catalog, schema, null) ?? new SpInfo[0])
                if (procedure == null || string.Equals(sp.GetProcedureName(), procedure, StringComparison.OrdinalIgnoreCase)) list.Add(sp);
            return new ProcedureListing(list);
        }

        public IndexListing Q(string catalog, string schema, string table)
        {
            List<IndexInfo> list = new List<IndexInfo>();
            TableListing tables = D(catalog, schema, table);
            for (int i = 0; i < tables.s(); i++)
                list.AddRange(v().GetIndexes(catalog, schema, tables.A(i).GetTableName()) ?? new IndexInfo[0]);
            return new IndexListing(list);
        }

        public ProcedureParameterListing x(string catalog, string schema, string procedure)
        {
            List<SpParameterInfo> list = new List<SpParameterInfo>();
            ProcedureListing procedures = M(catalog, schema, procedure, false);
            for (int i = 0; i < procedures.s(); i++)
                list.AddRange(v().GetProcedureParameters(catalog, schema, procedures.u(i).GetProcedureName()) ?? new SpParameterInfo[0]);
            return new ProcedureParameterListing(list);
        }

        public LastResult x() { return lastResult; }

        public void SetLastResult(LastResult result) { lastResult = result; }

        public NamedResults GetNamedResults() { return new NamedResults(this); }

        /// <summary>The key under which this connection's sync status is kept: its server address.</summary>
        public string GetSyncStatusKey() { return GetConnectionProperty("URL") ?? ""; }

        private static List<TableInfo> Named(TableInfo[] items, string table)
        {
            List<TableInfo> list = new List<TableInfo>();
            // A null list counts as empty, and a null table name keeps every item.
            foreach (TableInfo t in items ?? new TableInfo[0])
                if (table == null || string.Equals(t.GetTableName(), table, StringComparison.OrdinalIgnoreCase)) list.Add(t);
            return list;
        }

        private ColumnInfo[] Columns(string catalog, string schema, string table)
        {
            List<ColumnInfo> list = new List<ColumnInfo>();
            // Tables come before views here, and each call below uses the item's own catalog and
            // schema, so null qualifiers in the request resolve per table.
            TableListing tables = s(catalog, schema, table, false);
            for (int i = 0; i < tables.s(); i++)
            {
                TableInfo t = tables.A(i);
                // A null answer for a table counts as no columns.
                list.AddRange(v().GetColumns(t.GetCatalogName(), t.GetSchemaName(), t.GetTableName()) ?? new ColumnInfo[0]);
            }
            return list.ToArray();
        }
    }
}
