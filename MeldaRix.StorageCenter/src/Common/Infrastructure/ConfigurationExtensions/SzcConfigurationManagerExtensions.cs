using System.Text.Json;
using System.Text.Json.Nodes;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

public static class SzcConfigurationManagerExtensions
{
    /// <summary>
    /// Adds the default value of every section of the current product, as its options class sets
    /// them, below all other sources.
    /// </summary>
    public static SzcConfigurationManager AddDefaultConfiguration(this SzcConfigurationManager manager)
    {
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Product.V6.ConfigurationStorage)
        {
            var node = JsonSerializer.SerializeToNode(Activator.CreateInstance(item.Type), item.Type, SettingsJson.Options);
            Flatten(node, item.SectionName, data);
        }

        manager.Sources.Add(new MemoryConfigurationSource { InitialData = data });
        return manager;
    }

    /// <summary>
    /// Adds each settings file of the product whose sections are of type <typeparamref name="T"/>
    /// as a source. A missing or broken file is recorded as a load error; a missing one only when
    /// the files are not optional. With <paramref name="reloadOnChange"/> a changed file is read again.
    /// </summary>
    public static SzcConfigurationManager AddComponentStorage<T>(this SzcConfigurationManager manager, Product product, bool optional = true, ILogger? logger = null, bool reloadOnChange = false)
        where T : ComponentOptionsBase
    {
        foreach (var file in product.ConfigurationStorage.Where(x => typeof(T).IsAssignableFrom(x.Type)).Select(x => x.FilePath).Distinct())
        {
            logger?.LogDebug("Configuration source: {File}", file);
            var source = new JsonConfigurationSource
            {
                Path = Path.GetFullPath(file),
                Optional = optional,
                ReloadOnChange = reloadOnChange,
                OnLoadException = manager.OnLoadException,
            };
            source.ResolveFileProvider();
            manager.Sources.Add(source);
        }

        return manager;
    }

    /// <summary>
    /// Adds the settings files of the product as optional sources.
    /// </summary>
    public static SzcConfigurationManager AddComponentConfiguration(this SzcConfigurationManager manager, Product product, ILogger? logger = null)
        => manager.AddComponentStorage<ComponentOptionsBase>(product, true, logger);

    /// <summary>
    /// Registers <see cref="IOptions{T}"/> and <see cref="IWritableOptions{T}"/> for every section of
    /// the product; each writes to the section's own file.
    /// </summary>
    public static IServiceCollection AddComponentOptions(this IServiceCollection services, Product product)
    {
        foreach (var item in product.ConfigurationStorage)
        {
            var writableType = typeof(WritableOptions<>).MakeGenericType(item.Type);
            var loggerType = typeof(ILogger<>).MakeGenericType(writableType);
            services.AddSingleton(typeof(IWritableOptions<>).MakeGenericType(item.Type), sp =>
            {
                var manager = item.Type.Name.EndsWith("State") ? sp.GetService<IStateManager>() ?? sp.GetRequiredService<IOptionsManager>() : sp.GetRequiredService<IOptionsManager>();
                return Activator.CreateInstance(writableType, manager, item, sp.GetRequiredService(loggerType))!;
            });
            var optionsType = typeof(IOptions<>).MakeGenericType(item.Type);
            var factory = typeof(SzcConfigurationManagerExtensions).GetMethod(nameof(CreateOptions), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.MakeGenericMethod(item.Type);
            services.AddSingleton(optionsType, sp => factory.Invoke(null, [sp])!);
        }

        return services;
    }

    private static IOptions<T> CreateOptions<T>(IServiceProvider sp) where T : class, new()
        => new WritableOptionsValue<T>(sp.GetRequiredService<IWritableOptions<T>>());

    private sealed class WritableOptionsValue<T>(IWritableOptions<T> writable) : IOptions<T> where T : class, new()
    {
        public T Value => writable.Value;
    }

    private static void Flatten(JsonNode? node, string path, IDictionary<string, string?> data)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var (key, value) in obj)
                    Flatten(value, $"{path}:{key}", data);
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    Flatten(array[i], $"{path}:{i}", data);
                break;
            case JsonValue value:
                data[path] = value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
                break;
        }
    }
}
