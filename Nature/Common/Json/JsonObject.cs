using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Nature.Common.Json
{
    public class JsonObject
    {
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void setAttribute(string name, object value)
        {
            if (!values.ContainsKey(name))
            {
                names.Add(name);
            }
            values[name] = value;
        }

        public object getAttribute(string name)
        {
            object value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, this);
            return sb.ToString();
        }

        internal static void Write(StringBuilder sb, object value)
        {
            if (value == null || value is DBNull)
            {
                sb.Append("null");
            }
            else if (value is string || value is char)
            {
                WriteString(sb, value.ToString());
            }
            else if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
            }
            else if (value is DateTime)
            {
                WriteString(sb, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else if (value is double || value is float)
            {
                double d = Convert.ToDouble(value);
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is int || value is long || value is decimal || value is short || value is byte || value is uint || value is ulong || value is ushort || value is sbyte)
            {
                sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            }
            else if (value is JsonObject)
            {
                JsonObject obj = (JsonObject)value;
                sb.Append('{');
                for (int i = 0; i < obj.names.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    WriteString(sb, obj.names[i]);
                    sb.Append(':');
                    Write(sb, obj.values[obj.names[i]]);
                }
                sb.Append('}');
            }
            else if (value is JsonArray)
            {
                Write(sb, ((JsonArray)value).Items);
            }
            else if (value is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)value)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
            }
            else
            {
                WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        private static void WriteString(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
