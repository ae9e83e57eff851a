/*
 * Holds one AutoMapper mapper, built when the class is first used, for the item, folder, file and
 * zone models; GetMapper returns that instance to every caller.
 */
using AutoMapper;

namespace SharePointConnector.Mappers
{
    /// <summary>Maps the connector's items to the cloud client's, keeping files and folders apart.</summary>
    public static class SFClientModelMapper
    {
        private static readonly IMapper Mapper = new MapperConfiguration(cfg =>
        {
            // A value typed Item that holds a Folder or File goes through the derived map,
            // yielding the client's Folder or File.
            cfg.CreateMap<MeldaRix.Api.Models.Item, MeldaRix.Api.Client.Models.Item>()
                .Include<MeldaRix.Api.Models.Folder, MeldaRix.Api.Client.Models.Folder>()
                .Include<MeldaRix.Api.Models.File, MeldaRix.Api.Client.Models.File>();
            cfg.CreateMap<MeldaRix.Api.Models.Folder, MeldaRix.Api.Client.Models.Folder>();
            cfg.CreateMap<MeldaRix.Api.Models.File, MeldaRix.Api.Client.Models.File>();
            cfg.CreateMap<MeldaRix.Api.Models.Zone, MeldaRix.Api.Client.Models.Zone>();
        }).CreateMapper();

        public static IMapper GetMapper()
        {
            return Mapper;
        }
    }
}
