using MeldaRix.StorageCenter.Common.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace MeldaRix.Libraries.Logging;

/// <summary>
/// A typed logger for library code that is not handed one: it writes through log4net, where the
/// program's own logging is configured.
/// </summary>
public class SzcLogger<T>() : LogRedirector<T>(Provider.CreateLogger(typeof(T).FullName ?? typeof(T).Name))
{
    private static readonly ILoggerProvider Provider = new Log4NetLoggerProvider();
}
