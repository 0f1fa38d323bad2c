/*
 * Checks the platform API for the latest launcher release and turns it into an UpdateCheckResult,
 * while LauncherUpdateApplier does the download and install. A check does not throw. Missing
 * metadata or any exception yields a result with no update, no URL and no hash, a message where
 * release notes would go, and the current version.
 */
using Launcher.Api;
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

public sealed class ReleaseUpdater : IUpdater
{
    private readonly PlatformApiClient _api;
    private readonly IDiagnosticLogger _logger;
    private readonly string _currentVersion;
    private readonly LauncherUpdateApplier _applier;

    public ReleaseUpdater(PlatformApiClient api, IDiagnosticLogger logger, string? currentVersion = null)
    {
        _api = api;
        _logger = logger;
        _currentVersion = currentVersion ?? LauncherVersion.Current;
        _applier = new LauncherUpdateApplier(logger);
    }

    public void SetBaseUrl(string baseUrl) => _api.SetBaseUrl(baseUrl);

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var release = await _api.GetLatestReleaseAsync(cancellationToken);
            if (release is null)
            {
                return new UpdateCheckResult(false, null, "No release metadata", null, _currentVersion, null);
            }

            // Prefers the win-x64 artifact, matched case-insensitively, and otherwise takes the
            // first one. With no artifacts this is null and the result has no URL or SHA-256.
            var artifact = release.Artifacts.FirstOrDefault(a => string.Equals(a.Platform, "win-x64", StringComparison.OrdinalIgnoreCase))
                ?? release.Artifacts.FirstOrDefault();

            // Availability comes only from the version comparison, so an update can be reported
            // available even when no artifact URL exists.
            var available = LauncherVersion.IsNewer(release.Version, _currentVersion);
            _logger.Info($"Update check: current={_currentVersion} latest={release.Version} available={available}");
            // The notes come from the changelog summary when it has non-blank text; otherwise the
            // plain release notes are used.
            return new UpdateCheckResult(
                available,
                release.Version,
                string.IsNullOrWhiteSpace(release.Changelog?.Summary) ? release.Notes : release.Changelog.Summary,
                artifact?.Url,
                _currentVersion,
                artifact?.Sha256);
        }
        catch (Exception ex)
        {
            // Catching every exception also catches cancellation, so a cancelled check returns a
            // failed result carrying the exception message instead of throwing.
            _logger.Error("Update check failed", ex);
            return new UpdateCheckResult(false, null, ex.Message, null, _currentVersion, null);
        }
    }

    public Task ApplyUpdateAsync(UpdateCheckResult update, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => _applier.ApplyAsync(update, progress, cancellationToken);
}
