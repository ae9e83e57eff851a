/*
 * JSON envelope for every queue endpoint reply: error flag, payload and message.
 */
namespace MeldaRix.Libraries.ScanService;

public class MeldaRixResponse<T>
{
    public bool error { get; set; }

    public T? value { get; set; }

    public string? errorMessage { get; set; }
}
