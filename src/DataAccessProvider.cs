using System;
using EvdeFen.Sql;


namespace MetadataCache
{
    class DataAccessProvider
    {
        static public EntryMap<string, Type> procedureTypes = new EntryMap<string, Type>();
        static public EntryMap<string, Type> defaultProcedureTypes = null;
        static public EvdeFen.Sql.DbOptionBuilder optionBuilder = new EvdeFen.Sql.DbOptionBuilder();




        static DataAccessProvider()
        {
            optionBuilder.Config(DbOptions.NormalizationOptions, NormalizationOption.DEFAULT_NORMALIZATIONS);
            optionBuilder.Config(DbOptions.DATETIME_FORMATS, new string[] { "yyyy-MM-dd'T'HH:mm:sszzz" });
            optionBuilder.Config(DbOptions.ADOOpsTableAliasAsPrefix, false);
            optionBuilder.Config(DbOptions.INVALID_VALUE_COLUMNS, new string[] { "Date_Modified" });

            procedureTypes.w("MELMETRO.SUGARCRMADOOPS.TESTCONNECTION", typeof(TestConnectionProcedure));
            procedureTypes.w("MELMETRO.SUGARCRMADOOPS.EXECUTEOPERATION", typeof(ExecuteOperationProcedure));
            procedureTypes.w("MELMETRO.SUGARCRMADOOPS.LISTCOLUMNS", typeof(ListColumnsProcedure));
            procedureTypes.w("MELMETRO.SUGARCRMADOOPS.LISTTABLES", typeof(ListTablesProcedure));
            procedureTypes.w("MELMETRO.SUGARCRMADOOPS.LISTTABLES", typeof(ListTablesProcedure));
            procedureTypes.w("MELMETRO.SUGARCRMADOOPS.CLOSECONNECTION", typeof(CloseConnectionProcedure));
            procedureTypes.w("COREOPS.CREATESCHEMA", typeof(CreateSchemaProcedure));
        }

        static public IDataAccess CreateDataAccess(DataAccessOptions dataAccessOption)
        {
            IDataAccess connection = new SugarCrmConnectionFactory(null);
            IDataAccess cached = new CachingDataAccess((IDataConnection)connection, connection);
            if (dataAccessOption == DataAccessOptions.EnhancedQuery)
            {
                IDataAccess logged = new LoggingDataAccess(cached);
                return new ProcedureDataAccess(logged);
            }

            return new ProcedureDataAccess(cached);
        }
    }
}
