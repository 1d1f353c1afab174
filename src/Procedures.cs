/*
 * Procedures that run on an IProcedureContext: each reads named values or request headers from the
 * context and writes output only through SetField and EmitRow. It also holds a builder that turns
 * the server's field metadata JSON into flat records. Each Execute first calls x to reset its
 * output item, then takes the "connection" value and casts it to the type it needs;
 * ExecuteOperationProcedure also casts the context to ProcedureContext. Description returns
 * rsb:info markup, which SugarCrmConnectionFactory scans with regular expressions for the
 * procedure's description and its input parameters. ProcedureBase.Text is the shared way JSON
 * values become field text.
 */
using System;
using System.Globalization;
using System.IO;
using EvdeFen.Sql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonWriter = EvdeFen.Sql.JsonWriter;

namespace MetadataCache
{
    internal partial interface IProcedure
    {
        /// <summary>
        /// Implementations take their inputs and the connection from h and give output only by
        /// SetField followed by EmitRow, one row per EmitRow call.
        /// </summary>
        void Execute(IProcedureContext h);
        /// <summary>
        /// The desc attribute of the rsb:info tag becomes the procedure's listed description, and
        /// each input tag becomes one listed parameter; output tags are not read by the connection
        /// factory.
        /// </summary>
        string Description();
    }

    /// <summary>A procedure's output item L, made fresh by x for each run.</summary>
    internal abstract partial class ProcedureBase
    {
        protected FieldInfo L;

        /// <summary>
        /// Called at the start of every Execute, so a run on a reused instance never sees the item
        /// of an earlier run; h itself is not used.
        /// </summary>
        protected void x(IProcedureContext h) { L = new FieldInfo(); }

        /// <summary>
        /// Null and JSON null give null; booleans give lowercase "true" or "false", matching
        /// ProcedureContext.Text; objects and arrays become compact JSON, e.g. {"a":1}.
        /// </summary>
        internal static string Text(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return null;
            if (value.Type == JTokenType.Boolean) return (bool)value ? "true" : "false";
            // Scalars are converted from their CLR value, so a string has no JSON quotes and a
            // number such as 1.5 stays "1.5" under any culture; only objects and arrays reach the
            // JSON writer below.
            if (value is JValue) return Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture);
            return value.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Turns the server's field metadata (an object of fields by name, or an array of fields) into
    /// one record per field, named as ListColumns reads them. A nested value whose path matches an
    /// exclusion ("/json/*" matches below the root) stays JSON text; others are flattened as "key.sub".
    /// </summary>
    internal partial class MetadataBuilder
    {
        private readonly IProcedureContext context;
        private FieldSettings body = new FieldSettings();
        private StringList<string> exclusions = new StringList<string>();
        private bool perElement = true;
        /// <summary>
        /// Records pile up across every G call; nothing in this class clears the list.
        /// </summary>
        private readonly StringList<FieldInfo> records = new StringList<FieldInfo>();

        public MetadataBuilder(IProcedureContext context) { this.context = context; }

        /// <summary>body: values every record gets; perElement: each child of the root is a record, else the root is one.</summary>
        public void W(FieldSettings body, StringList<string> exclusions, bool perElement)
        {
            // Null arguments fall back to empty settings, so Add and Excluded can enumerate them
            // without null checks.
            this.body = body ?? new FieldSettings();
            this.exclusions = exclusions ?? new StringList<string>();
            this.perElement = perElement;
        }

        /// <summary>
        /// With perElement, {"name":{...},"id":{...}} gives two records at paths "/json/name" and
        /// "/json/id", and an array gives "/json/0", "/json/1" and so on; any other root adds
        /// nothing.
        /// </summary>
        public void G(string json)
        {
            // Null or "" returns before parsing; any other text must parse as JSON or the parser
            // throws.
            if (string.IsNullOrEmpty(json)) return;
            JToken root = SugarCrmConnectionFactory.Json(json);
            // The whole root becomes one record at "/json"; Add drops it when it is not an object.
            if (!perElement) { Add(root, "/json"); return; }
            if (root is JObject)
                foreach (JProperty element in ((JObject)root).Properties()) Add(element.Value, "/json/" + element.Name);
            else if (root is JArray)
                for (int i = 0; i < ((JArray)root).Count; i++) Add(root[i], "/json/" + i);
        }

        /// <summary>
        /// Returns the same list that later G calls keep adding to, not a copy.
        /// </summary>
        public StringList<FieldInfo> w() { return records; }

