using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Common.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// Opens a named scope, logging its start and end at debug level.
    /// </summary>
    public static IDisposable BeginScope(ILogger logger, string name)
    {
        logger.LogDebug("{Scope} started", name);
        var scope = logger.BeginScope(name);
        return new ScopeEnd(() =>
        {
            scope?.Dispose();
            logger.LogDebug("{Scope} ended", name);
        });
    }

    private sealed class ScopeEnd(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}
