using AutoMapper;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Mappers
{
    /// <summary>
    /// Maps favorites between the web service's models and the cloud client's.
    /// </summary>
    public static class CifsModelMapper
    {
        public static IMapper GetMapper() => BusinessLogic.Mappers.SFClientModelMapper.GetMapper();
    }
}
