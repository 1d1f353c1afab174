namespace EvdeFen.Sql
{
    public class SchemaInfo
    {
        private readonly string catalog;
        private readonly string schema;
        private readonly FieldSettings extra;

        public SchemaInfo(string catalog, string schema, FieldSettings extra)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.extra = extra;
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
    }

    public class TableInfo
    {
        private readonly string catalog;
        private readonly string schema;
        private readonly string table;
        private readonly string type;
        private readonly string remark;
        private readonly FieldSettings extra;

        public TableInfo(string catalog, string schema, string table, string type, string remark, FieldSettings extra)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.table = table;
            this.type = type;
            this.remark = remark;
            this.extra = extra ?? new FieldSettings();
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
        public string GetTableName() { return table; }
        public string GetTableType() { return type; }
        public string GetRemark() { return remark; }
        public string GetExtraInfo(string name) { return extra.Y(name) as string; }
    }

    public class SpInfo
    {
        private readonly string catalog;
        private readonly string schema;
        private readonly string name;
        private readonly string description;
        private readonly string type;

        public SpInfo(string catalog, string schema, string name, string description, string type)
        {
            this.catalog = catalog;
            this.schema = schema;
            this.name = name;
            this.description = description;
            this.type = type;
        }

        public string GetCatalogName() { return catalog; }
        public string GetSchemaName() { return schema; }
        public string GetProcedureName() { return name; }
        public string GetDescription() { return description; }
        public string GetProcedureType() { return type; }
    }
}
