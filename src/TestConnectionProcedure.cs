using System;
using EvdeFen.Sql;

namespace MetadataCache
{
    class TestConnectionProcedure : ProcedureBase, IProcedure
    {
        IProcedureContext context;
        public string Description()
        {
            string e = "";
            return e;
        }

        public void Execute(IProcedureContext h)
        {
            this.context = h;
            x(this.context);

            ConnectionWrapper c = (ConnectionWrapper)h.GetValue("connection");

            try
            {
                c.GetTables(null, null, null);
            }
            catch (Exception e)
            {
                throw new ParseException("", ExceptionHelper.r(e));
            }


        }
    }
}
