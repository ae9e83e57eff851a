using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MeldaRix.StorageCenter.Common.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

public interface IWritableOptions
{
    /// <summary>
    /// Writes the section to its file; unless forced, only when the file does not hold it yet.
    /// </summary>
    void Init(bool force);
}

public interface IWritableOptions<out T> : IWritableOptions where T : class, new()
{
    T Value { get; }

    /// <summary>
    /// Applies every update to a copy of <see cref="Value"/>; when all succeed, saves the section
    /// to its file and makes the copy the new value.
    /// </summary>
    CallResult TryUpdate(params Func<T, CallResult>[] updates);

    /// <summary>
    /// Reads the value again from the settings.
    /// </summary>
    void Reload();
}

/// <summary>
/// An options section bound from the settings, that saves itself back to its JSON file.
/// </summary>
public class WritableOptions<T> : IWritableOptions<T> where T : class, new()
{
    private static JsonSerializerOptions JsonOptions => SettingsJson.Options;

    private readonly IOptionsManager _manager;
    private readonly ConfigurationStorageItem _storage;
    private readonly ILogger _logger;
    private T _value;

    public WritableOptions(IOptionsManager manager, ConfigurationStorageItem storage, ILogger logger)
    {
        _manager = manager;
        _storage = storage;
        _logger = logger;
        _value = Bind();
        // The settings read again (a reload, or a file changed under a source that watches it) are the new value.
        ChangeToken.OnChange(() => manager.GetSection(storage.SectionName).GetReloadToken(), () => _value = Bind());
    }

    public T Value => _value;

    public CallResult TryUpdate(params Func<T, CallResult>[] updates)
    {
        try
        {
            var copy = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(_value, JsonOptions), JsonOptions)!;
            var result = CallResult.AssumeSuccess();
            foreach (var update in updates)
                result = CallResult.Eval(result, update(copy));

            if (!result)
                return result;

            Save(copy);
            _value = copy;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving '{Section}' to {File} failed", _storage.SectionName, _storage.FilePath);
            return CallResult.Fail(ex.Message, ex);
        }
    }

    public void Init(bool force)
    {
        if (force || ReadFile()[_storage.SectionName] is null)
            Save(_value);
    }

    public void Reload()
    {
        _manager.Reload();
        _value = Bind();
    }

    private T Bind() => _manager.GetSection(_storage.SectionName).Get<T>() ?? new T();

    private JsonObject ReadFile()
    {
        if (!File.Exists(_storage.FilePath))
            return new JsonObject();
        var text = File.ReadAllText(_storage.FilePath);
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
    }

    private void Save(T value)
    {
        var document = ReadFile();
        document[_storage.SectionName] = JsonSerializer.SerializeToNode(value, JsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(_storage.FilePath)!);
        File.WriteAllText(_storage.FilePath, document.ToJsonString(JsonOptions));
    }
}

/// <summary>
/// How sections are written to the settings files.
/// </summary>
internal static class SettingsJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}
