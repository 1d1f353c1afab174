/*
 * Checks parsing and translation without a server. Dialect builders re-emit a parsed statement in
 * their own syntax, and SugarCrmJsonBuilder turns a WHERE clause into JSON filter text. The tests
 * also fix the form of parse errors, the rules of the string helpers, and how conditions made only
 * of constants evaluate. Filter parses a SELECT on Accounts with the given WHERE clause and builds
 * the filter from the four column descriptions in accountColumns.
 */
using System.Linq;
using EvdeFen.Sql;
using MetadataCache;
using Xunit;

public class SqlRulesTests
{
    static readonly ColumnInfo[] accountColumns =
    {
        new ColumnInfo("CRM", "SugarCRM", "Accounts", "name", 16, "string", 150, 0, 0, false, false, false, null),
        new ColumnInfo("CRM", "SugarCRM", "Accounts", "employees", 11, "int", 255, 0, 0, true, false, false, null),
        new ColumnInfo("CRM", "SugarCRM", "Accounts", "industry", 16, "string", 100, 0, 0, true, false, false, null),
        new ColumnInfo("CRM", "SugarCRM", "Accounts", "founded", 5, "date", 10, 0, 0, true, false, false, null),
    };

    static string Filter(string where)
    {
        return new SugarCrmJsonBuilder(new TableMetadata(accountColumns), null).BuildFilter(new SQLQuery("SELECT * FROM Accounts WHERE " + where).GetQuery(), false);
    }

    [Fact]
    public void DialectBuildersRebuildTheStatementInTheirOwnSyntax()
    {
        SqlParser query = new SQLQuery("SELECT Id, Name FROM Accounts WHERE Name LIKE 'A%' AND Employees > 10 ORDER BY Name DESC LIMIT 5 OFFSET 2").GetQuery();
        // Literals become numbered parameters (@p1, @p2), and identifiers are quoted in double
        // quotes for SQLite.
        Assert.Equal("SELECT \"Id\", \"Name\" FROM \"Accounts\" WHERE \"Name\" LIKE @p1 AND \"Employees\" > @p2 ORDER BY \"Name\" DESC LIMIT 5 OFFSET 2", new SqliteSqlBuilder().Build(query));
        // MySQL writes LIMIT 5 OFFSET 2 as LIMIT offset, count, so it becomes LIMIT 2, 5.
        Assert.Equal("SELECT `Id`, `Name` FROM `Accounts` WHERE `Name` LIKE @p1 AND `Employees` > @p2 ORDER BY `Name` DESC LIMIT 2, 5", new MySqlSqlBuilder().Build(query));
        // Oracle uppercases identifiers without quoting them, uses :p parameters, and pages with
        // OFFSET 2 ROWS FETCH NEXT 5 ROWS ONLY.
        Assert.Equal("SELECT ID, NAME FROM ACCOUNTS WHERE NAME LIKE :p1 AND EMPLOYEES > :p2 ORDER BY NAME DESC OFFSET 2 ROWS FETCH NEXT 5 ROWS ONLY", new OracleSqlBuilder().Build(query));
        Assert.Equal(SqlBuilder.MYSQL_DIALECT, new MySqlSqlBuilder().Clone().GetDialect());
    }

    [Fact]
    public void AndGoesToAndOrToOr()
    {
        // In both cases the output lists industry before name, which is not the order in the WHERE
        // clause, so the expected text depends on that order.
        Assert.Equal("\"filter\":[{\"$and\":[{\"industry\":{\"$equals\":\"Energy\"}},{\"name\":{\"$starts\":\"A\"}}]}]", Filter("name LIKE 'A%' AND industry = 'Energy'"));
        Assert.Equal("\"filter\":[{\"$or\":[{\"industry\":{\"$equals\":\"Energy\"}},{\"name\":{\"$equals\":\"Acme\"}}]}]", Filter("name = 'Acme' OR industry = 'Energy'"));
        // A condition with no filter operator gives an empty string, not an empty filter object.
        Assert.Equal("", Filter("name <> 'Acme'"));
    }

