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

/// <summary>
/// Only the flags named in ExtraAllowlistedFlags may be added to the game's command line.
/// </summary>
public sealed record StructuredLaunchFields(
    string Address,
    int Port,
    bool PasswordRequired,
    IReadOnlyList<ModReference> Mods,
    string ConnectProfile,
    IReadOnlyList<string> ExtraAllowlistedFlags);

/// <summary>
/// LoadOrder and Dependencies decide the order in which required mods are loaded.
/// </summary>
public sealed record ModReference(
    string Provider,
    string ExternalId,
    string Name,
    bool Required,
    int LoadOrder,
    IReadOnlyList<string> Dependencies);

/// <summary>
/// KeyId selects the trusted public key; Value is the unpadded base64url signature.
/// </summary>
public sealed record ManifestSignature(
    string Algorithm,
    string KeyId,
    string Value);
