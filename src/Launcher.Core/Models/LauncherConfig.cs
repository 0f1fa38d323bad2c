/*
 * Immutable launcher settings as positional records that compare by value; the root record nests
 * the Discord presence options and the feature switches.
 */
namespace Launcher.Core.Models;

public sealed record LauncherConfig(
    string ApiBaseUrl,
    string DeepLinkScheme,
    IReadOnlyList<string> SupportedGames,
    IReadOnlyList<string> EnabledGames,
    string MinLauncherVersion,
    string ManifestPublicKeyId,
    LauncherFeatures Features,
    DiscordLauncherConfig Discord);

/// <summary>
/// LargeImageKey may be null; the other two fields are not nullable.
/// </summary>
public sealed record DiscordLauncherConfig(
    bool Enabled,
    string ApplicationId,
    string? LargeImageKey);

public sealed record LauncherFeatures(
    bool Arma3Enabled,
    bool WorkshopDownloads,
    bool RealGameLaunch);
