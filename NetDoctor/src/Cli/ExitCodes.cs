/*
 * Holds the process exit codes the tool returns, one distinct value per outcome.
 */
namespace NetDoctor.Cli;

internal static class ExitCodes
{
    /// <summary>
    /// Shells treat zero as the only successful exit status.
    /// </summary>
    internal const int Success = 0;
    internal const int InternalError = 1;
    internal const int Usage = 2;
    internal const int CouldNotStart = 3;
    internal const int Refused = 4;
    internal const int Failing = 5;
    internal const int Degraded = 6;
    internal const int Inconclusive = 7;
    // 128 + SIGINT: what a shell reports for an interrupted process.
    internal const int Cancelled = 130;
}
