// Stand-in for the storage zone's own services that are not in the code: one small HTTP server on
// loopback, started with a URL and a data file, e.g.
//   dotnet run --project stubs/ZoneServices -- --urls http://127.0.0.1:5180 --data zone-services.json
// Each service is a class implementing IZoneService in a file of its own (QueueService.cs,
// RetentionListService.cs, ConfigurationService.cs, DiscoveryService.cs; the lock (check-in/
// check-out) service is added the same way), found here by its interface. Every answer is computed
// from what the data file holds, and every change is written back to it. CloudHostTunnel.cs lets
// the zone's proxy setting lead the cloud host's HTTPS requests here.
using ZoneServices;

var builder = WebApplication.CreateBuilder(args);
var dataPath = Path.GetFullPath(builder.Configuration["data"] ?? throw new ArgumentException("--data <file> is required"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Use(CloudHostTunnel.Middleware(Path.ChangeExtension(dataPath, ".pem")))));
var app = builder.Build();
var store = new DataStore(dataPath);
foreach (var type in typeof(IZoneService).Assembly.GetTypes().Where(t => t.IsClass && typeof(IZoneService).IsAssignableFrom(t)))
{
    ((IZoneService)Activator.CreateInstance(type)!).Map(app, store);
}

app.Run();
