/*
 * Holds one synced record whose data values stay loosely typed and are converted only when read.
 * Typed reads go through AsString, AsInt and AsDouble, which accept plain values, JsonElement and
 * JsonNode alike and fall back to an empty string or zero. ToJson builds the
 * kind/id/updated/deleted/data envelope and FromJson reads it back, deep-cloning each data node
 * because a JsonNode can belong to only one parent. CanonicalJson sorts keys so equal data gives
 * the same string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanbelix.Core.Store;

/// <summary>
/// A cloud-syncable unit: one record (or deleted tombstone). Data values are
/// kept raw-typed (string/number/bool/array/JSON node) and decoded only when
/// read, so the sync and the JSON cache serializer handle any payload uniformly.
/// Typed reads fall back to an empty or zero value when a value has the wrong shape.
/// </summary>
public sealed class CloudRecord
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public double Updated { get; set; }
    public bool Deleted { get; set; }
    public Dictionary<string, object?> Data { get; set; } = [];

    /// <summary>
    /// The data dictionary is stored by reference, so later changes by the caller show up in this
    /// record.
    /// </summary>
    public CloudRecord(string kind, string id, double updated, bool deleted,
                       Dictionary<string, object?> data)
    { Kind = kind; Id = id; Updated = updated; Deleted = deleted; Data = data; }

    // === typed reads ===
    public string Str(string key) => Data.TryGetValue(key, out object? v) ? AsString(v) : "";

    public int Int(string key) => Data.TryGetValue(key, out object? v) ? AsInt(v) : 0;

    public double Dbl(string key) => Data.TryGetValue(key, out object? v) ? AsDouble(v) : 0;

    /// <summary>
    /// Non-string JSON nodes come back as their JSON text, so an array node yields a string like
    /// ["a","b"]. Other values use their invariant-culture string.
    /// </summary>
    public static string AsString(object? v) => v switch
    {
        string s => s,
        JsonElement e when e.ValueKind == JsonValueKind.String => e.GetString() ?? "",
        JsonNode n => n.GetValueKind() == JsonValueKind.String
            ? n.GetValue<string>()
            : n.ToJsonString(),
        not null => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "",
        null => "",
    };

    /// <summary>
    /// Numbers that are not Int32 are cast through double, which truncates: 2.9 becomes 2. JSON
    /// true gives 1, while JSON strings and false give 0. A plain string such as "42" goes through
    /// Convert and gives 42, and "abc" falls back to 0.
    /// </summary>
    public static int AsInt(object? v) => v switch
    {
        int i => i,
        bool b => b ? 1 : 0,
        JsonElement e => e.ValueKind switch
        {
            JsonValueKind.Number => e.TryGetInt32(out int i) ? i : (int)e.GetDouble(),
            JsonValueKind.True => 1,
            _ => 0,
        },
        JsonNode n => n.GetValueKind() switch
        {
            JsonValueKind.Number => (int)n.GetValue<double>(),
            JsonValueKind.True => 1,
            _ => 0,
        },
        not null => TryConvert(v, 0, x => Convert.ToInt32(x, System.Globalization.CultureInfo.InvariantCulture)),
        null => 0,
    };

    /// <summary>
    /// Unlike AsInt, JSON booleans give 0 here. A plain bool goes through Convert, so true gives 1.
    /// </summary>
    public static double AsDouble(object? v) => v switch
    {
        double d => d,
        int i => i,
        JsonElement e when e.ValueKind == JsonValueKind.Number => e.GetDouble(),
        JsonNode n => n.GetValueKind() == JsonValueKind.Number ? n.GetValue<double>() : 0,
        not null => TryConvert(v, 0d, x => Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture)),
        null => 0,
    };

    private static T TryConvert<T>(object v, T fallback, Func<object, T> convert)
    {
        // Only format and cast failures fall back; any other exception from the conversion
        // propagates.
        try { return convert(v); } catch (FormatException) { return fallback; } catch (InvalidCastException) { return fallback; }
    }

    // === array reads ===
    public static List<string> AsStringList(object? v) => v switch
    {
        IEnumerable<string> s => [.. s],
        string s => [s],
        JsonArray arr => [.. arr.Select(x => AsString(x))],
        JsonElement e when e.ValueKind == JsonValueKind.Array
            => [.. e.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "")],
        JsonNode n when n.GetValueKind() == JsonValueKind.String => [n.GetValue<string>()],
        _ => [],
    };

    // === JSON <-> data ===
    public static JsonObject ToJsonObject(Dictionary<string, object?> data)
    {
        JsonObject o = [];
        foreach ((string k, object? v) in data)
            o[k] = ToJsonNode(v);
        return o;
    }

    /// <summary>
    /// Case order matters: a string is matched before the IEnumerable&lt;string&gt; case. A
    /// JsonElement is re-parsed from its raw text so the result is an independent node. Unknown
    /// types are stored as their invariant string form.
    /// </summary>
    private static JsonNode? ToJsonNode(object? v) => v switch
    {
        string s => JsonValue.Create(s),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        bool b => JsonValue.Create(b),
        double d => JsonValue.Create(d),
        IEnumerable<string> arr => new JsonArray(arr.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
        JsonNode n => n.DeepClone(),
        JsonElement e => JsonNode.Parse(e.GetRawText()),
        not null => JsonValue.Create(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)),
        null => null,
    };

    /// <summary>
    /// Values stay as JsonNode clones, and the typed reads decode them later.
    /// </summary>
    public static Dictionary<string, object?> FromJsonObject(JsonObject o)
    {
        Dictionary<string, object?> d = [];
        foreach ((string k, JsonNode? n) in o)
            d[k] = n?.DeepClone();
        return d;
    }

    /// Key-sorted compact JSON of the data dict.
    public static string CanonicalJson(Dictionary<string, object?> data)
    {
        JsonObject o = [];
        // Ordinal key order makes the output independent of insertion order: data with keys b then
        // a serializes as {"a":…,"b":…}.
        foreach (string k in data.Keys.OrderBy(x => x, StringComparer.Ordinal))
            o[k] = ToJsonNode(data[k]);
        return o.ToJsonString();
    }

    /// data as a JsonObject (empty for tombstones).
    public JsonObject DataJson() => Deleted ? new JsonObject() : ToJsonObject(Data);

    /// Full envelope for the JSON cache / wire object.
    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind,
        ["id"] = Id,
        ["updated"] = Updated,
        ["deleted"] = Deleted,
        ["data"] = DataJson(),
    };

    public static CloudRecord FromJson(JsonNode? node)
    {
        // Input that is null or not an object yields an empty live record with Kind and Id set to
        // "" and Updated set to 0.
        JsonObject o = node as JsonObject ?? [];
        Dictionary<string, object?> data = [];
        if (o["data"] is JsonObject dataObj)
            foreach ((string k, JsonNode? n) in dataObj)
                data[k] = n?.DeepClone();
        bool deleted = false;
        // Deleted counts as true for JSON true or any nonzero number. Strings, false and a missing
        // key leave it false.
        if (o["deleted"] is JsonValue dv)
            deleted = dv.GetValueKind() switch
            {
                JsonValueKind.Number => dv.GetValue<double>() != 0,
                JsonValueKind.True => true,
                _ => false,
            };
        // A non-numeric or missing updated value reads as 0.
        return new(
            o["kind"]?.GetValue<string>() ?? "",
            o["id"]?.GetValue<string>() ?? "",
            o["updated"]?.GetValueKind() == JsonValueKind.Number ? o["updated"]!.GetValue<double>() : 0,
            deleted,
            data);
    }
}
