/*
 * Holds shared names: request Items keys for known roots and the root cookie, plus a root prefix.
 */
using MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public class ConnectorRootHandlerConstants
    {
        public const string KEY_knownRoots = "knownRoots";
        public const string KEY_rootCookie = "rootCookie";
        public const string ConnectorRootPrefix = "sfroot";
    }
}
