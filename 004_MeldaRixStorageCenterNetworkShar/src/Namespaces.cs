// Namespaces that the web service imports and that hold nothing it uses yet.

namespace MeldaRix.StorageCenter.Dodbi
{
    /// <summary>Marks the namespace of the data access objects.</summary>
    internal static class DodbiNamespace
    {
    }
}

namespace MeldaRix.StorageCenter.Web.Shared.Dodbi
{
    /// <summary>Marks the namespace of the web data access objects.</summary>
    internal static class WebDodbiNamespace
    {
    }
}

namespace MeldaRix.StorageCenter.Web.Shared.FastMapper
{
    /// <summary>Marks the namespace of the web mappers.</summary>
    internal static class FastMapperNamespace
    {
    }
}

namespace MeldaRix.StorageCenter.Web.Shared.Models.FeatureJuice
{
    /// <summary>Marks the namespace of the web feature switches.</summary>
    internal static class FeatureJuiceNamespace
    {
    }
}
