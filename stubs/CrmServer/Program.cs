// Stand-in for the CRM server's REST API used by the tests and the example.
// Holds modules, fields and records in memory, loaded from data.json
// (or the file given as the second argument). Nothing is canned: every answer
// is computed from the data and the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class ApiError : Exception
{
    public int Status; public string Code;
    public ApiError(int status, string code, string message) : base(message) { Status = status; Code = code; }
}

class Module
{
    public string Name;
    public List<JObject> Fields = new List<JObject>();
    public List<JObject> Records = new List<JObject>();
    public List<JObject> Deleted = new List<JObject>();

    public string FieldName(string name, bool mustExist = true)
    {
        var f = Fields.FirstOrDefault(x => string.Equals((string)x["name"], name, StringComparison.OrdinalIgnoreCase));
        if (f == null && mustExist) throw new ApiError(422, "invalid_parameter", "Unknown field: " + name);
        return (string)f?["name"];
    }
    public bool Has(string name) => FieldName(name, false) != null;
}

static class Program
{
    static readonly object Lock = new object();
    static readonly Dictionary<string, string> Users = new Dictionary<string, string>();
    static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Tokens = new HashSet<string>();

    static JToken Parse(string text)
    {
        using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            return JToken.ReadFrom(r);
    }

    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: CrmServer.exe PORT [DATAFILE]");
            return 2;
        }
        var file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
        Load((JObject)Parse(File.ReadAllText(file)));

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.CancelKeyPress += (s, e) => { try { listener.Stop(); } catch { } Environment.Exit(0); };
        Console.WriteLine("listening on " + port);
        Console.Out.Flush();
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch { break; }
            Handle(ctx);
        }
        return 0;
    }

    static void Load(JObject data)
    {
        foreach (var u in (JArray)data["users"] ?? new JArray())
            Users[(string)u["username"]] = (string)u["password"];
        foreach (var p in ((JObject)data["modules"]).Properties())
        {
            var m = new Module { Name = p.Name };
            foreach (JObject f in (JArray)p.Value["fields"] ?? new JArray()) m.Fields.Add(f);
            foreach (JObject r in (JArray)p.Value["records"] ?? new JArray()) m.Records.Add(r);
            foreach (JObject r in (JArray)p.Value["deleted"] ?? new JArray()) m.Deleted.Add(r);
            Modules[p.Name] = m;
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        int status = 200;
        JToken result;
        Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl);
        Console.Out.Flush();
        try
        {
            string body;
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            JObject json = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try { json = Parse(body) as JObject; } catch (JsonException) { }
                if (json == null) throw new ApiError(400, "invalid_parameter", "Request body is not a JSON object");
            }
            lock (Lock) result = Route(ctx.Request, json ?? new JObject());
        }
        catch (ApiError e)
        {
            status = e.Status;
            result = new JObject { ["error"] = e.Code, ["error_message"] = e.Message };
        }
        catch (Exception e)
        {
            status = 500;
            result = new JObject { ["error"] = "server_error", ["error_message"] = e.Message };
        }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(result.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
        catch (Exception e) { Console.Error.WriteLine("response failed: " + e.Message); }
    }

    static ApiError NotFound(string msg) => new ApiError(404, "not_found", msg);

    static JToken Route(HttpListenerRequest req, JObject body)
    {
        var method = req.HttpMethod.ToUpperInvariant();
        var path = req.Url.AbsolutePath.TrimEnd('/');
        const string prefix = "/rest/v10/";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw NotFound("Unknown path: " + path);
        var parts = path.Substring(prefix.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();

        if (method == "POST" && parts.Length == 2 && parts[0] == "oauth2" && parts[1] == "token")
        {
            var user = (string)body["username"];
            if ((string)body["grant_type"] != "password" || user == null || !Users.TryGetValue(user, out var pw) || pw != (string)body["password"])
                throw new ApiError(401, "invalid_grant", "Invalid Credentials");
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Tokens.Add(token);
            // Tokens here stay valid until logout or until the process stops, even though
            // expires_in announces 3600 seconds, and the answer carries no refresh token; the real
            // server rejects an access token once it has expired and also hands out a refresh
            // token.
            return new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 3600 };
        }

        var tok = req.Headers["OAuth-Token"];
        if (tok == null || !Tokens.Contains(tok))
            throw new ApiError(401, "invalid_grant", "The access token provided is invalid.");

        if (method == "POST" && parts.Length == 2 && parts[0] == "oauth2" && parts[1] == "logout")
        {
            Tokens.Remove(tok);
            return new JObject { ["success"] = true };
        }
        if (method == "GET" && parts.Length == 1 && parts[0] == "metadata")
        {
            var mods = new JObject();
            foreach (var m in Modules.Values)
                mods[m.Name] = new JObject { ["fields"] = new JObject(m.Fields.Select(f => new JProperty((string)f["name"], f.DeepClone()))) };
            return new JObject { ["modules"] = mods };
        }
        if (parts.Length < 1 || parts.Length > 2 || parts[0] == "" || parts[0] == "oauth2" || parts[0] == "metadata")
            throw NotFound("Unknown endpoint: " + method + " " + path);

        if (!Modules.TryGetValue(parts[0], out var mod)) throw NotFound("Could not find module: " + parts[0]);
        if (parts.Length == 1 && method == "POST") return Create(mod, body);
        if (parts.Length == 2 && parts[1] == "filter" && method == "POST") return Filter(mod, body);
        if (parts.Length == 2)
        {
            var id = parts[1];
            var rec = mod.Records.FirstOrDefault(r => (string)r["id"] == id);
            if (rec == null) throw NotFound("Could not find record: " + id + " in module: " + mod.Name);
            switch (method)
            {
                case "GET": return Output(mod, rec, null);
                case "PUT":
                    foreach (var p in body.Properties())
                    {
                        var name = mod.FieldName(p.Name);
                        if (name != "id") rec[name] = p.Value.DeepClone();
                    }
                    if (mod.Has("date_modified")) rec[mod.FieldName("date_modified")] = Now();
                    return Output(mod, rec, null);
                case "DELETE":
                    mod.Records.Remove(rec);
                    mod.Deleted.Add(rec);
                    return new JObject { ["id"] = id };
            }
        }
        throw NotFound("Unknown endpoint: " + method + " " + path);
    }

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "+00:00";

    static JObject Create(Module mod, JObject body)
    {
        var rec = new JObject();
        foreach (var p in body.Properties()) rec[mod.FieldName(p.Name)] = p.Value.DeepClone();
        if (rec["id"] == null || rec["id"].Type == JTokenType.Null || (string)rec["id"] == "")
            rec["id"] = Guid.NewGuid().ToString();
        var id = (string)rec["id"];
        if (mod.Records.Concat(mod.Deleted).Any(r => (string)r["id"] == id))
            throw new ApiError(409, "duplicate_record", "Record already exists: " + id);
        var now = Now();
        if (mod.Has("date_entered")) rec[mod.FieldName("date_entered")] = now;
        if (mod.Has("date_modified")) rec[mod.FieldName("date_modified")] = now;
        mod.Records.Add(rec);
        return Output(mod, rec, null);
    }

    static JObject Output(Module mod, JObject rec, List<string> fields)
    {
        var names = fields ?? mod.Fields.Select(f => (string)f["name"]).ToList();
        var o = new JObject { ["id"] = rec["id"]?.DeepClone() };
        foreach (var n in names)
            if (n != "id") o[n] = rec[n]?.DeepClone() ?? JValue.CreateNull();
        return o;
    }

    static JObject Filter(Module mod, JObject body)
    {
        var source = body["deleted"]?.Type == JTokenType.Boolean && (bool)body["deleted"] ? mod.Deleted : mod.Records;
        IEnumerable<JObject> rows = source;
        var filter = body["filter"];
        if (filter != null && filter.Type != JTokenType.Null)
        {
            var objs = (filter is JArray a ? a : new JArray(filter)).Select(x => x as JObject ?? throw new ApiError(422, "invalid_parameter", "Filter entries must be objects")).ToList();
            foreach (var o in objs) Validate(mod, o);
            rows = rows.Where(r => objs.All(o => Match(mod, o, r)));
        }
        var order = (string)body["order_by"];
        if (!string.IsNullOrWhiteSpace(order))
        {
            IOrderedEnumerable<JObject> sorted = null;
            foreach (var term in order.Split(',').Select(t => t.Trim()).Where(t => t != ""))
            {
                var bits = term.Split(':');
                var name = mod.FieldName(bits[0].Trim());
                var desc = bits.Length > 1 && bits[1].Trim().Equals("DESC", StringComparison.OrdinalIgnoreCase);
                Func<JObject, string> key = r => Str(r[name]);
                sorted = sorted == null
                    ? (desc ? rows.OrderByDescending(key, Cmp) : rows.OrderBy(key, Cmp))
                    : (desc ? sorted.ThenByDescending(key, Cmp) : sorted.ThenBy(key, Cmp));
            }
            if (sorted != null) rows = sorted;
        }
        List<string> fields = null;
        var fspec = body["fields"];
        if (fspec != null && fspec.Type != JTokenType.Null)
        {
            var list = fspec is JArray fa ? fa.Select(x => (string)x) : ((string)fspec).Split(',');
            fields = list.Select(x => x.Trim()).Where(x => x != "").Select(x => mod.FieldName(x, false)).Where(x => x != null).Distinct().ToList();
        }
        var all = rows.ToList();
        int offset = Math.Max(0, Int(body, "offset", 0));
        int max = Int(body, "max_num", 20);
        var page = all.Skip(offset).Take(max < 0 ? int.MaxValue : max).ToList();
        int next = offset + page.Count < all.Count ? offset + page.Count : -1;
        return new JObject { ["next_offset"] = next, ["records"] = new JArray(page.Select(r => Output(mod, r, fields))) };
    }

    static int Int(JObject body, string name, int fallback)
    {
        var t = body[name];
        if (t == null || t.Type == JTokenType.Null) return fallback;
        if (int.TryParse(Str(t), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        throw new ApiError(422, "invalid_parameter", name + " must be an integer");
    }

    // Checks field names and operators up front so errors are raised even when no record is examined.
    static void Validate(Module mod, JObject o)
    {
        foreach (var p in o.Properties())
        {
            if (p.Name == "$and" || p.Name == "$or")
            {
                foreach (var sub in p.Value as JArray ?? throw new ApiError(422, "invalid_parameter", p.Name + " needs an array"))
                    Validate(mod, sub as JObject ?? throw new ApiError(422, "invalid_parameter", p.Name + " entries must be objects"));
                continue;
            }
            mod.FieldName(p.Name);
            if (p.Value is JObject ops)
                foreach (var op in ops.Properties())
                    if (!Ops.Contains(op.Name)) throw new ApiError(422, "invalid_parameter", "Unknown operator: " + op.Name);
        }
    }

    static readonly HashSet<string> Ops = new HashSet<string> { "$equals", "$not_equals", "$starts", "$ends", "$contains", "$in", "$not_in", "$is_null", "$not_null", "$lt", "$lte", "$gt", "$gte" };

    static bool Match(Module mod, JObject o, JObject rec)
    {
        foreach (var p in o.Properties())
        {
            if (p.Name == "$and") { if (!p.Value.All(s => Match(mod, (JObject)s, rec))) return false; continue; }
            if (p.Name == "$or") { if (!p.Value.Any(s => Match(mod, (JObject)s, rec))) return false; continue; }
            var value = rec[mod.FieldName(p.Name)];
            if (p.Value is JObject ops)
            {
                foreach (var op in ops.Properties())
                    if (!Test(op.Name, value, op.Value)) return false;
            }
            else if (!Test("$equals", value, p.Value)) return false;
        }
        return true;
    }

    static string Str(JToken t)
    {
        if (t == null || t.Type == JTokenType.Null) return null;
        if (t.Type == JTokenType.Boolean) return (bool)t ? "true" : "false";
        if (t is JValue v && v.Value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
        return t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
    }

    // Numeric when both sides are numbers, otherwise case-insensitive ordinal; nulls sort first.
    static readonly Comparer<string> Cmp = Comparer<string>.Create(Compare);
    static int Compare(string a, string b)
    {
        if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
        const NumberStyles ns = NumberStyles.Float;
        if (double.TryParse(a, ns, CultureInfo.InvariantCulture, out var x) && double.TryParse(b, ns, CultureInfo.InvariantCulture, out var y))
            return x.CompareTo(y);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    static bool Test(string op, JToken value, JToken arg)
    {
        var s = Str(value);
        if (op == "$is_null") return s == null;
        if (op == "$not_null") return s != null;
        if (s == null) return op == "$not_equals" || op == "$not_in";
        var list = arg as JArray;
        var a = list == null ? Str(arg) : null;
        switch (op)
        {
            case "$equals": return Compare(s, a) == 0;
            case "$not_equals": return Compare(s, a) != 0;
            case "$starts": return a != null && s.StartsWith(a, StringComparison.OrdinalIgnoreCase);
            case "$ends": return a != null && s.EndsWith(a, StringComparison.OrdinalIgnoreCase);
            case "$contains": return a != null && s.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0;
            case "$in": return (list ?? new JArray(arg)).Any(x => Compare(s, Str(x)) == 0);
            case "$not_in": return !(list ?? new JArray(arg)).Any(x => Compare(s, Str(x)) == 0);
            case "$lt": return a != null && Compare(s, a) < 0;
            case "$lte": return a != null && Compare(s, a) <= 0;
            case "$gt": return a != null && Compare(s, a) > 0;
            case "$gte": return a != null && Compare(s, a) >= 0;
        }
        throw new ApiError(422, "invalid_parameter", "Unknown operator: " + op);
    }
}
