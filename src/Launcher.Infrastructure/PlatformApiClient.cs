/*
 * Fetches the latest launcher release from the platform API. GetLatestReleaseAsync issues a GET to
 * the current base url plus /launcher/releases/latest and maps the body onto the release records
 * through the source-generated context, which expects camelCase property names. A 404 becomes
 * null, and any other non-success status throws. SetBaseUrl can change the target between calls,
 * because each request reads the field afresh.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Launcher.Api;

public sealed record LauncherRelease(
    string Version,
    string? Notes,
    LauncherReleaseChangelog? Changelog,
    IReadOnlyList<LauncherReleaseArtifact> Artifacts);

public sealed record LauncherReleaseChangelog(string? Summary);

public sealed record LauncherReleaseArtifact(
    string Platform,
    string Url,
    string? Sha256);

/// <summary>
/// Client of the launcher platform API; production callers pass LauncherApiDefaults.Resolve().
/// </summary>
public sealed class PlatformApiClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Not readonly so that SetBaseUrl can retarget an existing client.
    /// </summary>
    private string _baseUrl;

    public PlatformApiClient(string baseUrl, HttpClient? http = null)
    {
        _baseUrl = baseUrl;
        // Without a caller's HttpClient, each PlatformApiClient creates its own.
        _http = http ?? new HttpClient();
    }

    public void SetBaseUrl(string baseUrl) => _baseUrl = baseUrl;

    /// <summary>
    /// A 404 means no release is published and gives null; any other failure throws.
    /// </summary>
    public async Task<LauncherRelease?> GetLatestReleaseAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync($"{_baseUrl.TrimEnd('/')}/launcher/releases/latest", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // The generated context applies camelCase, so a body key "version" fills
        // LauncherRelease.Version.
        return await response.Content.ReadFromJsonAsync(PlatformApiJsonContext.Default.LauncherRelease, cancellationToken);
    }
}

[JsonSerializable(typeof(LauncherRelease))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class PlatformApiJsonContext : JsonSerializerContext;
