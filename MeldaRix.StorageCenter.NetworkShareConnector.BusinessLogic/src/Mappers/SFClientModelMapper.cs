using AutoMapper;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;

/// <summary>
/// Maps the connector's OData models to the cloud client's models and back. Folders and files
/// keep their kind, so events can tell them apart.
/// </summary>
public static class SFClientModelMapper
{
    private static readonly IMapper Mapper = new MapperConfiguration(cfg =>
    {
        cfg.CreateMap<MeldaRix.Api.Models.Zone, MeldaRix.Api.Client.Models.Zone>().ReverseMap();
        cfg.CreateMap<MeldaRix.Api.Models.User, MeldaRix.Api.Client.Models.User>().ReverseMap();
        cfg.CreateMap<MeldaRix.Api.Models.Item, MeldaRix.Api.Client.Models.Item>()
            .Include<MeldaRix.Api.Models.Folder, MeldaRix.Api.Client.Models.Folder>()
            .Include<MeldaRix.Api.Models.File, MeldaRix.Api.Client.Models.File>()
            .ReverseMap();
        cfg.CreateMap<MeldaRix.Api.Models.Folder, MeldaRix.Api.Client.Models.Folder>().ReverseMap();
        cfg.CreateMap<MeldaRix.Api.Models.File, MeldaRix.Api.Client.Models.File>().ReverseMap();
        cfg.CreateMap<MeldaRix.Api.Models.Favorite, MeldaRix.Api.Client.Models.Favorite>().ReverseMap();
    }).CreateMapper();

    public static IMapper GetMapper() => Mapper;
}
