using System;
using System.Collections.Generic;
using System.Globalization;
using EvdeFen.Sql;

namespace MetadataCache
{
    internal partial interface IProcedureContext
    {
        /// <summary>The input item: the item a sub-procedure was called with, else the call's input values as text.</summary>
        FieldInfo InputItem();

        /// <summary>A named value (or a connection property), null when absent.</summary>
        object GetValue(string name);

        /// <summary>A named value as text, "" when absent.</summary>
        string GetText(string name);

        /// <summary>Sets a field of the row being built.</summary>
        void SetField(string name, string value);

        /// <summary>Emits the row being built and starts a new one.</summary>
        void EmitRow();

        /// <summary>Runs a procedure on this context with item as its input.</summary>
        void Run(IProcedure procedure, FieldInfo item);
    }

    internal partial class ProcedureContext
    {
        private static readonly HashSet<string> fixedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "connection", "statement", "dataaccess", "query", "parameters", "behavior", "queryid", "logger" };
        private FieldInfo inputItem;
        private FieldInfo outputRow;

        public FieldInfo InputItem()
        {
            if (inputItem != null) return inputItem;
            FieldInfo item = new FieldInfo();
            foreach (KeyValuePair<string, object> value in Values)
                if (!fixedNames.Contains(value.Key)) item.Set(value.Key, Text(value.Value));
            return item;
        }

        public string GetText(string name) { return Text(GetValue(name)) ?? ""; }

        public void SetField(string name, string value)
        {
            if (outputRow == null) outputRow = new FieldInfo();
            outputRow.Set(name, value);
        }

        public void EmitRow()
        {
            Rows.Add(outputRow ?? new FieldInfo());
            outputRow = null;
        }

        public void Run(IProcedure procedure, FieldInfo item)
        {
            FieldInfo saved = inputItem;
            inputItem = item;
            try { procedure.Execute(this); }
            finally { inputItem = saved; }
        }

        /// <summary>A header of the request, else the named value of that name, as text; null when neither.</summary>
        internal string Argument(string name)
        {
            string header;
            if (Headers.TryGetValue(name, out header) && header != null) return header;
            return Text(GetValue(name));
        }

        private static string Text(object value)
        {
            if (value == null) return null;
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
