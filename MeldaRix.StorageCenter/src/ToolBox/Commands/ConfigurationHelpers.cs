/*
 * Reads single settings for the ToolBox commands and can build a separate options service provider
 * rooted at a given base path. Every accessor first calls EnsureConfigurationLoadedWithoutErrors,
 * which ends the process on load errors. It then resolves IOptions<T> from Program.ServiceProvider
 * and returns one property of its Value. No accessor can hand back settings from a failed load.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

namespace MeldaRix.StorageCenter.ToolBox.Commands;

internal static class ConfigurationHelpers
{
    public static bool IsMultiTenant()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();
        return Program.ServiceProvider
            .GetRequiredService<IOptions<StorageCenterOptions>>()
            .Value.IsMultiTenant
            ;
    }

    public static bool IsDlpEnabled()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider
            .GetRequiredService<IOptions<DlpFileScanTaskOptions>>()
            .Value.IsEnabled
            ;
    }

    public static string ZoneId()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();
        return Program.ServiceProvider
            .GetRequiredService<IOptions<StorageCenterOptions>>()
            .Value.ZoneId
            ;
    }

    public static string StorageLocation()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();
        return Program.ServiceProvider
            .GetRequiredService<IOptions<StorageCenterOptions>>()
            .Value.StorageLocation
            ;
    }


    public static string MeldaRixUrl()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider
            .GetRequiredService<IOptions<StorageCenterOptions>>()
            .Value.MeldaRixUrl
            ;
    }


    /// <summary>
    /// Returns StorageCenterOptions.TempData2 as stored, with no decoding.
    /// </summary>
    public static string ZoneSecret_TempData2()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();
        return Program.ServiceProvider
            .GetRequiredService<IOptions<StorageCenterOptions>>()
            .Value.TempData2
            ;
    }

    
    /// <summary>
    /// Builds a provider that does not depend on Program.ServiceProvider. It combines default
    /// configuration with component storage for the Product at basePath. The factory returns the
    /// single manager created here, so every IOptionsManager resolution shares it.
    /// </summary>
    public static IServiceProvider CreateOptionsServiceProvider(string basePath)
    {
        Product product = new (basePath);
        var configurationManager = new SzcConfigurationManager(configurationManager: new(), setDefault: true);

        configurationManager
            .AddDefaultConfiguration()
            .AddComponentStorage<ComponentOptionsBase>(product)
            ;

        return new ServiceCollection()
            .AddSingleton<IOptionsManager>(_ => configurationManager)
            .AddTransient(typeof(ILogger<>), typeof(NullLogger<>))
            .AddComponentOptions(product)
            .BuildServiceProvider()
            ;
    }
}
