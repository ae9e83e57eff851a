using Microsoft.Extensions.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

/// <summary>
/// Gives the options sections of the product's settings.
/// </summary>
public interface IOptionsManager
{
    IConfigurationSection GetSection(string key);

    void Reload();
}

/// <summary>
/// Gives the state sections of the product's settings.
/// </summary>
public interface IStateManager : IOptionsManager
{
}

public class SzcConfigurationManagerOptions
{
    /// <summary>
    /// When set, a source that fails to load is only recorded in <see cref="SzcConfigurationManager.Errors"/>
    /// and not written to the console.
    /// </summary>
    public bool SuppressSourceErrorLogging { get; set; }
}

public record ConfigurationLoadError(string Source, string Message, Exception Exception);

/// <summary>
/// Wraps the configuration manager it is given: its sources are that manager's own list, and a
/// settings file that fails to load is recorded instead of stopping the program.
/// </summary>
public class SzcConfigurationManager : IOptionsManager, IStateManager
{
    private readonly List<ConfigurationLoadError> _errors = [];

    public SzcConfigurationManager(ConfigurationManager configurationManager, bool ignoreLoadErrors = true, SzcConfigurationManagerOptions? options = null)
    {
        Manager = configurationManager;
        IgnoreLoadErrors = ignoreLoadErrors;
        Options = options ?? new SzcConfigurationManagerOptions();
    }

    public ConfigurationManager Manager { get; }

    public bool IgnoreLoadErrors { get; }

    public SzcConfigurationManagerOptions Options { get; }

    public IList<IConfigurationSource> Sources => ((IConfigurationBuilder)Manager).Sources;

    public bool HasLoadErrors => _errors.Count > 0;

    public IEnumerable<ConfigurationLoadError> Errors => _errors;

    public IConfigurationSection GetSection(string key) => Manager.GetSection(key);

    public void Reload()
    {
        _errors.Clear();
        ((IConfigurationRoot)Manager).Reload();
    }

    /// <summary>
    /// Handler for a file source's load failure: records it, and with <see cref="IgnoreLoadErrors"/>
    /// lets the other sources load.
    /// </summary>
    public void OnLoadException(FileLoadExceptionContext context)
    {
        var source = context.Provider.Source.Path ?? context.Provider.ToString() ?? "";
        _errors.Add(new ConfigurationLoadError(source, context.Exception.Message, context.Exception));
        if (!Options.SuppressSourceErrorLogging)
            Console.Error.WriteLine($"Configuration source '{source}' failed to load: {context.Exception.Message}");
        context.Ignore = IgnoreLoadErrors;
    }
}
