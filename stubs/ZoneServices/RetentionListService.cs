// Stand-in for the two plain requests that storage diagnostic sends to the cloud host outside the
// API client: the account branding (`/sf/v3/accounts/branding`, giving the account id) and the
// signed retention list `rest/queue.aspx?op=list&zoneid=..&id=filecleanup&start=..&end=..&h=..`
// (files deleted in the window, still kept for the retention period). The data file holds them:
//   "accounts": { "<account id>": { "Host": "<host the zone reaches the cloud at, e.g. localhost>" } }
//   "retention": { "<zoneId>": { "secret": "<zone secret>", "items": [ { "FilePath": "<account>\\fo..\\fi..", "deleted": "<ISO date>", "recycleBin": false } ] } }
// The signature h is the base64 HMAC-SHA256 of the request's path and query before `&h=`, keyed
// with the zone secret (MeldaRix.Libraries.StorageCenter.OnPremise.Sign).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace ZoneServices;

public class RetentionListService : IZoneService
{
    public void Map(WebApplication app, DataStore store)
    {
        app.MapGet("/sf/v3/accounts/branding", (HttpRequest request) => store.Use("accounts", root =>
        {
            var account = root.FirstOrDefault(a => (string?)a.Value?["Host"] == request.Host.Host);
            return account.Key == null ? Results.NotFound() : Results.Json(new JsonObject { ["Id"] = account.Key, ["Host"] = request.Host.Host });
        }));

        app.MapGet("/rest/queue.aspx", (HttpContext context) => Results.Json(store.Use("retention", zones =>
        {
            var query = context.Request.Query;
            if (query["op"] != "list" || query["id"] != "filecleanup" || zones[query["zoneid"].ToString()] is not JsonObject zone)
            {
                return QueueService.Reply(null, "unknown operation, queue or zone");
            }

            string target = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
            target = target.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(target).PathAndQuery : target;
            int signature = target.LastIndexOf("&h=", StringComparison.Ordinal);
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes((string?)zone["secret"] ?? ""));
            if (signature < 0 || query["h"] != Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(target[..signature]))))
            {
                return QueueService.Reply(null, "bad signature");
            }

            long start = long.Parse(query["start"]!), end = long.Parse(query["end"]!);
            var since = int.TryParse(query["period"], out var days) ? DateTime.Now.AddDays(-days) : DateTime.MinValue;
            bool recycleBin = query["includeRecycleBin"] == "true";
            var files = (zone["items"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(item => (item, deleted: DateTime.Parse((string)item["deleted"]!).ToLocalTime()))
                .Where(f => f.deleted.Ticks >= start && f.deleted.Ticks < end && f.deleted >= since && (recycleBin || (bool?)f.item["recycleBin"] != true))
                .Select(f => (JsonNode)new JsonObject { ["deleted"] = f.deleted.ToUniversalTime(), ["data"] = new JsonObject { ["FilePath"] = (string?)f.item["FilePath"] } });
            return QueueService.Reply(new JsonArray(files.ToArray()));
        })));
    }
}
