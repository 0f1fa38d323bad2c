/*
 * Holds a snapshot of launcher, runtime and machine facts, plus a source-generated JSON context
 * that writes that snapshot as indented camelCase JSON.
 */
using System.Text.Json.Serialization;

namespace Launcher.Infrastructure;

/// <summary>
/// A positional record, so every field is set once at construction; DetectedGamePaths may carry
/// several paths.
/// </summary>
internal sealed record DiagnosticDetails(
    DateTimeOffset CreatedAt,
    string LauncherVersion,
    string ApiBaseUrl,
    string OperatingSystem,
    string OsArchitecture,
    string ProcessArchitecture,
    string Framework,
    string ExecutablePath,
    string ApplicationDirectory,
    string[] DetectedGamePaths,
    bool SteamRunning,
    bool DayZRunning
);

[JsonSerializable(typeof(DiagnosticDetails))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal partial class DiagnosticDetailsJsonContext : JsonSerializerContext;
