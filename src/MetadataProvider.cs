/*
 * Answers metadata queries by table name. GetColumns maps a sys_ table name to a column list, and
 * each Get...Metadata method builds that list once into a static field while holding syncRoot.
 * ExecuteQuery accepts only SELECT statements and binds them against that list. It then reads
 * CatalogName, SchemaName, TableName, ColumnName and similar values out of the WHERE criteria and
 * hands them to a row builder chosen by table name. Every row builder reads from the
 * ConnectionWrapper stored by SetConnection, so that call must come first. The schema, table and
 * column pattern fields are rewritten on each query and read back by the builders. The extra
 * mapped columns come from option strings parsed once into static ColumnMapping lists.
 */
#nullable disable
using System;
using System.Collections.Generic;
using EvdeFen.Sql;
using Pid = MetadataCache.DataAccessProvider;

namespace MetadataCache
{
  internal class MetadataProvider : ProxyIDataAccess, IQueryEvaluation
  {
    /// <summary>
    /// Column lists for each sys_ table. Each is built on first request by the matching
    /// Get...Metadata method while holding syncRoot, then shared by every instance for the life of
    /// the process. Callers never get the list itself; each call wraps it in a new TableMetadata.
    /// </summary>
    private static StringList<ColumnInfo> catalogsMetadata;
    private static StringList<ColumnInfo> schemasMetadata;
    private static StringList<ColumnInfo> tablesViewsMetadata;
    private static StringList<ColumnInfo> tablesMetadata;
    private static StringList<ColumnInfo> viewsMetadata;
    private static StringList<ColumnInfo> tableColumnsMetadata;
    private static StringList<ColumnInfo> viewColumnsMetadata;
    private static StringList<ColumnInfo> proceduresMetadata;
    private static StringList<ColumnInfo> procedureParametersMetadata;
    private static StringList<ColumnInfo> keyColumnsMetadata;
    private static StringList<ColumnInfo> connectionPropsMetadata;
    private static StringList<ColumnInfo> sqlInfoMetadata;
    private static StringList<ColumnInfo> queryStatsMetadata;
    private static StringList<ColumnInfo> syncStatusMetadata;
    private static StringList<ColumnInfo> identityMetadata;
    private static StringList<ColumnInfo> indexesMetadata;
    private static StringList<ColumnInfo> optionsMetadata;
    private static StringList<ColumnInfo> informationMetadata;
    /// <summary>
    /// Extra output columns parsed from the CustomizedSys... options. Null means not yet parsed.
    /// ParseColumnMappings returns an empty list rather than null when an option is missing, so
    /// each list is parsed at most once per process.
    /// </summary>
    private static StringList<MetadataProvider.ColumnMapping> tableColumnMappings;
    private static StringList<MetadataProvider.ColumnMapping> viewColumnMappings;
    private static StringList<MetadataProvider.ColumnMapping> tableMappings;
    private static StringList<MetadataProvider.ColumnMapping> viewMappings;
    /// <summary>
    /// Merged table and view mappings, used only to build the sys_tablesviews column list. Row
    /// values in GetTablesAndViewsRows still come from tableMappings or viewMappings, depending on
    /// each row's type.
    /// </summary>
    private static StringList<MetadataProvider.ColumnMapping> tableViewMappings;
    /// <summary>
    /// Pattern filters taken from the WHERE clause with patterns allowed. ExecuteQuery overwrites
    /// the schema, table and column ones on every call before any row builder runs, and the
    /// builders read them back from these fields. Concurrent queries on one instance would share
    /// them.
    /// </summary>
    private string schemaFilter;
    private string tableFilter;
    private string columnFilter;
    /// <summary>
    /// Set only by the procedure branches of ExecuteQuery, from a ProcedureName read with patterns
    /// off. Its value stays on the instance between queries.
    /// </summary>
    private string procedureFilter;
    /// <summary>
    /// Stays null unless SetConnection receives a ConnectionWrapper. Every row builder, the binding
    /// step in ExecuteQuery and GetConnection depend on it.
    /// </summary>
    private ConnectionWrapper connection;
    /// <summary>
    /// The one static lock guarding the lazy build of every static column list, and of the mapping
    /// lists filled during those builds.
    /// </summary>
    private static object syncRoot = new object();

    /// <summary>
    /// Gives the base no inner IDataAccess. The connection arrives later through SetConnection.
    /// </summary>
    public MetadataProvider()
      : base((IDataAccess) null)
    {
    }

    /// <summary>
    /// Keeps a typed reference only for a ConnectionWrapper. Any other IDataConnection still
    /// reaches the base, but the connection field keeps its earlier value or null, and later row
    /// building uses that.
    /// </summary>
    public override void SetConnection(IDataConnection iDataConnection)
    {
      if (iDataConnection is ConnectionWrapper)
        this.connection = (ConnectionWrapper) iDataConnection;
      base.SetConnection(iDataConnection);
    }

    /// <summary>
    /// Answers ResultInfo.Partial for every query without looking at the query.
    /// </summary>
    public IQueryEvaluationResult CanExecute(SQLQuery sQLQuery) => new EvaluationResult(ResultInfo.Partial);

    public IDataConnection GetConnection() => (IDataConnection) this.connection;

    /// <summary>
    /// Tests the table name against each sys_ name with StringHelper.EqualsIgnoreCase, in order, and returns the
    /// column list of the first match; catalog and schema are not used. sys_connection_props and
    /// sys_connection_properties share one list. Any other name throws a ParseException naming the
    /// table. ExecuteQuery calls this during binding, so an unknown FROM table stops the query
    /// there, and the call also fills the static mapping lists as a side effect.
    /// </summary>
    public override ColumnInfo[] GetColumns(string catalog, string schema, string table)
    {
      TableMetadata metadata;
      if (StringHelper.EqualsIgnoreCase("sys_catalogs", table))
        metadata = this.GetCatalogsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_schemas", table))
        metadata = this.GetSchemasMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_tables", table))
        metadata = this.GetTablesMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_views", table))
        metadata = this.GetViewsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_tablesviews", table))
        metadata = this.GetTablesViewsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_tablecolumns", table))
        metadata = this.GetTableColumnsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_viewcolumns", table))
        metadata = this.GetViewColumnsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_procedures", table))
        metadata = this.GetProceduresMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_procedureparameters", table))
        metadata = this.GetProcedureParametersMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_keycolumns", table))
        metadata = this.GetKeyColumnsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_connection_props", table) || StringHelper.EqualsIgnoreCase("sys_connection_properties", table))
        metadata = this.GetConnectionPropsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_sqlinfo", table))
        metadata = this.GetSqlInfoMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_querystats", table))
        metadata = this.GetQueryStatsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_syncstatus", table))
        metadata = this.GetSyncStatusMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_identity", table))
        metadata = this.GetIdentityMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_indexes", table))
        metadata = this.GetIndexesMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_options", table))
        metadata = this.GetOptionsMetadata();
      else if (StringHelper.EqualsIgnoreCase("sys_information", table))
        metadata = this.GetInformationMetadata();
      else
        throw new ParseException("", Messages.Format("The table [{0}] does not exist.", table));
      return metadata.r();
    }

