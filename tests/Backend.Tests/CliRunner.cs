using System.Diagnostics;

namespace Backend.Tests;

/// <summary>
/// Runs the built SzcCli from the test's output folder as its own process, with its folders rooted
/// at a temp folder, and gives back its exit code and output.
/// </summary>
public static class CliRunner
{
    public static (int ExitCode, string Output) Run(string root, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SzcCli.dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["MELDARIX_SZC_ROOT"] = root;

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>A new empty folder to root a run at.</summary>
    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "szc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }
}
