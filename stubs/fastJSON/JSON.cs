// Replacement for fastJSON (the JSON library a mod ships beside its DLL): the calls the plugins make, on System.Text.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace fastJSON
{
    /// <summary>
    /// Each call builds fresh serializer options from a JSONParameters, the one passed or the
    /// static Parameters, with fields included, names matched without case and DateTime values
    /// going through the converter below.
    /// </summary>
    public sealed class JSONParameters
    {
        /// <summary>
        /// Never read, so no $type or $types entries are written, as fastJSON does with this on.
        /// </summary>
        public bool UseExtensions = true;
        public bool SerializeNullValues = true;
        public bool DateTimeMilliseconds = false;
        public bool UseUTCDateTime = true;
    }

    public static class JSON
    {
        public static JSONParameters Parameters = new JSONParameters();


        public static string ToJSON(object obj, JSONParameters param)
        {
            if (obj == null) return "null";
            return JsonSerializer.Serialize(obj, obj.GetType(), Options(param ?? Parameters));
        }

        public static T ToObject<T>(string json) => JsonSerializer.Deserialize<T>(json, Options(Parameters));

        /// <summary>Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, long, double, bool or null.</summary>
        public static object Parse(string json)
        {
            using (var doc = JsonDocument.Parse(json)) return ToValue(doc.RootElement);
        }

        private static object ToValue(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = ToValue(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new List<object>();
                    foreach (var i in e.EnumerateArray()) l.Add(ToValue(i));
                    return l;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.TryGetInt64(out var n) ? (object)n : e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        private static JsonSerializerOptions Options(JSONParameters p)
        {
            var o = new JsonSerializerOptions
            {
                IncludeFields = true,
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals | JsonNumberHandling.AllowReadingFromString,
                DefaultIgnoreCondition = p.SerializeNullValues ? JsonIgnoreCondition.Never : JsonIgnoreCondition.WhenWritingNull,
            };
            o.Converters.Add(new DateTimeConverter(p));
            return o;
        }

        private sealed class DateTimeConverter : JsonConverter<DateTime>
        {
            private readonly JSONParameters _p;
            public DateTimeConverter(JSONParameters p) { _p = p; }

            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => DateTime.Parse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
            {
                if (_p.UseUTCDateTime) value = value.ToUniversalTime();
                string format = _p.DateTimeMilliseconds ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss";
                writer.WriteStringValue(value.ToString(format, CultureInfo.InvariantCulture) + (_p.UseUTCDateTime ? "Z" : ""));
            }
        }
    }
}