    /// <summary>
    /// Builds the whole result in memory. It checks the statement, binds the FROM table's columns,
    /// reads filter values from the criteria, picks a row builder by table name and wraps the rows
    /// in a StatementResultSet. If no branch matches the table name, or the criteria rule the query out, rows stays
    /// null. An empty row list is then used, so the caller still gets the column layout with zero
    /// rows.
    /// </summary>
    public override IResultSet ExecuteQuery(SQLQuery sQLQuery, QueryParameterCollection queryParameterCollection, int num)
    {
      // Anything other than a SELECT, such as an UPDATE aimed at sys_tables, is rejected here with
      // the error built by RequestError.Create. This happens before any call reaches the connection.
      SqlQueryStatement sqlQueryStatement = sQLQuery.GetQuery().GetSelect() != null ? sQLQuery.GetQuery().GetSelect() : throw RequestError.Create(400, Messages.Format("Only SELECT queries can be executed on metadata tables.", new object[0]));
      SqlTable table = sqlQueryStatement.GetTable();
      // Holds at most one entry: the bound table's columns, keyed by the lowercased table name.
      EntryMap<string, TableMetadata> tableMap = new EntryMap<string, TableMetadata>();
      // Binding runs only when the FROM clause names a table. GetColumns runs first: it checks the
      // name, and it fills the static mapping lists that the row branches below read straight from
      // their fields.
      if (table != null && !StringHelper.IsNullOrEmpty(table.GetName()))
      {
        ColumnInfo[] columns = this.GetColumns(table.GetCatalog(), table.GetSchema(), table.GetName());
        // The column list is registered under the lowercased statement table name, so SYS_Tables
        // is stored as sys_tables. This happens before the resolver and the MetadataBinder visitor receive
        // tableMap.
        if (!StringHelper.IsNullOrEmpty(sqlQueryStatement.GetTableName()))
          tableMap.w(sqlQueryStatement.GetTableName().ToLower(), new TableMetadata(columns));
        // The resolver is built on the same connection and is given the whole query and the map
        // before the statement accepts the MetadataBinder visitor. The visitor therefore works with a resolver
        // that has already seen the map.
        TableColumnResolver resolver = new TableColumnResolver(this.connection);
        resolver.M(sQLQuery.GetQuery(), tableMap);
        sqlQueryStatement.Accept(new MetadataBinder(this.connection, resolver, table.GetCatalog(), table.GetSchema(), table.GetName(), tableMap));
      }
      // When QueryBehavior.SchemaOnly accepts num, an empty StatementResultSet is returned straight after binding. No criteria are
      // read and no row data is requested from the connection.
      if (QueryBehavior.SchemaOnly(num))
        return new StatementResultSet(new StringList<FieldInfo>(), sqlQueryStatement, this.connection, this.FindParentNode());
      // The three exact names start null and are filled below, either from an exact lookup or from
      // the pattern lookups.
      string columnName = (string) null;
      string tableName = (string) null;
      string schemaName = (string) null;
      // IsPseudoColumn is read as an exact value and passed through ParseBoolean with false as the fallback.
      // A query without that condition therefore does not restrict the result to pseudo columns.
      bool pseudoColumnsOnly = StringHelper.ParseBoolean(this.GetCriteriaValue(sqlQueryStatement, "IsPseudoColumn", queryParameterCollection), false);
      string catalogName = this.GetCriteriaValue(sqlQueryStatement, "CatalogName", queryParameterCollection);
      // These three lookups allow patterns, and their results stay in the fields for the row
      // builders. The exact names used in the builder calls are derived from them just below.
      this.schemaFilter = this.FindCriteriaValue(sqlQueryStatement, "SchemaName", queryParameterCollection, true);
      this.tableFilter = this.FindCriteriaValue(sqlQueryStatement, "TableName", queryParameterCollection, true);
      this.columnFilter = this.FindCriteriaValue(sqlQueryStatement, "ColumnName", queryParameterCollection, true);
      // One builder is shared by all three IsPattern calls below.
      JsonWriter builder = new JsonWriter();
      // With no pattern value found, the exact SchemaName is read instead. With a pattern value,
      // IsPattern decides. True leaves the exact name null, so only the pattern field narrows the rows.
      // False makes the text left in builder the exact name. The table and column blocks follow
      // the same rule.
      if (this.schemaFilter == null)
        schemaName = this.GetCriteriaValue(sqlQueryStatement, "SchemaName", queryParameterCollection);
      else
        schemaName = StringHelper.IsPattern(this.schemaFilter, builder) ? null : builder.ToString();
      if (this.tableFilter == null)
        tableName = this.GetCriteriaValue(sqlQueryStatement, "TableName", queryParameterCollection);
      else
        tableName = StringHelper.IsPattern(this.tableFilter, builder) ? null : builder.ToString();
      if (this.columnFilter == null)
        columnName = this.GetCriteriaValue(sqlQueryStatement, "ColumnName", queryParameterCollection);
      else
        columnName = StringHelper.IsPattern(this.columnFilter, builder) ? null : builder.ToString();
      // The criteria are evaluated once as a whole. Rows are built only when there are no
      // criteria, or when the result is neither null nor false. A WHERE clause whose Evaluate
      // returns false gives the column layout with zero rows, and the connection is never asked
      // for data.
      object obj = sqlQueryStatement.GetCriteria() == null ? (object) null : sqlQueryStatement.GetCriteria().Evaluate();
      // Stays null for any table name that matches no branch below; the StatementResultSet built at the end turns
      // null into an empty list.
      StringList<FieldInfo> rows = (StringList<FieldInfo>) null;
      if (sqlQueryStatement.GetCriteria() == null || !(obj == null) && !obj.Equals((object) false))
      {
        // Branches test the statement's table name with StringHelper.EqualsIgnoreCase in an order that mirrors
        // GetColumns. sys_tables and sys_views read tableMappings and viewMappings straight from
        // the static fields. Those were filled when binding built the column lists. If binding did
        // not run, they stay null and no extra columns are written.
        if (StringHelper.EqualsIgnoreCase("sys_catalogs", sqlQueryStatement.GetTableName()))
          rows = this.GetCatalogRows();
        else if (StringHelper.EqualsIgnoreCase("sys_schemas", sqlQueryStatement.GetTableName()))
          rows = this.GetSchemaRows(catalogName);
        else if (StringHelper.EqualsIgnoreCase("sys_tables", sqlQueryStatement.GetTableName()))
          rows = this.GetTableRows(catalogName, schemaName, tableName, MetadataProvider.tableMappings);
        else if (StringHelper.EqualsIgnoreCase("sys_views", sqlQueryStatement.GetTableName()))
          rows = this.GetViewRows(catalogName, schemaName, tableName, MetadataProvider.viewMappings);
        else if (StringHelper.EqualsIgnoreCase("sys_tablesviews", sqlQueryStatement.GetTableName()))
          rows = this.GetTablesAndViewsRows(catalogName, schemaName, tableName);
        else if (StringHelper.EqualsIgnoreCase("sys_tablecolumns", sqlQueryStatement.GetTableName()))
        {
          // For sys_tablecolumns, an IsKey condition accepted by ParseBoolean selects mode 3; otherwise mode
          // 1 is used.
          string isKey = this.GetCriteriaValue(sqlQueryStatement, "IsKey", queryParameterCollection);
          // In mode 3 GetColumnRows keeps only columns that YR accepts and marks them as keys.
          // Mode 1 keeps every column that passes the pseudo-column and column-name checks.
          int mode = StringHelper.ParseBoolean(isKey, false) ? 3 : 1;
          // tableColumnMappings is read directly from its field. It was filled when GetColumns
          // built the sys_tablecolumns list during binding.
          rows = this.GetColumnRows(catalogName, schemaName, tableName, columnName, mode, pseudoColumnsOnly, MetadataProvider.tableColumnMappings);
        }
        else if (StringHelper.EqualsIgnoreCase("sys_viewcolumns", sqlQueryStatement.GetTableName()))
        {
          // Same mode choice as for sys_tablecolumns, but with the view column mappings and the
          // view column list.
          string isKey = this.GetCriteriaValue(sqlQueryStatement, "IsKey", queryParameterCollection);
          int mode = StringHelper.ParseBoolean(isKey, false) ? 3 : 1;
          rows = this.GetColumnRows(catalogName, schemaName, tableName, columnName, mode, pseudoColumnsOnly, MetadataProvider.viewColumnMappings);
        }
        else if (StringHelper.EqualsIgnoreCase("sys_indexes", sqlQueryStatement.GetTableName()))
          rows = this.GetIndexRows(catalogName, schemaName, tableName);
        else if (StringHelper.EqualsIgnoreCase("sys_procedures", sqlQueryStatement.GetTableName()))
        {
          // Catalog, schema and ProcedureName are all read again here with patterns off. The
          // schema pattern field set earlier still applies inside GetProcedureRows.
          catalogName = this.GetCriteriaValue(sqlQueryStatement, "CatalogName", queryParameterCollection);
          schemaName = this.GetCriteriaValue(sqlQueryStatement, "SchemaName", queryParameterCollection);
          string procedureName = this.GetCriteriaValue(sqlQueryStatement, "ProcedureName", queryParameterCollection);
          // The exact procedure name becomes procedureFilter. IsPattern then decides, as for the other
          // names, whether that name is passed on or whether null is passed and only the filter
          // narrows the rows.
          this.procedureFilter = procedureName;
          string procedurePattern = StringHelper.IsPattern(this.procedureFilter, builder) ? null : builder.ToString();
          rows = this.GetProcedureRows(catalogName, schemaName, procedurePattern);
        }
        else if (StringHelper.EqualsIgnoreCase("sys_procedureparameters", sqlQueryStatement.GetTableName()))
        {
          // Same lookups as for sys_procedures. GetProcedureParameterRows additionally applies the
          // columnFilter read earlier to the parameter names.
          catalogName = this.GetCriteriaValue(sqlQueryStatement, "CatalogName", queryParameterCollection);
          schemaName = this.GetCriteriaValue(sqlQueryStatement, "SchemaName", queryParameterCollection);
          string procedureName = this.GetCriteriaValue(sqlQueryStatement, "ProcedureName", queryParameterCollection);
          this.procedureFilter = procedureName;
          string procedurePattern = StringHelper.IsPattern(this.procedureFilter, builder) ? null : builder.ToString();
          rows = this.GetProcedureParameterRows(catalogName, schemaName, procedurePattern);
        }
        else if (StringHelper.EqualsIgnoreCase("sys_keycolumns", sqlQueryStatement.GetTableName()))
        {
          // sys_keycolumns uses mode 4 when ParseBoolean accepts IsForeignKey and mode 2 otherwise. It
          // passes no mappings, because its column list defines no extra columns.
          string isForeignKey = this.GetCriteriaValue(sqlQueryStatement, "IsForeignKey", queryParameterCollection);
          rows = this.GetColumnRows(catalogName, schemaName, tableName, columnName, StringHelper.ParseBoolean(isForeignKey, false) ? 4 : 2, pseudoColumnsOnly, (StringList<MetadataProvider.ColumnMapping>) null);
        }
        else if (StringHelper.EqualsIgnoreCase("sys_connection_props", sqlQueryStatement.GetTableName()) || StringHelper.EqualsIgnoreCase("sys_connection_properties", sqlQueryStatement.GetTableName()))
        {
          // Starts from the property rows given by ProviderInfo.ConnectionProperties() and the names the connection lists,
          // then overlays current values and adds session rows.
          PropertyRows propertyRows = ProviderInfo.ConnectionProperties();
          StringList<string> propertyNames = this.connection.ListConnectionPropertyNames();
          for (int index = 0; index < propertyRows.s(); ++index)
          {
            FieldInfo propertyRow = propertyRows.h(index);
            // A row gets the connection's current Value only when the connection lists its
            // PropertyName and that name is none of RTK, OAuthClientId or OAuthClientSecret as
            // judged by StringHelper.EqualsIgnoreCase. Rows for those three names keep the Value they came with.
            string propertyName = StringHelper.TrimOrNull(propertyRow.Get("PropertyName"));
            if (!StringHelper.EqualsIgnoreCase(propertyName, "RTK") && !StringHelper.EqualsIgnoreCase(propertyName, "OAuthClientId") && !StringHelper.EqualsIgnoreCase(propertyName, "OAuthClientSecret") && propertyNames.Contains(propertyName))
              propertyRows.h(index).Set("Value", this.connection.GetConnectionProperty(propertyName));
          }
          // Each listed name whose lowercase form starts with _persist_ and contains rtk,
          // oauthclientid or oauthclientsecret gets an extra Session row. For example, a listed
          // _Persist_RTK is reported as _persist_rtk.
          for (int index = 0; index < propertyNames.b(); ++index)
          {
            string lower = propertyNames.id(index).ToLower();
            if (lower.StartsWith("_persist_") && (lower.Contains("rtk") || lower.Contains("oauthclientid") || lower.Contains("oauthclientsecret")))
            {
              // The ten values, in order: the lowercase name, a fixed description, the type
              // string, two empty strings, the category Session, false, the value read from the
              // connection under the lowercase name, True, and the lowercase name again. They are
              // handed to b together with PropertyRows.Fields.
              StringList<string> sessionRow = new StringList<string>();
              sessionRow.Add(lower);
              sessionRow.Add("This is a session property, used to save information about this connection.");
              sessionRow.Add("string");
              sessionRow.Add("");
              sessionRow.Add("");
              sessionRow.Add("Session");
              sessionRow.Add("false");
              sessionRow.Add(this.connection.GetConnectionProperty(lower));
              sessionRow.Add("True");
              sessionRow.Add(lower);
              propertyRows.b(sessionRow.v(), PropertyRows.Fields);
            }
          }
          // t() and b() on propertyRows run after all session rows are appended. The rows returned
          // come from b().
          propertyRows.t();
          rows = propertyRows.b();
        }
        else if (StringHelper.EqualsIgnoreCase("sys_sqlinfo", sqlQueryStatement.GetTableName()))
          rows = MetadataProvider.GetSqlInfoRows(sqlQueryStatement.GetCriteria(), this.connection);
        else if (StringHelper.EqualsIgnoreCase("sys_querystats", sqlQueryStatement.GetTableName()))
        {
          // Both are exact lookups and stay null when the query has no such condition. They reach
          // GetQueryStatsRows with the session id first.
          string queryId = this.GetCriteriaValue(sqlQueryStatement, "Id", queryParameterCollection);
          string sessionId = this.GetCriteriaValue(sqlQueryStatement, "ConnectionId", queryParameterCollection);
          rows = this.GetQueryStatsRows(sessionId, queryId);
        }
        else if (StringHelper.EqualsIgnoreCase("sys_syncstatus", sqlQueryStatement.GetTableName()))
        {
          // The Query condition value, possibly null, is the only input to the sync status lookup.
          string query = this.GetCriteriaValue(sqlQueryStatement, "Query", queryParameterCollection);
          rows = this.GetSyncStatusRows(query);
        }
        else if (StringHelper.EqualsIgnoreCase("sys_identity", sqlQueryStatement.GetTableName()))
          rows = this.GetIdentityRows();
        else if (StringHelper.EqualsIgnoreCase("sys_options", sqlQueryStatement.GetTableName()))
          rows = MetadataProvider.GetOptionRows((SqlConditionNode) sqlQueryStatement.GetCriteria());
        else if (StringHelper.EqualsIgnoreCase("sys_information", sqlQueryStatement.GetTableName()))
          rows = this.GetInformationRows();
      }
      // A null rows becomes an empty list, so every path reaching here returns a StatementResultSet over the
      // statement, the connection and the nearest StatementNode ancestor.
      StatementResultSet resultSet = new StatementResultSet(rows == null ? new StringList<FieldInfo>() : rows, sqlQueryStatement, this.connection, this.FindParentNode());
      // Every result built here gets v(-1) before it is returned; the early empty result above
      // does not.
      resultSet.v(-1);
      return (IResultSet) resultSet;
    }

    /// <summary>
    /// Builds one row per name from connection.w(), each holding only CatalogName. A null array
    /// gives an empty list. Any failure from the connection is rethrown as a ParseException tagged
    /// GetSchemas, carrying the text from StringHelper.Pk.
    /// </summary>
    private StringList<FieldInfo> GetCatalogRows()
    {
      string[] stringArray = (string[]) null;
      try
      {
        stringArray = this.connection.w();
      }
      catch (Exception ex)
      {
        throw new ParseException("GetSchemas", StringHelper.Pk(ex));
      }
      StringList<FieldInfo> rows = new StringList<FieldInfo>();
      if (stringArray != null)
      {
        foreach (string str in stringArray)
        {
          FieldInfo empty = RowHelper.NewRow();
          empty.Set("CatalogName", str);
          rows.Add(empty);
        }
      }
      return rows;
    }

    /// <summary>
    /// Lists schemas for the given catalog. The catalog is null when the query had no CatalogName
    /// condition, and it reaches connection.o unchanged. Failures become a ParseException tagged
    /// GetCatalogs. A null array gives no rows.
    /// </summary>
    private StringList<FieldInfo> GetSchemaRows(string catalog)
    {
      SchemaInfo[] schemaInfoArray = (SchemaInfo[]) null;
      try
      {
        schemaInfoArray = this.connection.o(catalog);
      }
      catch (Exception ex)
      {
        throw new ParseException("GetCatalogs", StringHelper.Pk(ex));
      }
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      if (schemaInfoArray != null)
      {
        foreach (SchemaInfo schemaInfo in schemaInfoArray)
        {
          FieldInfo empty = RowHelper.NewRow();
          empty.Set("CatalogName", schemaInfo.GetCatalogName());
          empty.Set("SchemaName", schemaInfo.GetSchemaName());
          objList.Add(empty);
        }
      }
      return objList;
    }

