/*
 * Contracts of the data access chain. Each IDataAccess layer wraps the next one, reached through
 * GetNext, and a layer may also be an IDataNode so the chain can be walked upward through
 * GetParent. IResultSet is a forward cursor: Next moves to a row and GetValue reads a column
 * converted to a type code.
 */
namespace EvdeFen.Sql
{
    public interface IDataNode
    {
        IDataNode GetParent();
    }

    public interface IDataConnection
    {
        /// <summary>
        /// The top of the data access chain built on the connection.
        /// </summary>
        IDataAccess v();
        string GetConnectionProperty(string name);
    }

    public interface IResultSet
    {
        ColumnInfo[] GetMetadata();
        bool Next();
        object GetValue(int index, int type);
        void Close();
    }

    public interface IDataAccess
    {
        /// <summary>
        /// Null marks the bottom of the chain; ProxyIDataAccess.FindConnection walks it this way.
        /// </summary>
        IDataAccess GetNext();
        DbOption GetDbOption();
        int GetIsolationLevel();
        bool GetAutoCommit();
        string[] GetCatalogs();
        SchemaInfo[] GetSchemas(string catalog);
        TableInfo[] GetTables(string catalog, string schema, string tableType);
        TableInfo[] GetViews(string catalog, string schema, string tableType);
        SpInfo[] GetProcedures(string catalog, string schema, string procedureFilter);
        ColumnInfo[] GetColumns(string catalog, string schema, string tableName);
        IndexInfo[] GetIndexes(string catalog, string schema, string tableName);
        SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedureName);
        IResultSet PrepareQuery(SQLQuery query);
        IResultSet ExecuteQuery(SQLQuery query, QueryParameterCollection qic, int queryTimeout);
        void TestConnection();
        void Connect();
        void Disconnect();
        void Reset();
        void SetConnection(IDataConnection conn);
        void SetAutoCommit(bool autoCommit);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        void SetIsolationLevel(int level);
    }
}
