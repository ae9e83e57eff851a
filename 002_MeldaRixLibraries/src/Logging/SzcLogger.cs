using MeldaRix.StorageCenter.Common.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace MeldaRix.Libraries.Logging;

/// <summary>
/// A typed logger for library code that is not handed one: it writes through log4net, where the
/// program's own logging is configured.
/// </summary>
public class SzcLogger<T> : ILogger<T>
{
    private static readonly ILoggerProvider Provider = new Log4NetLoggerProvider();
    private readonly ILogger _logger = Provider.CreateLogger(typeof(T).FullName ?? typeof(T).Name);

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _logger.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _logger.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => _logger.Log(logLevel, eventId, state, exception, formatter);
}
