using EvdeFen.Sql;

namespace MetadataCache
{
    class ListTablesProcedure: ProcedureBase, IProcedure
    {
        public void Execute(IProcedureContext h)
        {
            x(h);
            StringHelper.CopyFields(h.InputItem(), L, false);
            h.Run(new ListTablesFieldProcedure(), L);
        }

        public string Description()
        {
            JsonWriter stb = new JsonWriter();
            stb.BC("<rsb:info                     desc='Lists the tables available in Sugar CRM.'>");
            stb.BC("<output name='TableName'      desc='Id of the returned entity.' />");
            stb.BC("<output name='*'              desc='Entities may be returned with many values.' />");
            stb.BC("</rsb:info>");
            return stb.ToString();
        }
    }
}
