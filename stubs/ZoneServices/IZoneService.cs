// Stand-in support: each zone service of this stand-in is one class implementing IZoneService,
// found by Program.cs, so a service is added by adding its file alone.
namespace ZoneServices;

public interface IZoneService
{
    /// <summary>Adds the service's routes; what it stores goes in the data file through store.</summary>
    void Map(WebApplication app, DataStore store);
}
