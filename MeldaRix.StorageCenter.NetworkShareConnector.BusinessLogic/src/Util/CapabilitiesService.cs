/*
 * Decides whether copying items to SF is offered: CanCopyToSF answers false without a control
 * plane, true in multi-tenant setups without asking the API, and otherwise reads the account
 * preference EnableSharingConnectorItems through a client from the injected factory. Any
 * exception, from the checks or the API call, is logged and answered with false.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public class CapabilitiesService : ICapabilitiesService
    {
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly ILogger<CapabilitiesService> _logger;

        public CapabilitiesService()
            : this(new MeldaRixClientFactory(), new SzcLogger<CapabilitiesService>())
        {
        }

        public CapabilitiesService(IMeldaRixClientFactory meldaRixClientFactory, ILogger<CapabilitiesService> logger)
        {
            // Unlike the parameterless constructor, this one rejects a missing factory or logger
            // with ArgumentNullException.
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<bool> CanCopyToSF()
        {
            try
            {
                if (!MeldaRix.Libraries.StorageCenter.OnPremise.HasControlPlane())
                {
                    return false;
                }

                if (MeldaRix.Libraries.StorageCenter.Configuration.IsMultiTenant)
                {
                    return true;
                }

                var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(true);
                var accountPreferences = await sfClient.Accounts.GetPreferences().ExecuteAsync();
                // An unset preference counts as disabled, so the result is true only when the
                // account sets it explicitly.
                return (accountPreferences.EnableSharingConnectorItems.GetValueOrDefault());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
                return false;
            }
        }
    }
}
