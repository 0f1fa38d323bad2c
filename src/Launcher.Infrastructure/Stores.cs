using System.Text.Json;
using Launcher.Core;

namespace Launcher.Infrastructure;

public sealed class FavoritesStore
{
    private readonly string _path;

    public FavoritesStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZPlatform", "favorites.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<HashSet<string>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
        {
            return new HashSet<string>();
        }

        var json = await File.ReadAllTextAsync(_path, ct);
        // A missing file or a JSON null gives an empty set, and duplicate ids in the file collapse
        // into one.
        return JsonSerializer.Deserialize<List<string>>(json, InfrastructureJsonContext.Default.ListString)?.ToHashSet() ?? new HashSet<string>();
    }

    public async Task SaveAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        // Duplicates are dropped, keeping first-seen order. The file is written in place, not
        // through a temporary file.
        var json = JsonSerializer.Serialize(ids.Distinct().ToList(), InfrastructureJsonContext.Default.ListString);
        await File.WriteAllTextAsync(_path, json, ct);
    }
}

public sealed class RecentServersStore
{
    private readonly string _path;

    public RecentServersStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZPlatform", "recent.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<List<string>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
        {
            return new List<string>();
        }

        var json = await File.ReadAllTextAsync(_path, ct);
        return JsonSerializer.Deserialize<List<string>>(json, InfrastructureJsonContext.Default.ListString) ?? new List<string>();
    }

    public async Task AddAsync(string serverId, CancellationToken ct = default)
    {
        var list = await LoadAsync(ct);
        // Moves the id to the front by removing the existing entry first, so [b,a,c] plus a
        // becomes [a,b,c]. A 21st entry is dropped from the end, keeping the 20 most recent.
        list.Remove(serverId);
        list.Insert(0, serverId);
        if (list.Count > 20)
        {
            list = list.Take(20).ToList();
        }

        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(list, InfrastructureJsonContext.Default.ListString), ct);
    }

    public async Task SaveAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        // Unlike AddAsync, the given order is kept; duplicates are removed and only the first 20
        // distinct ids are saved.
        var list = ids
            .Distinct()
            .Take(20)
            .ToList();
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(list, InfrastructureJsonContext.Default.ListString), ct);
    }
}

public sealed class DeepLinkParser
{
    /// <summary>
    /// The id is inserted without any escaping.
    /// </summary>
    public static string BuildServerUri(string serverId) => $"dayzplatform://server/{serverId}";

    public static bool TryNormalizeLaunchUri(string uri, out string normalizedUri)
    {
        normalizedUri = string.Empty;
        if (TryParseServerId(uri, out var serverIdFromInternalUri))
        {
            normalizedUri = BuildServerUri(serverIdFromInternalUri);
            return true;
        }

        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        // Any scheme starting with discord- is accepted. The host must be join, and the secret
        // query parameter must decode to a server id through DiscordJoinSecret.
        if (!parsed.Scheme.StartsWith("discord-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(parsed.Host, "join", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var encoded = GetQueryParameter(parsed.Query, "secret");
        if (!DiscordJoinSecret.TryDecode(encoded, out var serverId))
        {
            return false;
        }

        normalizedUri = BuildServerUri(serverId);
        return true;
    }

    public static bool TryParseServerId(string uri, out string serverId)
    {
        serverId = string.Empty;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (!string.Equals(parsed.Scheme, "dayzplatform", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(parsed.Host, "server", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The id is the whole path with outer slashes trimmed, so nested segments such as a/b stay
        // inside the id.
        var path = parsed.AbsolutePath.Trim('/');
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        serverId = path;
        return true;
    }

    /// <summary>
    /// Splits the raw query on &amp; and the first =, percent-decodes the key and value, and
    /// returns the first case-insensitive key match. A key without = yields an empty string and no
    /// match yields null, so ?Secret=a%2Bb returns a+b.
    /// </summary>
    private static string? GetQueryParameter(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        var trimmed = query.TrimStart('?');
        foreach (var part in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            var rawKey = separator >= 0 ? part[..separator] : part;
            var rawValue = separator >= 0 ? part[(separator + 1)..] : string.Empty;
            if (string.Equals(Uri.UnescapeDataString(rawKey), key, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(rawValue);
            }
        }

        return null;
    }
}
