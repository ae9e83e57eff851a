using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Backend.Tests;

/// <summary>
/// The zone services stand-in (stubs/ZoneServices, built with the tests but kept out of their output,
/// whose framework it would change), started from its own output on a free loopback port with the
/// given data file, and stopped when disposed.
/// </summary>
public sealed class ZoneServicesServer : IDisposable
{
    private static readonly Lazy<string> Program = new(() => Dotnet("msbuild", ProjectFolder(), "-getProperty:TargetPath").StandardOutput.ReadToEnd().Trim());

    private readonly Process _process;

    public ZoneServicesServer(string dataFile)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Dotnet(Program.Value, "--urls", Url, "--data", dataFile);
        while (_process.StandardOutput.ReadLine() is { } line && !line.Contains("Application started"))
        {
        }
        _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>The authority certificate that the server's HTTPS tunnel is trusted by (SSL_CERT_FILE).</summary>
    public static string CertificateFile(string dataFile) => Path.ChangeExtension(dataFile, ".pem");

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }

    private static string ProjectFolder([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "stubs", "ZoneServices"));

    private static Process Dotnet(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        return Process.Start(startInfo)!;
    }
}
