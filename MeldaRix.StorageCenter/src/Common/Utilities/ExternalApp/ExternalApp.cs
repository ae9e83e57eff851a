/*
 * Runs another program with the given arguments until it exits and returns its exit code, standard
 * output and standard error. A start that yields no process raises ExternalAppInvocationException.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

public record ExternalAppCallResult(int ExitCode, string Output, string Error);

public class ExternalAppInvocationException(string app, string args, string message)
    : Exception($"{app} {args}: {message}")
{
    public string App { get; } = app;

    public string Args { get; } = args;
}

/// <summary>
/// Runs another program to its end and gives back its exit code and output.
/// </summary>
public class ExternalApp(ILogger<ExternalApp> logger)
{
    public ExternalAppCallResult Run(string exe, IEnumerable<string> args)
    {
        var startInfo = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument as its own item, so spaces or quotes inside one need
        // no escaping.
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        logger.LogDebug("Running {Exe}", exe);
        using var process = Process.Start(startInfo) ?? throw new ExternalAppInvocationException(exe, string.Empty, "The process did not start.");
        // Stderr is drained in the background while stdout is read to its end; reading them one
        // after the other could deadlock once the child fills the pipe nobody is reading.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        logger.LogDebug("{Exe} exited with {ExitCode}", exe, process.ExitCode);
        return new ExternalAppCallResult(process.ExitCode, output, error.Result);
    }
}
