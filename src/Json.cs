/*
 * Parses JSON into plain .NET values and serialises them back. Read walks a JsonDocument through
 * Value recursively, and every number comes out as a double. The accessors read such trees without
 * casts and give their fallback for a missing key or a wrong type. Callers can therefore chain Get
 * over a parse result that may be null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Pritanex.RhinoPlugin
{
    /// <summary>
    /// JSON as plain values: Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool or
    /// null. Every accessor takes null or a value of another type and gives its fallback.
    /// </summary>
    internal static class Json
    {
        /// <summary>Null for empty or invalid text; never throws.</summary>
        public static object Read(string text)
        {
            // Whitespace-only text also gives null, without parsing.
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                // Value copies every string and number out of the elements, so the result stays
                // valid after the document is disposed.
                using (JsonDocument document = JsonDocument.Parse(text)) return Value(document.RootElement);
            }
            catch (JsonException) { return null; }
        }

        static object Value(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new Dictionary<string, object>();
                    // With duplicate property names, the last one wins, because the indexer
                    // overwrites.
                    foreach (JsonProperty p in e.EnumerateObject()) obj[p.Name] = Value(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray()) list.Add(Value(item));
                    return list;
                case JsonValueKind.String: return e.GetString();
                // Integers become doubles too (3 reads as 3.0), which is why Num tests only for
                // double.
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // JSON null, and any other kind, map to null.
                default: return null;
            }
        }

        public static string Write(object value) { return JsonSerializer.Serialize(value); }

        public static object Get(object obj, string key)
        {
            object value;
            var dict = Obj(obj);
            // A key stored with a null value gives the same null as a missing key.
            return dict != null && key != null && dict.TryGetValue(key, out value) ? value : null;
        }

        public static string Str(object obj, string key, string fallback = null) { return Get(obj, key) as string ?? fallback; }

        public static double Num(object obj, string key, double fallback)
        {
            object value = Get(obj, key);
            // A numeric string such as "3" is not a double, so it gives the fallback.
            return value is double ? (double)value : fallback;
        }

        /// <summary>
        /// True only for a stored boolean true; anything else gives false.
        /// </summary>
        public static bool Bool(object obj, string key) { return Get(obj, key) as bool? == true; }

        /// <summary>
        /// A missing list gives a fresh empty list each call, so items added to it are not kept.
        /// </summary>
        public static List<object> Arr(object value) { return value as List<object> ?? new List<object>(); }

        public static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object>; }
    }
}
