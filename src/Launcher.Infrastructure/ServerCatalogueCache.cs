/*
 * Persists the server catalogue as one JSON file under local application data and reads it back as
 * a compact catalogue. Both save paths write a .tmp sibling first, then copy it over the cache and
 * delete it, so an exception while serializing leaves the previous cache file untouched. Loading
 * streams the file through CatalogueJsonStreamReader, and the list-based load is built on top of
 * the compact one.
 */
using System.Text.Json;
using Launcher.Core;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

public sealed class ServerCatalogueCache
{
    private readonly string _cachePath;

    public ServerCatalogueCache(string? cachePath = null)
    {
        _cachePath = cachePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZPlatform", "servers-cache.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
    }

    public string CachePath => _cachePath;

    public async Task SaveAsync(IReadOnlyList<ServerSummary> servers, CancellationToken ct = default)
    {
        var document = new CatalogueCacheWriteDocument(DateTimeOffset.UtcNow, servers);
        var tmp = _cachePath + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            // The source-generated InfrastructureJsonContext supplies the serialization metadata
            // for the write document.
            await JsonSerializer.SerializeAsync(stream, document, InfrastructureJsonContext.Default.CatalogueCacheWriteDocument, ct);
            await stream.FlushAsync(ct);
        }
        // The cache is replaced only after the temporary file is fully written and flushed.
        File.Copy(tmp, _cachePath, overwrite: true);
        File.Delete(tmp);
    }

    public async Task SaveAsync(CompactServerCatalogue catalogue, CancellationToken ct = default)
    {
        var tmp = _cachePath + ".tmp";
        await using (var stream = File.Create(tmp))
        await using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("SavedAt", DateTimeOffset.UtcNow);
            // Total is written before the array and equals the number of entries that follow.
            writer.WriteNumber("Total", catalogue.Count);
            writer.WriteStartArray("Servers");
            for (var index = 0; index < catalogue.Count; index++)
            {
                // Cancellation is checked per entry; a cancelled save leaves the .tmp file behind
                // and the existing cache unchanged.
                ct.ThrowIfCancellationRequested();
                catalogue.WriteJson(writer, index);
                // Flushes at every 2000th index (2000, 4000, …), skipping index 0. This pushes the
                // writer's buffer to the file instead of letting it grow with the whole catalogue.
                if (index > 0 && index % 2000 == 0)
                {
                    await writer.FlushAsync(ct);
                }
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            await writer.FlushAsync(ct);
            await stream.FlushAsync(ct);
        }

        File.Copy(tmp, _cachePath, overwrite: true);
        File.Delete(tmp);
    }

    /// <summary>
    /// Loads the list catalogue document. Prefer <see cref="LoadCompactAsync"/> for
    /// multi-hundred-thousand server libraries so the UI does not materialise that many
    /// <see cref="ServerSummary"/> objects.
    /// </summary>
    public async Task<CatalogueCacheSnapshot> LoadAsync(CancellationToken ct = default)
    {
        // Materialises every compact entry as a ServerSummary, so memory use grows with the server
        // count.
        var snapshot = await LoadCompactAsync(ct);
        return new CatalogueCacheSnapshot(snapshot.Catalogue.ToList(), snapshot.SavedAt);
    }

    /// <summary>
    /// Loads every server from the offline catalogue into a compact catalogue.
    /// </summary>
    public async Task<CompactCatalogueCacheSnapshot> LoadCompactAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_cachePath))
        {
            // A missing file gives an empty snapshot with no SavedAt rather than an error.
            return CompactCatalogueCacheSnapshot.Empty;
        }

        await using var stream = File.OpenRead(_cachePath);
        // Assumes about 300 bytes per server, capped at one million entries. For example, a
        // 30,000,000-byte file presizes for 100,000 entries.
        var expectedCapacity = checked((int)Math.Min(1_000_000L, stream.Length / 300));
        var document = await CatalogueJsonStreamReader.ReadAsync(stream, expectedCapacity, null, ct);
        // A file that parses but has no server array is rejected with JsonException rather than
        // returned as empty.
        if (!document.FoundCatalogueArray)
        {
            throw new JsonException("Catalogue cache did not contain a server array.");
        }

        return new CompactCatalogueCacheSnapshot(document.Catalogue, document.SavedAt);
    }
}

public sealed class CatalogueCacheDocument
{
    public DateTimeOffset SavedAt { get; set; }

    public List<ServerSummary> Servers { get; set; } = new();
}

public sealed record CatalogueCacheWriteDocument(
    DateTimeOffset SavedAt,
    IReadOnlyList<ServerSummary> Servers);

public sealed record CatalogueCacheSnapshot(
    IReadOnlyList<ServerSummary> Servers,
    DateTimeOffset? SavedAt)
{
    public static CatalogueCacheSnapshot Empty { get; } = new([], SavedAt: null);

    public bool IsEmpty => Servers.Count == 0;
}

public sealed record CompactCatalogueCacheSnapshot(
    CompactServerCatalogue Catalogue,
    DateTimeOffset? SavedAt)
{
    /// <summary>
    /// The shared empty instance wraps a zero-capacity catalogue, so IsEmpty is true.
    /// </summary>
    public static CompactCatalogueCacheSnapshot Empty { get; } = new(new CompactServerCatalogue(0), SavedAt: null);

    public bool IsEmpty => Catalogue.Count == 0;
}
