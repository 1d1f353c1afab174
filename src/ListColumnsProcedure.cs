using System;
using EvdeFen.Sql;

namespace MetadataCache
{
    class ListColumnsProcedure : ProcedureBase, IProcedure
    {
        IProcedureContext context;
        private String tableName = "";
        public string Description()
        {
            string e = "";
            return e;
        }

        public void Execute(IProcedureContext h)
        {
            this.context = h;
            x(this.context);


            this.tableName = this.context.Ja("tableName").ToLower();
            ConnectionWrapper c = (ConnectionWrapper)h.Jz("connection");

            if (!StringHelper.kI(this.tableName))
            {
                // Asked for a single table.
                L.iq("tablename", this.tableName);
            }

            try
            {
                TableInfo[] tableInformation = c.GetTables(null,null,null);
                PrepareSchema(tableInformation);
            }
            catch (Exception e)
            {
                throw new ParseException("", ExceptionHelper.r(e));
            }
        }

        private string _getCapitalCaseTableName(string name)
        {
            char[] arr = name.ToCharArray();
            char prev = '_';

            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] >= 'a' && arr[i] <= 'z' && prev == '_')
                {
                    arr[i] = (char)(arr[i] - 'a' + 'A');
                }
                prev = arr[i];
            }
            return new string(arr);
        }


        void PrepareSchema(TableInfo[] metaData)
        {
            for (int i = 0; i < metaData.Length; i++)
            {
                string tableName = metaData[i].GetTableName();
                if (tableName != null && tableName.ToLower().Equals(this.tableName))
                {
                    MetadataBuilder ad = new MetadataBuilder(this.context);
                    StringList<string> exclusions = new StringList<string>();
                    FieldSettings bodyObject = new FieldSettings();
                    exclusions.Add("/json/*");
                    ad.W(bodyObject, exclusions, true);

                    ad.G(metaData[i].GetExtraInfo("fields"));
                    StringList<FieldInfo> dataList = ad.w();

                    if (dataList.b() < 1)
                    {
                        throw new ParseException("SugarCRMError", "Failed to get metadata for [" + tableName + "]");
                    }

                    FieldEnumerator<FieldInfo> records = dataList.I();
                    try
                    {
                        while (records.MoveNext())
                        {
                            FieldInfo record = records.Current;
                            string colName = StringHelper.DD(record.BX("name"));
                            string typeName = StringHelper.DD(record.BX("datatype")).ToLower();
                            string desc = StringHelper.DD(record.BX("description"));
                            bool readOnly = StringHelper.QQ(record.BX("isReadonly"), false);
                            bool nullable = StringHelper.QQ(record.BX("isNullable"), true);
                            int colSize = StringHelper.v(record.BX("columnsize"), 255);
                            int colScale = 0;
                            int colPrec = 0;
                            string relateId = "";
                            int colType = 16;
                            bool isAggregate = false;

                            if (colName.ToLower().Equals("team_name"))
                            {
                                isAggregate = true;
                                colSize = 1000;
                            }
                            else if (colName.ToLower().Equals("email"))
                            {
                                isAggregate = true;
                                colSize = 1000;
                            }
                            else if (typeName.Equals("bool"))
                            {
                                colType = 3;
                            }
                            else if (typeName.Equals("currency"))
                            {
                                colType = 8;
                                colSize = colPrec = 18;
                                colScale = 2;
                            }
                            else if (typeName.Equals("date"))
                            {

                                colType = 5;
                            }
                            else if (typeName.StartsWith("datetime"))
                            {

                                colType = 6;
                            }
                            else if (typeName.Equals("decimal"))
                            {
                                colType = 7;
                                colSize = colPrec = 20;
                                colScale = 4;
                            }
                            else if (typeName.Equals("float"))
                            {
                                colType = 8;
                                colSize = colPrec = 18;
                                colScale = 18;
                            }
                            else if (typeName.Equals("fullname"))
                            {

                                colSize = 510;
                            }
                            else if (typeName.Equals("int") || typeName.Equals("short"))
                            {
                                colType = 11;
                            }
                            else if (typeName.Equals("text") || typeName.Equals("html") || typeName.Equals("longtext") || typeName.Equals("json") || typeName.Equals("function") ||
                                typeName.Equals("file"))
                            {

                                colSize = 65535;
                            }
                            else if (typeName.Equals("long"))
                            {

                                colType = 1;
                            }
                            else if (typeName.Equals("relate"))
                            {

                                relateId = record.BX("id_name");
                            }

                            context.FX("columnname", _getCapitalCaseTableName(colName));
                            context.FX("datatype", TypeConverter.s(colType));
                            context.FX("systemdatatype", TypeConverter.s(colType));
                            context.FX("IsKey", (colName.ToLower().Equals("id")) ? "true" : "false");
                            context.FX("IsNullable", nullable + "");
                            context.FX("ColumnSize", colSize + "");
                            context.FX("NumericScale", colScale + "");
                            context.FX("NumericPrecision", colPrec + "");
                            context.FX("IsReadOnly", readOnly + "");
                            context.FX("Description", desc);
                            context.FX("other:relatedId", relateId + "");

                            if (isAggregate)
                            {
                                context.FX("other:aggregate", "true");
                            }

                            context.Bn();
                        }
                    }
                    finally
                    {
                        if (records != null)
                        {
                            ((IDisposable)records).Dispose();
                        }
                    }
                }
            }
        }
    }
}
