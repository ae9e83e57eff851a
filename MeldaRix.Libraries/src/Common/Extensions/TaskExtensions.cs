namespace MeldaRix.Libraries.Common.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Waits for the task where the caller cannot be asynchronous; its exception is thrown as is.
    /// </summary>
    public static void ExecuteSync(this Task task) => task.GetAwaiter().GetResult();

    public static T ExecuteSync<T>(this Task<T> task) => task.GetAwaiter().GetResult();
}
