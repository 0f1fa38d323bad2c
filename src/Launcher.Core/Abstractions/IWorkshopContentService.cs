/*
 * Workshop mod management for one game: lists installed ids or mods, finds which required
 * references are missing, requests subscriptions, streams progress while ensuring required mods,
 * and unsubscribes or deletes mods with a cleanup result.
 */
using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

public sealed record WorkshopDownloadProgress(
    string WorkshopId,
    string Phase,
    double? Percent,
    string Message);

public interface IWorkshopContentService
{
    string GameId { get; }

    Task<IReadOnlyList<string>> GetInstalledWorkshopIdsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WorkshopInstalledMod>> GetInstalledModsAsync(
        IReadOnlyDictionary<string, string> nameHints = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ModReference>> GetMissingModsAsync(
        IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default);

    Task RequestSubscribeAsync(string workshopId, CancellationToken cancellationToken = default);

    IAsyncEnumerable<WorkshopDownloadProgress> EnsureModsAsync(
        IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default);

    Task<WorkshopCleanupResult> UnsubscribeAsync(
        string workshopId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletion takes an explicit confirmed flag from the caller.
    /// </summary>
    Task<WorkshopCleanupResult> DeleteInstalledModAsync(
        string workshopId, bool confirmed, CancellationToken cancellationToken = default);
}
