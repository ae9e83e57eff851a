using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend.Tests;

/// <summary>
/// The SharePoint connector's pages (SharePointConnector.Uploaders, built with the tests) served on a free loopback port by
/// its serve.sh (Mono's FastCGI server behind nginx), with the SharePoint stand-in's site in a
/// temp folder holding the document library "Docs", and the cloud stand-in's account "acc1" with
/// the zone "zone1" and the user alice@example.com, who signs in with HTTP Basic.
/// </summary>
public sealed class SharePointSite : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _log = new();

    public SharePointSite()
    {
        Directory.CreateDirectory(Library);
        Directory.CreateDirectory(Path.Combine(Root, "Configs"));
        File.WriteAllText(Path.Combine(Root, "Configs", "sharepointconnector-settings.json"), """{"SharePointConnector":{"IsEnabled":true}}""");
        File.WriteAllText(CloudFile, """
            {"Accounts":[{"Id":"acc1","Subdomain":"acme","CompanyName":"Acme"}],
             "Zones":[{"Id":"zone1","Secret":"zone-secret","AccountId":"acc1"}],
             "Users":[{"Id":"u1","Email":"alice@example.com","AccountId":"acc1","Roles":["Employee"]}]}
            """);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("alice@example.com:alice-pw")));

        var startInfo = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(SiteFolder(), "serve.sh"));
        startInfo.ArgumentList.Add(port.ToString());
        startInfo.Environment["SharePointSiteUrl"] = new Uri(Path.Combine(Root, "site")).AbsoluteUri;
        startInfo.Environment["MELDARIX_SZC_ROOT"] = Root;
        startInfo.Environment["MELDARIX_CLOUD"] = CloudFile;
        startInfo.Environment["MeldaRixUrl"] = "https://acme.cloud.test";
        startInfo.Environment["ZoneId"] = "zone1";
        startInfo.Environment["ZoneSecret"] = "zone-secret";
        startInfo.Environment["SignInUsers"] = "alice@example.com:alice-pw";
        _process = Process.Start(startInfo)!;
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // The first request starts the application; it must answer (here: no files) within a minute.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
            {
                Dispose();
                throw new InvalidOperationException("The SharePoint connector site did not come up (it needs mono-fastcgi-server4 and nginx-light):\n" + _log);
            }
            try
            {
                if (Client.PostAsync("upload.aspx?uploadid=rsu-0&parentid=x", new StringContent("")).Result.StatusCode == HttpStatusCode.OK)
                    break;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(500);
        }
    }

    public string Root { get; } = CliRunner.NewRoot();

    public string CloudFile => Path.Combine(Root, "cloud.json");

    /// <summary>The document library "Docs" on this machine.</summary>
    public string Library => Path.Combine(Root, "site", "Docs");

    /// <summary>The id of the library's root folder: "Docs:" in URL-safe Base64.</summary>
    public static string LibraryId => "RG9jczo";

    /// <summary>Signed in as alice@example.com.</summary>
    public HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(100) };

    public static string Md5(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

    /// <summary>POSTs the body to the url and gives back the answer's text.</summary>
    public string Post(string url, HttpContent body)
    {
        using var response = Client.PostAsync(url, body).Result;
        return response.Content.ReadAsStringAsync().Result;
    }

    /// <summary>Whether the cloud data file holds the connector's upload event of the file, waiting for it up to ten seconds.</summary>
    public bool HasUploadEvent(string fileName)
    {
        for (var i = 0; i < 50; i++, Thread.Sleep(200))
        {
            if ((JsonNode.Parse(File.ReadAllText(CloudFile))!["Events"]?.AsArray() ?? []).Any(e =>
                    (string?)e!["OperationName"] == "Upload" && (string?)e["ConnectorType"] == "SP" && (string?)e["FileName"] == fileName))
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        Client.Dispose();
        // serve.sh stops its servers and removes its run folder on TERM.
        Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        if (!_process.WaitForExit(10000))
            _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }

    private static string SiteFolder([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "SharePointConnector.Uploaders"));
}
