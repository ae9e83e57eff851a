using System.Net;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Attributes
{
    /// <summary>
    /// Refuses an action whose feature is switched off in the settings: reading and writing the
    /// share, and file locks (the lock service).
    /// </summary>
    public class FeatureFilterAttribute : ActionFilterAttribute
    {
        private readonly bool _read;
        private readonly bool _write;
        private readonly bool _lock;

        public FeatureFilterAttribute(bool read, bool write, bool @lock)
        {
            _read = read;
            _write = write;
            _lock = @lock;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var options = V6Config.Get<NetworkShareConnectorOptions>();
            if ((_read && !options.IsReadEnabled) || (_write && !options.IsWriteEnable) || (_lock && !V6Config.Get<CicoServiceOptions>().IsEnabled))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This feature is disabled on the connector.");
            }
        }
    }
}