    /// <summary>
    /// LIKE maps by wildcard position (both ends $contains, leading % $ends, none $equals);
    /// comparison values are written as JSON strings; null tests carry an empty value; a literal on
    /// the left is swapped to the right; a date column's '1/25/2020' is rewritten as 2020-01-25.
    /// </summary>
    [Theory]
    [InlineData("name LIKE '%a%'", "\"name\":{\"$contains\":\"a\"}")]
    [InlineData("name LIKE '%a'", "\"name\":{\"$ends\":\"a\"}")]
    [InlineData("name LIKE 'a'", "\"name\":{\"$equals\":\"a\"}")]
    [InlineData("employees > 5", "\"employees\":{\"$gt\":\"5\"}")]
    [InlineData("employees >= 5", "\"employees\":{\"$gte\":\"5\"}")]
    [InlineData("employees < 5", "\"employees\":{\"$lt\":\"5\"}")]
    [InlineData("employees <= 5", "\"employees\":{\"$lte\":\"5\"}")]
    [InlineData("industry IS NULL", "\"industry\":{\"$is_null\":\"\"}")]
    [InlineData("industry IS NOT NULL", "\"industry\":{\"$not_null\":\"\"}")]
    [InlineData("industry IN ('Energy', 'Retail')", "\"industry\":{\"$in\":[\"Energy\",\"Retail\"]}")]
    [InlineData("'Acme' = name", "\"name\":{\"$equals\":\"Acme\"}")]
    [InlineData("founded > '1/25/2020'", "\"founded\":{\"$gt\":\"2020-01-25\"}")]
    public void EachOperatorMapsToItsFilter(string where, string expected)
    {
        Assert.Contains(expected, Filter(where));
    }

    [Fact]
    public void MalformedStatementNamesThePlace()
    {
        var e = Assert.Throws<ParseException>(() => new SQLQuery("SELECT name FROM Accounts WHERE = 1").GetQuery());
        // The position is the zero-based offset of the stray '=': the text before it, "SELECT name
        // FROM Accounts WHERE ", is 32 characters long.
        Assert.Contains("position 32", e.Message);
    }

    [Fact]
    public void HelperRulesForPatternsBooleansAndNames()
    {
        var exact = new JsonWriter();
        Assert.False(StringHelper.IsPattern("Accounts", exact));
        // When the name is not a pattern, it is written to the writer as it stands.
        Assert.Equal("Accounts", exact.ToString());
        Assert.True(StringHelper.IsPattern("Acc%", exact));
        // An underscore counts as a wildcard, so "sys_tables" is a pattern, and so is null.
        Assert.True(StringHelper.IsPattern("sys_tables", null));
        Assert.True(StringHelper.IsPattern(null, null));
        Assert.True(StringHelper.ParseBoolean("YES", false));
        Assert.False(StringHelper.ParseBoolean("0", true));
        // Text that is not recognised as true or false returns the default that was passed in.
        Assert.True(StringHelper.ParseBoolean("maybe", true));
        Assert.True(StringHelper.EqualsIgnoreCase("SYS_Tables", "sys_tables"));
        Assert.Equal(7, StringHelper.v(null, 7));
        Assert.Throws<ParseException>(() => StringHelper.v("seven", 7));
    }

    [Fact]
    public void ConditionOutsideARowIsFalseOnlyWhenNoRowCanMatch()
    {
        SqlConditionNode Where(string w) { return new SQLQuery("SELECT * FROM t WHERE " + w).GetQuery().GetSelect().GetCriteria(); }
        // Without a row, a condition is false only when its constant parts rule out every row: 1 =
        // 0 AND a = 1 is false, but OR with a column test, or a column test alone, gives true.
        Assert.Equal(false, Where("1 = 0 AND a = 1").Evaluate());
        Assert.Equal(true, Where("1 = 0 OR a = 1").Evaluate());
        Assert.Equal(true, Where("a = 1").Evaluate());
        Assert.Equal(false, Where("1 = 0 OR 2 < 1").Evaluate());
    }
}
