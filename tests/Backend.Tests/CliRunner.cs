using System.Diagnostics;

namespace Backend.Tests;

/// <summary>
/// Runs the built SzcCli from the test's output folder as its own process, with its folders rooted
/// at a temp folder, and gives back its exit code and output.
/// </summary>
public static class CliRunner
{
    public static (int ExitCode, string Output) Run(string root, params string[] args) => Run(root, new Dictionary<string, string>(), args);

    /// <summary>The same, with more environment variables (e.g. the cloud stand-in's data file).</summary>
    public static (int ExitCode, string Output) Run(string root, IDictionary<string, string> environment, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // Runs with the test project's runtime settings and dependencies, which hold SzcCli's too.
        foreach (var arg in new[] { "exec", "--runtimeconfig", Path.Combine(AppContext.BaseDirectory, "Backend.Tests.runtimeconfig.json"),
                                    "--depsfile", Path.Combine(AppContext.BaseDirectory, "Backend.Tests.deps.json"), Path.Combine(AppContext.BaseDirectory, "SzcCli.dll") })
            startInfo.ArgumentList.Add(arg);
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["MELDARIX_SZC_ROOT"] = root;
        foreach (var (name, value) in environment)
            startInfo.Environment[name] = value;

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
