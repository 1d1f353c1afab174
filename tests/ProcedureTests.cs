/*
 * Runs the connector's stored procedures with EXEC statements on a connected chain and checks the
 * rows, column metadata, login counts and error texts they produce. Exec runs one statement with
 * an empty parameter collection and a 0 argument. ByName keys each result row by its first value,
 * so a test can look up the row for a field by name. xUnit builds a new instance for each test, so
 * each test gets its own chain from the shared fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;
using MetadataCache;
using Xunit;

[Collection("crm")]
public class ProcedureTests
{
    readonly CrmServerFixture crm;
    readonly IDataAccess chain;

    public ProcedureTests(CrmServerFixture crm)
    {
        this.crm = crm;
        chain = crm.Connected();
    }

    IResultSet Exec(IDataAccess access, string sql) { return access.ExecuteQuery(new SQLQuery(sql), new QueryParameterCollection(), 0); }

    Dictionary<string, string[]> ByName(IResultSet result)
    {
        // ToDictionary throws if two rows share the same first value, so this only fits results
        // with unique names.
        return CrmServerFixture.Rows(result).ToDictionary(r => r[0], r => r);
    }

    [Fact]
    public void TestConnectionSucceedsAndFailsWithTheServersError()
    {
        // A successful TestConnection returns no rows at all.
        Assert.Empty(CrmServerFixture.Rows(Exec(chain, "EXEC TestConnection")));
        IDataAccess wrong = crm.Chain(password: "wrong");
        // The chain from crm.Chain with a bad password is used without Connect, and the server's
        // own "Invalid Credentials" text reaches the caller.
        Assert.Contains("Invalid Credentials", Assert.ThrowsAny<Exception>(() => Exec(wrong, "EXEC TestConnection")).Message);
    }

    [Fact]
    public void ListTablesListsTheModules()
    {
        Assert.Equal(new[] { "Accounts", "Contacts", "Leads" }, CrmServerFixture.Rows(Exec(chain, "EXEC ListTables")).Select(r => r[0]).OrderBy(n => n));
    }

    [Fact]
    public void ListColumnsMapsEachFieldType()
    {
        IResultSet result = Exec(chain, "EXEC ListColumns @TableName = 'Accounts'");
        // The first eight metadata columns come in this fixed order, and the indexes used below
        // refer to it.
        Assert.Equal(new[] { "columnname", "datatype", "systemdatatype", "IsKey", "IsNullable", "ColumnSize", "NumericScale", "NumericPrecision" },
            result.GetMetadata().Take(8).Select(c => c.GetColumnName()));
        var rows = ByName(result);
        Assert.Equal(new[] { "Id", "string", "string", "true", "False", "36", "0", "0" }, rows["Id"].Take(8));
        // Indexes 1, 5, 6 and 7 are datatype, ColumnSize, NumericScale and NumericPrecision, so a
        // double field is reported as size 18, scale 2, precision 18.
        Assert.Equal(new[] { "double", "18", "2", "18" }, new[] { rows["Annual_Revenue"][1], rows["Annual_Revenue"][5], rows["Annual_Revenue"][6], rows["Annual_Revenue"][7] });
        Assert.Equal("int", rows["Employees"][1]);
        Assert.Equal("datetime", rows["Date_Entered"][1]);
        Assert.Equal("boolean", rows["Is_Customer"][1]);
        Assert.Equal("65535", rows["Description"][5]);
        Assert.Equal(new[] { "1000", "true" }, new[] { rows["Email"][5], rows["Email"].Last() });
        Assert.Equal("1000", rows["Team_Name"][5]);
        Assert.Contains("parent_id", rows["Parent_Name"]);
        // The table name is matched without regard to case: 'contacts' still resolves.
        Assert.Equal("date", ByName(Exec(chain, "EXEC ListColumns @TableName = 'contacts'"))["Birthdate"][1]);
    }

    [Fact]
    public void ListColumnsOnAnUnknownTableGivesNoRows()
    {
        // An unknown table gives an empty result here, while CreateSchema further down throws for
        // the same name.
        Assert.Empty(CrmServerFixture.Rows(Exec(chain, "EXEC ListColumns @TableName = 'Nothing'")));
    }

    [Fact]
    public void ExecuteOperationReadsTheModule()
    {
        var rows = CrmServerFixture.Rows(Exec(chain, "EXEC ExecuteOperation @table = 'Leads'"));
        Assert.Equal(3, rows.Count(r => r.Length > 0 && r[0].StartsWith("l000000")));
    }

    [Fact]
    public void CloseConnectionEndsTheSession()
    {
        int logins = crm.CountRequests("POST /rest/v10/oauth2/token");
        // CloseConnection returns a single "true" row. The next call then has to log in again, and
        // the higher token request count shows it did.
        Assert.Equal("true", CrmServerFixture.Rows(Exec(chain, "EXEC CloseConnection")).Single()[0]);
        Exec(chain, "EXEC ListTables");
        Assert.True(crm.CountRequests("POST /rest/v10/oauth2/token") > logins);
    }

    [Fact]
    public void CreateSchemaStoresTheTablesSchema()
    {
        // The lowercase name comes back in its canonical form, with the file name built from it.
        // The 3 matches the three Leads columns listed in the sys_tablecolumns test.
        Assert.Equal(new[] { "Leads", "Leads.json", "3" }, CrmServerFixture.Rows(Exec(chain, "EXEC CreateSchema @TableName = 'leads'")).Single());
        Assert.Contains("[Nothing]", Assert.ThrowsAny<Exception>(() => Exec(chain, "EXEC CreateSchema @TableName = 'Nothing'")).Message);
    }
}
