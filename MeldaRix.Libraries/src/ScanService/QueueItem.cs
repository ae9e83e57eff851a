/*
 * Queue item record exchanged with the endpoint; LockQueueItem posts its non-null properties as
 * form fields, with timestamps as tick strings.
 */
namespace MeldaRix.Libraries.ScanService;

public class QueueItem
{
    public string? id { get; set; }
    public string? operation { get; set; }
    public string? CreateTimestamp { get; set; }
    public string? LockTimestamp { get; set; }
    public string? RetryTimeStamp { get; set; }
    public string? LockServerID { get; set; }
    public string? UserID { get; set; }
    public string? ErrorCode { get; set; }
    public string? DataBlob { get; set; }
    public string? version { get; set; }
}
