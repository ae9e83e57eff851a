using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace MeldaRix.StorageCenter.SzcCli.ConfigurationMigration
{
  public class V5ConfigurationProvider : ConfigurationProvider
  {
    public const string StorageCenterKey = "StorageCenter";

    public const string Version = "v5";

    private readonly ILogger _logger;

    private readonly string _rootConfigPath;

    public V5ConfigurationProvider(string rootConfigPath, ILogger logger)
    {
      _rootConfigPath = rootConfigPath;
      _logger = logger ?? NullLogger.Instance;
    }

    public override void Load()
    {
      if (!Directory.Exists(_rootConfigPath))
      {
        return;
      }

      // Created only after the directory check, so a missing root leaves Data as it was; keys
      // compare without regard to case, as configuration keys do.
      Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      // Each source is read on its own, so one failing source does not stop the others.
      TryAddConfiguration(LoadRegistryFiles);
      TryAddConfiguration(LoadXmlFiles);
      TryAddConfiguration(LoadJsonFiles);
    }

    private void TryAddConfiguration(Action<IConfigurationBuilder> source)
    {
      try
      {
        var configBuilder = new ConfigurationBuilder();
        source(configBuilder);

        foreach (var item in configBuilder.Build().AsEnumerable())
        {
          // Data.Add throws on a duplicate key, and the catch then drops the rest of this source,
          // while entries already added stay.
          Data.Add($"{Version}:{item.Key}", item.Value);
        }
      }
      catch (Exception error)
      {
        _logger.LogError(error, "V5 configuration read error");
      }
    }

    /// <summary>
    /// Load V5 configuration from json files
    /// </summary>
    private void LoadJsonFiles(IConfigurationBuilder configBuilder)
    {
      foreach (var filePath in Directory.EnumerateFiles(_rootConfigPath, "*.json", SearchOption.AllDirectories))
      {
        var relativePath = filePath.Substring(_rootConfigPath.Length).TrimStart(Path.DirectorySeparatorChar);
        // A file directly under the root goes under StorageCenter; a file in a subfolder goes
        // under that subfolder's first name.
        var serviceName = relativePath.Split(Path.DirectorySeparatorChar).Length == 1 ? StorageCenterKey : relativePath.Split(Path.DirectorySeparatorChar)[0];

        try
        {
          string json = File.ReadAllText(filePath);

          JsonNodeOptions? options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

          var parsedValue = JsonNode.Parse(json, options, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

          // Files with a SchemaVersion property inside any top-level object are not loaded.
          if (!IsJsonHasSchema(parsedValue))
          {
            var objectWithRelevantName = new JsonObject { { "Json:" + serviceName, parsedValue } };

            configBuilder.AddJsonStream(new MemoryStream(Encoding.ASCII.GetBytes(objectWithRelevantName.ToJsonString())));
          }
        }
        catch (Exception error)
        {
          _logger.LogError(error, "Could not load v5 settings from file " + filePath);
        }
      }
    }

    /// <summary>
    /// Is json has schema validation file(*.schema.json)
    /// </summary>
    private static bool IsJsonHasSchema(JsonNode node)
    {
      try
      {
        // A root or top-level value that is not an object makes AsObject throw, which counts as
        // having no schema.
        return node?.AsObject()
          .AsEnumerable()
          .SelectMany(x => x.Value?.AsObject().AsEnumerable() ?? Array.Empty<KeyValuePair<string, JsonNode>>())
          .Any(x => x.Key == "SchemaVersion") ?? false;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Load V5 configuration from XML files
    /// </summary>
    private void LoadXmlFiles(IConfigurationBuilder configBuilder)
    {
      foreach (var filePath in Directory.EnumerateFiles(_rootConfigPath, "*.config", SearchOption.AllDirectories))
      {
        // Any path containing log4net, in either a folder or file name, is skipped.
        if (!filePath.Contains("log4net", StringComparison.OrdinalIgnoreCase))
        {
          var relativePath = filePath.Substring(_rootConfigPath.Length).TrimStart(Path.DirectorySeparatorChar);
          var serviceName = relativePath.Split(Path.DirectorySeparatorChar).Length == 1 ? StorageCenterKey : relativePath.Split(Path.DirectorySeparatorChar)[0];

          try
          {
            XmlDocument cfg = new XmlDocument();
            cfg.LoadXml(File.ReadAllText(filePath));

            var nodes = cfg.DocumentElement?.SelectNodes("//appSettings/*");
            if (nodes == null)
            {
              continue;
            }

            var appSettings = new Dictionary<string, string>();

            foreach (var item in nodes)
            {
              if (item is XmlElement element)
              {
                var key = "Xml:" + serviceName + ":" + element.GetAttribute("key");
                var value = element.GetAttribute("value");

                // remove only drops a key added earlier in the same file; any other element name
                // is ignored.
                if (element.Name == "remove")
                {
                  if (appSettings.ContainsKey(key))
                  {
                    appSettings.Remove(key);
                  }
                }

                if (element.Name == "add")
                {
                  appSettings[key] = value;
                }
              }
            }

            if (appSettings.Any())
            {
              configBuilder.AddInMemoryCollection(appSettings);
            }
          }
          catch (Exception error)
          {
            _logger.LogError(error, "Could not load v5 settings from file " + filePath);
          }
        }
      }
    }

    /// <summary>
    /// Load V5 configuration from registry files
    /// </summary>
    private void LoadRegistryFiles(IConfigurationBuilder builder)
    {
      foreach (var filePath in Directory.EnumerateFiles(_rootConfigPath, "*.reg", SearchOption.AllDirectories))
      {
        try
        {
          List<string> items = new List<string> { "" };

          var lines = File.ReadAllLines(filePath);

          foreach (var line in lines)
          {
            if (line.Length == 0)
            {
              continue;
            }

            if (line[0] == '[' || line[0] == '"' || line[0] == '@')
            {
              items.Add(line);
            }
            else
            {
              // A line that starts with neither bracket, quote nor at-sign is joined to the previous
              // entry, which rejoins values split over several lines.
              items[items.Count - 1] += line;
            }
          }

          if (!items[0].StartsWith("Windows Registry"))
          {
            continue;
          }

          // The first entry holds any text before the first key or value line, so the header check
          // uses it and it is then dropped; entries under five characters are skipped as too short
          // to be a key or value, and a key's unnamed default value (@=...) maps to no setting.
          items = items.Skip(1).Where(x => x.Length >= 5 && x[0] != '@')
            .Select(x =>
            {
              if (x.StartsWith("[") && x.EndsWith("]"))
              {
                // Section names get a Reg: prefix so registry keys sit apart from the Xml: and
                // Json: keys.
                return x.Insert(1, "Reg:");
              }

              // A DWORD value, "Name"=dword:0000001e, becomes Name=30.
              var dword = Regex.Match(x, "^\"(.+)\"=dword:([0-9a-fA-F]{1,8})$");
              if (dword.Success)
              {
                return dword.Groups[1].Value + "=" + Convert.ToUInt32(dword.Groups[2].Value, 16);
              }

              // Strips the outer quotes and splits on the quote-equals-quote separator, so
              // "Name"="C:\\x" becomes Name=C:\x after unescaping; a line without that separator,
              // such as another non-string value (hex:...), keeps a quote in its name and so maps to
              // no setting.
              var parts = x.Substring(1, x.Length - 2).Split("\"=\"");
              return parts.Length == 1 ? parts[0] : parts[0] + "=" + Regex.Unescape(string.Concat(parts.Skip(1)));
            })
            .ToList();

          var stream = new MemoryStream(Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, items)));

          stream.Position = 0;

          builder.AddIniStream(stream);
        }
        catch (Exception error)
        {
          _logger.LogError(error, $"Could not load v5 settings from file {filePath}");
        }
      }
    }
  }
}
