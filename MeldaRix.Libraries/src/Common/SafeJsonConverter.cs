/*
 * Sends all Newtonsoft.Json reads and writes through one shared settings object, and
 * JsonExtensions offers the same calls as extension methods on string and object.
 */
using Newtonsoft.Json;

namespace MeldaRix.Libraries.Common;

/// <summary>
/// JSON with settings that never take a type name from the input.
/// </summary>
public static class SafeJsonConverter
{
    /// <summary>
    /// Reading input nested deeper than 64 levels throws. The object is public and mutable, so any
    /// change to it affects every caller.
    /// </summary>
    public static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.None,
        MaxDepth = 64,
    };

    /// <summary>
    /// The input "null" yields null even though the return type is not nullable.
    /// </summary>
    public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings)!;

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);

    public static string Serialize(object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting, Settings);
}

public static class JsonExtensions
{
    public static T Deserialize<T>(this string json) => SafeJsonConverter.Deserialize<T>(json);

    public static string Serialize(this object value, Formatting formatting = Formatting.None) => SafeJsonConverter.Serialize(value, formatting);
}
