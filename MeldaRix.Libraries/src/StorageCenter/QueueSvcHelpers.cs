using System.Collections.Specialized;
using System.Net;
using System.Text;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// Requests to the zone's queue service at <see cref="StorageCenterOptions.QueueServiceUrl"/>, in the
/// protocol that <see cref="ScanService.QueueApiClient"/> speaks: <c>?op=..&amp;qid=..&amp;fmt=json</c>,
/// answered with <c>{error, value, errorMessage}</c>.
/// </summary>
public static class QueueSvcHelpers
{
    /// <summary>
    /// The queue that the DLP scan takes the files to upload from.
    /// </summary>
    public const string UploadQueueId = "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75";

    /// <summary>
    /// Sends one operation and returns the service's JSON answer; with form fields it is posted.
    /// </summary>
    public static string sendQSvcRequest(string op, string qid, string? itemId, NameValueCollection? form = null)
    {
        var uri = $"{V6Config.Get<StorageCenterOptions>().QueueServiceUrl}?op={op}&qid={qid}{(itemId == null ? "" : $"&itemid={itemId}")}&fmt=json";
        using var wc = new WebClient();
        if (OnPremise.IsProxyConfigured())
        {
            wc.Proxy = OnPremise.GetProxyObject();
        }

        return form == null ? wc.DownloadString(uri) : Encoding.UTF8.GetString(wc.UploadValues(uri, form));
    }

    /// <summary>
    /// Adds the item to the upload queue; an answer with an error throws.
    /// </summary>
    public static void AddItemToUploadQueues(SFQItem item)
    {
        var response = SafeJsonConverter.Deserialize<QueueSvcResponse>(sendQSvcRequest("addqitem", UploadQueueId, null, item.ToFormFields()));
        if (response.error)
        {
            throw new InvalidOperationException($"Queue item {item.Id} was not added: {response.errorMessage}");
        }
    }
}
