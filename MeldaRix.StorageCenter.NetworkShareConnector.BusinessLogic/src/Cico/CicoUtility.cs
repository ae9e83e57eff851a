/*
 * Supplies the lock service endpoint and its enabled flag from configuration options. The endpoint
 * is cached in a static field that every instance shares, and it is loaded lazily.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class CicoUtility : ICicoUtility
{
    private static string _cicoEndpoint;
    private readonly ILogger<CicoUtility> _logger;

    public CicoUtility() : this(new SzcLogger<CicoUtility>())
    {
    }

    public CicoUtility(ILogger<CicoUtility> logger)
    {
        this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string GetCicoEndpoint()
    {
        // A null or empty cached value forces a reload, so an unset endpoint is read again on
        // every call.
        if (string.IsNullOrEmpty(_cicoEndpoint))
        {
            RefreshCicoEndpointFromRegistry();
        }

        return _cicoEndpoint;
    }

    public void RefreshCicoEndpointFromRegistry()
    {
        //Refresh to latest value from Configuration Manager
        IWritableOptions<CicoServiceState> cicoServiceState = V6Config.GetWritable<CicoServiceState>();
        // Reload rereads the stored options before Value is read; a null Endpoint leaves the cache
        // null.
        cicoServiceState.Reload();
        _cicoEndpoint = cicoServiceState.Value.Endpoint?.ToString();
        _logger.LogInformation("Updated CICO Endpoint with the value: " + _cicoEndpoint);
    }

    public bool RefreshCICOEndpoint(out string errorMessage)
    {
        _logger.LogDebug("RefreshCICOEndpoint - Enter");
        // Empty on success. On failure it holds the exception's message, and false is returned
        // instead of the exception being thrown.
        errorMessage = string.Empty;

        try
        {
            RefreshCicoEndpointFromRegistry();
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            _logger.LogError(ex, "RefreshCICOEndpoint failed: Unable to update cicoendpoint from registry.");
            return false;
        }
    }

    public bool IsCICOEnabled()
    {
        // Read on every call, not cached like the endpoint.
        return V6Config.Get<CicoServiceOptions>().IsEnabled;
    }
}
