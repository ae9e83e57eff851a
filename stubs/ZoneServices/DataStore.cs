// Stand-in support: the data file that every zone service of this stand-in stores its state in,
// one top-level section per service, so a run can read back what the services hold.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZoneServices;

public class DataStore
{
    private readonly string _path;
    private readonly object _sync = new();
    private readonly JsonObject _root;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public DataStore(string path)
    {
        _path = path;
        _root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
    }

    /// <summary>Runs a read or change of the named section under one lock; a change is saved.</summary>
    public T Use<T>(string section, Func<JsonObject, T> action, bool save = false)
    {
        lock (_sync)
        {
            if (_root[section] is not JsonObject node)
            {
                _root[section] = node = new JsonObject();
            }

            T result = action(node);
            if (save)
            {
                File.WriteAllText(_path, _root.ToJsonString(Options));
            }

            return result;
        }
    }
}
