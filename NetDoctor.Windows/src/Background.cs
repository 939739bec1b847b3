/*
 * Watches tasks that a caller stops waiting for, such as a native read or a proxy lookup that
 * outlives its timeout, so a later failure is observed and never surfaces as an unobserved task
 * exception.
 */
namespace NetDoctor.Windows;

internal static class Background
{
    /// <summary>Reads the exception of <paramref name="task"/> if it faults; nothing else happens.</summary>
    public static void Observe(Task task) =>
        task.ContinueWith(
            static faulted => _ = faulted.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
}
