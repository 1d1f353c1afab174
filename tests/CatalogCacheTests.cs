/*
 * Builds a server cache by hand, with one database, one schema and one table, and checks that
 * lookups it cannot settle give null. Once the server, database and schema levels carry load state
 * three, both a missing name and a lookup with no names get a non-null answer instead.
 */
using EvdeFen.Sql;
using MetadataCache;
using Xunit;

public class CatalogCacheTests
{
    [Fact]
    public void ServerCacheAnswersMissingNamesOnlyAtStateThree()
    {
        var server = new ServerCache("SugarCRM", "SugarCRM");
        server.Load(new[] { "CRM" });
        SchemaNode node = server.GetOrAddDatabase("CRM").GetOrAddSchema("SugarCRM");
        node.AddTable(new TableInfo("CRM", "SugarCRM", "Accounts", "TABLE", null, null));

        Assert.Null(server.GetTables(null, null, null, 0));
        Assert.Null(server.GetTables("CRM", "SugarCRM", "Leads", 0));
        // The table lookup ignores case, so "accounts" finds "Accounts".
        Assert.Single(server.GetTables("CRM", "SugarCRM", "accounts", 0));

        server.loadState = 3;
        server.GetOrAddDatabase("CRM").loadState = 3;
        node.SetState(8, 3);
        node.SetState(8, 2);
        Assert.Equal(0, server.GetTables("CRM", "SugarCRM", "Leads", 0).b());
        Assert.Equal(1, server.GetTables(null, null, null, 0).b());
    }
}
