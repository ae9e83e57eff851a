using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

/// <summary>
/// A typed logger that sends everything to the logger it is given.
/// </summary>
public class LogRedirector<T>(ILogger logger) : ILogger<T>
{
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => logger.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => logger.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => logger.Log(logLevel, eventId, state, exception, formatter);
}
