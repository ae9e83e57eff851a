using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MeldaRix.StorageCenter.SzcCli.Commands;

internal static class ConfigurationHelpers
{
    public static bool IsMultiTenant()
    {
        // Each getter exits the process on configuration load errors instead of returning a
        // default.
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider.GetRequiredService<IOptions<StorageCenterOptions>>().Value.IsMultiTenant;
    }

    public static bool IsDlpEnabled()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider.GetRequiredService<IOptions<DlpFileScanTaskOptions>>().Value.IsEnabled;
    }

    public static string ZoneId()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider.GetRequiredService<IOptions<StorageCenterOptions>>().Value.ZoneId;
    }

    public static string StorageLocation()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider.GetRequiredService<IOptions<StorageCenterOptions>>().Value.StorageLocation;
    }

    public static string MeldaRixUrl()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider.GetRequiredService<IOptions<StorageCenterOptions>>().Value.MeldaRixUrl;
    }

    public static string ZoneSecret_TempData2()
    {
        CommandHelpers.EnsureConfigurationLoadedWithoutErrors();

        return Program.ServiceProvider.GetRequiredService<IOptions<StorageCenterOptions>>().Value.TempData2;
    }

    /// <summary>
    /// Builds a separate service provider whose options come from the product configuration under
    /// basePath, which is not checked.
    /// </summary>
    public static IServiceProvider CreateOptionsServiceProvider(string basePath)
    {
        // This assumes that basePath is part of the _OnPremiseAppFolders.BasePath
        // but since we're not testing that basePath is actually, kind of,
        // correct, we allow running commands overriding basePath

        var product = new Product(basePath);

        // this is a bit convoluted,
        // but relies on configuration similar to normal componentent/product
        // configuration, but component/product storages aren't storing option
        // values directly, they only provide one or more file paths as sources
        // that in their turn hold the details via options tree structure;
        // since we're using Product, Component and Components to build the config
        // we get full config loaded, while having access to only part of it that we need
        // ex., "storage--enqueue-existing-files--http-timeout"

        var smgr = new SzcConfigurationManager(new Microsoft.Extensions.Configuration.ConfigurationManager(), true, null);

        smgr.AddDefaultConfiguration()
            .AddComponentStorage<ComponentOptionsBase>(product);

        return new ServiceCollection()
               .AddSingleton<IOptionsManager>(_ => smgr)
               .AddTransient(typeof(ILogger<>), typeof(NullLogger<>)) // default ILogger<> definition needed before the component options get registered
               .AddComponentOptions(product)
               .BuildServiceProvider();
    }
}
