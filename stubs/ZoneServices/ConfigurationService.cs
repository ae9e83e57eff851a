// Stand-in for the zone's configuration service (at StorageCenterOptions.PrimaryConfigServiceUrl),
// to which `config restore` posts the zone configuration of an older text backup:
// POST api/StroageZoneConfig/?&h=<hash> with a StorageZoneConfig JSON object. The hash is the
// lower-case hex HMAC-SHA256 of the request's path (and query before `h`) under the zone's
// passphrase (MeldaRix.Libraries' ConfigServiceUrlSignerFactory), checked against the "passphrase" of the data
// file's "zoneConfig" section; the last configuration received is kept there too.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using System.Text.Json.Nodes;

namespace ZoneServices;

public class ConfigurationService : IZoneService
{
    public void Map(WebApplication app, DataStore store)
    {
        app.MapPost("/api/StroageZoneConfig", async (HttpContext context) =>
        {
            var request = context.Request;
            string target = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
            int signature = target.LastIndexOf("&h=", StringComparison.Ordinal);
            JsonNode? config;
            try
            {
                config = await JsonNode.ParseAsync(request.Body);
            }
            catch (JsonException)
            {
                config = null;
            }

            if (signature < 0 || config is not JsonObject)
            {
                return Results.BadRequest("a signed (h) StorageZoneConfig object is expected");
            }

            return store.Use("zoneConfig", section =>
            {
                var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes((string?)section["passphrase"] ?? ""), Encoding.UTF8.GetBytes(target[..signature].TrimEnd('?')));
                if (request.Query["h"] != Convert.ToHexStringLower(expected))
                {
                    return Results.Unauthorized();
                }

                section["config"] = config;
                return Results.Ok();
            }, save: true);
        });
    }
}
