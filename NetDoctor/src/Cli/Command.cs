/*
 * Defines the top-level commands the tool can run, plus a None value.
 */
namespace NetDoctor.Cli;

/// <summary>
/// The top-level command given on the command line.
/// </summary>
internal enum Command
{
    None,
    Diagnose,
    Gaming,
    Adapters,
    Probes,
}
