// Stand-in for an Office Online (WOPI) server's discovery document, GET hosting/discovery, which
// `config migrate` and `config approve-discovery` load from WopiServerOptions.OfficeOnlineServerUri:
// they need a proof key and, in the external-https zone, the app of the preview provider ("Word",
// or "writer" for Collabora). The apps and their actions come from the data file's "discovery"
// section, { "apps": { "Word": [ { "name": "view", "ext": "docx" } ] } }; the proof key is made on
// the first request and kept there too.
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Text.Json.Nodes;

namespace ZoneServices;

public class DiscoveryService : IZoneService
{
    public void Map(WebApplication app, DataStore store) =>
        app.MapGet("/hosting/discovery", (HttpRequest request) => store.Use("discovery", section =>
        {
            if (section["proofKey"] == null)
            {
                using var created = RSA.Create(2048);
                section["proofKey"] = Convert.ToBase64String(created.ExportSubjectPublicKeyInfo());
            }

            var apps = (section["apps"] as JsonObject ?? []).Select(app => new XElement("app", new XAttribute("name", app.Key),
                (app.Value as JsonArray ?? []).OfType<JsonObject>().Select(action => new XElement("action",
                    action.Select(field => new XAttribute(field.Key, (string?)field.Value ?? "")),
                    new XAttribute("urlsrc", $"{request.Scheme}://{request.Host}/hosting/{app.Key}/{action["name"]}?")))));
            var document = new XElement("wopi-discovery",
                new XElement("net-zone", new XAttribute("name", "external-https"), apps),
                new XElement("proof-key", new XAttribute("value", section["proofKey"]!.ToString())));
            return Results.Text(document.ToString(), "text/xml");
        }, save: true));
}
