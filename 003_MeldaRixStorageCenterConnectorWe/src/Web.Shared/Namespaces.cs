// Namespaces that the shared code imports and that hold nothing it uses yet.

namespace MeldaRix.StorageCenter.Web.Shared.Logging
{
    /// <summary>Marks the namespace of the web logging helpers.</summary>
    public static class WebLogging
    {
    }
}

namespace MeldaRix.StorageCenter.Web.Shared.Logging.Event
{
    /// <summary>Marks the namespace of the web event logging helpers.</summary>
    public static class WebEventLogging
    {
    }
}

namespace MeldaRix.StorageCenter.Common.Constants
{
    /// <summary>Marks the namespace of the shared constants.</summary>
    public static class CommonConstants
    {
    }
}
