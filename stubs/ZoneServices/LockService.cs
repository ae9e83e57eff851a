// Stand-in for the zone's lock (check-in/check-out) service that the network-share connector's
// ICicoApiClient talks to, at CicoServiceState.Endpoint (here <server>/cico/). The caller's user
// name comes in the X-Cico-User header (the real service knows it from the Windows sign-in).
// Locks live in the data file's "locks" section, keyed by file path:
//   { "//server/share/a.txt": { "FilePath": "...", "UserId": "...", "UserName": "...", "ExpirationDate": "..." } }
//   GET    cico/alive                      true
//   GET    cico/locks?path=P               the lock of P, 404 when there is none
//   GET    cico/locks?folder=F             { path: lock } of the locks under F
//   POST   cico/locks {FilePath, UserId, OldFilePath}   locks for the caller (moving OldFilePath's lock), 409 when another user holds it
//   DELETE cico/locks?path=P[&force=true]  true when released, false when there was none, 409 when another user holds it
//   POST   cico/locks/release?folder=F     releases and returns the locks under F, 409 when another user holds one
using System.Text.Json.Nodes;

namespace ZoneServices;

public class LockService : IZoneService
{
    private static readonly TimeSpan LockLifetime = TimeSpan.FromDays(1);

    public void Map(WebApplication app, DataStore store)
    {
        app.MapGet("/cico/alive", () => Results.Json(true));

        app.MapGet("/cico/locks", (string? path, string? folder) => store.Use("locks", locks =>
        {
            if (folder != null)
            {
                return Results.Json(Under(locks, folder).ToDictionary(x => x.Key, x => x.Value!.DeepClone()));
            }

            return locks[path ?? ""] is JsonObject found ? Results.Json(found.DeepClone()) : Results.NotFound();
        }));

        app.MapPost("/cico/locks", (HttpRequest request, LockRequest body) => store.Use("locks", locks =>
        {
            string user = request.Headers["X-Cico-User"].ToString();
            if (locks[body.FilePath] is JsonObject held && !SameUser(held, user))
            {
                return Results.Conflict("Locked by a different user");
            }

            if (!string.IsNullOrEmpty(body.OldFilePath))
            {
                locks.Remove(body.OldFilePath);
            }

            var created = new JsonObject
            {
                ["FilePath"] = body.FilePath,
                ["UserId"] = body.UserId,
                ["UserName"] = user,
                ["ExpirationDate"] = DateTime.UtcNow.Add(LockLifetime),
            };
            locks[body.FilePath] = created;
            return Results.Json(created.DeepClone());
        }, save: true));

        app.MapDelete("/cico/locks", (HttpRequest request, string path, bool force = false) => store.Use("locks", locks =>
        {
            if (locks[path] is not JsonObject held)
            {
                return Results.Json(false);
            }

            if (!force && !SameUser(held, request.Headers["X-Cico-User"].ToString()))
            {
                return Results.Conflict("Locked by a different user");
            }

            locks.Remove(path);
            return Results.Json(true);
        }, save: true));

        app.MapPost("/cico/locks/release", (HttpRequest request, string folder) => store.Use("locks", locks =>
        {
            var under = Under(locks, folder).ToList();
            string user = request.Headers["X-Cico-User"].ToString();
            if (under.Any(x => !SameUser((JsonObject)x.Value!, user)))
            {
                return Results.Conflict("Locked by a different user");
            }

            var released = under.ToDictionary(x => x.Key, x => x.Value!.DeepClone());
            foreach (var key in released.Keys)
            {
                locks.Remove(key);
            }

            return Results.Json(released);
        }, save: true));
    }

    private static IEnumerable<KeyValuePair<string, JsonNode?>> Under(JsonObject locks, string folder)
    {
        string prefix = folder.TrimEnd('/', '\\');
        return locks.Where(x => x.Key.Length > prefix.Length && x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && (x.Key[prefix.Length] == '/' || x.Key[prefix.Length] == '\\')).ToList();
    }

    private static bool SameUser(JsonObject held, string user) =>
        string.Equals((string?)held["UserName"], user, StringComparison.OrdinalIgnoreCase);

    public record LockRequest(string FilePath, string? UserId, string? OldFilePath);
}
