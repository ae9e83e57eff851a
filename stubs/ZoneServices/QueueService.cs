// Stand-in for the zone's queue service, which the code reaches at StorageCenterOptions.QueueServiceUrl
// (here <server>/queue): MeldaRix.Libraries' QueueApiClient and QueueSvcHelpers send `?op=...&qid=...&fmt=json`
// and read `{error, value, errorMessage}`. Queues and their items live in the data file's "queues"
// section: { "<qid>": { "name": "...", "operation": "upload", "items": [ { "id": "...", ... } ] } }.
// Items are sent and stored as flat string fields (ItemID is kept as id, ItemBlob as DataBlob).
using System.Globalization;
using System.Text.Json.Nodes;

namespace ZoneServices;

public class QueueService : IZoneService
{
    public void Map(WebApplication app, DataStore store) =>
        app.MapMethods("/queue", ["GET", "POST"], async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            string op = request.Query["op"].ToString();
            return Results.Json(store.Use("queues",
                queues => Answer(queues, op, request.Query["qid"].ToString(), request.Query["itemid"].ToString(), request.Query["topNumber"].ToString(), form),
                save: op is "addqitem" or "updateqitem" or "deleteqitem"));
        });

    private static JsonObject Answer(JsonObject queues, string op, string qid, string itemId, string top, IFormCollection? form)
    {
        if (queues[qid] is not JsonObject queue)
        {
            return Reply(null, $"queue {qid} missing");
        }

        if (queue["items"] is not JsonArray items)
        {
            queue["items"] = items = new JsonArray();
        }

        var item = items.OfType<JsonObject>().FirstOrDefault(i => (string?)i["id"] == itemId);
        long now = DateTime.UtcNow.Ticks;
        switch (op)
        {
            case "get":
                return Reply(new JsonArray(new JsonObject { ["id"] = qid, ["name"] = queue["name"]?.DeepClone(), ["operation"] = queue["operation"]?.DeepClone() }));
            case "countqitem":
                return Reply(items.Count.ToString(CultureInfo.InvariantCulture));
            case "getqitems":
                // An item whose retry time lies ahead is being worked on by the server that locked it.
                int count = int.TryParse(top, out var n) ? n : int.MaxValue;
                return Reply(new JsonArray(items.OfType<JsonObject>().Where(i => Ticks(i, "RetryTimeStamp") <= now).Take(count).Select(i => i.DeepClone()).ToArray()));
            case "getqitem":
                return item == null ? Reply(null, $"item {itemId} missing") : Reply(item.DeepClone());
            case "addqitem":
                string? newId = form?["ItemID"];
                if (string.IsNullOrEmpty(newId) || items.OfType<JsonObject>().Any(i => (string?)i["id"] == newId))
                {
                    return Reply(null, $"item id '{newId}' missing or already queued");
                }

                items.Add(SetFields(new JsonObject(), form!));
                return Reply(newId);
            case "updateqitem":
                if (item == null)
                {
                    return Reply(null, $"item {itemId} missing");
                }

                string? owner = (string?)item["LockServerID"];
                if (!string.IsNullOrEmpty(owner) && owner != form?["LockServerID"].ToString() && Ticks(item, "RetryTimeStamp") > now)
                {
                    return Reply(null, $"item {itemId} is locked by {owner}");
                }

                SetFields(item, form!);
                return Reply(itemId);
            case "deleteqitem":
                return item != null && items.Remove(item) ? Reply(itemId) : Reply(null, $"item {itemId} missing");
            default:
                return Reply(null, $"unknown operation '{op}'");
        }
    }

    private static JsonObject SetFields(JsonObject item, IFormCollection form)
    {
        foreach (var (key, value) in form.Where(f => f.Key != "qid"))
        {
            item[key switch { "ItemID" => "id", "ItemBlob" => "DataBlob", _ => key }] = value.ToString();
        }

        return item;
    }

    private static long Ticks(JsonObject item, string name) => long.TryParse((string?)item[name], out var ticks) ? ticks : 0;

    /// <summary>The queue protocol's answer, which the cloud host's queue requests get too.</summary>
    internal static JsonObject Reply(JsonNode? value, string? errorMessage = null) =>
        new() { ["error"] = errorMessage != null, ["value"] = value, ["errorMessage"] = errorMessage };
}
