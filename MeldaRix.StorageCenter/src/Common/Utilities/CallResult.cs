namespace MeldaRix.StorageCenter.Common.Utilities;

/// <summary>
/// The outcome of a call: success, or a failure with its message and exception.
/// </summary>
public class CallResult
{
    private CallResult(bool isSuccess, string? failureMessage, Exception? exception)
    {
        IsSuccess = isSuccess;
        FailureMessage = failureMessage;
        Exception = exception;
    }

    public bool IsSuccess { get; }

    public string? FailureMessage { get; }

    public Exception? Exception { get; }

    public static CallResult Success() => new(true, null, null);

    /// <summary>
    /// The starting point of a chain of <see cref="Eval"/> calls.
    /// </summary>
    public static CallResult AssumeSuccess() => Success();

    public static CallResult Fail(string message, Exception? exception = null) => new(false, message, exception);

    /// <summary>
    /// Succeeds when every result succeeds; otherwise fails with the failures' messages joined.
    /// </summary>
    public static CallResult Eval(params CallResult[] results)
    {
        var failures = results.Where(x => !x.IsSuccess).ToList();
        if (failures.Count == 0)
            return Success();

        return Fail(string.Join("; ", failures.Select(x => x.FailureMessage).Where(x => !string.IsNullOrEmpty(x))),
                    failures.Select(x => x.Exception).FirstOrDefault(x => x != null));
    }

    public static implicit operator bool(CallResult result) => result.IsSuccess;
}
