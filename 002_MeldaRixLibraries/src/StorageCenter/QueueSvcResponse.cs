namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// The queue service's answer.
/// </summary>
public class QueueSvcResponse
{
    public bool error { get; set; }

    public string value { get; set; }

    public string? errorMessage { get; set; }
}
