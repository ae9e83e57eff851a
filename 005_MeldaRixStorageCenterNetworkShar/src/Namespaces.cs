// Namespaces that the connector imports and that hold nothing it uses yet.

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.FeatureJuice
{
    /// <summary>Marks the namespace of the business logic's feature switches.</summary>
    public static class FeatureJuiceNamespace
    {
    }
}

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Streams
{
    /// <summary>Marks the namespace of the business logic's streams.</summary>
    public static class StreamsNamespace
    {
    }
}

namespace MeldaRix.Extensions.Security
{
    /// <summary>Marks the namespace of the security extensions.</summary>
    public static class SecurityExtensionsNamespace
    {
    }
}
