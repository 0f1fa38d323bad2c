/*
 * Loads and saves launcher settings as JSON, at a per-user path or at a path the caller passes.
 * Current holds the last object loaded or saved. The constructor creates the folder and loads
 * synchronously. LoadAsync replaces Current. SaveAsync writes through a temporary file, then
 * updates Current and raises Changed.
 */
using System.Text.Json;

namespace Launcher.Infrastructure;

/// <summary>
/// User-facing launcher settings persisted to
/// %LOCALAPPDATA%/DayZPlatform/settings.json
/// </summary>
public sealed class LauncherSettings
{
    public string PlayerName { get; set; } = "";
    /// <summary>
    /// Initializer values stay in effect when the file is missing or leaves out a property, because
    /// deserialization starts from these defaults.
    /// </summary>
    public bool SkipIntro { get; set; } = true;
    public bool NoSplash { get; set; } = true;
    public bool NoPause { get; set; }
    public bool Windowed { get; set; }
    public bool Borderless { get; set; }
    public bool DoLogs { get; set; }
    public string ProfilesPath { get; set; } = "";
    public bool ForceWorkshopDownloads { get; set; } = true;
    public bool ForceRealLaunch { get; set; } = true;
    public bool DiscordPresenceEnabled { get; set; }
}

public sealed class LauncherSettingsStore
{
    private readonly string _path;
    private LauncherSettings _current;

    public LauncherSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZPlatform",
            "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _current = LoadSync();
    }

    public LauncherSettings Current => _current;

    public event Action? Changed;

    public LauncherSettings LoadSync()
    {
        try
        {
            // Any exception here yields defaults, and this method does not assign _current itself.
            if (!File.Exists(_path)) return new LauncherSettings();
            var json = File.ReadAllText(_path);
            // A file whose content is the JSON literal null deserializes to null, hence the
            // fallback.
            return JsonSerializer.Deserialize(json, LauncherSettingsJsonContext.Default.LauncherSettings)
                   ?? new LauncherSettings();
        }
        catch { return new LauncherSettings(); }
    }

    public async Task<LauncherSettings> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_path)) { _current = new LauncherSettings(); return _current; }
            await using var stream = File.OpenRead(_path);
            var loaded = await JsonSerializer.DeserializeAsync(stream, LauncherSettingsJsonContext.Default.LauncherSettings, ct);
            _current = loaded ?? new LauncherSettings();
            return _current;
        }
        catch (JsonException) { _current = new LauncherSettings(); return _current; }
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Serializing into a side file means a failure part-way leaves the existing settings.json
        // untouched.
        var tmp = _path + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, settings, LauncherSettingsJsonContext.Default.LauncherSettings, ct);
            await stream.FlushAsync(ct);
        }
        File.Copy(tmp, _path, overwrite: true);
        File.Delete(tmp);
        // Current now references the caller's instance, so later edits to that object show through
        // Current without another save.
        _current = settings;
        Changed?.Invoke();
    }
}