        /// <summary>
        /// Elements that are not objects, such as a bare string in an array, make no record. The
        /// body values are written first, then Flatten adds the element's own properties to the
        /// same record.
        /// </summary>
        private void Add(JToken element, string path)
        {
            JObject item = element as JObject;
            if (item == null) return;
            FieldInfo record = new FieldInfo();
            // Every key of body and its value are written as invariant-culture text into each
            // record.
            KeyEnumerator keys = body.L();
            while (keys.BP())
            {
                object key = keys.Bd();
                record.Set(Convert.ToString(key, CultureInfo.InvariantCulture), Convert.ToString(body.Y(key), CultureInfo.InvariantCulture));
            }
            Flatten(record, item, "", path);
            records.Add(record);
        }

        private void Flatten(FieldInfo record, JObject item, string prefix, string path)
        {
            foreach (JProperty p in item.Properties())
            {
                string childPath = path + "/" + p.Name;
                if (p.Value is JObject && !Excluded(childPath)) { Flatten(record, (JObject)p.Value, prefix + p.Name + ".", childPath); continue; }
                string value = ProcedureBase.Text(p.Value);
                // Only top-level properties, matched ignoring case, are renamed; a nested "type"
                // falls to the default and keeps its prefixed name.
                switch (prefix.Length == 0 ? p.Name.ToLowerInvariant() : "")
                {
                    case "type": record.Set("datatype", value); break;
                    case "comment": record.Set("description", value); break;
                    case "readonly": record.Set("isReadonly", value); break;
                    // Inverts the flag: "true" in any case gives isNullable "false", and any other
                    // value, including null, gives "true".
                    case "required": record.Set("isNullable", "true".Equals(value, StringComparison.OrdinalIgnoreCase) ? "false" : "true"); break;
                    case "len": record.Set("columnsize", value); break;
                    default: record.Set(prefix + p.Name, value); break;
                }
            }
        }

