/*
 * Runs SQL through data-access chains built by the shared CrmServerFixture and checks the rows
 * returned, the requests the fixture counted, and the error messages raised. Each test gets a
 * chain from crm.Connected or crm.Chain and reads results with the fixture's static Query helper,
 * which the using static directive brings in. The test class shares its fixture with the other
 * classes in the "crm" collection, so request counts are compared as a difference from a count
 * taken just before the call. The last two tests use IteratorSlots and KeyValueComparer directly,
 * with no server.
 */
using System;
using static CrmServerFixture;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;
using MetadataCache;
using Xunit;

[Collection("crm")]
public class ModuleQueryTests
{
    readonly CrmServerFixture crm;

    public ModuleQueryTests(CrmServerFixture crm) { this.crm = crm; }

    [Fact]
    public void WhereBecomesTheServersFilter()
    {
        // Both conditions have a server filter operator (LIKE with a trailing % becomes $starts
        // and = becomes $equals), so the whole WHERE can be sent as the filter.
        var rows = Query(crm.Connected(), "SELECT Id, Name FROM Accounts WHERE Name LIKE 'A%' AND Industry = 'Energy'");
        Assert.Equal(new[] { "Alpha Energy", "Aurora Power" }, rows.Select(r => r[1]));
    }

    [Fact]
    public void ConditionsTheFilterLeavesOutApplyToTheRows()
    {
        // Alone, <> produces no server filter, so that condition has to be checked against the
        // rows that come back, while the LIKE half can still narrow the request.
        Assert.Equal(new[] { "Alpha Energy", "Apex Solutions", "Atlas Holdings", "Aurora Power" }, Query(crm.Connected(), "SELECT name FROM Accounts WHERE name <> 'Acme Corp' AND name LIKE 'A%'").Select(r => r[0]));
        Assert.Equal(new[] { "Peter" }, Query(crm.Connected(), "SELECT first_name FROM Contacts WHERE birthdate = '1990-01-25'").Select(r => r[0]));
        // The date literal in month/day/year form is compared as a date with the stored
        // birthdates, not as text.
        Assert.Equal(new[] { "John", "Mary" }, Query(crm.Connected(), "SELECT first_name FROM Contacts WHERE birthdate < '1/1/1985'").Select(r => r[0]));
        // LIKE on a date column matches against the year-month-day text, so '%-25' picks out
        // birthdays on the 25th.
        Assert.Equal(new[] { "Peter" }, Query(crm.Connected(), "SELECT first_name FROM Contacts WHERE birthdate LIKE '%-25'").Select(r => r[0]));
        // A chain from crm.Chain is not connected yet, so Connect is called before the first
        // query.
        IDataAccess enhanced = crm.Chain(DataAccessOptions.EnhancedQuery);
        enhanced.Connect();
        // Comparing one column with another works only with EnhancedQuery; the last assertion
        // shows the plain chain rejecting it with a "Complex filters" message.
        Assert.Equal(new[] { "Zephyr Textiles" }, Query(enhanced, "SELECT name FROM Accounts WHERE name = industry OR name LIKE 'Z%'").Select(r => r[0]));
        Assert.Equal(new[] { "John", "Mary", "Omar" }, Query(enhanced, "SELECT first_name FROM Contacts WHERE birthdate NOT LIKE '%-25'").Select(r => r[0]));
        Assert.Contains("Complex filters", Assert.ThrowsAny<Exception>(() => Query(crm.Connected(), "SELECT name FROM Accounts WHERE name = industry")).Message);
    }

    [Fact]
    public void PagedAndStreamedReadsReturnEveryRowInOrder()
    {
        string[] direct = Query(crm.Connected(), "SELECT name FROM Accounts ORDER BY name").Select(r => r[0]).ToArray();
        // These 25 names in server order are the baseline that the paged and streamed reads must
        // reproduce.
        Assert.Equal(25, direct.Length);
        int before = crm.CountRequests("POST /rest/v10/Accounts/filter");
        Assert.Equal(direct, Query(crm.Connected("PageSize", "4"), "SELECT name FROM Accounts ORDER BY name").Select(r => r[0]));
        // With a page size of 4, the 25 rows need at least 7 filter requests, because 6 pages hold
        // only 24 rows.
        Assert.True(crm.CountRequests("POST /rest/v10/Accounts/filter") - before >= 7);
        Assert.Equal(direct, Query(crm.Connected("PageSize", "4", "StreamResults", "true"), "SELECT name FROM Accounts ORDER BY name").Select(r => r[0]));
        // LIMIT 2 OFFSET 3 must give the 4th and 5th names of the unpaged list.
        Assert.Equal(direct.Skip(3).Take(2), Query(crm.Connected(), "SELECT name FROM Accounts ORDER BY name LIMIT 2 OFFSET 3").Select(r => r[0]));
    }

