/*
 * Immutable launch result holding optional path hints, ordered arguments, environment variables
 * and a summary.
 */
namespace Launcher.Core.Models;

public sealed record StructuredLaunchConfiguration(
    string? ExecutableHint,
    string? WorkingDirectoryHint,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment,
    string ConnectSummary);
