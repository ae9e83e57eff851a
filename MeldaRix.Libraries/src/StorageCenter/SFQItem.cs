using System.Collections.Specialized;
using Newtonsoft.Json;

namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// An item of the zone's queue service: its fields, and a blob of named values for the worker that
/// takes it, sent as a JSON object.
/// </summary>
public class SFQItem
{
    private readonly Dictionary<string, string> _itemBlob = new();

    public SFQItem(string id, string action, string timestamp, string itemType, string sourceType, string userId,
                   string eventRequestData, string failureAttempts, string failureReason, string itemStatus, string itemState)
    {
        Id = id;
        Action = action;
        Timestamp = timestamp;
        ItemType = itemType;
        SourceType = sourceType;
        UserId = userId;
        EventRequestData = eventRequestData;
        FailureAttempts = failureAttempts;
        FailureReason = failureReason;
        ItemStatus = itemStatus;
        ItemState = itemState;
    }

    public string Id { get; }
    public string Action { get; }
    public string Timestamp { get; }
    public string ItemType { get; }
    public string SourceType { get; }
    public string UserId { get; }
    public string EventRequestData { get; }
    public string FailureAttempts { get; }
    public string FailureReason { get; }
    public string ItemStatus { get; }
    public string ItemState { get; }

    public void AddToItemBlob(string key, string value) => _itemBlob[key] = value;

    /// <summary>
    /// The item as the queue service takes it, under the names of <see cref="ScanService.QueueItem"/>
    /// where it has them.
    /// </summary>
    internal NameValueCollection ToFormFields() => new()
    {
        ["ItemID"] = Id,
        ["operation"] = Action,
        ["CreateTimestamp"] = Timestamp,
        ["ItemType"] = ItemType,
        ["SourceType"] = SourceType,
        ["UserID"] = UserId,
        ["EventRequestData"] = EventRequestData,
        ["FailureAttempts"] = FailureAttempts,
        ["ErrorCode"] = FailureReason,
        ["ItemStatus"] = ItemStatus,
        ["ItemState"] = ItemState,
        ["ItemBlob"] = JsonConvert.SerializeObject(_itemBlob),
    };
}
