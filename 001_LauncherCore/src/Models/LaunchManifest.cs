namespace Launcher.Core.Models;

/// <summary>
/// Signature covers the manifest's other fields; IssuedAt and ExpiresAt bound when a launch from it
/// is accepted.
/// </summary>
public sealed record LaunchManifest(
    int Version,
    string Id,
    string ServerId,
    string GameId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    StructuredLaunchFields Fields,
    ManifestSignature Signature);
