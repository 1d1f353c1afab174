/*
 * Runs a command-line client. The first three arguments give the server URL, user and password.
 * Leading '--' options pick the query mode, turn off metadata caching or add connection
 * properties, and each later argument runs as one command. Main builds the chain from the provider
 * and walks GetNext to its last link, which it casts to ConnectionWrapper and gives the connection
 * properties. It then calls Connect on the first link, and Run sends each command there too, so
 * listings and queries pass through every layer before Print writes rows as ' | '-separated text.
 */
using System;
using EvdeFen.Sql;
using MetadataCache;

static class Program
{
    static int Main(string[] args)
    {
        // Four arguments are the least accepted: the three connection values plus one more, which
        // may still be an option, in which case no command runs and Main returns 0.
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: Example URL USER PASSWORD [--enhanced] [--nocache] [--set NAME=VALUE]... COMMAND...");
            Console.Error.WriteLine("  COMMAND: an SQL statement, \"tables\", \"columns TABLE\" or \"dialects SELECT...\"");
            return 2;
        }
        int next = 3;
        System.Collections.Generic.List<string> settings = new System.Collections.Generic.List<string>();
        DataAccessOptions option = DataAccessOptions.Default;
        // Options are read only while arguments start with '--'; the first other argument begins
        // the commands, and an unrecognized '--' option is passed over silently.
        for (; next < args.Length && args[next].StartsWith("--"); next++)
        {
            if (args[next] == "--enhanced") option = DataAccessOptions.EnhancedQuery;
            // This writes the provider's shared option builder before CreateDataAccess is called
            // below.
            if (args[next] == "--nocache") DataAccessProvider.optionBuilder.Config(DbOptions.CacheMetadataTables, false);
            // --set takes the following argument as its NAME=VALUE pair, and the pre-increment
            // makes the loop skip that argument.
            if (args[next] == "--set") settings.Add(args[++next]);
        }
        IDataAccess chain = DataAccessProvider.CreateDataAccess(option);
        IDataAccess bottom = chain;
        while (bottom.GetNext() != null) bottom = bottom.GetNext();
        ConnectionWrapper connection = (ConnectionWrapper)bottom;
        connection.SetConnectionProperty("URL", args[0]);
        connection.SetConnectionProperty("User", args[1]);
        connection.SetConnectionProperty("Password", args[2]);
        // The split is at the first '=': "Timeout=30" sets Timeout to 30, and "A=b=c" sets A to
        // "b=c".
        foreach (string setting in settings) connection.SetConnectionProperty(setting.Substring(0, setting.IndexOf('=')), setting.Substring(setting.IndexOf('=') + 1));
        try
        {
            chain.Connect();
            // A failing command ends the run: the catch reports its message and returns 1 without
            // running the remaining commands.
            for (; next < args.Length; next++) Run(chain, args[next]);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    static void Run(IDataAccess chain, string command)
    {
        Console.WriteLine("> " + command);
        if (command == "tables")
        {
            foreach (TableInfo table in chain.GetTables(null, null, null)) Console.WriteLine(table.GetTableName());
        }
        else if (command.StartsWith("columns "))
        {
            // Substring(8) drops the 8-character prefix "columns ", so "columns Orders" lists the
            // columns of Orders with catalog and schema left null.
            foreach (ColumnInfo column in chain.GetColumns(null, null, command.Substring(8)))
                Console.WriteLine(column.GetColumnName() + " " + column.GetDataTypeName());
        }
        else if (command.StartsWith("dialects "))
        {
            // The statement is parsed once, and that same parse is rendered by each of the three
            // builders.
            SqlParser query = new SQLQuery(command.Substring(9)).GetQuery();
            Console.WriteLine("SQLite: " + new SqliteSqlBuilder().Build(query));
            Console.WriteLine("MySQL:  " + new MySqlSqlBuilder().Build(query));
            Console.WriteLine("Oracle: " + new OracleSqlBuilder().Build(query));
        }
        else
        {
            // Any other text is executed as SQL with an empty parameter collection and a timeout
            // argument of 0.
            Print(chain.ExecuteQuery(new SQLQuery(command), new QueryParameterCollection(), 0));
        }
    }

    static void Print(IResultSet result)
    {
        // A null result prints nothing, not even a header line.
        if (result == null) return;
        ColumnInfo[] columns = result.GetMetadata();
        string[] names = new string[columns.Length];
        for (int i = 0; i < columns.Length; i++) names[i] = columns[i].GetColumnName();
        Console.WriteLine(string.Join(" | ", names));
        while (result.Next())
        {
            string[] values = new string[columns.Length];
            // Convert.ToString turns a null value into an empty string, so an empty cell shows
            // between the separators.
            for (int i = 0; i < columns.Length; i++) values[i] = Convert.ToString(result.GetValue(i, 16));
            Console.WriteLine(string.Join(" | ", values));
        }
        // The result is closed only after every row has been read.
        result.Close();
    }
}
