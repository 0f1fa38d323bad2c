namespace Launcher.Core.Models;

/// <summary>
/// User-specific launch options for DayZ.
/// </summary>
public sealed record DayZUserLaunchOptions(
    string PlayerName,
    string ProfilesPath,
    bool SkipIntro = true,
    bool NoSplash = true,
    bool NoPause = false,
    bool Windowed = false,
    bool Borderless = false,
    bool DoLogs = false);

/// <summary>
/// Information about a Workshop mod that is subscribed or installed.
/// </summary>
public sealed record WorkshopInstalledMod(
    string WorkshopId,
    string Name,
    string PreviewImageUrl,
    string LocalPath,
    long SizeBytes,
    DateTimeOffset? LastChangedAt,
    bool IsSubscribed,
    bool IsInstalled);

/// <summary>
/// Result of Workshop mod cleanup operation.
/// </summary>
public sealed record WorkshopCleanupResult(
    string WorkshopId,
    bool Unsubscribed,
    bool Deleted,
    string Message);

/// <summary>
/// Workshop usage tracking record.
/// </summary>
public sealed record WorkshopUsageRecord(
    string WorkshopId,
    DateTimeOffset LastUsedAt,
    int JoinCount,
    IReadOnlyList<string> RecentServers);

/// <summary>
/// Paginated results for server listings.
/// </summary>
public sealed record PaginatedServers(
    IReadOnlyList<ServerSummary> Items,
    string? NextCursor,
    int? TotalEstimate);

/// <summary>
/// QueryPort is null when the server exposes no separate query port.
/// </summary>
public sealed record ServerEndpoint(
    string Host,
    int GamePort,
    int? QueryPort);

/// <summary>
/// Endpoint is null for a server whose address is not known yet.
/// </summary>
public sealed record ServerSummary(
    string Id,
    string Name,
    string State,
    string Region,
    string Map,
    int Players,
    int MaxPlayers,
    ServerEndpoint? Endpoint,
    bool Verified,
    bool Modded,
    int ModCount);
