// Stand-in for JsonFx 1.4's JsonFx.Json.JsonWriter: writing is handed on to System.Text.Json's Utf8JsonWriter;
// dictionaries, lists, arrays, enums (as names), key-value pairs and the public fields and settable properties of other classes.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JsonFx.Json
{
    public static class JsonWriter
    {
        static readonly JsonWriterOptions Options = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Serialize(object value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, Options))
                    Write(w, value);
                return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }

        static void Write(Utf8JsonWriter w, object v)
        {
            if (v == null) { w.WriteNullValue(); return; }
            if (v is string || v is char || v is Enum) { w.WriteStringValue(v.ToString()); return; }
            if (v is bool) { w.WriteBooleanValue((bool)v); return; }
            if (v is ulong) { w.WriteNumberValue((ulong)v); return; }
            if (v is int || v is long || v is short || v is byte || v is sbyte || v is ushort || v is uint)
            {
                w.WriteNumberValue(System.Convert.ToInt64(v));
                return;
            }
            if (v is float || v is double || v is decimal)
            {
                // A fraction mark is kept so that the number reads back as a double, not an int.
                string s = ((IFormattable)v).ToString(v is decimal ? null : "R", CultureInfo.InvariantCulture);
                w.WriteRawValue(s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? s + ".0" : s);
                return;
            }
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                w.WriteStartObject();
                foreach (DictionaryEntry e in dict)
                {
                    w.WritePropertyName(System.Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    Write(w, e.Value);
                }
                w.WriteEndObject();
                return;
            }
            if (v is IEnumerable)
            {
                w.WriteStartArray();
                foreach (object o in (IEnumerable)v) Write(w, o);
                w.WriteEndArray();
                return;
            }
            w.WriteStartObject();
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.KeyValuePair<,>))
            {
                // A pair is written with its Key and Value (read back so by LeagueBoatHelper's rewards).
                w.WritePropertyName("Key");
                Write(w, t.GetProperty("Key").GetValue(v));
                w.WritePropertyName("Value");
                Write(w, t.GetProperty("Value").GetValue(v));
            }
            // JsonIgnore and JsonName attributes are not looked at in this stub, so every public
            // field and settable property is written under its own name; JsonFx skips ignored
            // members and renames the others.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                w.WritePropertyName(f.Name);
                Write(w, f.GetValue(v));
            }
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetGetMethod() == null || p.GetSetMethod() == null || p.GetIndexParameters().Length > 0) continue;
                w.WritePropertyName(p.Name);
                Write(w, p.GetValue(v));
            }
            w.WriteEndObject();
        }
    }
}