    [Fact]
    public void PagedReadReturnsItsPermitAfterTheResults()
    {
        IDataAccess chain = crm.Connected("PageSize", "10", "MaxThreads", "1");
        var query = new SQLQuery("SELECT name FROM Accounts");
        // With MaxThreads 1, the second pass of the loop reads all 25 rows (three pages of 10)
        // again on the same chain, which shows the first read released its permit once its rows
        // were consumed.
        for (int i = 0; i < 2; i++) Assert.Equal(25, CrmServerFixture.Rows(chain.ExecuteQuery(query, new QueryParameterCollection(), 0)).Count);
    }

    [Fact]
    public void InsertUpdateDeleteAndTheDeletedRead()
    {
        IDataAccess chain = crm.Connected();
        // INSERT returns one row whose first value is the new record's id.
        string id = Query(chain, "INSERT INTO Leads (last_name, status) VALUES ('Zed', 'New')").Single()[0];
        Assert.Equal("New", Query(chain, "SELECT status FROM Leads WHERE last_name = 'Zed'").Single()[0]);
        Query(chain, "UPDATE Leads SET status = 'Dead' WHERE Id = '" + id + "'");
        Assert.Equal("Dead", Query(chain, "SELECT status FROM Leads WHERE Id = '" + id + "'").Single()[0]);
        Query(chain, "DELETE FROM Leads WHERE Id = '" + id + "'");
        Assert.Empty(Query(chain, "SELECT id FROM Leads WHERE last_name = 'Zed'"));
        // A deleted record can still be read from the Leads_Deleted table under its original id.
        Assert.Equal(id, Query(chain, "SELECT id FROM Leads_Deleted WHERE last_name = 'Zed'").Single()[0]);
        Assert.ThrowsAny<Exception>(() => Query(chain, "UPDATE Leads SET status = 'x' WHERE Id = 'no-such-id'"));
    }

    [Fact]
    public void UnknownColumnsAndTablesAreErrors()
    {
        IDataAccess chain = crm.Connected();
        // The message quotes the unknown column name, here 'Nope'.
        Assert.Contains("'Nope'", Assert.ThrowsAny<Exception>(() => Query(chain, "SELECT Nope FROM Leads")).Message);
        Assert.ThrowsAny<Exception>(() => Query(chain, "SELECT * FROM Nowhere"));
        // An unknown column used only inside the WHERE clause is also reported by name.
        Assert.Contains("nope", Assert.ThrowsAny<Exception>(() => Query(chain, "SELECT first_name FROM Contacts WHERE nope IN ('x')")).Message);
    }

    [Fact]
    public void IteratorSlotsHandOutTheLowestFreeIndex()
    {
        var slots = new IteratorSlots();
        // Slots are handed out in order: 0, 1, 2.
        Assert.Equal(new[] { 0, 1, 2 }, new[] { slots.Acquire(), slots.Acquire(), slots.Acquire() });
        slots.Release(1);
        Assert.Equal(1, slots.Acquire());
        // After slot 1 has been released and taken again, the next free index is 3.
        Assert.Equal(3, slots.Acquire());
        slots.Reset();
        // Reset frees every slot, so releasing 0 again throws ParseException, and the next Acquire
        // starts over at 0.
        Assert.Throws<ParseException>(() => slots.Release(0));
        Assert.Equal(0, slots.Acquire());
    }

    [Fact]
    public void KeyValueComparerOrdersByRank()
    {
        // Keys are ordered by the numbers stored for them: b (1) comes before a (2), and a and c
        // (both 2) compare equal. Comparing with a key that has no entry throws.
        var comparer = new KeyValueComparer(new Hashtable { { "a", 2 }, { "b", 1 }, { "c", 2 } });
        Assert.True(comparer.Compare("b", "a") < 0);
        Assert.True(comparer.Compare("a", "b") > 0);
        Assert.Equal(0, comparer.Compare("a", "c"));
        Assert.ThrowsAny<Exception>(() => comparer.Compare("a", "z"));
    }
}
