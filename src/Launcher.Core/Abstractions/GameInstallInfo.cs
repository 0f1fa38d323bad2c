namespace Launcher.Core.Abstractions;

/// <summary>
/// Information about a game installation.
/// </summary>
public sealed record GameInstallInfo(
    string InstallPath,
    string? ExecutablePath);
