/*
 * Per-game adapters turn a launch manifest into a structured configuration; a record pairs connect
 * summaries with processes.
 */
using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

public sealed record ServerLaunchResult(
    string ConnectSummary,
    ProcessLaunchSession Process);

public interface IGameLaunchAdapter
{
    string GameId { get; }

    bool EnabledByDefault { get; }

    StructuredLaunchConfiguration CreateLaunchConfiguration(LaunchManifest manifest);
}
