// Stand-in for JsonFx 1.4's JsonFx.Json.JsonReader: parsing is handed on to System.Text.Json (JsonDocument);
// objects come back as Dictionary<string, object>, arrays as typed arrays, numbers as int, long or double.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace JsonFx.Json
{
    public static class JsonReader
    {
        static readonly JsonDocumentOptions Options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static object Deserialize(string value)
        {
            return Parse(value, false);
        }

        public static T Deserialize<T>(string value)
        {
            return CoerceType<T>(Parse(value, false));
        }

        public static T CoerceType<T>(object value)
        {
            return (T)Coerce(value, typeof(T));
        }

        // lists: MiniJSON's typing (List<object>, long); otherwise typed arrays, int where a number fits.
        internal static object Parse(string value, bool lists)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            // Malformed input throws System.Text.Json's JsonException here, not JsonFx's
            // JsonDeserializationException.
            using (JsonDocument doc = JsonDocument.Parse(value, Options))
                return Convert(doc.RootElement, lists);
        }

        static object Convert(JsonElement e, bool lists)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    foreach (JsonProperty p in e.EnumerateObject())
                        d[p.Name] = Convert(p.Value, lists);
                    return d;
                case JsonValueKind.Array:
                    List<object> items = new List<object>();
                    foreach (JsonElement i in e.EnumerateArray())
                        items.Add(Convert(i, lists));
                    return lists ? items : TypedArray(items);
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    string raw = e.GetRawText();
                    if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
                    {
                        int n; long l;
                        if (!lists && e.TryGetInt32(out n)) return n;
                        if (e.TryGetInt64(out l)) return l;
                    }
                    return e.GetDouble();
                default: return null;
            }
        }

        // The common type of the non-null elements gives the array type; mixed, empty or value types with nulls give object[].
        static Array TypedArray(List<object> items)
        {
            Type t = null;
            bool nulls = false;
            foreach (object o in items)
            {
                if (o == null) nulls = true;
                else if (t == null) t = o.GetType();
                else if (t != o.GetType()) { t = typeof(object); break; }
            }
            if (t == null || (nulls && t.IsValueType)) t = typeof(object);
            Array a = Array.CreateInstance(t, items.Count);
            for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
            return a;
        }

        internal static object Coerce(object value, Type t)
        {
            if (value == null)
                return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(value))
                return value;
            Type under = Nullable.GetUnderlyingType(t);
            if (under != null)
                return Coerce(value, under);
            if (t.IsEnum)
                return value is string ? Enum.Parse(t, (string)value, true) : Enum.ToObject(t, value);
            if (value is IConvertible && (t.IsPrimitive || t == typeof(string) || t == typeof(decimal)))
                return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            if (t.IsArray && value is IEnumerable)
            {
                List<object> src = new List<object>();
                foreach (object o in (IEnumerable)value) src.Add(o);
                Array a = Array.CreateInstance(t.GetElementType(), src.Count);
                for (int i = 0; i < src.Count; i++) a.SetValue(Coerce(src[i], t.GetElementType()), i);
                return a;
            }
            IDictionary dict = value as IDictionary;
            if (dict != null && typeof(IDictionary).IsAssignableFrom(t))
            {
                IDictionary result = (IDictionary)Activator.CreateInstance(t);
                Type[] kv = t.IsGenericType ? t.GetGenericArguments() : new[] { typeof(object), typeof(object) };
                foreach (DictionaryEntry entry in dict)
                    result[Coerce(entry.Key, kv[0])] = Coerce(entry.Value, kv[1]);
                return result;
            }
            if (value is IEnumerable && typeof(IList).IsAssignableFrom(t))
            {
                IList list = (IList)Activator.CreateInstance(t);
                Type et = t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                foreach (object o in (IEnumerable)value) list.Add(Coerce(o, et));
                return list;
            }
            if (dict != null)
            {
                object obj = Activator.CreateInstance(t, true);
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
                foreach (DictionaryEntry entry in dict)
                {
                    // Members are matched only by their exact public name; the JsonName and
                    // JsonIgnore attributes that JsonFx reads are not looked at here.
                    string name = entry.Key.ToString();
                    FieldInfo f = t.GetField(name, flags);
                    if (f != null && !f.IsInitOnly) { f.SetValue(obj, Coerce(entry.Value, f.FieldType)); continue; }
                    PropertyInfo p = t.GetProperty(name, flags);
                    if (p != null && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0) p.SetValue(obj, Coerce(entry.Value, p.PropertyType));
                }
                return obj;
            }
            // This stub throws InvalidCastException, where JsonFx throws its own
            // JsonTypeCoercionException.
            throw new InvalidCastException("Cannot coerce " + value.GetType() + " to " + t);
        }
    }
}
