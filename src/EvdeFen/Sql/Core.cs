/*
 * Shared building blocks for the provider. There are option keys and a builder that reads loose
 * option values as booleans, strings or arrays and freezes them into a DbOption. There is also a
 * text buffer, an ordered case-insensitive row type, and helpers for parsing, JSON escaping, file
 * paths and type codes. TypeConverter maps type names to numeric codes and back, converts row text
 * into typed values, and builds column descriptions whose size text is parsed with StringHelper.v.
 * It also reads Table=Column pseudo-column lists and tests columns against them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvdeFen.Sql
{
    public enum DataAccessOptions { Default, EnhancedQuery }

    public enum NormalizationOption { DEFAULT_NORMALIZATIONS }

    /// <summary>
    /// Keys under which DbOptionBuilder stores provider options.
    /// </summary>
    public enum DbOptions
    {
        NormalizationOptions, DATETIME_FORMATS, ADOOpsTableAliasAsPrefix, INVALID_VALUE_COLUMNS,
        SupportsMultipleSchemas, SupportsMultipleCatalogs, SupportTransaction, SortTables, Dialect,
        IdentifierOpenQuote, IdentifierCloseQuote, IdentifierPattern, KeyProperties,
        StringFunctions, NumericFunctions, TimeDateFunctions, DDLCapabilities, DMLCapabilities,
        ReplicationSkipTables, ReplicationTimeCheckColumns,
        CustomizedSysTables, CustomizedSysViews, CustomizedSysTableColumns, CustomizedSysViewColumns,
        CacheMetadataSchemas, CacheMetadataTables, CacheMetadataTableColumns, CacheMetadataProcedures,
        CacheMetadataProcedureParameters, CacheMetadataIndex
    }

    /// <summary>A fixed copy of the options configured when it was built.</summary>
    public class DbOption
    {
        /// <summary>
        /// A copy made by DbOptionBuilder.Build, so later Config calls on the builder do not reach
        /// it.
        /// </summary>
        private readonly Dictionary<DbOptions, object> values;
        internal DbOption(Dictionary<DbOptions, object> values) { this.values = values; }
    }

    /// <summary>The provider's options, read as the type each caller needs.</summary>
    public class DbOptionBuilder
    {
        private readonly Dictionary<DbOptions, object> values = new Dictionary<DbOptions, object>();

        /// <summary>
        /// A later value replaces an earlier one for the same key. The dictionary itself is the
        /// lock object.
        /// </summary>
        public void Config(DbOptions option, object value) { lock (values) values[option] = value; }

        public object GetConfigAsObject(DbOptions option)
        {
            object value;
            lock (values) return values.TryGetValue(option, out value) ? value : null;
        }

        public bool GetConfigAsBoolean(DbOptions option, bool defaultValue = false)
        {
            object value = GetConfigAsObject(option);
            // A bool is used directly and a string goes through ParseBoolean; any other type, or
            // no value, gives defaultValue.
            return value is bool ? (bool)value : StringHelper.ParseBoolean(value as string, defaultValue);
        }

        public string GetConfigAsString(DbOptions option, string defaultValue = null)
        {
            object value = GetConfigAsObject(option);
            if (value == null) return defaultValue;
            // A string array is joined with commas, e.g. {"a","b"} gives "a,b"; other values are
            // formatted with the invariant culture.
            return value is string[] ? string.Join(",", (string[])value) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string[] GetConfigAsStringArray(DbOptions option)
        {
            object value = GetConfigAsObject(option);
            // A string is split on commas without trimming, so "a, b" gives "a" and " b". An array
            // is returned as stored, and other types or a missing option give null.
            return value is string ? StringHelper.Qt((string)value, ',') : value as string[];
        }

        public DbOption Build()
        {
            // The dictionary is copied, so the DbOption keeps the options exactly as they were at
            // this call.
            lock (values) return new DbOption(new Dictionary<DbOptions, object>(values));
        }
    }

    /// <summary>A text buffer that JSON, lists and messages are written into.</summary>
    public class JsonWriter
    {
        private readonly StringBuilder text = new StringBuilder();

        /// <summary>
        /// Returns the writer so appends can be chained.
        /// </summary>
        public JsonWriter BC(string value) { text.Append(value); return this; }
        public int A() { return text.Length; }
        /// <summary>
        /// Setting Length to 0 empties the buffer while keeping its capacity.
        /// </summary>
        internal void Clear() { text.Length = 0; }
        public override string ToString() { return text.ToString(); }
    }

    /// <summary>A row: string values under names compared without case, kept in the order first set.</summary>
    public class FieldInfo
    {
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Set(string name, string value)
        {
            // Only a new name joins the order. Setting it again under any case changes the value
            // but keeps its place and spelling.
            if (!values.ContainsKey(name)) names.Add(name);
            values[name] = value;
        }

        public string Get(string name)
        {
            string value;
            return name != null && values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Returns a copy, so callers can call Set while iterating.
        /// </summary>
        public IEnumerable<string> Names() { return names.ToArray(); }
    }

    public static class StringHelper
    {
        public static bool IsNullOrEmpty(string value) { return string.IsNullOrEmpty(value); }
        public static string EmptyIfNull(string value) { return value ?? ""; }
        public static string TrimOrNull(string value) { return value == null ? null : value.Trim(); }
        public static string Pk(Exception ex) { return ex.Message; }
        public static bool EqualsIgnoreCase(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        public static string EE(string format, string[] args) { return Messages.Format(format, args); }

        /// <summary>
        /// Null gives an empty array. Empty parts are kept, so "a,,b" gives three items.
        /// </summary>
        public static string[] Qt(string value, char separator) { return value == null ? new string[0] : value.Split(separator); }

        /// <summary>true, yes, on and 1 read as true; false, no, off and 0 as false; anything else gives the fallback.</summary>
        public static bool ParseBoolean(string value, bool fallback)
        {
            // Matching ignores case and surrounding spaces, so " Yes " reads true; null reads as
            // empty and gives the fallback.
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": return false;
                default: return fallback;
            }
        }

        /// <summary>An empty value gives the default; text that is not a whole number is a ParseException.</summary>
        public static int v(string value, int defaultValue)
        {
            // Null or empty text gives the default. Whitespace-only text is not empty here, so it
            // fails to parse and throws.
            if (IsNullOrEmpty(value)) return defaultValue;
            int result;
            // Integer style allows a leading sign, so " -42 " gives -42. Text such as "4.0", or a
            // value past the int range, throws.
            if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                throw new ParseException("", Messages.Format("The value [{0}] is not a valid number.", value));
            return result;
        }

        public static int ParseInt(string value, int defaultValue) { return v(value, defaultValue); }

        /// <summary>
        /// True when the value is null or holds a LIKE wildcard (% or _). Otherwise false, and the
        /// builder, when given, is left holding the value as an exact name.
        /// </summary>
        public static bool IsPattern(string value, JsonWriter builder)
        {
            if (value == null) return true;
            // Underscore also counts, so an exact name such as order_items is treated as a pattern
            // and the builder is left untouched.
            if (value.IndexOf('%') >= 0 || value.IndexOf('_') >= 0) return true;
            if (builder != null)
            {
                // The builder is cleared first so it ends up holding only this value.
                builder.Clear();
                builder.BC(value);
            }
            return false;
        }

        /// <summary>Escapes a value for a JSON string; with quote set the quotes are added too.</summary>
        public static string Qx(string value, bool quote)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            // Null is written as an empty string, so Qx(null, true) gives just two quote marks.
            return quote ? "\"" + sb + "\"" : sb.ToString();
        }

        /// <summary>Copies the fields of source into target; existing target fields are replaced only when overwrite is set.</summary>
        public static void CopyFields(FieldInfo source, FieldInfo target, bool overwrite)
        {
            foreach (string name in source.Names())
                if (overwrite || target.Get(name) == null) target.Set(name, source.Get(name));
        }

        /// <summary>The name under which a table's schema is stored.</summary>
        public static string E(object context, string name) { return name + ".json"; }
        /// <summary>
        /// Returns the name unchanged; x passes through it.
        /// </summary>
        public static string Z(string name) { return name; }
        public static string x(object context, string name) { return Z(name); }

        /// <summary>
        /// Null or empty paths give false without touching the file system.
        /// </summary>
        public static bool I(string path) { return !IsNullOrEmpty(path) && File.Exists(path); }
        /// <summary>
        /// Null parts count as empty, and a rooted second part replaces the first, as Path.Combine
        /// does.
        /// </summary>
        public static string b(string a, string b) { return Path.Combine(a ?? "", b ?? ""); }
        public static string GetDirectory(string path) { return IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path); }
        public static bool kD(string path) { return !IsNullOrEmpty(path) && Directory.Exists(path); }
        /// <summary>
        /// Directory.GetFiles throws when the folder does not exist; kD can check that first.
        /// </summary>
        public static string[] t(string directory, string pattern) { return Directory.GetFiles(directory, pattern); }
    }

    public static class Messages
    {
        public static string Format(string format, params object[] args)
        {
            // Without arguments the text is returned as is, so braces in it are not read as
            // placeholders. With arguments, formatting uses the invariant culture.
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Formats the message first, then wraps it with the code.
        /// </summary>
        public static ParseException ParseError(string code, string message, params object[] args) { return new ParseException(code, Format(message, args)); }
    }

    public static class ExceptionHelper
    {
        /// <summary>
        /// Gives only the exception's message.
        /// </summary>
        public static string r(Exception ex) { return StringHelper.Pk(ex); }
    }

    public static class TypeConverter
    {
        /// <summary>The type name of a type code.</summary>
        public static string s(int code)
        {
            // Codes not listed, including 16, give "string", which Code maps back to 16.
            switch (code)
            {
                case 1: return "long";
                case 3: return "boolean";
                case 5: return "date";
                case 6: return "datetime";
                case 7: return "decimal";
                case 8: return "double";
                case 11: return "int";
                default: return "string";
            }
        }

        /// <summary>Row text converted to a type code (16 text, 3 bool, 11 int, 1 long, 7 decimal, 8 double, 5/6 date); null stays null.</summary>
        internal static object Value(string text, int type)
        {
            if (text == null) return null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                // Only "1" or "true" in any case reads true; other text such as "yes" reads false.
                case 3: return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                // Number text that does not parse makes int.Parse and the parsers below throw
                // FormatException or OverflowException.
                case 11: return int.Parse(text, inv);
                case 1: return long.Parse(text, inv);
                // Float style accepts a decimal point and an exponent, so "1.5e2" gives 150.
                case 7: return decimal.Parse(text, NumberStyles.Float, inv);
                case 8: return double.Parse(text, NumberStyles.Float, inv);
                // The clock time written in the text is kept, and any offset in it is dropped.
                case 5: case 6: return DateTimeOffset.Parse(text, inv).DateTime;
                default: return text;
            }
        }

        internal static int Code(string typeName)
        {
            // Case is ignored and several names share a code: "short" gives 11, which s turns back
            // into "int". Unknown names and null give 16.
            switch ((typeName ?? "").ToLowerInvariant())
            {
                case "long": return 1;
                case "boolean": case "bool": return 3;
                case "date": return 5;
                case "datetime": case "timestamp": return 6;
                case "decimal": return 7;
                case "double": return 8;
                case "int": case "short": return 11;
                default: return 16;
            }
        }

        /// <summary>A column of a system table: the size is given as text, the type by name.</summary>
        public static ColumnInfo W(string catalog, string schema, string table, string column, string size, int ordinal, string typeName,
            bool isKey, bool isNullable, string defaultValue, string a, string b, string c, bool isReadonly, List<string> values, bool isAutoIncrement)
        {
            // Fills the remaining arguments of v with false and nulls.
            return v(catalog, schema, table, column, size, ordinal, typeName, isKey, isNullable, defaultValue, a, b, c, isReadonly, values, isAutoIncrement, false, null, null);
        }

        public static ColumnInfo v(string catalog, string schema, string table, string column, string size, int ordinal, string typeName,
            bool isKey, bool isNullable, string defaultValue, string a, string b, string c, bool isReadonly, List<string> values, bool isAutoIncrement,
            bool isHidden, List<string> references, FieldSettings extra)
        {
            // The type code comes from the type name. The size text goes through StringHelper.v,
            // so an empty size gives -1 and non-numeric text throws ParseException.
            return new ColumnInfo(catalog, schema, table, column, Code(typeName), typeName, StringHelper.v(size, -1), -1, -1, isNullable, isKey, isReadonly, null, ordinal, extra);
        }

        /// <summary>Reads Table=Column pairs, split by commas or semicolons, keeping those for the table (all when it is null).</summary>
        internal static StringList<PseudoColumn> h(string pseudoColumns, string table)
        {
            StringList<PseudoColumn> list = new StringList<PseudoColumn>();
            foreach (string pair in (pseudoColumns ?? "").Split(',', ';'))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) continue;
                string t = pair.Substring(0, eq).Trim(), column = pair.Substring(eq + 1).Trim();
                // A table of * in the list applies to every table; other names match without
                // regard to case.
                if (table == null || t == "*" || StringHelper.EqualsIgnoreCase(t, table)) list.Add(new PseudoColumn(t, column));
            }
            return list;
        }

        internal static bool L(StringList<PseudoColumn> pseudoColumns, string column)
        {
            foreach (PseudoColumn entry in pseudoColumns)
                if (entry.Column == "*" || StringHelper.EqualsIgnoreCase(entry.Column, column)) return true;
            return false;
        }
    }
}
