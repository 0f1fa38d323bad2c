/*
 * Two-step update flow: a check yields an UpdateCheckResult, which is then passed to the apply
 * call.
 */
namespace Launcher.Core.Abstractions;

public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string LatestVersion,
    string Notes,
    string DownloadUrl = null,
    string CurrentVersion = null,
    string Sha256 = null);

public interface IUpdater
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    Task ApplyUpdateAsync(
        UpdateCheckResult update,
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default);
}
