/*
 * Bridges Microsoft.Extensions.Logging to log4net. Each ILogger it creates wraps a log4net logger
 * of the same category in this assembly's repository and maps each LogLevel to the matching
 * log4net method. ConsoleLogger first adds a console appender to that repository's root, once per
 * process, so that all of these loggers also print to the console afterwards.
 */
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

/// <summary>
/// Hands out loggers that write through log4net. The console configuration prints information and
/// above; debug output is kept for the log.
/// </summary>
public sealed class Log4NetLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Guards the one-time console setup so that concurrent first calls add only one appender,
    /// which keeps each message from printing twice.
    /// </summary>
    private static readonly object SyncLock = new();
    private static bool _consoleConfigured;

    /// <summary>
    /// The repository is looked up by this assembly, the same one ConsoleLogger configures, so
    /// loggers made here share its appenders.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Log4NetLogger(LogManager.GetLogger(Assembly.GetExecutingAssembly(), categoryName));

    public void Dispose()
    {
    }

    /// <summary>
    /// A logger of the given name that writes to the console.
    /// </summary>
    public static ILogger ConsoleLogger(string name)
    {
        lock (SyncLock)
        {
            if (!_consoleConfigured)
            {
                var hierarchy = (Hierarchy)LogManager.GetRepository(Assembly.GetExecutingAssembly());
                var layout = new PatternLayout("%message%newline");
                layout.ActivateOptions();
                var appender = new ConsoleAppender { Layout = layout, Threshold = Level.Info };
                appender.ActivateOptions();
                hierarchy.Root.AddAppender(appender);
                // Root level All lets every event reach the appenders, so only the console
                // appender's Info threshold filters what prints.
                hierarchy.Root.Level = Level.All;
                hierarchy.Configured = true;
                _consoleConfigured = true;
            }
        }

        return new Log4NetLoggerProvider().CreateLogger(name);
    }

    private sealed class Log4NetLogger(ILog log) : ILogger
    {
        /// <summary>
        /// The returned handle, when disposed, cuts this thread's NDC stack back to its depth
        /// before the push, which also drops inner scopes still open.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => ThreadContext.Stacks["NDC"].Push(state.ToString());

        /// <summary>
        /// Trace has no log4net level, so it shares Debug's check; LogLevel.None and unknown values
        /// are never enabled.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace or LogLevel.Debug => log.IsDebugEnabled,
            LogLevel.Information => log.IsInfoEnabled,
            LogLevel.Warning => log.IsWarnEnabled,
            LogLevel.Error => log.IsErrorEnabled,
            LogLevel.Critical => log.IsFatalEnabled,
            _ => false,
        };

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Checking the level first means the formatter never runs for events nothing would
            // record.
            if (!IsEnabled(logLevel))
                return;

            var message = formatter(state, exception);
            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                    log.Debug(message, exception);
                    break;
                case LogLevel.Information:
                    log.Info(message, exception);
                    break;
                case LogLevel.Warning:
                    log.Warn(message, exception);
                    break;
                case LogLevel.Error:
                    log.Error(message, exception);
                    break;
                case LogLevel.Critical:
                    log.Fatal(message, exception);
                    break;
            }
        }
    }
}