        /// <summary>
        /// A pattern ending in "*" matches any path that starts with the rest, ignoring case; any
        /// other pattern must equal the whole path. With no exclusions, every nested object is
        /// flattened.
        /// </summary>
        private bool Excluded(string path)
        {
            foreach (string pattern in exclusions)
                if (pattern.EndsWith("*") ? path.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase) : string.Equals(path, pattern, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    /// <summary>Outputs one row per table of the connection.</summary>
    internal partial class ListTablesFieldProcedure : ProcedureBase, IProcedure
    {
        /// <summary>
        /// Lists all tables, with null catalog, schema and type filters, and emits five fields for
        /// each.
        /// </summary>
        public void Execute(IProcedureContext h)
        {
            x(h);
            ConnectionWrapper c = (ConnectionWrapper)h.GetValue("connection");
            foreach (TableInfo table in c.GetTables(null, null, null))
            {
                h.SetField("TableName", table.GetTableName());
                h.SetField("CatalogName", table.GetCatalogName());
                h.SetField("SchemaName", table.GetSchemaName());
                h.SetField("TableType", table.GetTableType());
                h.SetField("Description", table.GetRemark());
                h.EmitRow();
            }
        }

        /// <summary>
        /// It declares no input tags, so GetProcedureParameters lists no parameters for this
        /// procedure.
        /// </summary>
        public string Description()
        {
            JsonWriter stb = new JsonWriter();
            stb.BC("<rsb:info                     desc='Outputs one row for each table of the connection.'>");
            stb.BC("<output name='TableName'      desc='Name of the table.' />");
            stb.BC("<output name='TableType'      desc='Type of the table.' />");
            stb.BC("</rsb:info>");
            return stb.ToString();
        }
    }

    /// <summary>
    /// Sends the request for the method kind in the @x-http-method header to the CRM server and
    /// outputs the records it returns: GET and GETDELETED read the module (the deleted records)
    /// through its filter endpoint, POST creates, MERGE updates and DELETE removes the record id.
    /// Without max_num every page is read; with it one page, and next_offset is set.
    /// </summary>
    internal partial class ExecuteOperationProcedure : ProcedureBase, IProcedure
    {
        public void Execute(IProcedureContext h)
        {
            x(h);
            // The cast is needed because Argument and Headers belong to the class, not the
            // interface; another context type fails here.
            ProcedureContext c = (ProcedureContext)h;
            SugarCrmConnectionFactory conn = (SugarCrmConnectionFactory)h.GetValue("connection");
            // A missing header means GET; upper-casing makes "merge" and "MERGE" the same.
            string method = (c.Argument("@x-http-method") ?? "GET").ToUpperInvariant();
            string table = c.Argument("table") ?? c.Argument("tableName");
            if (string.IsNullOrEmpty(table)) throw new ParseException("SugarCRMError", "ExecuteOperation needs the table to run on.");
            // The module name is escaped as one path segment, so "My Module" becomes
            // "My%20Module".
            string path = Uri.EscapeDataString(table);
            switch (method)
            {
                case "GET":
                case "GETDELETED":
                    Read(c, conn, path, method == "GETDELETED");
                    break;
                case "POST":
                    Emit(h, conn.Request("POST", path, Values(c)));
                    break;
                case "MERGE":
                    // For table "Accounts" and id "abc", this sends PUT to "Accounts/abc" with the
                    // values object as the body.
                    Emit(h, conn.Request("PUT", path + "/" + Id(c), Values(c)));
                    break;
                case "DELETE":
                    Emit(h, conn.Request("DELETE", path + "/" + Id(c), null));
                    break;
                default:
                    throw new ParseException("SugarCRMError", "Unknown method '" + method + "'.");
            }
        }

        /// <summary>
        /// Without max_num, the loop posts offset 0, then each next_offset the server returns,
        /// until that is -1 or absent. With max_num "10" and offset "30", it sends one request, and
        /// the header gets the server's next_offset, e.g. 40.
        /// </summary>
        private static void Read(ProcedureContext c, SugarCrmConnectionFactory conn, string path, bool deleted)
        {
            JObject body = new JObject();
            string filter = c.Argument("filter");
            // Filter text is parsed as JSON; empty or absent sends an empty array.
            body["filter"] = string.IsNullOrEmpty(filter) ? new JArray() : SugarCrmConnectionFactory.Json(filter);
            // An offset that is absent or not an integer starts at 0.
            int offset = Number(c.Argument("offset"), 0);
            string maxNum = c.Argument("max_num");
            // A max_num that is not an integer sends 20, but the loop still stops after one page
            // because maxNum is not empty.
            if (!string.IsNullOrEmpty(maxNum)) body["max_num"] = Number(maxNum, 20);
            string orderBy = c.Argument("order_by");
            if (!string.IsNullOrEmpty(orderBy)) body["order_by"] = orderBy;
            string fields = c.Argument("fields");
            if (!string.IsNullOrEmpty(fields)) body["fields"] = fields;
            body["deleted"] = deleted;
            do
            {
                body["offset"] = offset;
                JToken page = conn.Request("POST", path + "/filter", body);
                // A null page (empty response body), or one without a records array, emits
                // nothing.
                foreach (JToken record in (page?["records"] as JArray) ?? new JArray()) Emit(c, record);
                // A missing next_offset counts as -1, so the loop ends and the header reads "-1".
                offset = (int?)page?["next_offset"] ?? -1;
            } while (offset >= 0 && string.IsNullOrEmpty(maxNum));
            c.Headers["next_offset"] = offset.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Non-object records are skipped; each property becomes a field through Text, and each
        /// record is one row. For POST, MERGE and DELETE the single response object gives one row,
        /// or none when the body was empty.
        /// </summary>
        private static void Emit(IProcedureContext h, JToken record)
        {
            if (!(record is JObject)) return;
            foreach (JProperty p in ((JObject)record).Properties()) h.SetField(p.Name, Text(p.Value));
            h.EmitRow();
        }

        private static JObject Values(ProcedureContext c)
        {
            string values = c.Argument("values");
            // Values text must parse to a JSON object; any other JSON fails the cast.
            return string.IsNullOrEmpty(values) ? new JObject() : (JObject)SugarCrmConnectionFactory.Json(values);
        }

        /// <summary>
        /// Checked before the request is sent, since the path is built before Request is called.
        /// </summary>
        private static string Id(ProcedureContext c)
        {
            string id = c.Argument("id");
            if (string.IsNullOrEmpty(id)) throw new ParseException("SugarCRMError", "The operation needs the id of the record.");
            return Uri.EscapeDataString(id);
        }

        /// <summary>
        /// Null or non-integer text gives fallback; a leading sign is allowed, so "-5" gives -5.
        /// </summary>
        private static int Number(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Only the table input is declared, so GetProcedureParameters lists one required parameter
        /// named table.
        /// </summary>
        public string Description()
        {
            JsonWriter stb = new JsonWriter();
            stb.BC("<rsb:info                     desc='Sends the request for the current method (GET, POST, MERGE, DELETE, GETDELETED) to Sugar CRM and outputs the records.'>");
            stb.BC("<input name='table'           desc='The module to run on.' required='true' />");
            stb.BC("<output name='*'              desc='The fields of each returned record.' />");
            stb.BC("</rsb:info>");
            return stb.ToString();
        }
    }

    /// <summary>Ends the connection's session with the CRM server.</summary>
    internal partial class CloseConnectionProcedure : ProcedureBase, IProcedure
    {
        public void Execute(IProcedureContext h)
        {
            // If Logout throws, no row is emitted.
            x(h);
            ((SugarCrmConnectionFactory)h.GetValue("connection")).Logout();
            h.SetField("Success", "true");
            h.EmitRow();
        }

        public string Description()
        {
            JsonWriter stb = new JsonWriter();
            stb.BC("<rsb:info                     desc='Ends the session with Sugar CRM.'>");
            stb.BC("<output name='Success'        desc='True when the session was closed.' />");
            stb.BC("</rsb:info>");
            return stb.ToString();
        }
    }

    /// <summary>
    /// Builds the schema of the named table from the chain's metadata (cached where the chain
    /// caches), as JSON {table, operation, columns}, and stores it in the schema store under the
    /// table's file name; with FileName it is also written to that file.
    /// </summary>
    internal partial class CreateSchemaProcedure : ProcedureBase, IProcedure
    {
        public void Execute(IProcedureContext h)
        {
            x(h);
            // GetText gives "" when the name is absent, and an empty name matches no table, so the
            // error below is thrown.
            string tableName = h.GetText("tableName");
            ConnectionWrapper c = (ConnectionWrapper)h.GetValue("connection");
            IDataAccess metadata = c.v();
            TableInfo table = null;
            // The loop does not stop at a match, so when several names match ignoring case, the
            // last one wins.
            foreach (TableInfo info in metadata.GetTables(null, null, null))
                if (string.Equals(info.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase)) table = info;
            if (table == null) throw new ParseException("SugarCRMError", "Failed to get metadata for [" + tableName + "]");
            JArray columns = new JArray();
            // Columns are asked for with the table's own spelling of the name, not the caller's.
            foreach (ColumnInfo column in metadata.GetColumns(null, null, table.GetTableName()))
                columns.Add(new JObject
                {
                    ["name"] = column.GetColumnName(),
                    ["type"] = column.GetDataTypeName(),
                    ["size"] = column.GetColumnSize(),
                    ["key"] = column.GetIsKey(),
                    ["readonly"] = column.GetIsReadonly(),
                    ["nullable"] = column.GetIsNullable()
                });
            // For example:
            // {"table":"Accounts","operation":"ExecuteOperation","columns":[{"name":"id","type":...}]},
            // indented.
            string text = new JObject { ["table"] = table.GetTableName(), ["operation"] = "ExecuteOperation", ["columns"] = columns }.ToString(Formatting.Indented);
            string fileName = StringHelper.E(h, table.GetTableName());
            // The schema is stored under fileName whether or not FileName is given; the
            // "dataaccess" value becomes null when it is absent or not an IDataAccess.
            new QueryExecutionContext(c, h.GetValue("dataaccess") as IDataAccess).GetSchema().Set(fileName, text);
            string target = h.GetText("FileName");
            // An empty FileName skips the file; otherwise File.WriteAllText replaces any existing
            // file.
            if (target.Length > 0) File.WriteAllText(target, text);
            h.SetField("TableName", table.GetTableName());
            h.SetField("FileName", fileName);
            h.SetField("Columns", columns.Count.ToString(CultureInfo.InvariantCulture));
            h.EmitRow();
        }

        public string Description()
        {
            JsonWriter stb = new JsonWriter();
            stb.BC("<rsb:info                     desc='Creates the schema of a table from the Sugar CRM metadata.'>");
            stb.BC("<input name='TableName'       desc='The table to create the schema for.' required='true' />");
            stb.BC("<input name='FileName'        desc='A file to write the schema to as well.' />");
            stb.BC("<output name='FileName'       desc='The name the schema is stored under.' />");
            stb.BC("</rsb:info>");
            return stb.ToString();
        }
    }
}
