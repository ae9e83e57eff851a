/*
 * Talks to a queue HTTP endpoint with query-string commands (op=get, getqitems, getqitem,
 * deleteqitem, updateqitem) whose JSON replies all come wrapped in MeldaRixResponse. Every public
 * method builds a URI from the endpoint, the queue id and sometimes an item id, then goes through
 * GetQueueResponse, which downloads or posts, deserializes, and either throws or logs when the
 * reply reports an error. LockQueueItem is the only writer: it stamps the item with this server's
 * id and times, posts its properties as form fields, then re-reads the item to see whose lock won.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.ScanService;

public class QueueApiClient : IQueueApiClient
{
    private static readonly ILogger<QueueApiClient> _logger = new SzcLogger<QueueApiClient>();
    private readonly string QueueEndpointUri;
    private readonly string QueueType;
    private readonly string QueueId;
    /// <summary>
    /// Sent as topNumber to cap how many items one GetQueueItems call returns.
    /// </summary>
    private int MaxQueueItemsToProcess;
    /// <summary>
    /// When false, LockQueueItem skips the server round trip and reports ownership at once.
    /// </summary>
    private bool LockQueueItems;

    public QueueApiClient(string queueEndpointUri, string queueType, string queueId, int maxQueueItemsToProcess, bool lockQueueItems)
    {
        QueueEndpointUri = queueEndpointUri;
        QueueType = queueType;
        QueueId = queueId;
        MaxQueueItemsToProcess = maxQueueItemsToProcess;
        LockQueueItems = lockQueueItems;
    }

    public Queue GetQueue()
    {
        string getQueueRequest = $"{QueueEndpointUri}?op=get&qid={QueueId}&fmt=json";

        List<Queue>? queueResult = this.GetQueueResponse<List<Queue>>(getQueueRequest);

        // Anything other than exactly one match, including a null value in an error-free reply, is
        // treated as an unknown queue id.
        if (queueResult == null || queueResult.Count != 1)
        {
            throw new Exception($"queue {QueueId} missing");
        }

        Queue returnValue = queueResult.First();

        // The case-insensitive comparison calls Equals on the server value, so a null operation
        // throws NullReferenceException rather than the type-mismatch exception.
        if (!returnValue.operation.Equals(QueueType, StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception($"queue {returnValue.id} is of invalid type {returnValue.operation}");
        }

        return returnValue;
    }

    public IEnumerable<QueueItem> GetQueueItems()
    {
        string getQueueItemsRequest = $"{QueueEndpointUri}?op=getqitems&qid={QueueId}&topNumber={MaxQueueItemsToProcess}&fmt=json";

        return this.GetQueueResponse<List<QueueItem>>(getQueueItemsRequest)!;
    }

    public void DeleteQueueItem(string itemid)
    {
        string deleteItemRequest = $"{QueueEndpointUri}?op=deleteqitem&qid={QueueId}&itemid={itemid}&fmt=json";

        this.GetQueueResponse<string?>(deleteItemRequest);
    }

    /// <summary>
    /// Gets the item with id.
    /// </summary>
    /// <param name="itemid">The itemid.</param>
    public QueueItem GetQueueItem(string itemid)
    {
        string getItemRequest = $"{QueueEndpointUri}?op=getqitem&qid={QueueId}&itemid={itemid}&fmt=json";

        return this.GetQueueResponse<QueueItem?>(getItemRequest)!;
    }

    public bool LockQueueItem(QueueItem qitem)
    {
        _logger.LogDebug("entry. {ItemId}", qitem.id);
        bool ownsItem = !LockQueueItems;

        if (!ownsItem)
        {
            string currentId = V6Config.Get<StorageCenterOptions>().StorageCenterId;
            _logger.LogDebug("item: {ItemId} locked by: {LockServerId}, current: {StorageCenterId}", qitem.id, qitem.LockServerID, currentId);

            var lockTimeUTC = DateTime.UtcNow;
            // A lock taken at tick T gets a retry stamp of T plus 6,000,000,000 ticks (10
            // minutes); both are stored as invariant-culture tick strings.
            DateTime retryTimeUtc = lockTimeUTC.AddMinutes(10);

            qitem.LockServerID = currentId;
            qitem.LockTimestamp = lockTimeUTC.Ticks.ToString(CultureInfo.InvariantCulture);
            qitem.RetryTimeStamp = retryTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            _logger.LogDebug("{ItemId} locking...", qitem.id);

            string updateItemRequest = $"{QueueEndpointUri}?op=updateqitem&itemid={qitem.id}&qid={QueueId}&fmt=json";
            // Errors are only logged here, because the re-read below decides the outcome: if
            // another server's update landed, its id is what comes back.
            this.GetQueueResponse<string?>(updateItemRequest, qitem, false);

            qitem = GetQueueItem(qitem.id);
            ownsItem = string.Equals(qitem.LockServerID, currentId, StringComparison.InvariantCultureIgnoreCase);
        }

        _logger.LogDebug("exit. {ItemId} locked? {OwnsItem}", qitem.id, ownsItem);
        return ownsItem;
    }

    /// <summary>
    /// One HTTP call per invocation, on a new WebClient that uses the on-premise proxy when one is
    /// configured: a GET when qitem is null, otherwise a form POST of the item. With
    /// throwExceptionOnError false, an error reply is logged as a warning and its value is still
    /// returned.
    /// </summary>
    private T? GetQueueResponse<T>(string uri, QueueItem? qitem = null, bool throwExceptionOnError = true)
    {
        _logger.LogDebug("entry. {Uri}", uri);
        using var wc = new WebClient();
        if (OnPremise.IsProxyConfigured())
        {
            wc.Proxy = OnPremise.GetProxyObject();
        }

        string json;
        if (qitem != null)
        {
            NameValueCollection encodedProperties = GetPropertiesCollection(qitem);
            // These names sit beside the reflected ones, so the item id and blob are sent twice,
            // once under each name.
            encodedProperties.Add("ItemID", qitem.id);
            encodedProperties.Add("qid", QueueId);
            encodedProperties.Add("ItemBlob", qitem.DataBlob);

            json = Encoding.UTF8.GetString(wc.UploadValues(uri, encodedProperties));
        }
        else
        {
            json = wc.DownloadString(uri);
        }

        var response = SafeJsonConverter.Deserialize<MeldaRixResponse<T>>(json);

        if (response.error)
        {
            string errorMessage = $"{uri} | {response.errorMessage}";
            if (throwExceptionOnError)
            {
                throw new Exception(errorMessage);
            }
            else
            {
                _logger.LogWarning(errorMessage);
            }
        }

        return response.value;
    }

    /// <summary>
    /// Only public instance properties with non-null values are added, each as its ToString, so
    /// null fields are left out of the form.
    /// </summary>
    private static NameValueCollection GetPropertiesCollection(object o)
    {
        var encodedProperties = new NameValueCollection();
        PropertyInfo[] pi = o.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
        foreach (PropertyInfo info in pi)
        {
            object? value = info.GetValue(o);
            if (value != null)
            {
                encodedProperties.Add(info.Name, value.ToString());
            }
        }

        return (encodedProperties);
    }
}