    /// <summary>
    /// Asks the connection for tables by exact catalog, schema and table, any of which may be null.
    /// The schema and table pattern fields are then handed to p. Each TableInfo yields one row with
    /// five fixed values plus one value per mapping.
    /// </summary>
    private StringList<FieldInfo> GetTableRows(string catalog, string schema, string table, StringList<MetadataProvider.ColumnMapping> mappings)
    {
      TableListing tables = this.connection.D(catalog, schema, table);
      // A pattern is applied only when IsPattern, called with no builder, holds and the field is
      // non-null. The same test guards every pattern filter in the builders below.
      if (StringHelper.IsPattern(this.schemaFilter, null) && this.schemaFilter != null)
        tables.p(5, this.schemaFilter, "SchemaName");
      if (StringHelper.IsPattern(this.tableFilter, null) && this.tableFilter != null)
        tables.p(5, this.tableFilter, "TableName");
      // Rows come out in the order the listing holds them after the pattern steps; no sorting
      // happens here.
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      for (int i = 0; i < tables.s(); ++i)
      {
        FieldInfo empty = RowHelper.NewRow();
        TableInfo tableInfo = tables.A(i);
        empty.Set("CatalogName", tableInfo.GetCatalogName());
        empty.Set("SchemaName", tableInfo.GetSchemaName());
        empty.Set("TableName", tableInfo.GetTableName());
        empty.Set("TableType", tableInfo.GetTableType());
        empty.Set("Description", tableInfo.GetRemark());
        // Each mapping writes, under its SourceName, the extra info stored under its TargetName.
        // With the mapping Owner=owner_id, the row's Owner column carries
        // GetExtraInfo("owner_id").
        if (mappings != null)
        {
          using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = mappings.I())
          {
            while (enumerator.MoveNext())
            {
              MetadataProvider.ColumnMapping current = enumerator.get_Current();
              empty.Set(current.SourceName, tableInfo.GetExtraInfo(current.TargetName));
            }
          }
        }
        objList.Add(empty);
      }
      return objList;
    }

    /// <summary>
    /// Reports per-record outcomes of the last write held by the connection: one row per result
    /// with Id, Batch and Operation, plus Message for failures. Results come from lastResult.c()
    /// when it is non-null, otherwise from a LastResultInfo result set. With no last result, the
    /// list is empty.
    /// </summary>
    private StringList<FieldInfo> GetIdentityRows()
    {
      LastResult lastResult = this.connection.x();
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      if (lastResult != null)
      {
        // The Id is read from the first key column of the written table. If GetKeyColumnName
        // returns an empty name, the first path reads a column literally named Id, and the second
        // path writes no Id at all.
        string keyColumn = this.GetKeyColumnName(lastResult.D());
        StringList<FieldInfo> results = lastResult.c();
        string batch = lastResult.E();
        SqlParser sqlParser = lastResult.N();
        // Operation stays UNKNOWN when there is no parser, or when the statement type is none of
        // INSERT, UPDATE, DELETE or UPSERT.
        string operation = "UNKNOWN";
        if (sqlParser != null)
        {
          if (sqlParser.GetStatementType() == StatementType.INSERT)
            operation = "INSERTED";
          else if (sqlParser.GetStatementType() == StatementType.UPDATE)
            operation = "UPDATED";
          else if (sqlParser.GetStatementType() == StatementType.DELETE)
            operation = "DELETED";
          else if (sqlParser.GetStatementType() == StatementType.UPSERT)
            operation = "UPSERTED";
        }
        if (results != null)
        {
          using (FieldEnumerator<FieldInfo> enumerator = results.I())
          {
            while (enumerator.MoveNext())
            {
              FieldInfo current = enumerator.get_Current();
              FieldInfo empty = RowHelper.NewRow();
              empty.Set("Id", current.Get(StringHelper.IsNullOrEmpty(keyColumn) ? "Id" : keyColumn));
              empty.Set("Batch", batch);
              empty.Set("Operation", operation);
              // Message is set only when ParseBoolean does not accept Success and IsNullOrEmpty rejects ErrorMessage. A
              // status of 42 with the message Bad value gives 42:Bad value. A message with a blank
              // status gives just FAILED, dropping the message text.
              if (!StringHelper.ParseBoolean(current.Get("Success"), false))
              {
                string errorMessage = current.Get("ErrorMessage");
                string errorStatusCode = current.Get("ErrorStatusCode");
                if (!StringHelper.IsNullOrEmpty(errorMessage))
                {
                  string message = StringHelper.IsNullOrEmpty(errorStatusCode) ? "FAILED" : errorStatusCode + ":" + errorMessage;
                  empty.Set("Message", message);
                }
              }
              objList.Add(empty);
            }
          }
        }
        else
        {
          // Fallback path: the LastResultInfo source is read through connection.GetNamedResults(). If opening it
          // or reading its metadata throws, the empty list is returned instead of an error.
          NamedResults resultSource = this.connection.GetNamedResults();
          IResultSet resultSet;
          TableMetadata metadata;
          try
          {
            resultSet = resultSource.I("LastResultInfo");
            metadata = new TableMetadata(resultSet.GetMetadata());
          }
          catch (Exception)
          {
            return objList;
          }
          try
          {
            // Column positions are looked up once, before the loop. With no key column name,
            // idIndex is -1 and the rows carry no Id.
            int successIndex = metadata.f("Success", (string) null);
            int statusCodeIndex = metadata.f("ErrorStatusCode", (string) null);
            int messageIndex = metadata.f("ErrorMessage", (string) null);
            int idIndex = StringHelper.IsNullOrEmpty(keyColumn) ? -1 : metadata.f(keyColumn, null);
            while (resultSet.Next())
            {
              FieldInfo empty = RowHelper.NewRow();
              if (idIndex > -1)
                empty.Set("Id", (string) resultSet.GetValue(idIndex, 16));
              empty.Set("Batch", batch);
              empty.Set("Operation", operation);
              // Success is cast directly to bool, and ErrorMessage and ErrorStatusCode to string.
              // The same message rule as the first path then applies.
              if (!(bool) resultSet.GetValue(successIndex, 3))
              {
                string errorMessage = (string) resultSet.GetValue(messageIndex, 16);
                string errorStatusCode = (string) resultSet.GetValue(statusCodeIndex, 16);
                if (!StringHelper.IsNullOrEmpty(errorMessage))
                {
                  string message = StringHelper.IsNullOrEmpty(errorStatusCode) ? "FAILED" : errorStatusCode + ":" + errorMessage;
                  empty.Set("Message", message);
                }
              }
              objList.Add(empty);
            }
          }
          finally
          {
            // Close always runs, and any exception from it is discarded. This keeps it from
            // replacing the rows being returned or an exception already in flight.
            try
            {
              resultSet.Close();
            }
            catch (Exception)
            {
            }
          }
        }
      }
      return objList;
    }

    /// <summary>
    /// Runs the catalog and schema checks, then asks connection.Q for index entries by exact names.
    /// The schema and table patterns are applied, and each entry becomes one row. Boolean and
    /// numeric fields are written as their ToString text, so IsUnique reads True or False.
    /// </summary>
    private StringList<FieldInfo> GetIndexRows(string catalog, string schema, string table)
    {
      this.EnsureCatalog(catalog);
      this.EnsureSchema(schema);
      IndexListing indexes = this.connection.Q(catalog, schema, table);
      StringList<FieldInfo> rows = new StringList<FieldInfo>();
      if (StringHelper.IsPattern(this.schemaFilter, null) && this.schemaFilter != null)
        indexes.p(5, this.schemaFilter, "SchemaName");
      if (StringHelper.IsPattern(this.tableFilter, null) && this.tableFilter != null)
        indexes.p(5, this.tableFilter, "TableName");
      for (int i = 0; i < indexes.s(); ++i)
      {
        IndexInfo indexInfo = indexes.x(i);
        FieldInfo empty = RowHelper.NewRow();
        empty.Set("CatalogName", indexInfo.GetCatalogName());
        empty.Set("SchemaName", indexInfo.GetSchemaName());
        empty.Set("TableName", indexInfo.GetTableName());
        empty.Set("IndexName", indexInfo.GetIndexName());
        empty.Set("ColumnName", indexInfo.GetColumnName());
        empty.Set("IsUnique", indexInfo.GetIsUnique().ToString());
        empty.Set("IsPrimary", indexInfo.GetIsprimary().ToString());
        empty.Set("Type", indexInfo.GetType().ToString());
        empty.Set("SortOrder", indexInfo.GetSortOrder());
        empty.Set("OrdinalPosition", indexInfo.GetOrdinal().ToString());
        rows.Add(empty);
      }
      return rows;
    }

    /// <summary>
    /// Returns the name of the first column marked IsKey in the table's column list from the
    /// connection. It returns an empty string when the table is null, has no key, or the lookup
    /// throws. For a composite key, only its first column is reported.
    /// </summary>
    private string GetKeyColumnName(SqlTable table)
    {
      string str = "";
      try
      {
        if (table != null)
        {
          foreach (ColumnInfo columnInfo in this.connection.GetColumns(table.GetCatalog(), table.GetSchema(), table.GetName()))
          {
            if (columnInfo.GetIsKey())
            {
              str = columnInfo.GetColumnName();
              break;
            }
          }
        }
      }
      catch (Exception)
      {
      }
      return str;
    }

