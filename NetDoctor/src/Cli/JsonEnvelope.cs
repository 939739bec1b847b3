/*
 * The shape of every --json line: the envelope's schema version, the tool and its version, the
 * command, and either the result, an error, or for an unfinished diagnosis both.
 */
namespace NetDoctor.Cli;

internal sealed record JsonEnvelope(int Version, string Tool, string ToolVersion, string Command, object? Result, JsonError? Error);

/// <summary>A machine-readable code and the message that also went to stderr.</summary>
internal sealed record JsonError(string Code, string Message);
