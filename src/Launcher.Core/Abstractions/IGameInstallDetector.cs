/*
 * Per-game contract that asynchronously detects install information, with optional cancellation.
 */
namespace Launcher.Core.Abstractions;

public interface IGameInstallDetector
{
    string GameId { get; }

    Task<GameInstallInfo> DetectAsync(CancellationToken cancellationToken = default);
}