    /// <summary>
    /// Same shape as GetTableRows, for views from connection.N. Each row also gets IsUpdateable
    /// computed with VIEW as the type, so a view reads false unless its own IsUpdateable extra
    /// info, read through ParseBoolean, says otherwise.
    /// </summary>
    private StringList<FieldInfo> GetViewRows(string catalog, string schema, string table, StringList<MetadataProvider.ColumnMapping> mappings)
    {
      TableListing views = this.connection.N(catalog, schema, table);
      if (StringHelper.IsPattern(this.schemaFilter, null) && this.schemaFilter != null)
        views.p(5, this.schemaFilter, "SchemaName");
      if (StringHelper.IsPattern(this.tableFilter, null) && this.tableFilter != null)
        views.p(5, this.tableFilter, "TableName");
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      for (int i = 0; i < views.s(); ++i)
      {
        FieldInfo empty = RowHelper.NewRow();
        TableInfo tableInfo = views.A(i);
        empty.Set("CatalogName", tableInfo.GetCatalogName());
        empty.Set("SchemaName", tableInfo.GetSchemaName());
        empty.Set("TableName", tableInfo.GetTableName());
        empty.Set("TableType", tableInfo.GetTableType());
        empty.Set("Description", tableInfo.GetRemark());
        empty.Set("IsUpdateable", MetadataProvider.GetIsUpdateable(tableInfo, "VIEW"));
        if (mappings != null)
        {
          using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = mappings.I())
          {
            while (enumerator.MoveNext())
            {
              MetadataProvider.ColumnMapping current = enumerator.get_Current();
              empty.Set(current.SourceName, tableInfo.GetExtraInfo(current.TargetName));
            }
          }
        }
        objList.Add(empty);
      }
      return objList;
    }

    /// <summary>
    /// Lists tables and views together from connection.s, called with false as the last argument.
    /// It applies the patterns, sorts with t() unless the SortTables option is false, and emits
    /// each distinct TableInfo once.
    /// </summary>
    private StringList<FieldInfo> GetTablesAndViewsRows(string catalog, string schema, string table)
    {
      TableListing tables = this.connection.s(catalog, schema, table, false);
      if (StringHelper.IsPattern(this.schemaFilter, null) && this.schemaFilter != null)
        tables.p(5, this.schemaFilter, "SchemaName");
      if (StringHelper.IsPattern(this.tableFilter, null) && this.tableFilter != null)
        tables.p(5, this.tableFilter, "TableName");
      // SortTables defaults to true, so sorting happens whenever the option is unset.
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SortTables, true))
        tables.t();
      // Tracks the entries already emitted, so a TableInfo that Contains finds here is skipped;
      // after sorting, the first occurrence wins.
      StringList<TableInfo> seenTables = new StringList<TableInfo>();
      StringList<FieldInfo> rows = new StringList<FieldInfo>();
      for (int i = 0; i < tables.s(); ++i)
      {
        FieldInfo empty = RowHelper.NewRow();
        TableInfo tableInfo = tables.A(i);
        if (!seenTables.Contains(tableInfo))
        {
          empty.Set("CatalogName", tableInfo.GetCatalogName());
          empty.Set("SchemaName", tableInfo.GetSchemaName());
          empty.Set("TableName", tableInfo.GetTableName());
          empty.Set("TableType", tableInfo.GetTableType());
          empty.Set("Description", tableInfo.GetRemark());
          // IsUpdateable is computed with a null type, so GetIsUpdateable reads each entry's own
          // TableType.
          empty.Set("IsUpdateable", MetadataProvider.GetIsUpdateable(tableInfo, null));
          // Rows typed VIEW take values from viewMappings, and all other rows from tableMappings.
          // A table row therefore leaves any merged column that exists only in the view mappings
          // unset.
          if (StringHelper.EqualsIgnoreCase("VIEW", tableInfo.GetTableType()))
          {
            if (MetadataProvider.viewMappings != null)
            {
              using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = MetadataProvider.viewMappings.I())
              {
                while (enumerator.MoveNext())
                {
                  MetadataProvider.ColumnMapping current = enumerator.get_Current();
                  empty.Set(current.SourceName, tableInfo.GetExtraInfo(current.TargetName));
                }
              }
            }
          }
          else if (MetadataProvider.tableMappings != null)
          {
            using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = MetadataProvider.tableMappings.I())
            {
              while (enumerator.MoveNext())
              {
                MetadataProvider.ColumnMapping current = enumerator.get_Current();
                empty.Set(current.SourceName, tableInfo.GetExtraInfo(current.TargetName));
              }
            }
          }
          rows.Add(empty);
          seenTables.Add(tableInfo);
        }
      }
      return rows;
    }

    /// <summary>
    /// Serves sys_tablecolumns, sys_viewcolumns and sys_keycolumns, with mode choosing the rows.
    /// Mode 1 returns all columns. Mode 3 returns columns that YR accepts, marked as keys. Mode 2
    /// returns key columns plus one row per reference. Mode 4 returns only reference rows, for
    /// columns that c accepts. Modes 2 to 4 read column metadata from connection.o; mode 1 reads it
    /// from connection.w.
    /// </summary>
    private StringList<FieldInfo> GetColumnRows(string catalog, string schema, string table, string column, int mode, bool pseudoColumnsOnly, StringList<MetadataProvider.ColumnMapping> mappings)
    {
      // Both checks run before any metadata is fetched. Each throws a ParseException when its
      // multiple-catalog or multiple-schema option is on, no value was given, and IsNullOrEmpty holds for the
      // connection's own name.
      this.EnsureCatalog(catalog);
      this.EnsureSchema(schema);
      TableMetadata metadata;
      if (mode >= 2)
        metadata = this.connection.o(catalog, schema, table);
      else
        metadata = this.connection.w(catalog, schema, table);
      if (StringHelper.IsPattern(this.schemaFilter, null) && this.schemaFilter != null)
        metadata.p(5, this.schemaFilter, "SchemaName");
      if (StringHelper.IsPattern(this.tableFilter, null) && this.tableFilter != null)
        metadata.p(5, this.tableFilter, "TableName");
      if (StringHelper.IsPattern(this.columnFilter, null) && this.columnFilter != null)
        metadata.p(5, this.columnFilter, "ColumnName");
      // The PseudoColumns connection property is read once per call and handed to TypeConverter.h
      // together with the exact table name, which may be null.
      string connectionProperty = this.connection.GetConnectionProperty("PseudoColumns");
      StringList<PseudoColumn> pseudoColumns = TypeConverter.h(connectionProperty, table);
      // One output list for every mode. In modes 2 and 4 a single column can add several rows to
      // it.
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      for (int index = 0; index < metadata.s(); ++index)
      {
        FieldInfo columnRow = RowHelper.NewRow();
        ColumnInfo columnInfo = metadata.Y(index);
        // Pseudo-column rule. With pseudoColumnsOnly, only columns whose IsPseudoColumn extra info
        // ParseBoolean accepts are kept. Otherwise those columns survive only when TypeConverter.L accepts
        // their name against the parsed list. Ordinary columns always pass this step.
        bool flag = StringHelper.ParseBoolean(columnInfo.GetExtraInfo("IsPseudoColumn"), false);
        if (pseudoColumnsOnly)
        {
          if (!flag)
            continue;
        }
        else if (flag && !TypeConverter.L(pseudoColumns, columnInfo.GetColumnName()))
          continue;
        // Mode 3 drops columns that YR rejects, and mode 4 drops those that c rejects. Both casts
        // metadata to KeyedTableMetadata to make these calls.
        if (mode == 3)
        {
          if (!((KeyedTableMetadata) metadata).YR(index))
            continue;
        }
        else if (mode == 4 && !((KeyedTableMetadata) metadata).c(index))
          continue;
        // A null column keeps every remaining column. An exact ColumnName is compared with
        // StringHelper.EqualsIgnoreCase against metadata.b(index), after the pattern filter has already run.
        if (column == null || StringHelper.EqualsIgnoreCase(column, metadata.b(index)))
        {
          columnRow.Set("CatalogName", columnInfo.GetCatalogName());
          columnRow.Set("SchemaName", columnInfo.GetSchemaName());
          columnRow.Set("TableName", columnInfo.GetTableName());
          columnRow.Set("ColumnName", columnInfo.GetColumnName());
          columnRow.Set("DataType", columnInfo.GetDataType().ToString());
          columnRow.Set("DataTypeName", columnInfo.GetDataTypeName());
          // Length, NumericScale and NumericPrecision are written only when they are not negative.
          // A value of -1 leaves the field unset, while 0 is written as 0.
          if (columnInfo.GetColumnSize() > -1)
            columnRow.Set("Length", columnInfo.GetColumnSize().ToString());
          if (columnInfo.GetScale() > -1)
            columnRow.Set("NumericScale", columnInfo.GetScale().ToString());
          columnRow.Set("IsNullable", columnInfo.GetIsNullable().ToString());
          columnRow.Set("Description", columnInfo.GetDescription());
          columnRow.Set("Ordinal", columnInfo.GetOrdinal().ToString());
          columnRow.Set("IsAutoIncrement", columnInfo.GetIsAutoIncrement().ToString());
          columnRow.Set("IsGeneratedColumn", columnInfo.GetIsDbGenerated().ToString());
          columnRow.Set("IsReadOnly", columnInfo.GetIsReadonly().ToString());
          columnRow.Set("IsKey", columnInfo.GetIsKey().ToString());
          // IsPseudoColumn is written as lowercase true or false. The other boolean fields use
          // ToString, which gives True or False.
          bool flag1 = StringHelper.ParseBoolean(columnInfo.GetExtraInfo("IsPseudoColumn"), false);
          columnRow.Set("IsPseudoColumn", flag1 ? "true" : "false");
          if (columnInfo.GetPrecision() > -1)
            columnRow.Set("NumericPrecision", columnInfo.GetPrecision().ToString());
          if (mappings != null)
          {
            using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = mappings.I())
            {
              while (enumerator.MoveNext())
              {
                MetadataProvider.ColumnMapping current = enumerator.get_Current();
                columnRow.Set(current.SourceName, columnInfo.GetExtraInfo(current.TargetName));
              }
            }
          }
          // IsHidden is written after the mapped values, for every mode.
          columnRow.Set("IsHidden", columnInfo.GetIsHidden().ToString());
          // Mode 3 sets IsKey to true and IsForeignKey to false on every row it keeps.
          if (mode == 3)
          {
            columnRow.Set("IsKey", "true");
            columnRow.Set("IsForeignKey", "false");
          }
          // In mode 2 the base row is added only for key columns; in mode 4 it is never added.
          // Every reference then adds a row of its own. A key column that also references another
          // table can therefore appear several times in mode 2.
          if (mode == 4 || mode == 2)
          {
            if (mode == 2 && columnInfo.GetIsKey())
            {
              columnRow.Set("IsForeignKey", "false");
              objList.Add(columnRow);
            }
            // The reference text is wrapped in parentheses and parsed as an expression; a parse
            // failure becomes a ParseException saying the reference is invalid. A single
            // expression is wrapped into a one-element SqlExpressionList, so one loop handles both
            // shapes.
            string reference = columnInfo.GetReference();
            if (!StringHelper.IsNullOrEmpty(reference))
            {
              string sqlText = "(" + reference + ")";
              SqlExpression expr;
              try
              {
                expr = ExpressionParser.Parse(new SqlTokenizer(sqlText), new SqlSelectStatement(null));
              }
              catch (Exception)
              {
                throw new ParseException("ParseReference", Messages.Format("Reference value is invalid.", new object[0]));
              }
              SqlExpressionList sqlExpressionList = (SqlExpressionList) null;
              if (expr is SqlExpressionList)
                sqlExpressionList = (SqlExpressionList) expr;
              else
                sqlExpressionList = new SqlExpressionList(new SqlExpression[1]
                {
                  expr
                });
              foreach (SqlExpression rawExpr in sqlExpressionList.GetExprList())
              {
                // Each element yields one foreign-key row, started from RowHelper.Copy(columnRow). An element
                // such as FK_X = Accounts.Id takes its left column name as the key name and its
                // right column as the target. A bare Accounts.Id supplies only the target. A
                // target column without a table throws.
                FieldInfo fkRow = RowHelper.Copy(columnRow);
                string refCat = "";
                string refSch = "";
                string refTbl = "";
                string refCol = "";
                string fkName = "";
                // An element of any other kind leaves the referenced parts empty and still adds a
                // row, with a generated key name.
                if (rawExpr is SqlCriteria)
                {
                  SqlExpression left = ((SqlCriteria) rawExpr).GetLeft();
                  if (left is SqlGeneralColumn)
                    fkName = ((SqlGeneralColumn) left).GetColumnName();
                  SqlExpression right = ((SqlCriteria) rawExpr).GetRight();
                  if (right is SqlGeneralColumn)
                  {
                    SqlGeneralColumn sqlGeneralColumn = (SqlGeneralColumn) right;
                    SqlTable refTable = sqlGeneralColumn.GetTable();
                    if (refTable == null)
                      throw new ParseException("ParseReference", Messages.Format("Reference value is invalid.", new object[0]));
                    refCat = refTable.GetCatalog();
                    refSch = refTable.GetSchema();
                    refTbl = sqlGeneralColumn.GetTableName();
                    refCol = sqlGeneralColumn.GetColumnName();
                  }
                }
                else if (rawExpr is SqlGeneralColumn)
                {
                  SqlTable refTable = ((SqlGeneralColumn) rawExpr).GetTable();
                  if (refTable == null)
                    throw new ParseException("ParseReference", Messages.Format("Reference value is invalid.", new object[0]));
                  refCat = refTable.GetCatalog();
                  refSch = refTable.GetSchema();
                  refTbl = ((SqlGeneralColumn) rawExpr).GetTableName();
                  refCol = ((SqlGeneralColumn) rawExpr).GetColumnName();
                }
                // When there is no explicit name, a generated one is used. Column AccountId of
                // Contacts referencing Accounts.Id, with both multiple-catalog and multiple-schema
                // options off, gets FK_Contacts_AccountId_REF_Accounts_Id, and its primary key
                // name is PK_Accounts_Id.
                if (StringHelper.IsNullOrEmpty(fkName))
                  fkName = MetadataProvider.BuildForeignKeyName(columnInfo, refCat, refSch, refTbl, refCol);
                fkRow.Set("IsKey", "false");
                fkRow.Set("IsForeignKey", "true");
                fkRow.Set("PrimaryKeyName", MetadataProvider.BuildPrimaryKeyName(refCat, refSch, refTbl, refCol));
                fkRow.Set("ForeignKeyName", fkName);
                // The referenced catalog and schema start as empty strings. The connection's own
                // names are therefore used only when the parsed table returned null for them.
                fkRow.Set("ReferencedCatalogName", refCat != null ? refCat : this.connection.GetCatalogName());
                fkRow.Set("ReferencedSchemaName", refSch != null ? refSch : this.connection.GetSchemaName());
                fkRow.Set("ReferencedTableName", refTbl);
                fkRow.Set("ReferencedColumnName", refCol);
                objList.Add(fkRow);
              }
            }
          }
          else
          {
            objList.Add(columnRow);
          }
        }
      }
      return objList;
    }

    /// <summary>
    /// Lists procedures from connection.M with exact names and false as the last argument. The
    /// schema pattern and procedureFilter are handed to p, and each procedure yields five values.
    /// No catalog or schema check runs here, unlike the parameter listing.
    /// </summary>
    private StringList<FieldInfo> GetProcedureRows(string catalog, string schema, string procedure)
    {
      ProcedureListing sps = this.connection.M(catalog, schema, procedure, false);
      if (StringHelper.IsPattern(this.schemaFilter, null) && this.schemaFilter != null)
        sps.p(5, this.schemaFilter, "SchemaName");
      // procedureFilter came from an exact lookup in ExecuteQuery, but it goes through the same IsPattern
      // test as the pattern fields.
      if (StringHelper.IsPattern(this.procedureFilter, null) && this.procedureFilter != null)
        sps.p(5, this.procedureFilter, "ProcedureName");
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      for (int i = 0; i < sps.s(); ++i)
      {
        FieldInfo empty = RowHelper.NewRow();
        SpInfo spInfo = sps.u(i);
        empty.Set("CatalogName", spInfo.GetCatalogName());
        empty.Set("SchemaName", spInfo.GetSchemaName());
        empty.Set("ProcedureName", spInfo.GetProcedureName());
        empty.Set("Description", spInfo.GetDescription());
        empty.Set("ProcedureType", spInfo.GetProcedureType());
        objList.Add(empty);
      }
      return objList;
    }

    /// <summary>
    /// After the catalog and schema checks, lists parameters from connection.x. They are narrowed
    /// by the schema pattern, procedureFilter and the columnFilter from ExecuteQuery; the last
    /// applies to parameter names, which are stored under ColumnName.
    /// </summary>
    private StringList<FieldInfo> GetProcedureParameterRows(string catalog, string schema, string procedure)
    {
      this.EnsureCatalog(catalog);
      this.EnsureSchema(schema);
      ProcedureParameterListing sPs = this.connection.x(catalog, schema, procedure);
      if (StringHelper.IsPattern(this.schemaFilter, null) && this.schemaFilter != null)
        sPs.p(5, this.schemaFilter, "SchemaName");
      if (StringHelper.IsPattern(this.procedureFilter, null) && this.procedureFilter != null)
        sPs.p(5, this.procedureFilter, "ProcedureName");
      if (StringHelper.IsPattern(this.columnFilter, null) && this.columnFilter != null)
        sPs.p(5, this.columnFilter, "ColumnName");
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      for (int i = 0; i < sPs.s(); ++i)
      {
        FieldInfo empty = RowHelper.NewRow();
        SpParameterInfo spParameterInfo = sPs.D(i);
        empty.Set("CatalogName", spParameterInfo.GetCatalogName());
        empty.Set("SchemaName", spParameterInfo.GetSchemaName());
        empty.Set("ProcedureName", spParameterInfo.GetProcedureName());
        empty.Set("ColumnName", spParameterInfo.GetParameterName());
        // Direction, type codes, precision, length, scale and the flags are written with ToString
        // even when negative, unlike in GetColumnRows. Every row therefore has all fourteen
        // values.
        empty.Set("Direction", spParameterInfo.GetParamType().ToString());
        empty.Set("DataType", spParameterInfo.GetDataType().ToString());
        empty.Set("DataTypeName", spParameterInfo.GetDataTypeName());
        empty.Set("NumericPrecision", spParameterInfo.GetPrecision().ToString());
        empty.Set("Length", spParameterInfo.GetColumnSize().ToString());
        empty.Set("NumbericScale", spParameterInfo.GetScale().ToString());
        empty.Set("IsNullable", spParameterInfo.GetIsNullable().ToString());
        empty.Set("IsRequired", spParameterInfo.GetIsRequired().ToString());
        empty.Set("Description", spParameterInfo.GetDescription());
        empty.Set("Ordinal", spParameterInfo.GetOrdinal().ToString());
        objList.Add(empty);
      }
      return objList;
    }

    /// <summary>
    /// Asks QueryStatsLog.Find for entries by session id and query id, either of which may be null, and maps each
    /// entry through CreateQueryStatsRow in the order returned.
    /// </summary>
    private StringList<FieldInfo> GetQueryStatsRows(string sessionId, string queryId)
    {
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      QueryStats[] stats = QueryStatsLog.Find(sessionId, queryId);
      foreach (QueryStats stats1 in stats)
        objList.Add(MetadataProvider.CreateQueryStatsRow(stats1));
      return objList;
    }

    /// <summary>
    /// Gets a SyncStatus from SyncStatus.Open using the connection and its GetSyncStatusKey() value, and passes the Query value to
    /// I. One row is then built for each time x() returns true.
    /// </summary>
    private StringList<FieldInfo> GetSyncStatusRows(string sql)
    {
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      SyncStatus syncStatus = SyncStatus.Open(this.connection, this.connection.GetSyncStatusKey());
      syncStatus.I(sql);
      while (syncStatus.x())
      {
        FieldInfo empty = RowHelper.NewRow();
        empty.Set("Query", syncStatus.L());
        empty.Set("Source", syncStatus.w());
        empty.Set("Destination", syncStatus.D());
        empty.Set("Other", syncStatus.o());
        // The two times go to Format with the pattern yyyy-MM-dd'T'HH:mm:ssZ and are written only when
        // present. Info and Status are likewise written only when non-null, while AffectedRows is
        // always written.
        if (syncStatus.M() != null)
          empty.Set("LastModTime", syncStatus.M().Format("yyyy-MM-dd'T'HH:mm:ssZ"));
        if (syncStatus.Q() != null)
          empty.Set("LastRunTime", syncStatus.Q().Format("yyyy-MM-dd'T'HH:mm:ssZ"));
        empty.Set("AffectedRows", syncStatus.Y().ToString());
        if (syncStatus.E() != null)
          empty.Set("Info", syncStatus.E());
        if (syncStatus.h() != null)
          empty.Set("Status", syncStatus.h());
        objList.Add(empty);
      }
      return objList;
    }

    /// <summary>
    /// Builds one sys_querystats row. StartTime is produced by Format with the pattern yyyy-MM-dd
    /// HH:mm:ss and stays null when the start time is null. IsRunning is lowercase text derived from the running flag.
    /// </summary>
    private static FieldInfo CreateQueryStatsRow(QueryStats stats)
    {
      FieldInfo empty = RowHelper.NewRow();
      empty.Set("Id", stats.Id);
      empty.Set("ConnectionId", stats.ConnectionId);
      empty.Set("Sql", stats.Sql);
      empty.Set("IsRunning", stats.IsRunning ? "true" : "false");
      empty.Set("StartTime", stats.StartTime == null ? null : stats.StartTime.Format("yyyy-MM-dd HH:mm:ss"));
      empty.Set("AffectedRows", stats.AffectedRows.ToString());
      return empty;
    }

    /// <summary>
    /// Builds the one-column sys_catalogs list on first call, while holding syncRoot. Every call,
    /// first or later, returns a new TableMetadata over h(typeof(ColumnInfo)) of the cached list.
    /// </summary>
    private TableMetadata GetCatalogsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.catalogsMetadata == null)
        {
          MetadataProvider.catalogsMetadata = new StringList<ColumnInfo>();
          // Columns are numbered from 0 in the order they are added, each passing the next num
          // value to TypeConverter.W.
          int num = 0;
          MetadataProvider.catalogsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_catalogs", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.catalogsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Two columns, CatalogName then SchemaName, built once under the same lock.
    /// </summary>
    private TableMetadata GetSchemasMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.schemasMetadata == null)
        {
          MetadataProvider.schemasMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.schemasMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_schemas", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.schemasMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_schemas", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.schemasMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Six fixed columns numbered 0 to 5, followed by one string column per merged mapping from 6
    /// onward. The merged list is stored in tableViewMappings here, inside the lock. Merging also
    /// fills tableMappings and viewMappings as a side effect.
    /// </summary>
    private TableMetadata GetTablesViewsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.tablesViewsMetadata == null)
        {
          MetadataProvider.tablesViewsMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.tablesViewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tablesviews", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesViewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tablesviews", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesViewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tablesviews", "TableName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesViewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tablesviews", "TableType", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesViewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tablesviews", "Description", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesViewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tablesviews", "IsUpdateable", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          // After merging, a column name found in both option lists appears once, with the target
          // from the table option.
          MetadataProvider.tableViewMappings = MetadataProvider.MergeTableAndViewMappings();
          if (MetadataProvider.tableViewMappings != null)
          {
            using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = MetadataProvider.tableViewMappings.I())
            {
              while (enumerator.MoveNext())
              {
                MetadataProvider.ColumnMapping current = enumerator.get_Current();
                MetadataProvider.tablesViewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tablesviews", current.SourceName, "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
              }
            }
          }
        }
        return new TableMetadata(MetadataProvider.tablesViewsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Five fixed columns numbered 0 to 4, then one column per table mapping starting at 5. For
    /// example, the mappings Owner=owner_id and Region=region add Owner at 5 and Region at 6.
    /// </summary>
    private TableMetadata GetTablesMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.tablesMetadata == null)
        {
          MetadataProvider.tablesMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.tablesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tables", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tables", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tables", "TableName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tables", "TableType", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.tablesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tables", "Description", "512", num++, "string", false, true, "true", "", "", "", false, (List<string>) null, false));
          // EnsureTableMappings runs inside the lock. This is how tableMappings gets filled before
          // ExecuteQuery reads it for sys_tables rows.
          MetadataProvider.EnsureTableMappings();
          if (MetadataProvider.tableMappings != null)
          {
            using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = MetadataProvider.tableMappings.I())
            {
              while (enumerator.MoveNext())
              {
                MetadataProvider.ColumnMapping current = enumerator.get_Current();
                MetadataProvider.tablesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_tables", current.SourceName, "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
              }
            }
          }
        }
        return new TableMetadata(MetadataProvider.tablesMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Six fixed columns with IsUpdateable at 5, then the view mappings from 6 onward.
    /// EnsureViewMappings fills the viewMappings that GetViewRows and GetTablesAndViewsRows later
    /// use.
    /// </summary>
    private TableMetadata GetViewsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.viewsMetadata == null)
        {
          MetadataProvider.viewsMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.viewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_views", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.viewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_views", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.viewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_views", "TableName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.viewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_views", "TableType", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.viewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_views", "Description", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.viewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_views", "IsUpdateable", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.EnsureViewMappings();
          if (MetadataProvider.viewMappings != null)
          {
            using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = MetadataProvider.viewMappings.I())
            {
              while (enumerator.MoveNext())
              {
                MetadataProvider.ColumnMapping current = enumerator.get_Current();
                MetadataProvider.viewsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_views", current.SourceName, "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
              }
            }
          }
        }
        return new TableMetadata(MetadataProvider.viewsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Eight string columns in a fixed order, matched by name to the keys GetInformationRows
    /// writes.
    /// </summary>
    private TableMetadata GetInformationMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.informationMetadata == null)
        {
          MetadataProvider.informationMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "Product", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "Version", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "Datasource", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "NodeId", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "HelpURL", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "License", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "Location", "3", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.informationMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_information", "Environment", "3", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.informationMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Parses the table column mappings before building the list. The same mapping list therefore
    /// defines both the extra columns here and the values GetColumnRows writes for
    /// sys_tablecolumns.
    /// </summary>
    private TableMetadata GetTableColumnsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.tableColumnsMetadata == null)
        {
          MetadataProvider.tableColumnsMetadata = new StringList<ColumnInfo>();
          MetadataProvider.EnsureTableColumnMappings();
          MetadataProvider.AddColumnDefinitions(MetadataProvider.tableColumnsMetadata, "EvdeFen", "SugarCRM", "sys_tablecolumns", MetadataProvider.tableColumnMappings);
        }
        return new TableMetadata(MetadataProvider.tableColumnsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Same as for table columns, using the view column mappings and the sys_viewcolumns name.
    /// </summary>
    private TableMetadata GetViewColumnsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.viewColumnsMetadata == null)
        {
          MetadataProvider.viewColumnsMetadata = new StringList<ColumnInfo>();
          MetadataProvider.EnsureViewColumnMappings();
          MetadataProvider.AddColumnDefinitions(MetadataProvider.viewColumnsMetadata, "EvdeFen", "SugarCRM", "sys_viewcolumns", MetadataProvider.viewColumnMappings);
        }
        return new TableMetadata(MetadataProvider.viewColumnsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Appends the layout shared by both column tables. It adds seventeen fixed columns numbered 0
    /// to 16, then IsPseudoColumn at 17, then one string column of size 255 per mapping from 18
    /// onward. A null mapping list stops after IsPseudoColumn.
    /// </summary>
    private static void AddColumnDefinitions(
      StringList<ColumnInfo> columns,
      string catalog,
      string schema,
      string table,
      StringList<MetadataProvider.ColumnMapping> mappings)
    {
      // Local numbering restarts at 0 for each call, so both column tables number their columns
      // identically.
      int num = 0;
      columns.Add(TypeConverter.W(catalog, schema, table, "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "TableName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "ColumnName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "DataType", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "DataTypeName", "32", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "Length", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "NumericScale", "5", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "IsNullable", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "Description", "1024", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "Ordinal", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "IsAutoIncrement", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "IsGeneratedColumn", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "IsReadOnly", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "IsKey", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "NumericPrecision", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      columns.Add(TypeConverter.W(catalog, schema, table, "IsHidden", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
      // IsPseudoColumn is the only column built through TypeConverter.v, with a FieldSettings
      // entry IsPseudoColumn=true. GetColumnRows reads the same IsPseudoColumn key from each
      // ColumnInfo's extra info when deciding whether to keep a column.
      FieldSettings settings = new FieldSettings();
      settings.A("IsPseudoColumn", "true");
      columns.Add(TypeConverter.v(catalog, schema, table, "IsPseudoColumn", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false, false, (List<string>) null, settings));
      if (mappings == null)
        return;
      using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = mappings.I())
      {
        while (enumerator.MoveNext())
        {
          MetadataProvider.ColumnMapping current = enumerator.get_Current();
          columns.Add(TypeConverter.W(catalog, schema, table, current.SourceName, "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
      }
    }

    /// <summary>
    /// Id, Batch, Operation and Message, all strings, matching the four keys GetIdentityRows
    /// writes.
    /// </summary>
    private TableMetadata GetIdentityMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.identityMetadata == null)
        {
          MetadataProvider.identityMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.identityMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_identity", "Id", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.identityMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_identity", "Batch", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.identityMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_identity", "Operation", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.identityMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_identity", "Message", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.identityMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Ten columns. Type and OrdinalPosition are declared as short, while GetIndexRows supplies
    /// their values as ToString text.
    /// </summary>
    private TableMetadata GetIndexesMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.indexesMetadata == null)
        {
          MetadataProvider.indexesMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "TableName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "IndexName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "ColumnName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "IsUnique", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "IsPrimary", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "Type", "12", num++, "short", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "SortOrder", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.indexesMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_indexes", "OrdinalPosition", "12", num++, "short", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.indexesMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Five columns, matching the five values GetProcedureRows writes for each procedure.
    /// </summary>
    private TableMetadata GetProceduresMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.proceduresMetadata == null)
        {
          MetadataProvider.proceduresMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.proceduresMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedures", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.proceduresMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedures", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.proceduresMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedures", "ProcedureName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.proceduresMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedures", "Description", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.proceduresMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedures", "ProcedureType", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.proceduresMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Fourteen columns in the order GetProcedureParameterRows writes them. The names here must
    /// match the keys written there exactly, spelling included.
    /// </summary>
    private TableMetadata GetProcedureParametersMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.procedureParametersMetadata == null)
        {
          MetadataProvider.procedureParametersMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "ProcedureName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "ColumnName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "Direction", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "DataType", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "DataTypeName", "32", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "NumericPrecision", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "Length", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "NumbericScale", "5", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "IsNullable", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "IsRequired", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "Description", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.procedureParametersMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_procedureparameters", "Ordinal", "12", num++, "int", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.procedureParametersMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Twelve columns. IsKey through ReferencedColumnName receive the values GetColumnRows sets in
    /// modes 2, 3 and 4.
    /// </summary>
    private TableMetadata GetKeyColumnsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.keyColumnsMetadata == null)
        {
          MetadataProvider.keyColumnsMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "CatalogName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "SchemaName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "TableName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "ColumnName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "IsKey", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "IsForeignKey", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "PrimaryKeyName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "ForeignKeyName", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "ReferencedCatalogName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "ReferencedSchemaName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "ReferencedTableName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.keyColumnsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_keycolumns", "ReferencedColumnName", "512", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.keyColumnsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Nine columns from Name to IsSessionProperty, shared by both connection-properties table
    /// names.
    /// </summary>
    private TableMetadata GetConnectionPropsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.connectionPropsMetadata == null)
        {
          MetadataProvider.connectionPropsMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "Name", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "ShortDescription", "2000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "Type", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "Values", "2000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "Default", "2000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "Category", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "Required", "3", num++, "boolean", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "Value", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.connectionPropsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_connection_props", "IsSessionProperty", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.connectionPropsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// NAME and VALUE, the two keys CreateSqlInfoRow writes and FilterRows compares against.
    /// </summary>
    private TableMetadata GetSqlInfoMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.sqlInfoMetadata == null)
        {
          MetadataProvider.sqlInfoMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.sqlInfoMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_sqlinfo", "NAME", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.sqlInfoMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_sqlinfo", "VALUE", "2000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.sqlInfoMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Five columns. Id is the only one given true as the eighth argument of TypeConverter.W, and
    /// IsRunning and AffectedRows pass false as the ninth.
    /// </summary>
    private TableMetadata GetQueryStatsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.queryStatsMetadata == null)
        {
          MetadataProvider.queryStatsMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.queryStatsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_querystats", "Id", "255", num++, "string", true, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.queryStatsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_querystats", "Sql", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.queryStatsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_querystats", "StartTime", "255", num++, "timestamp", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.queryStatsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_querystats", "IsRunning", "3", num++, "boolean", false, false, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.queryStatsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_querystats", "AffectedRows", "255", num++, "long", false, false, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.queryStatsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Nine columns. Other is the only one given true as the eighth argument, and Status, Info and
    /// AffectedRows pass false as the ninth.
    /// </summary>
    private TableMetadata GetSyncStatusMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.syncStatusMetadata == null)
        {
          MetadataProvider.syncStatusMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "Source", "4000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "Destination", "4000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "Query", "4000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "LastModTime", "255", num++, "timestamp", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "LastRunTime", "255", num++, "timestamp", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "Status", "255", num++, "string", false, false, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "Info", "255", num++, "string", false, false, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "AffectedRows", "255", num++, "long", false, false, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.syncStatusMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_syncstatus", "Other", "4000", num++, "string", true, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.syncStatusMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Name and Value, the keys CreateOptionRow writes.
    /// </summary>
    private TableMetadata GetOptionsMetadata()
    {
      lock (MetadataProvider.syncRoot)
      {
        if (MetadataProvider.optionsMetadata == null)
        {
          MetadataProvider.optionsMetadata = new StringList<ColumnInfo>();
          int num = 0;
          MetadataProvider.optionsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_options", "Name", "255", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
          MetadataProvider.optionsMetadata.Add(TypeConverter.W("EvdeFen", "SugarCRM", "sys_options", "Value", "2000", num++, "string", false, true, (string) null, "", "", "", false, (List<string>) null, false));
        }
        return new TableMetadata(MetadataProvider.optionsMetadata.h(typeof (ColumnInfo)));
      }
    }

    /// <summary>
    /// Reads the option as a string array and turns each entry of the form Source = Target into a
    /// ColumnMapping. For example, "Owner = owner_id" gives SourceName Owner and TargetName
    /// owner_id. A missing option gives an empty list. Entries whose source or target name IsNullOrEmpty flags
    /// are skipped.
    /// </summary>
    private static StringList<MetadataProvider.ColumnMapping> ParseColumnMappings(DbOptions option)
    {
      string[] configAsStringArray = Pid.optionBuilder.GetConfigAsStringArray(option);
      if (configAsStringArray == null)
        return new StringList<MetadataProvider.ColumnMapping>();
      // Mappings keep the order of the option entries, which fixes the order of the extra columns
      // in every list built from them.
      StringList<MetadataProvider.ColumnMapping> mappings = new StringList<MetadataProvider.ColumnMapping>();
      foreach (string entry in configAsStringArray)
      {
        // Each entry gets its own tokenizer. Any failure aborts the whole parse instead of
        // skipping the bad entry.
        SqlTokenizer sqlTokenizer = new SqlTokenizer(entry);
        try
        {
          string sourceName = sqlTokenizer.NextToken().Value;
          sqlTokenizer.EnsureNextToken("=");
          string targetName = sqlTokenizer.NextToken().Value;
          if (!sqlTokenizer.EOF())
            throw new ParseException("ParseReference", Messages.Format("CustomizedSysTableOrViewColumns value is invalid.", new object[0]));
          if (!StringHelper.IsNullOrEmpty(sourceName) && !StringHelper.IsNullOrEmpty(targetName))
            mappings.Add(new MetadataProvider.ColumnMapping(sourceName, targetName));
        }
        catch (Exception ex)
        {
          throw new ParseException("", StringHelper.Pk(ex));
        }
      }
      return mappings;
    }

    /// <summary>
    /// Keeps rows whose value in the named column is non-null and matches. For LIKE, chosen by
    /// StringHelper.EqualsIgnoreCase on the operator, PatternMatch.Like is called with the value passed through StringHelper.EmptyIfNull. For =,
    /// StringHelper.EqualsIgnoreCase compares the strings. Any other operator, such as &lt;&gt;, matches nothing and gives
    /// an empty result.
    /// </summary>
    private static StringList<FieldInfo> FilterRows(string columnName, string operatorName, string value, StringList<FieldInfo> source)
    {
      // A new list is built; source is only read.
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      using (FieldEnumerator<FieldInfo> enumerator = source.I())
      {
        while (enumerator.MoveNext())
        {
          FieldInfo current = enumerator.get_Current();
          string str = current.Get(columnName);
          if (str != null)
          {
            bool flag = false;
            if (StringHelper.EqualsIgnoreCase(operatorName, "LIKE"))
              flag = PatternMatch.Like(str, StringHelper.EmptyIfNull(value));
            else if (operatorName.Equals("="))
              flag = StringHelper.EqualsIgnoreCase(str, value);
            if (flag)
              objList.Add(current);
          }
        }
      }
      return objList;
    }

    /// <summary>
    /// Builds all SQL capability rows, then narrows them only when the criteria are a single
    /// SqlCriteria with a column on the left, an operator and a right side, as in WHERE NAME =
    /// 'COUNT'. Compound criteria return every row. Errors while filtering become a ParseException
    /// with the text from ExceptionHelper.r.
    /// </summary>
    private static StringList<FieldInfo> GetSqlInfoRows(SqlConditionNode criteria, ConnectionWrapper dataConnection)
    {
      StringList<FieldInfo> objList = MetadataProvider.BuildSqlInfoRows(dataConnection);
      if (criteria is SqlCriteria)
      {
        SqlCriteria sqlCriteria = (SqlCriteria) criteria;
        if (sqlCriteria.GetLeft() is SqlGeneralColumn && sqlCriteria.GetOperatorAsString() != null && sqlCriteria.GetRight() != null)
        {
          try
          {
            // The right side is evaluated to a string, and the left side's resolved name picks the
            // row key, so WHERE VALUE LIKE 'YES' tests the VALUE key.
            objList = MetadataProvider.FilterRows(sqlCriteria.GetResolvedLeftName(), sqlCriteria.GetOperatorAsString(), sqlCriteria.GetRight().Evaluate().GetValueAsString((string) null), objList);
          }
          catch (Exception ex)
          {
            throw new ParseException("", ExceptionHelper.r(ex));
          }
        }
      }
      return objList;
    }

    /// <summary>
    /// Same single-condition filtering as GetSqlInfoRows, over the rows from BuildOptionRows, as in
    /// WHERE Name LIKE 'Support%'.
    /// </summary>
    private static StringList<FieldInfo> GetOptionRows(SqlConditionNode criteria)
    {
      StringList<FieldInfo> objList = MetadataProvider.BuildOptionRows();
      if (criteria is SqlCriteria)
      {
        SqlCriteria sqlCriteria = (SqlCriteria) criteria;
        if (sqlCriteria.GetLeft() is SqlGeneralColumn && sqlCriteria.GetOperatorAsString() != null && sqlCriteria.GetRight() != null)
        {
          try
          {
            objList = MetadataProvider.FilterRows(sqlCriteria.GetResolvedLeftName(), sqlCriteria.GetOperatorAsString(), sqlCriteria.GetRight().Evaluate().GetValueAsString((string) null), objList);
          }
          catch (Exception ex)
          {
            throw new ParseException("", ExceptionHelper.r(ex));
          }
        }
      }
      return objList;
    }

    /// <summary>
    /// Returns exactly one row. It holds the fixed Version string, the data source from ProviderInfo.ProductName, the
    /// node id from NodeInfo.Id(), the file path of the executing assembly and the runtime version from
    /// Environment.Version.
    /// </summary>
    private StringList<FieldInfo> GetInformationRows()
    {
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      FieldInfo empty = RowHelper.NewRow();
      empty.Set("Version", "18.0.6883.0");
      empty.Set("Datasource", ProviderInfo.ProductName);
      empty.Set("NodeId", NodeInfo.Id());
      empty.Set("Location", System.Reflection.Assembly.GetExecutingAssembly().Location);
      empty.Set("Environment", Environment.Version.ToString());
      objList.Add(empty);
      return objList;
    }

    /// <summary>
    /// Builds a fixed sequence of NAME/VALUE rows from capability checks, options and ProviderInfo values.
    /// Every row is present except DIALECT, which appears only when the Dialect option holds a
    /// non-null value that is not a Dialect object; that value is then cast to string.
    /// </summary>
    private static StringList<FieldInfo> BuildSqlInfoRows(ConnectionWrapper dataConnection)
    {
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      string value1 = "";
      // AGGREGATE_FUNCTIONS is an empty string, not NO, when the aggs capability is absent.
      if (MetadataProvider.HasCapability("aggs"))
        value1 = "AVG, COUNT, MAX, MIN, SUM, DISTINCT";
      objList.Add(MetadataProvider.CreateSqlInfoRow("AGGREGATE_FUNCTIONS", value1));
      objList.Add(MetadataProvider.CreateSqlInfoRow("COUNT", MetadataProvider.HasCapability("count") ? "YES" : "NO"));
      // The quote characters default to [ and ] when the options are unset.
      objList.Add(MetadataProvider.CreateSqlInfoRow("IDENTIFIER_QUOTE_OPEN_CHAR", Pid.optionBuilder.GetConfigAsString(DbOptions.IdentifierOpenQuote, "[")));
      objList.Add(MetadataProvider.CreateSqlInfoRow("IDENTIFIER_QUOTE_CLOSE_CHAR", Pid.optionBuilder.GetConfigAsString(DbOptions.IdentifierCloseQuote, "]")));
      // Collects the operators joined with a comma and a space. A null operator list leaves the
      // value empty.
      JsonWriter builder = new JsonWriter();
      if (MetadataProvider.GetSupportedOperators() != null)
      {
        foreach (string str in MetadataProvider.GetSupportedOperators())
        {
          if (builder.A() > 0)
            builder.BC(", ");
          builder.BC(str);
        }
      }
      objList.Add(MetadataProvider.CreateSqlInfoRow("SUPPORTED_OPERATORS", builder.ToString()));
      // For example, groupby with groupbycollate but without groupbynorelation gives
      // EQUALS_SELECT, SQL_GB_COLLATE. groupby with groupbynorelation alone gives NO_RELATION.
      // Without groupby the value is NO.
      string value2 = "NO";
      if (MetadataProvider.HasCapability("groupby"))
      {
        value2 = "";
        value2 = !MetadataProvider.HasCapability("groupbynorelation") ? value2 + "EQUALS_SELECT" : value2 + "NO_RELATION";
        if (MetadataProvider.HasCapability("groupbycollate"))
          value2 += ", SQL_GB_COLLATE";
      }
      objList.Add(MetadataProvider.CreateSqlInfoRow("GROUP_BY", value2));
      // joins is tested before joinsfull, so when both are present the shorter list is reported.
      // With neither, OJ_CAPABILITIES and OUTER_JOINS are both NO.
      string value3 = "";
      if (MetadataProvider.HasCapability("joins"))
        value3 = "LEFT, RIGHT, FULL, INNER";
      else if (MetadataProvider.HasCapability("joinsfull"))
        value3 = "NESTED, LEFT, RIGHT, INNER, NOT_ORDERED, ALL_COMPARISON_OPS";
      objList.Add(MetadataProvider.CreateSqlInfoRow("OJ_CAPABILITIES", MetadataProvider.HasCapability("joins") || MetadataProvider.HasCapability("joinsfull") ? value3 : "NO"));
      objList.Add(MetadataProvider.CreateSqlInfoRow("OUTER_JOINS", MetadataProvider.HasCapability("joins") || MetadataProvider.HasCapability("joinsfull") ? "YES" : "NO"));
      // subqueries likewise takes precedence over subqueriesfull. With neither, SUBQUERIES is NO.
      string value4 = "";
      if (MetadataProvider.HasCapability("subqueries"))
        value4 = "COMPARISON, EXISTS, IN";
      else if (MetadataProvider.HasCapability("subqueriesfull"))
        value4 = "COMPARISON, EXISTS, IN, CORRELATED_SUBQUERIES, QUANTIFIED";
      objList.Add(MetadataProvider.CreateSqlInfoRow("SUBQUERIES", MetadataProvider.HasCapability("subqueries") || MetadataProvider.HasCapability("subqueriesfull") ? value4 : "NO"));
      objList.Add(MetadataProvider.CreateSqlInfoRow("STRING_FUNCTIONS", MetadataProvider.GetStringFunctions()));
      objList.Add(MetadataProvider.CreateSqlInfoRow("NUMERIC_FUNCTIONS", MetadataProvider.GetNumericFunctions()));
      objList.Add(MetadataProvider.CreateSqlInfoRow("TIMEDATE_FUNCTIONS", MetadataProvider.GetTimeDateFunctions()));
      // Options read with a null default may leave VALUE null in these rows.
      objList.Add(MetadataProvider.CreateSqlInfoRow("REPLICATION_SKIP_TABLES", Pid.optionBuilder.GetConfigAsString(DbOptions.ReplicationSkipTables, (string) null)));
      objList.Add(MetadataProvider.CreateSqlInfoRow("REPLICATION_TIMECHECK_COLUMNS", Pid.optionBuilder.GetConfigAsString(DbOptions.ReplicationTimeCheckColumns, (string) null)));
      objList.Add(MetadataProvider.CreateSqlInfoRow("IDENTIFIER_PATTERN", Pid.optionBuilder.GetConfigAsString(DbOptions.IdentifierPattern, (string) null)));
      objList.Add(MetadataProvider.CreateSqlInfoRow("DDL_CAPABILITIES", Pid.optionBuilder.GetConfigAsString(DbOptions.DDLCapabilities, "")));
      objList.Add(MetadataProvider.CreateSqlInfoRow("DML_CAPABILITIES", Pid.optionBuilder.GetConfigAsString(DbOptions.DMLCapabilities, (string) null)));
      objList.Add(MetadataProvider.CreateSqlInfoRow("SUPPORT_TRANSACTION", Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportTransaction, false) ? "YES" : "NO"));
      // The Dialect option can hold either an object or a name. Only a value that is not a Dialect
      // object is reported, and it must then be a string, or the cast throws.
      object configAsObject = Pid.optionBuilder.GetConfigAsObject(DbOptions.Dialect);
      if (configAsObject != null && !(configAsObject is Dialect))
        objList.Add(MetadataProvider.CreateSqlInfoRow("DIALECT", (string) configAsObject));
      objList.Add(MetadataProvider.CreateSqlInfoRow("KEY_PROPERTIES", Pid.optionBuilder.GetConfigAsString(DbOptions.KeyProperties, (string) null)));
      objList.Add(MetadataProvider.CreateSqlInfoRow("SUPPORTS_MULTIPLE_SCHEMAS", Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas, false) ? "YES" : "NO"));
      objList.Add(MetadataProvider.CreateSqlInfoRow("SUPPORTS_MULTIPLE_CATALOGS", Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleCatalogs, false) ? "YES" : "NO"));
      objList.Add(MetadataProvider.CreateSqlInfoRow("DATASYNCVERSION", ProviderInfo.Value("DataSyncVer")));
      objList.Add(MetadataProvider.CreateSqlInfoRow("DATASYNCCATEGORY", ProviderInfo.Value("DataSyncCat")));
      // SUPPORTSENHANCEDSQL is lowercase true or false, unlike the YES/NO rows.
      objList.Add(MetadataProvider.CreateSqlInfoRow("SUPPORTSENHANCEDSQL", MetadataProvider.SupportsEnhancedSql(dataConnection) ? "true" : "false"));
      return objList;
    }

    /// <summary>
    /// Emits one Name/Value row for each DbOptions member that has a configured value, in enum
    /// order.
    /// </summary>
    private static StringList<FieldInfo> BuildOptionRows()
    {
      StringList<FieldInfo> objList = new StringList<FieldInfo>();
      // Enum.GetValues covers every DbOptions member, so adding a member to the enum adds a row
      // whenever it is configured.
      System.Array enumValues = Enum.GetValues(typeof (DbOptions));
      if (enumValues != null)
      {
        for (int index = 0; index < enumValues.Length; ++index)
        {
          DbOptions option = (DbOptions) enumValues.GetValue(index);
          // Members with no configured value are skipped.
          object objectVal = Pid.optionBuilder.GetConfigAsObject(option);
          if (objectVal != null)
          {
            // Strings, booleans and ints use ToString, so a true flag shows as True.
            if (objectVal is string || objectVal is bool || objectVal is int)
            {
              objList.Add(MetadataProvider.CreateOptionRow(Enum.GetName(typeof (DbOptions), (object) option), objectVal.ToString()));
            }
            else
            {
              // String arrays are joined by commas without spaces, so {"a","b"} gives a,b. Values
              // of any other type are left out.
              if (objectVal is string[])
              {
                JsonWriter builder = new JsonWriter();
                string[] stringArray = (string[]) objectVal;
                for (int i = 0; i < stringArray.Length; ++i)
                {
                  if (i != 0)
                    builder.BC(",");
                  builder.BC(stringArray[i]);
                }
                objList.Add(MetadataProvider.CreateOptionRow(Enum.GetName(typeof (DbOptions), (object) option), builder.ToString()));
              }
            }
          }
        }
      }
      return objList;
    }

    /// <summary>
    /// Walks the IDataAccess chain from iDataConnection.v() through GetNext until it reaches null or GetNext throws.
    /// It returns true if any link is a LoggingDataAccess.
    /// </summary>
    internal static bool SupportsEnhancedSql(ConnectionWrapper iDataConnection)
    {
      bool flag = false;
      IDataAccess iDataAccess = iDataConnection.v();
      while (iDataAccess != null)
      {
        if (iDataAccess is LoggingDataAccess)
          flag = true;
        try
        {
          iDataAccess = iDataAccess.GetNext();
        }
        catch (Exception)
        {
          iDataAccess = null;
        }
      }
      return flag;
    }

    /// <summary>
    /// A blank StringFunctions option gives the fixed default list. Otherwise each part returned by
    /// StringHelper.Qt for ',' is trimmed, uppercased and rejoined with commas, so the parts "
    /// concat" and " left" give CONCAT,LEFT.
    /// </summary>
    private static string GetStringFunctions()
    {
      string strArray = Pid.optionBuilder.GetConfigAsString(DbOptions.StringFunctions);
      if (StringHelper.IsNullOrEmpty(strArray))
        return "ASCII,CHAR,CONCAT,LEFT,LTRIM,REPLACE,RIGHT,RTRIM,SOUNDEX,SPACE,SUBSTRING";
      JsonWriter builder = new JsonWriter();
      foreach (string str1 in StringHelper.Qt(strArray, ','))
      {
        string str2 = str1.Trim();
        if (builder.A() > 0)
          builder.BC(",");
        builder.BC(str2.ToUpper());
      }
      return builder.ToString();
    }

    /// <summary>
    /// Same normalization as GetStringFunctions, applied to NumericFunctions with its own default
    /// list.
    /// </summary>
    private static string GetNumericFunctions()
    {
      string strArray = Pid.optionBuilder.GetConfigAsString(DbOptions.NumericFunctions);
      if (StringHelper.IsNullOrEmpty(strArray))
        return "ABS,ACOS,ASIN,ATAN,CEILING,COS,COT,DEGREES,EXP,FLOOR,LOG,LOG10,PI,POWER,RADIANS,RAND,ROUND,SIGN,SIN,SQRT,TAN";
      JsonWriter builder = new JsonWriter();
      foreach (string str1 in StringHelper.Qt(strArray, ','))
      {
        string str2 = str1.Trim();
        if (builder.A() > 0)
          builder.BC(",");
        builder.BC(str2.ToUpper());
      }
      return builder.ToString();
    }

    /// <summary>
    /// Same normalization as GetStringFunctions, applied to TimeDateFunctions with its own default
    /// list.
    /// </summary>
    private static string GetTimeDateFunctions()
    {
      string strArray = Pid.optionBuilder.GetConfigAsString(DbOptions.TimeDateFunctions);
      if (StringHelper.IsNullOrEmpty(strArray))
        return "CURRENT_DATE,CURRENT_TIMESTAMP,MONTH,YEAR";
      JsonWriter builder = new JsonWriter();
      foreach (string str1 in StringHelper.Qt(strArray, ','))
      {
        string str2 = str1.Trim();
        if (builder.A() > 0)
          builder.BC(",");
        builder.BC(str2.ToUpper());
      }
      return builder.ToString();
    }

    /// <summary>
    /// The keys are uppercase NAME and VALUE, matching the sys_sqlinfo column names that a WHERE
    /// condition resolves to.
    /// </summary>
    private static FieldInfo CreateSqlInfoRow(string name, string value)
    {
      FieldInfo empty = RowHelper.NewRow();
      empty.Set("NAME", name);
      empty.Set("VALUE", value);
      return empty;
    }

    /// <summary>
    /// Uses Name and Value, the sys_options column names.
    /// </summary>
    private static FieldInfo CreateOptionRow(string name, string value)
    {
      FieldInfo empty = RowHelper.NewRow();
      empty.Set("Name", name);
      empty.Set("Value", value);
      return empty;
    }

    private static bool HasCapability(string capability) => ProviderInfo.Supports(capability);

    /// <summary>
    /// A blank tableType falls back to the entry's own type. The default is false for VIEW and true
    /// otherwise, and ParseBoolean over the IsUpdateable extra info can override it. A view with no such info
    /// gives false; a table with none gives true.
    /// </summary>
    private static string GetIsUpdateable(TableInfo tableInfo, string tableType)
    {
      if (StringHelper.IsNullOrEmpty(tableType))
        tableType = tableInfo.GetTableType();
      bool flag;
      if (StringHelper.EqualsIgnoreCase("VIEW", tableType))
        flag = false;
      else
        flag = true;
      return StringHelper.ParseBoolean(tableInfo.GetExtraInfo("IsUpdateable"), flag) ? "true" : "false";
    }

    private static string[] GetSupportedOperators() => ProviderInfo.Operators();

    /// <summary>
    /// Joins FK, the source catalog and schema, the source table and column, REF, then the
    /// referenced parts by the same rules, all separated by underscores. The catalog and schema
    /// parts appear only when their multiple-catalog or multiple-schema option is on and IsNullOrEmpty rejects
    /// the name.
    /// </summary>
    private static string BuildForeignKeyName(
      ColumnInfo columnInfo,
      string refCatalog,
      string refSchema,
      string refTable,
      string refColumn)
    {
      JsonWriter builder = new JsonWriter();
      builder.BC("FK");
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleCatalogs, false))
      {
        if (!StringHelper.IsNullOrEmpty(columnInfo.GetCatalogName()))
          builder.BC("_").BC(columnInfo.GetCatalogName());
      }
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas, false))
      {
        if (!StringHelper.IsNullOrEmpty(columnInfo.GetSchemaName()))
          builder.BC("_").BC(columnInfo.GetSchemaName());
      }
      builder.BC("_").BC(columnInfo.GetTableName());
      builder.BC("_").BC(columnInfo.GetColumnName());
      builder.BC("_REF");
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleCatalogs, false))
      {
        if (!StringHelper.IsNullOrEmpty(refCatalog))
          builder.BC("_").BC(refCatalog);
      }
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas, false))
      {
        if (!StringHelper.IsNullOrEmpty(refSchema))
          builder.BC("_").BC(refSchema);
      }
      builder.BC("_").BC(refTable);
      builder.BC("_").BC(refColumn);
      return builder.ToString();
    }

    /// <summary>
    /// Same rules without the source part: PK, then the optional catalog and schema, the table and
    /// the column. With both options on, catalog main and schema dbo, table Accounts and column Id
    /// give PK_main_dbo_Accounts_Id.
    /// </summary>
    private static string BuildPrimaryKeyName(string catalog, string schema, string table, string column)
    {
      JsonWriter builder = new JsonWriter();
      builder.BC("PK");
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleCatalogs, false))
      {
        if (!StringHelper.IsNullOrEmpty(catalog))
          builder.BC("_").BC(catalog);
      }
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas, false))
      {
        if (!StringHelper.IsNullOrEmpty(schema))
          builder.BC("_").BC(schema);
      }
      builder.BC("_").BC(table);
      builder.BC("_").BC(column);
      return builder.ToString();
    }

    /// <summary>
    /// Both per-type lists are filled first. All table mappings come first, in their own order. A
    /// view mapping is added only if no entry already in the list matches its SourceName through
    /// MatchesName. Tables Owner=owner_id plus views Owner=creator and Region=region merge to
    /// Owner=owner_id and Region=region.
    /// </summary>
    private static StringList<MetadataProvider.ColumnMapping> MergeTableAndViewMappings()
    {
      MetadataProvider.EnsureTableMappings();
      MetadataProvider.EnsureViewMappings();
      StringList<MetadataProvider.ColumnMapping> mappings = new StringList<MetadataProvider.ColumnMapping>();
      if (MetadataProvider.tableMappings != null)
      {
        using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = MetadataProvider.tableMappings.I())
        {
          while (enumerator.MoveNext())
          {
            MetadataProvider.ColumnMapping current = enumerator.get_Current();
            mappings.Add(current);
          }
        }
      }
      if (MetadataProvider.viewMappings != null)
      {
        using (FieldEnumerator<MetadataProvider.ColumnMapping> enumerator = MetadataProvider.viewMappings.I())
        {
          while (enumerator.MoveNext())
          {
            MetadataProvider.ColumnMapping current1 = enumerator.get_Current();
            bool exists = false;
            using (FieldEnumerator<MetadataProvider.ColumnMapping> existing = mappings.I())
            {
              while (existing.MoveNext())
              {
                if (existing.get_Current().MatchesName(current1))
                {
                  exists = true;
                  break;
                }
              }
            }
            if (!exists)
              mappings.Add(current1);
          }
        }
      }
      return mappings;
    }

    /// <summary>
    /// Parses CustomizedSysTables on first use only; the empty list returned for a missing option
    /// also counts as parsed. Here it is called only from metadata builders that hold syncRoot.
    /// </summary>
    private static void EnsureTableMappings()
    {
      if (MetadataProvider.tableMappings != null)
        return;
      MetadataProvider.tableMappings = MetadataProvider.ParseColumnMappings(DbOptions.CustomizedSysTables);
    }

    /// <summary>
    /// Same rule for CustomizedSysViews. The result feeds sys_views and the merged sys_tablesviews
    /// list.
    /// </summary>
    private static void EnsureViewMappings()
    {
      if (MetadataProvider.viewMappings != null)
        return;
      MetadataProvider.viewMappings = MetadataProvider.ParseColumnMappings(DbOptions.CustomizedSysViews);
    }

    /// <summary>
    /// Same rule for CustomizedSysTableColumns. It is called only while GetTableColumnsMetadata
    /// holds the lock.
    /// </summary>
    private static void EnsureTableColumnMappings()
    {
      if (MetadataProvider.tableColumnMappings != null)
        return;
      MetadataProvider.tableColumnMappings = MetadataProvider.ParseColumnMappings(DbOptions.CustomizedSysTableColumns);
    }

    /// <summary>
    /// Same rule for CustomizedSysViewColumns. It is called only while GetViewColumnsMetadata holds
    /// the lock.
    /// </summary>
    private static void EnsureViewColumnMappings()
    {
      if (MetadataProvider.viewColumnMappings != null)
        return;
      MetadataProvider.viewColumnMappings = MetadataProvider.ParseColumnMappings(DbOptions.CustomizedSysViewColumns);
    }

    /// <summary>
    /// Exact lookup: FindCriteriaValue with patterns turned off.
    /// </summary>
    private string GetCriteriaValue(SqlQueryStatement statement, string name, QueryParameterCollection parameters) => this.FindCriteriaValue(statement, name, parameters, false);

    /// <summary>
    /// Finds the select-list column whose alias or column name matches name through StringHelper.EqualsIgnoreCase. It then
    /// looks up the criteria under that column name and, if nothing is found and the alias differs,
    /// under the alias. With SELECT TableName AS tn, a request for TableName tries TableName, then
    /// tn. With no matching column, only name itself is tried.
    /// </summary>
    private string FindCriteriaValue(SqlQueryStatement statement, string name, QueryParameterCollection parameters, bool allowPattern)
    {
      string sqlNamedExpression = name;
      string index = name;
      using (SqlCollectionEnum<SqlColumn> enumerator = statement.GetColumns().GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          SqlColumn current = enumerator.Current;
          if (StringHelper.EqualsIgnoreCase(name, current.GetAlias()) || StringHelper.EqualsIgnoreCase(name, current.GetColumnName()))
          {
            sqlNamedExpression = current.GetColumnName();
            index = current.GetAlias();
            break;
          }
        }
      }
      string str1 = this.ResolveCriteriaValue(statement, sqlNamedExpression, parameters, allowPattern);
      string str2;
      // The second lookup runs only after the first returned null, so a value under the column
      // name always wins over one under the alias.
      if (str1 == null && !StringHelper.EqualsIgnoreCase(sqlNamedExpression, index))
        str2 = this.ResolveCriteriaValue(statement, index, parameters, allowPattern);
      else
        str2 = str1;
      return str2;
    }

    /// <summary>
    /// DataTypeMapper.c picks the criteria expression for name, with allowPattern passed through.
    /// No match gives null. When ExpressionParser.IsParameter accepts the expression, it is treated as a parameter
    /// reference and its value comes from the parameter collection; a missing parameter raises the
    /// RequestError.Create error. Otherwise the expression is evaluated, and a NULL value gives null.
    /// </summary>
    private string ResolveCriteriaValue(
      SqlQueryStatement statement,
      string name,
      QueryParameterCollection parameters,
      bool allowPattern)
    {
      SqlExpression matchedExpression = DataTypeMapper.c(statement.GetCriteria(), name, allowPattern);
      string str;
      if (matchedExpression == null)
      {
        str = (string) null;
      }
      else
      {
        if (ExpressionParser.IsParameter(matchedExpression))
        {
          QueryParameter queryParameter = DataTypeMapper.K(parameters, ((SqlValueExpression) matchedExpression).GetParameterName());
          if (queryParameter == null)
            throw RequestError.Create(400, Messages.Format("Parameter {0} was not found in the parameter collection.", ((SqlValueExpression) matchedExpression).GetParameterName()));
          str = queryParameter.GetValueAsString();
        }
        else
        {
          // Literal values are evaluated here without the parameter collection, so WHERE TableName
          // = 'Accounts' gives Accounts.
          SqlValue sqlValue = matchedExpression.Evaluate();
          str = sqlValue.GetValueType() != SqlValueType.NULL ? sqlValue.GetValueAsString((string) null) : (string) null;
        }
      }
      return str;
    }

    /// <summary>
    /// Throws a ParseException when SupportsMultipleCatalogs is on, no catalog was given, and IsNullOrEmpty
    /// holds for the connection's own catalog name.
    /// </summary>
    private void EnsureCatalog(string catalog)
    {
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleCatalogs) && catalog == null)
      {
        catalog = this.connection.GetCatalogName();
        if (StringHelper.IsNullOrEmpty(catalog))
          throw new ParseException("CoreException", "Unable to get catalog.");
      }
    }

    /// <summary>
    /// Throws a ParseException when SupportsMultipleSchemas is on, no schema was given, and IsNullOrEmpty
    /// holds for the connection's own schema name.
    /// </summary>
    private void EnsureSchema(string schema)
    {
      if (Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas) && schema == null)
      {
        schema = this.connection.GetSchemaName();
        if (StringHelper.IsNullOrEmpty(schema))
          throw new ParseException("CoreException", "Unable to get schema.");
      }
    }

    /// <summary>
    /// Starts from this node's parent, not the node itself, and climbs until it reaches a StatementNode. It
    /// returns null when no ancestor is one.
    /// </summary>
    private StatementNode FindParentNode()
    {
      IDataNode iDataNode = (IDataNode) this;
      do
      {
        iDataNode = iDataNode.GetParent();
      }
      while (iDataNode != null && !(iDataNode is StatementNode));
      return (StatementNode) iDataNode;
    }

    /// <summary>
    /// One extra output column. SourceName is the column name used in the result rows and the
    /// column list. TargetName is the key read from the metadata object's extra info.
    /// </summary>
    private sealed class ColumnMapping
    {
      public string SourceName;
      public string TargetName;

      public ColumnMapping(string sourceName, string targetName)
      {
        this.SourceName = sourceName;
        this.TargetName = targetName;
      }

      /// <summary>
      /// Compares SourceName only, through StringHelper.EqualsIgnoreCase, and ignores TargetName. Merging
      /// therefore keeps the first target for a shared column name.
      /// </summary>
      public bool MatchesName(MetadataProvider.ColumnMapping other)
      {
        if (StringHelper.EqualsIgnoreCase(this.SourceName, other.SourceName))
          return true;
        return false;
      }
    }
  }
}
