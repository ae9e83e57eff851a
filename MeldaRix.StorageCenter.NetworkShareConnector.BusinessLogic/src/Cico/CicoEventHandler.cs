/*
 * Publishes file-lock create, delete and discard events for network-share files, and computes
 * checksums of checked-out files. Each publish method builds an OData item for the path through
 * the serializer and adds lock details only when it is given them. It then maps the item to the
 * client model with AutoMapper, gets a client from the factory and hands both to the connector
 * event handler. Failures while publishing are logged as warnings and swallowed, so callers such
 * as CicoService carry on after a failed event.
 */
using AutoMapper;

using Microsoft.Extensions.Logging;

using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

using System;
using System.IO;
using System.Threading.Tasks;

using ODataItem = MeldaRix.Api.Models.Item;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class CicoEventHandler : ICicoEventHandler
{
    private readonly IConnectorEventHandler _eventHandler;
    private readonly INetworkShareSerializer _networkShareSerializer;
    private readonly ILogger<CicoEventHandler> _logger;
    private readonly IFileLockEnumeration _fileLockEnumeration;
    private readonly IMeldaRixClientFactory _meldaRixClientFactory;

    /// <summary>
    /// Built once per instance from SFClientModelMapper instead of being injected; it converts the
    /// API model item into the client model that the event handler takes.
    /// </summary>
    private readonly IMapper _mapper;
    public CicoEventHandler(
        IConnectorEventHandler eventHandler,
        INetworkShareSerializer networkShareSerializer,
        IFileLockEnumeration fileLockEnumeration,
        IMeldaRixClientFactory meldaRixClientFactory,
        ILogger<CicoEventHandler> logger)
    {
        this._eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
        this._networkShareSerializer = networkShareSerializer ?? throw new ArgumentNullException(nameof(networkShareSerializer));
        this._fileLockEnumeration = fileLockEnumeration ?? throw new ArgumentNullException(nameof(fileLockEnumeration));
        this._meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
        this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this._mapper = SFClientModelMapper.GetMapper();
    }

    /// <summary>
    /// Serializes the path with only the request URI, leaving roots, parent path, context and
    /// navigation unset. Without lockedFileInfo the item goes out bare, as for delete and discard.
    /// With it, the lock enumeration fills the lock fields on the same item, run through
    /// ExecuteSync before the item is returned.
    /// </summary>
    private ODataItem GetItemWithFileLockInfo(string path, Uri requestUri, LockedFileInfo lockedFileInfo = null)
    {
        FileSystemInfo fsi = FileUtility.Get(path);
        ODataItem item = _networkShareSerializer.ToOData(fsi, requestUri, null, null, null, null);

        if(lockedFileInfo == null)
        {
            return item;
        }

        _fileLockEnumeration.FillFileLockInfoForItem(item, lockedFileInfo).ExecuteSync();
        return item;
    }

    public async Task FileLockCreateEvent(string path, LockedFileInfo lockedFileInfo, Uri requestUri)
    {
        try
        {
            ODataItem item = GetItemWithFileLockInfo(path, requestUri, lockedFileInfo);
            Api.Client.IInternalMeldaRixClient client = await _meldaRixClientFactory.GetMeldaRixClientAsync();

            // The "CIFS" literal has the same value as CifsConstants.ConnectorType. Create events
            // carry the lock holder's name, while delete and discard pass an empty name.
            await _eventHandler.PublishConnectorFileLockCreateEvent(client, _mapper.Map<Item>(item), "CIFS", lockedFileInfo.UserName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish Filelock create event.");
        }
    }

    public async Task FileLockDeleteEvent(string path, Uri requestUri)
    {
        try
        {
            ODataItem item = GetItemWithFileLockInfo(path, requestUri);
            Api.Client.IInternalMeldaRixClient client = await _meldaRixClientFactory.GetMeldaRixClientAsync();

            await _eventHandler.PublishConnectorFileLockDeleteEvent(client, _mapper.Map<Item>(item), "CIFS", "");
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish Filelock delete event.");
        }
    }

    public async Task FileLockDiscardEvent(string path, Uri requestUri)
    {
        try
        {
            ODataItem item = GetItemWithFileLockInfo(path, requestUri);
            Api.Client.IInternalMeldaRixClient client = await _meldaRixClientFactory.GetMeldaRixClientAsync();

            await _eventHandler.PublishConnectorFileLockDiscardEvent(client, _mapper.Map<Item>(item), "CIFS", "");
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish Filelock discard event.");
        }
    }

    public async Task<CheckedOutFileHash> RetrieveHashForCheckedOutFile(string traceId, string path)
    {
        _logger.LogDebug($"{traceId}: computing the checksum of {path}");
        // Hashing reads the stream to its end, and Length is read only afterwards. MD5 gives 16
        // bytes, so the checksum is 32 lower-case hex characters. The stream closes when the
        // method returns, and open or read errors propagate, unlike in the event methods.
        using var stream = System.IO.File.OpenRead(path);
        return new CheckedOutFileHash
        {
            Md5Checksum = Convert.ToHexStringLower(await System.Security.Cryptography.MD5.HashDataAsync(stream)),
            FileSize = stream.Length,
        };
    }
}
