/*
 * Runs the data access chain end to end against the local CRM server process, which the crm
 * collection shares. It covers connecting and listing modules with and without the logging layer,
 * the server's error text on a wrong password, and when metadata calls are answered from the cache
 * instead of going to the server. Cache behaviour is measured by counting the metadata requests
 * the server logged before and after a call.
 */
using System;
using System.Linq;
using EvdeFen.Sql;
using MetadataCache;
using Xunit;

[Collection("crm")]
public class ChainTests
{
    readonly CrmServerFixture crm;
    public ChainTests(CrmServerFixture crm) { this.crm = crm; }

    [Theory]
    [InlineData(DataAccessOptions.Default)]
    [InlineData(DataAccessOptions.EnhancedQuery)]
    public void ChainConnectsAndListsTheServersModules(DataAccessOptions option)
    {
        IDataAccess chain = crm.Chain(option);
        chain.Connect();
        // Lists the names sorted, so the order in which the chain returns tables does not matter.
        Assert.Equal(new[] { "Accounts", "Contacts", "Leads" }, chain.GetTables(null, null, null).Select(t => t.GetTableName()).OrderBy(n => n));
        bool logged = false;
        // Walks every link through GetNext; only the EnhancedQuery chain is expected to contain a
        // logging layer.
        for (IDataAccess link = chain; link != null; link = link.GetNext()) logged |= link is LoggingDataAccess;
        Assert.Equal(option == DataAccessOptions.EnhancedQuery, logged);
    }

    [Fact]
    public void WrongPasswordGivesTheServersError()
    {
        var e = Assert.ThrowsAny<Exception>(() => crm.Chain(password: "wrong").Connect());
        Assert.Contains("Invalid Credentials", e.Message);
    }

    [Fact]
    public void SecondMetadataCallIsAnsweredFromTheCache()
    {
        IDataAccess chain = crm.Chain();
        chain.Connect();
        Assert.Contains(chain.GetColumns(null, null, "Leads"), c => c.GetColumnName() == "status");
        // The count is taken after the first call, so it measures only the calls that follow.
        int before = crm.CountRequests("GET /rest/v10/metadata");
        Assert.Equal(3, chain.GetColumns(null, null, "Leads").Length);
        chain.GetTables(null, null, null);
        Assert.Equal(before, crm.CountRequests("GET /rest/v10/metadata"));
    }

    [Fact]
    public void CacheOptionSetToFalseSendsEachCallThrough()
    {
        // The option is global, so the finally block restores it and later tests are not affected.
        DataAccessProvider.optionBuilder.Config(DbOptions.CacheMetadataTables, false);
        try
        {
            IDataAccess chain = crm.Chain();
            chain.Connect();
            chain.GetTables(null, null, null);
            int before = crm.CountRequests("GET /rest/v10/metadata");
            chain.GetTables(null, null, null);
            Assert.Equal(before + 1, crm.CountRequests("GET /rest/v10/metadata"));
        }
        finally
        {
            DataAccessProvider.optionBuilder.Config(DbOptions.CacheMetadataTables, true);
        }
    }

    [Fact]
    public void ColumnsOfATableThatDoesNotExistAreAnError()
    {
        IDataAccess chain = crm.Chain();
        chain.Connect();
        Assert.ThrowsAny<Exception>(() => chain.GetColumns(null, null, "Nothing"));
    }

    /// <summary>
    /// Connections built with the same tag share one cache entry, as the expire test relies on, so
    /// each test uses its own tag.
    /// </summary>
    CachingDataAccess Cached(string tag, string extra = "")
    {
        var connection = new SugarCrmConnectionFactory("URL=" + crm.Url + ";User=admin;Password=secret;Tag=" + tag + extra);
        connection.Connect();
        return new CachingDataAccess(connection, connection);
    }

    /// <summary>
    /// Gives the number of metadata requests one GetTables call sent to the server: 0 means it was
    /// answered from the cache.
    /// </summary>
    int TablesRequests(IDataAccess access)
    {
        int before = crm.CountRequests("GET /rest/v10/metadata");
        access.GetTables(null, null, null);
        return crm.CountRequests("GET /rest/v10/metadata") - before;
    }

    [Fact]
    public void CacheLifetimeComesFromSchemaCacheDuration()
    {
        // With a duration of 0 the entry does not last, so the second call still reaches the
        // server.
        CachingDataAccess expiring = Cached("lifetime", ";schemacacheduration=0");
        TablesRequests(expiring);
        Assert.Equal(1, TablesRequests(expiring));
        var bad = new SugarCrmConnectionFactory("URL=" + crm.Url + ";schemacacheduration=soon");
        // An unreadable duration does not make the constructor throw; the test instead expects
        // StateCode 3 on the connection.
        new CachingDataAccess(bad, bad);
        Assert.Equal(3, bad.StateCode);
    }

    [Fact]
    public void ExpireEntryDropsTheContentsWhenTheLastUserLetsGo()
    {
        CachingDataAccess first = Cached("expire");
        TablesRequests(first);
        CachingDataAccess second = Cached("expire");
        // The second accessor still holds the entry, so its contents survive the first release.
        first.ExpireEntry();
        Assert.Equal(0, TablesRequests(second));
        second.ExpireEntry();
        Assert.Equal(1, TablesRequests(second));
    }

    [Fact]
    public void RefreshKeyMovesTheEntryToTheNewKey()
    {
        CachingDataAccess access = Cached("refresh");
        TablesRequests(access);
        var connection = new SugarCrmConnectionFactory("URL=" + crm.Url + ";User=admin;Password=secret;Tag=refresh");
        connection.SetConnectionProperty("Retries", 3);
        access.SetConnection(connection);
        // After RefreshKey the accessor keeps its contents, but a fresh connection under the old
        // key finds nothing and goes to the server.
        access.RefreshKey();
        Assert.Equal(0, TablesRequests(access));
        Assert.Equal(1, TablesRequests(Cached("refresh")));
    }
}
