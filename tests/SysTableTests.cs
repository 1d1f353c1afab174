/*
 * Queries the connector's sys_ metadata tables through a connected chain and checks the names,
 * values, order and errors that come back for the fixture's three modules, Accounts, Contacts and
 * Leads. Query passes the SQL and optional parameters to the fixture's static helper and gets each
 * row back as an array of strings. Column keeps only the first value of each row. The filter tests
 * show that a WHERE on these tables can use LIKE patterns, matching without regard to case,
 * boolean columns and bound parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;
using MetadataCache;
using Xunit;

[Collection("crm")]
public class SysTableTests
{
    readonly CrmServerFixture crm;
    readonly IDataAccess chain;

    public SysTableTests(CrmServerFixture crm)
    {
        this.crm = crm;
        chain = crm.Connected();
    }

    List<string[]> Query(string sql, QueryParameterCollection parameters = null) { return CrmServerFixture.Query(chain, sql, parameters); }

    string[] Column(string sql) { return Query(sql).Select(r => r[0]).ToArray(); }

    [Fact]
    public void CatalogSchemaAndTableListsComeFromTheServer()
    {
        Assert.Equal(new[] { "CRM" }, Column("SELECT CatalogName FROM sys_catalogs"));
        Assert.Equal(new[] { "SugarCRM" }, Column("SELECT SchemaName FROM sys_schemas"));
        // The order of the table list is not asserted, so the names are sorted before comparing.
        Assert.Equal(new[] { "Accounts", "Contacts", "Leads" }, Column("SELECT TableName FROM sys_tables").OrderBy(n => n));
        Assert.Equal(new[] { "Accounts" }, Column("SELECT TableName FROM sys_tables WHERE TableName LIKE 'Acc%'"));
        Assert.Equal(new[] { "Leads" }, Column("SELECT TableName FROM sys_tablesviews WHERE TableName = 'Leads'"));
        // The server exposes no views, so sys_views is empty, while sys_tablesviews still lists
        // the tables.
        Assert.Empty(Query("SELECT * FROM sys_views"));
    }

    [Fact]
    public void ColumnFiltersPickModeAndNames()
    {
        // Columns come back in this order: id, last_name, status.
        Assert.Equal(new[] { "id", "last_name", "status" }, Column("SELECT ColumnName FROM sys_tablecolumns WHERE TableName = 'Leads'"));
        Assert.Equal(new[] { "first_name", "last_name" }, Column("SELECT ColumnName FROM sys_tablecolumns WHERE TableName = 'Contacts' AND ColumnName LIKE '%_name'"));
        // 'BirthDate' matches without regard to case, and the stored spelling, birthdate, is
        // returned.
        Assert.Equal(new[] { "birthdate" }, Column("SELECT ColumnName FROM sys_tablecolumns WHERE TableName = 'Contacts' AND ColumnName = 'BirthDate'"));
        var key = Query("SELECT ColumnName, IsKey FROM sys_tablecolumns WHERE TableName = 'Accounts' AND IsKey = true").Single();
        Assert.Equal(new[] { "id", "true" }, key);
        // Table columns also appear in sys_viewcolumns.
        Assert.Equal(new[] { "parent_id" }, Column("SELECT ColumnName FROM sys_viewcolumns WHERE TableName = 'Accounts' AND ColumnName LIKE 'parent_i%'"));
        Assert.Empty(Query("SELECT * FROM sys_tablecolumns WHERE IsPseudoColumn = true"));
    }

    [Fact]
    public void KeyColumnsGiveKeysAndReferences()
    {
        var rows = Query("SELECT TableName, ColumnName, IsKey, IsForeignKey FROM sys_keycolumns WHERE TableName = 'Accounts'");
        // The expected strings keep their exact case, with "True" in the key row and "false" and
        // "true" in the others.
        Assert.Equal(new[] { "Accounts|id|True|false", "Accounts|parent_id|false|true" }, rows.Select(r => string.Join("|", r)));
        var fk = Query("SELECT ColumnName, ForeignKeyName, PrimaryKeyName, ReferencedTableName, ReferencedColumnName FROM sys_keycolumns WHERE IsForeignKey = true").Single();
        // The names follow the shown form: FK_<table>_<column>_REF_<table>_<column> and
        // PK_<table>_<column>. Across all tables this is the only foreign key.
        Assert.Equal(new[] { "parent_id", "FK_Accounts_parent_id_REF_Accounts_id", "PK_Accounts_id", "Accounts", "id" }, fk);
    }

    [Fact]
    public void ProceduresParametersAndIndexesAreListed()
    {
        string[] procedures = Column("SELECT ProcedureName FROM sys_procedures");
        foreach (string name in new[] { "TestConnection", "ExecuteOperation", "ListColumns", "ListTables", "CloseConnection", "CreateSchema" })
            Assert.Contains(name, procedures);
        // Procedure names match without regard to case, and the canonical spelling is returned.
        Assert.Equal(new[] { "ListTables" }, Column("SELECT ProcedureName FROM sys_procedures WHERE ProcedureName = 'listtables'"));
        Assert.All(Column("SELECT ProcedureName FROM sys_procedureparameters WHERE ProcedureName = 'CreateSchema'"), n => Assert.Equal("CreateSchema", n));
        // Parameters are listed in declaration order, TableName and then FileName.
        Assert.Equal(new[] { "TableName", "FileName" }, Column("SELECT ColumnName FROM sys_procedureparameters WHERE ProcedureName = 'CreateSchema'"));
        Assert.Equal(new[] { "Contacts|PK_Contacts|id|True" }, Query("SELECT TableName, IndexName, ColumnName, IsPrimary FROM sys_indexes WHERE TableName = 'Contacts'").Select(r => string.Join("|", r)));
    }

    [Fact]
    public void ConnectionSqlInfoOptionsAndInformationRows()
    {
        var url = Query("SELECT Name, Value FROM sys_connection_props WHERE Name = 'URL'").Single();
        Assert.Equal(crm.Url, url[1]);
        Assert.Equal(new[] { "COUNT", "YES" }, Query("SELECT * FROM sys_sqlinfo WHERE NAME = 'COUNT'").Single());
        // The underscores in the LIKE pattern are wildcards too, yet exactly one row is expected
        // to match.
        Assert.Equal("[", Query("SELECT VALUE FROM sys_sqlinfo WHERE NAME LIKE 'IDENTIFIER_QUOTE_OPEN%'").Single()[0]);
        Assert.Contains(Query("SELECT Name, Value FROM sys_options"), r => r[0] == "INVALID_VALUE_COLUMNS" && r[1] == "Date_Modified");
        Assert.Equal("SugarCRM", Query("SELECT Datasource FROM sys_information").Single()[0]);
    }

    [Fact]
    public void QueryStatsRecordQueriesAndSyncStatusIsEmpty()
    {
        Query("SELECT TableName FROM sys_tables");
        // The query issued just before is recorded with its exact SQL text.
        Assert.Contains(Query("SELECT Sql, IsRunning FROM sys_querystats"), r => r[0] == "SELECT TableName FROM sys_tables");
        Assert.Empty(Query("SELECT * FROM sys_syncstatus"));
        Assert.Empty(Query("SELECT * FROM sys_identity"));
    }

    [Fact]
    public void ParametersFeedTheFilters()
    {
        var parameters = new QueryParameterCollection();
        parameters.Add("@name", "Contacts");
        // The @name value is bound into the filter in the same way as a literal.
        Assert.Equal(new[] { "Contacts" }, Query("SELECT TableName FROM sys_tables WHERE TableName = @name", parameters).Select(r => r[0]));
    }

    [Fact]
    public void WhereThatCannotHoldGivesColumnsWithoutRows()
    {
        // When a constant part rules out every row, the result still has its 5 metadata columns
        // but no rows. In the OR form below, the condition on TableName decides the result
        // instead.
        IResultSet result = chain.ExecuteQuery(new SQLQuery("SELECT * FROM sys_tables WHERE 1 = 0 AND TableName = 'Leads'"), new QueryParameterCollection(), 0);
        Assert.Equal(5, result.GetMetadata().Length);
        Assert.Empty(CrmServerFixture.Rows(result));
        Assert.Single(Query("SELECT * FROM sys_tables WHERE 1 = 0 OR TableName = 'Leads'"));
    }

    [Fact]
    public void OnlySelectOnExistingSystemTables()
    {
        // System tables accept only SELECT, and unknown table or column names are quoted in square
        // brackets in the error message.
        Assert.Contains("Only SELECT queries", Assert.ThrowsAny<Exception>(() => Query("UPDATE sys_tables SET TableName = 'x'")).Message);
        Assert.Equal("The table [sys_nothing] does not exist.", Assert.ThrowsAny<Exception>(() => Query("SELECT * FROM sys_nothing")).Message);
        Assert.Contains("[Nope]", Assert.ThrowsAny<Exception>(() => Query("SELECT Nope FROM sys_tables")).Message);
    }
}
