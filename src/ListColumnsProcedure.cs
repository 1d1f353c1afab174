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


            this.tableName = this.context.GetText("tableName").ToLower();
            ConnectionWrapper c = (ConnectionWrapper)h.GetValue("connection");

            if (!StringHelper.IsNullOrEmpty(this.tableName))
            {
                // Asked for a single table.
                L.Set("tablename", this.tableName);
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
                            string colName = StringHelper.EmptyIfNull(record.Get("name"));
                            string typeName = StringHelper.EmptyIfNull(record.Get("datatype")).ToLower();
                            string desc = StringHelper.EmptyIfNull(record.Get("description"));
                            bool readOnly = StringHelper.ParseBoolean(record.Get("isReadonly"), false);
                            bool nullable = StringHelper.ParseBoolean(record.Get("isNullable"), true);
                            int colSize = StringHelper.v(record.Get("columnsize"), 255);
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

                                relateId = record.Get("id_name");
                            }

                            context.SetField("columnname", _getCapitalCaseTableName(colName));
                            context.SetField("datatype", TypeConverter.s(colType));
                            context.SetField("systemdatatype", TypeConverter.s(colType));
                            context.SetField("IsKey", (colName.ToLower().Equals("id")) ? "true" : "false");
                            context.SetField("IsNullable", nullable + "");
                            context.SetField("ColumnSize", colSize + "");
                            context.SetField("NumericScale", colScale + "");
                            context.SetField("NumericPrecision", colPrec + "");
                            context.SetField("IsReadOnly", readOnly + "");
                            context.SetField("Description", desc);
                            context.SetField("other:relatedId", relateId + "");

                            if (isAggregate)
                            {
                                context.SetField("other:aggregate", "true");
                            }

                            context.EmitRow();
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
