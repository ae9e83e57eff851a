using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MeldaRix.Libraries.V6Compatibility;

/// <summary>
/// Reaches the current settings from code that is not handed them: through the service provider
/// the program sets at its start.
/// </summary>
public static class V6Config
{
    private static IServiceProvider? _serviceProvider;

    public static void SetServiceProvider(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    private static IServiceProvider ServiceProvider => _serviceProvider ?? throw new InvalidOperationException("V6Config has no service provider; call SetServiceProvider first.");

    public static T Get<T>() where T : class, new() => ServiceProvider.GetRequiredService<IOptions<T>>().Value;

    public static IWritableOptions<T> GetWritable<T>() where T : class, new() => ServiceProvider.GetRequiredService<IWritableOptions<T>>();
}
