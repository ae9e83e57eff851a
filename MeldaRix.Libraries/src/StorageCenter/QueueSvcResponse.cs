using MeldaRix.Libraries.ScanService;

namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// The queue service's answer, as <see cref="ScanService.QueueApiClient"/> reads it.
/// </summary>
public class QueueSvcResponse : MeldaRixResponse<string>
{
}
