/*
 * Talks to the CRM server's REST API through HttpWebRequest, with an OAuth password-grant login,
 * and presents the server as one catalog holding one schema: modules are tables, their fields are
 * columns, and registered procedure types are procedures. Request is the entry point for API
 * calls: it logs in lazily and retries once with a new token after a 401, while Send turns any
 * non-2xx answer into CrmRequestException. Every metadata method goes through LoadCatalog, which
 * fetches the module metadata and builds a new ServerCache tree; the tree is not stored, so each
 * call makes a new request. Queries on sys_ tables go to MetadataProvider and all others to
 * ModuleQuery; transactions are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using EvdeFen.Sql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MetadataCache
{
    /// <summary>A non-2xx answer of the CRM server: its error_message, error code and HTTP status.</summary>
    internal sealed class CrmRequestException : Exception
    {
        /// <summary>
        /// 0 when the error is raised before any HTTP answer, such as a missing URL or an empty
        /// token.
        /// </summary>
        public readonly int StatusCode;
        /// <summary>
        /// Null when the error body is not a JSON object or has no "error" member.
        /// </summary>
        public readonly string ErrorCode;

        public CrmRequestException(int statusCode, string errorCode, string message) : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// The connection to the CRM server's REST API ("{URL}/rest/v10/"), logged in with the User and
    /// Password properties on first use, and the bottom of the data access chain. The server has
    /// one catalog "CRM" with one schema "SugarCRM"; each module is a table and its fields are the
    /// columns. Every metadata call reads the module metadata from the server once.
    /// </summary>
    internal partial class SugarCrmConnectionFactory : ConnectionWrapper, IDataAccess
    {
        public const string Catalog = "CRM";
        public const string Schema = "SugarCRM";
        /// <summary>
        /// Lock object that guards token, so Login and Logout from different threads share one
        /// session.
        /// </summary>
        private readonly object session = new object();
        /// <summary>
        /// Null means not logged in; the next Request logs in.
        /// </summary>
        private string token;
        /// <summary>
        /// Only stored and returned; no request uses it.
        /// </summary>
        private int isolationLevel;

        /// <summary>Takes "name=value;..." connection properties, or none.</summary>
        public SugarCrmConnectionFactory(string connectionString)
        {
            // "Timeout=30; User=a" sets Timeout to "30" and User to "a", both trimmed. Values
            // split at the first '=', so they may contain '=' but not ';'; parts without '=', or
            // starting with it, are ignored.
            foreach (string part in (connectionString ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) SetConnectionProperty(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim());
            }
        }

        public override string GetCatalogName() { return Catalog; }
        public override string GetSchemaName() { return Schema; }

        /// <summary>
        /// Sends one request; body, when given, goes as JSON. An expired session is renewed once.
        /// A non-2xx answer throws CrmRequestException with the server's error_message.
        /// </summary>
        public JToken Request(string httpMethod, string path, JToken body)
        {
            // The first attempt reuses the cached token. On a 401, Login(true) fetches a new one
            // and the request is sent once more; a second 401 or any other error is thrown to the
            // caller. A 401 raised by the login request itself is also retried once this way.
            try
            {
                return Send(httpMethod, path, body, Login(false));
            }
            catch (CrmRequestException e) when (e.StatusCode == 401)
            {
                return Send(httpMethod, path, body, Login(true));
            }
        }

        public void Logout()
        {
            // Does nothing when not logged in. The token is cleared in finally, so even a failed
            // logout makes the next Request log in again.
            lock (session)
            {
                if (token == null) return;
                try { Send("POST", "oauth2/logout", null, token); }
                finally { token = null; }
            }
        }

        private string Login(bool renew)
        {
            // Callers that hold the lock at the same time share one token; renew drops the current
            // one and always asks the server for a new one.
            lock (session)
            {
                if (token != null && !renew) return token;
                token = null;
                // Missing ClientId, ClientSecret and Platform properties fall back to fixed
                // defaults; User and Password are sent as stored.
                JObject grant = new JObject
                {
                    ["grant_type"] = "password",
                    ["client_id"] = GetConnectionProperty("ClientId") ?? "sugar",
                    ["client_secret"] = GetConnectionProperty("ClientSecret") ?? "",
                    ["username"] = GetConnectionProperty("User"),
                    ["password"] = GetConnectionProperty("Password"),
                    ["platform"] = GetConnectionProperty("Platform") ?? "base"
                };
                // Sent without an OAuth-Token header. An error answer throws from Send; an answer
                // without access_token throws with status 0.
                string received = (string)Send("POST", "oauth2/token", grant, null)?["access_token"];
                if (string.IsNullOrEmpty(received)) throw new CrmRequestException(0, "invalid_grant", "The server returned no access token.");
                return token = received;
            }
        }

        private JToken Send(string method, string path, JToken body, string accessToken)
        {
            string url = GetConnectionProperty("URL");
            if (string.IsNullOrEmpty(url)) throw new CrmRequestException(0, "missing_url", "The URL connection property is required.");
            // URL "…/crm/" and path "Accounts/filter" give "…/crm/rest/v10/Accounts/filter", since
            // trailing slashes are trimmed first.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + "/rest/v10/" + path);
            request.Method = method;
            request.Accept = "application/json";
            int seconds;
            // Timeout is in seconds, so "30" gives 30000 ms; a value that is missing, not a
            // number, or not positive keeps the request's default.
            if (int.TryParse(GetConnectionProperty("Timeout"), out seconds) && seconds > 0) request.Timeout = seconds * 1000;
            if (accessToken != null) request.Headers["OAuth-Token"] = accessToken;
            // POST and PUT always get a JSON content type and a body, empty when body is null;
            // other methods get one only when body is given.
            if (body != null || method == "POST" || method == "PUT")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body == null ? "" : body.ToString(Formatting.None));
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            {
                string text;
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
                int status = (int)response.StatusCode;
                // Only the method, path and status are logged, never the body.
                GetLogger().Log(3, method + " " + path + " -> " + status);
                JToken json = null;
                // A body that is not valid JSON is ignored, leaving json null.
                try
                {
                    if (text.Trim().Length > 0) json = Json(text);
                }
                catch (JsonException) { }
                // A 2xx answer with an empty or non-JSON body returns null, which callers treat
                // with ?. or as empty.
                if (status >= 200 && status < 300) return json;
                JObject error = json as JObject;
                // The message prefers error_message, then error, then the status line, e.g. "404
                // Not Found".
                string message = (string)error?["error_message"] ?? (string)error?["error"] ?? (status + " " + response.StatusDescription);
                throw new CrmRequestException(status, (string)error?["error"], message);
            }
        }

        /// <summary>
        /// Reads the module metadata and fills a fresh catalog tree with it and the registered
        /// procedures, every level marked complete, so named lookups answer absent names as empty.
        /// </summary>
        private ServerCache LoadCatalog(out JObject modules)
        {
            // A missing "modules" member gives an empty object, so the catalog has no tables.
            modules = Request("GET", "metadata?type_filter=modules", null)?["modules"] as JObject ?? new JObject();
            ServerCache tree = new ServerCache(Catalog, Schema);
            tree.Load(new[] { Catalog });
            tree.loadState = 3;
            DatabaseCache db = tree.GetOrAddDatabase(Catalog);
            db.loadState = 3;
            db.AddSchema(new SchemaInfo(Catalog, Schema, null));
            SchemaNode node = db.GetOrAddSchema(Schema);
            // Each module becomes a table of type "TABLE", named by its property name, and carries
            // the module's fields JSON as compact text.
            foreach (JProperty module in modules.Properties())
            {
                FieldSettings extra = new FieldSettings();
                extra.A("fields", module.Value["fields"]?.ToString(Formatting.None));
                node.AddTable(new TableInfo(Catalog, Schema, module.Name, "TABLE", null, extra));
            }
            // Each registered procedure type is created once to read its markup; the description
            // is the desc of its rsb:info tag, or "" when there is no match.
            KeyEnumerator keys = DataAccessProvider.procedureTypes.Y();
            while (keys.BP())
            {
                string key = (string)keys.Bd();
                Type type = DataAccessProvider.procedureTypes.Get(key);
                node.AddProcedure(new SpInfo(Catalog, Schema, ProcedureName(key, type), Info(type).Groups["desc"].Value, "PROCEDURE"));
            }
            // The three states are set only after every table and procedure has been added.
            node.SetState((int)MetadataKind.GetTables, 3);
            node.SetState((int)MetadataKind.GetViews, 3);
            node.SetState((int)MetadataKind.GetProcedures, 3);
            return tree;
        }

        /// <summary>Parses JSON with dates left as the text they were written in.</summary>
        internal static JToken Json(string text)
        {
            // Turning off date parsing keeps date-like strings exactly as the server sent them,
            // instead of turning them into DateTime values that would be formatted differently
            // later.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        /// <summary>
        /// A null list gives an empty array, so callers never get null.
        /// </summary>
        private static T[] Array<T>(StringList<T> list) { return list == null ? new T[0] : list.v(); }

        /// <summary>The type name without "Procedure" when it spells the key's last segment, else that segment.</summary>
        private static string ProcedureName(string key, Type type)
        {
            // A key without a dot has LastIndexOf -1, so the whole key is the segment.
            string segment = key.Substring(key.LastIndexOf('.') + 1);
            // 9 is the length of "Procedure". For key "procs.ExecuteOperation" and type
            // ExecuteOperationProcedure, the result is "ExecuteOperation"; for key
            // "procs.listtables" and type ListTablesFieldProcedure, the names differ, so it is
            // "listtables".
            string name = type.Name.EndsWith("Procedure") ? type.Name.Substring(0, type.Name.Length - 9) : type.Name;
            return string.Equals(name, segment, StringComparison.OrdinalIgnoreCase) ? name : segment;
        }

        /// <summary>
        /// Captures desc from the first rsb:info tag, in either quote style and in any attribute
        /// position. A '&gt;' inside the quoted desc is allowed, because the quoted branch is tried
        /// before [^&gt;].
        /// </summary>
        private static readonly Regex InfoTag = new Regex(@"<rsb:info\b(?:\s+desc\s*=\s*(['""])(?<desc>.*?)\1|[^>])*>", RegexOptions.Singleline);
        private static readonly Regex InputTag = new Regex(@"<input\b(?<attrs>[^>]*?)/?>", RegexOptions.Singleline);
        /// <summary>
        /// Reads every name='value' or name="value" pair of one input tag; names may hold ':'.
        /// </summary>
        private static readonly Regex Attribute = new Regex(@"(?<name>[\w:]+)\s*=\s*(['""])(?<value>.*?)\1", RegexOptions.Singleline);

        private static string Description(Type type)
        {
            // Creates an instance, calling a non-public constructor if needed, only to read its
            // markup; a null Description gives "".
            return ((IProcedure)Activator.CreateInstance(type, true)).Description() ?? "";
        }

        private static Match Info(Type type) { return InfoTag.Match(Description(type)); }

        private static JToken Fields(JObject modules, TableInfo table)
        {
            // A missing module or a missing fields member gives an empty object, so loops over
            // fields add nothing.
            return modules[table.GetTableName()]?["fields"] ?? new JObject();
        }

        private TableInfo FindTable(string catalog, string schema, string tableName, out JObject modules)
        {
            // The table is looked up in a newly loaded tree; modules is handed back so the caller
            // can read the fields without a second request.
            TableInfo[] found = Array(LoadCatalog(out modules).GetTables(catalog, schema, tableName, 0));
            if (found.Length == 0) throw new ParseException("TableNotFound", "Table '" + tableName + "' does not exist.");
            return found[0];
        }

        public string[] GetCatalogs()
        {
            JObject modules;
            // A null name list becomes an empty array.
            return LoadCatalog(out modules).GetDatabaseNames(0) ?? new string[0];
        }

        public SchemaInfo[] GetSchemas(string catalog)
        {
            JObject modules;
            return Array(LoadCatalog(out modules).GetSchemas(catalog, null, 0));
        }

        /// <summary>tableType, when given, is a comma-separated list of types such as "TABLE".</summary>
        public override TableInfo[] GetTables(string catalog, string schema, string tableType)
        {
            JObject modules;
            // The tree returns every table; CacheEntry.OfType then applies the comma-separated
            // type list.
            return CacheEntry.OfType(Array(LoadCatalog(out modules).GetTables(catalog, schema, null, 0)), tableType);
        }

        public TableInfo[] GetViews(string catalog, string schema, string tableType)
        {
            JObject modules;
            return Array(LoadCatalog(out modules).GetViews(catalog, schema, null, 0));
        }

        public SpInfo[] GetProcedures(string catalog, string schema, string procedureFilter)
        {
            JObject modules;
            return Array(LoadCatalog(out modules).GetProcedures(catalog, schema, procedureFilter, 0));
        }

        /// <summary>One column per field of the module; a table the server does not have is an error.</summary>
        public override ColumnInfo[] GetColumns(string catalog, string schema, string tableName)
        {
            // Two passes over the fields. The first maps each relate field's id_name to its module
            // plus ".id": account_name with id_name account_id and module Accounts gives
            // account_id → "Accounts.id". The second gives each field a column, with ordinals
            // counted from 1 in the server's field order.
            JObject modules;
            TableInfo table = FindTable(catalog, schema, tableName, out modules);
            List<ColumnInfo> columns = new List<ColumnInfo>();
            Dictionary<string, string> references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty field in Fields(modules, table).Children<JProperty>())
                if ((string)field.Value["type"] == "relate" && field.Value["id_name"] != null && field.Value["module"] != null)
                    references[(string)field.Value["id_name"]] = (string)field.Value["module"] + ".id";
            foreach (JProperty field in Fields(modules, table).Children<JProperty>())
            {
                string reference;
                // A field with no name looks up "", which leaves the reference null.
                references.TryGetValue((string)field.Value["name"] ?? "", out reference);
                columns.Add(Column(table, field.Value, columns.Count + 1, reference));
            }
            return columns.ToArray();
        }

        /// <summary>The primary key on the id field.</summary>
        public IndexInfo[] GetIndexes(string catalog, string schema, string tableName)
        {
            JObject modules;
            TableInfo table = FindTable(catalog, schema, tableName, out modules);
            List<IndexInfo> indexes = new List<IndexInfo>();
            // The index is named "PK_" plus the table name, e.g. PK_Accounts, and is added for a
            // field named id in any case.
            foreach (JProperty field in Fields(modules, table).Children<JProperty>())
                if (string.Equals(field.Name, "id", StringComparison.OrdinalIgnoreCase))
                    indexes.Add(new IndexInfo(table.GetCatalogName(), table.GetSchemaName(), table.GetTableName(), "PK_" + table.GetTableName(), field.Name, true, true, 1));
            return indexes.ToArray();
        }

        /// <summary>The input parameters that each procedure's Description() declares.</summary>
        public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedureName)
        {
            List<SpParameterInfo> parameters = new List<SpParameterInfo>();
            // Each procedure's input tags are numbered from 1. A missing type defaults to
            // "string", and the last argument is true unless required='true'; ExecuteOperation
            // thus gives one parameter, table, at position 1 with false.
            foreach (SpInfo sp in GetProcedures(catalog, schema, procedureName))
            {
                Type type = ProcedureDataAccess.FindProcedureType(sp.GetProcedureName());
                int position = 0;
                foreach (Match input in InputTag.Matches(Description(type)))
                {
                    Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Match a in Attribute.Matches(input.Groups["attrs"].Value)) attributes[a.Groups["name"].Value] = a.Groups["value"].Value;
                    string name, description, required, dataType;
                    attributes.TryGetValue("name", out name);
                    attributes.TryGetValue("desc", out description);
                    attributes.TryGetValue("required", out required);
                    if (!attributes.TryGetValue("type", out dataType)) dataType = "string";
                    parameters.Add(new SpParameterInfo(sp.GetCatalogName(), sp.GetSchemaName(), sp.GetProcedureName(), name, ++position, dataType, description, !"true".Equals(required, StringComparison.OrdinalIgnoreCase)));
                }
            }
            return parameters.ToArray();
        }

        /// <summary>
        /// Type codes and sizes follow the field types as ListColumns maps them; the id field is the
        /// key, a required field is not nullable.
        /// </summary>
        private static ColumnInfo Column(TableInfo table, JToken field, int ordinal, string reference)
        {
            string name = (string)field["name"];
            // The type is lower-cased, so "Bool" matches "bool"; a missing type is handled as
            // varchar.
            string type = ((string)field["type"] ?? "varchar").ToLowerInvariant();
            // A missing len gives size 255, and unmatched types keep code 16.
            int size = (int?)field["len"] ?? 255, precision = 0, scale = 0, code = 16;
            switch (type)
            {
                case "bool": code = 3; break;
                // A currency field gets code 8, size and precision 18, and scale 2, whatever its
                // len.
                case "currency": code = 8; size = precision = 18; scale = 2; break;
                case "date": code = 5; break;
                case "decimal": code = 7; size = precision = 20; scale = 4; break;
                case "float": code = 8; size = precision = 18; scale = 18; break;
                case "fullname": size = 510; break;
                case "int": case "short": code = 11; break;
                case "long": code = 1; break;
                case "text": case "html": case "longtext": case "json": case "function": case "file": size = 65535; break;
                // Covers every type starting with "datetime", such as "datetimecombo", which gets
                // code 6.
                default: if (type.StartsWith("datetime")) code = 6; break;
            }
            // team_name and email are forced to code 16 and size 1000 whatever their declared
            // type.
            if (string.Equals(name, "team_name", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "email", StringComparison.OrdinalIgnoreCase)) { code = 16; size = 1000; }
            // Nullable unless required is true; only a field named id is the key; a missing
            // readonly means false; comment becomes the description.
            return new ColumnInfo(table.GetCatalogName(), table.GetSchemaName(), table.GetTableName(), name, code, TypeConverter.s(code), size, precision, scale,
                !((bool?)field["required"] ?? false), string.Equals(name, "id", StringComparison.OrdinalIgnoreCase), (bool?)field["readonly"] ?? false, (string)field["comment"], ordinal, null, reference);
        }

        /// <summary>
        /// A statement on a sys_ table is answered by MetadataProvider; any other goes to the module
        /// query engine.
        /// </summary>
        public IResultSet ExecuteQuery(SQLQuery query, QueryParameterCollection qic, int queryTimeout)
        {
            // The statement is parsed here, and its parameters are set before either branch runs.
            string table = TableName(query);
            query.GetQuery().SetParameters(qic);
            QueryStats stat = QueryStatsLog.Start(ConnectionId, query.GetQueryId(), query.GetSql());
            try
            {
                // A query without a table name goes to ModuleQuery.
                if (table != null && table.StartsWith("sys_", StringComparison.OrdinalIgnoreCase))
                {
                    MetadataProvider provider = new MetadataProvider();
                    provider.SetConnection(this);
                    provider.SetParent(v() as IDataNode);
                    return provider.ExecuteQuery(query, qic, queryTimeout);
                }
                return ModuleQuery.Execute(this, v(), query, qic);
            }
            finally
            {
                // Runs whether the query returns or throws, so every started stats entry is ended,
                // with -1.
                QueryStatsLog.End(stat, -1);
            }
        }

        private static string TableName(SQLQuery query) { return query.GetQuery().GetTableName(); }

        /// <summary>Parses the statement, so a malformed one fails here; nothing is run.</summary>
        public IResultSet PrepareQuery(SQLQuery query)
        {
            // Callers get null, never a result set.
            query.GetQuery();
            return null;
        }

        /// <summary>
        /// Connect and TestConnection always log in again, so bad credentials fail at once rather
        /// than on the first request.
        /// </summary>
        public void Connect() { Login(true); }
        public void TestConnection() { Login(true); }
        public void Disconnect() { Logout(); }
        public void Reset() { Logout(); }

        /// <summary>
        /// Null marks this object as the end of the data access chain.
        /// </summary>
        public IDataAccess GetNext() { return null; }

        /// <summary>The factory is its own connection, so there is nothing to store.</summary>
        public void SetConnection(IDataConnection conn) { }

        public override DbOption GetDbOption() { return DataAccessProvider.optionBuilder.Build(); }

        public int GetIsolationLevel() { return isolationLevel; }
        public void SetIsolationLevel(int level) { isolationLevel = level; }
        /// <summary>Every request commits on its own; turning that off is not supported.</summary>
        public bool GetAutoCommit() { return true; }

        public void SetAutoCommit(bool value)
        {
            // true is accepted silently; only false is refused.
            if (!value) throw new NotSupportedException("The CRM server does not support transactions.");
        }

        public void BeginTransaction() { throw new NotSupportedException("The CRM server does not support transactions."); }
        public void CommitTransaction() { throw new NotSupportedException("The CRM server does not support transactions."); }
        public void RollbackTransaction() { throw new NotSupportedException("The CRM server does not support transactions."); }
    }
}
