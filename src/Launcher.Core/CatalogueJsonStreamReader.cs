using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Core;

/// <summary>
/// FoundCatalogueArray is false when the document holds no Servers array, which callers treat as a
/// corrupt cache rather than an empty one.
/// </summary>
public sealed record CatalogueJsonReadResult(
    CompactServerCatalogue Catalogue,
    DateTimeOffset? SavedAt,
    bool FoundCatalogueArray);

/// <summary>
/// Reads the offline catalogue document straight into a compact catalogue, so no ServerSummary is
/// created per server and repeated strings are interned as they are read.
/// </summary>
public static class CatalogueJsonStreamReader
{
    /// <summary>
    /// Progress, when given, receives the number of servers read so far after each server.
    /// </summary>
    public static async Task<CatalogueJsonReadResult> ReadAsync(
        Stream stream,
        int expectedCapacity,
        Action<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Utf8JsonReader cannot live across an await, so the document is buffered whole first.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        return Read(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), expectedCapacity, progress);
    }

    private static CatalogueJsonReadResult Read(ReadOnlySpan<byte> json, int expectedCapacity, Action<int>? progress)
    {
        var catalogue = new CompactServerCatalogue(expectedCapacity);
        DateTimeOffset? savedAt = null;
        var foundCatalogueArray = false;
        var reader = new Utf8JsonReader(json);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            return new CatalogueJsonReadResult(catalogue, null, false);
        }

        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var property = reader.GetString();
            reader.Read();
            switch (property)
            {
                case "SavedAt":
                    savedAt = reader.TokenType == JsonTokenType.Null ? null : reader.GetDateTimeOffset();
                    break;
                case "Total":
                    catalogue.EnsureCapacity(reader.GetInt32());
                    break;
                case "Servers" when reader.TokenType == JsonTokenType.StartArray:
                    foundCatalogueArray = true;
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        ReadServer(ref reader, catalogue);
                        progress?.Invoke(catalogue.Count);
                    }

                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        return new CatalogueJsonReadResult(catalogue, savedAt, foundCatalogueArray);
    }

    private static void ReadServer(ref Utf8JsonReader reader, CompactServerCatalogue catalogue)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Catalogue server entry is not an object.");
        }

        string? id = null;
        int name = -1, state = -1, region = -1, map = -1, host = -1;
        int players = 0, maxPlayers = 0, gamePort = 0, modCount = 0;
        int? queryPort = null;
        bool verified = false, modded = false;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var property = reader.GetString();
            reader.Read();
            switch (property)
            {
                case "Id": id = reader.GetString(); break;
                case "Name": name = catalogue.InternName(ref reader); break;
                case "State": state = catalogue.InternState(ref reader); break;
                case "Region": region = catalogue.InternRegion(ref reader); break;
                case "Map": map = catalogue.InternMap(ref reader); break;
                case "Players": players = reader.GetInt32(); break;
                case "MaxPlayers": maxPlayers = reader.GetInt32(); break;
                case "Verified": verified = reader.GetBoolean(); break;
                case "Modded": modded = reader.GetBoolean(); break;
                case "ModCount": modCount = reader.GetInt32(); break;
                case "Endpoint" when reader.TokenType == JsonTokenType.StartObject:
                    while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                    {
                        var endpointProperty = reader.GetString();
                        reader.Read();
                        switch (endpointProperty)
                        {
                            case "Host": host = catalogue.InternHost(ref reader); break;
                            case "GamePort": gamePort = reader.GetInt32(); break;
                            case "QueryPort": queryPort = reader.TokenType == JsonTokenType.Null ? null : reader.GetInt32(); break;
                            default: reader.Skip(); break;
                        }
                    }

                    break;
                default: reader.Skip(); break;
            }
        }

        // Indexes of -1 would point outside the string pools, so an entry missing a text field is
        // refused as corrupt instead of failing later when it is materialised.
        if (id is null || name < 0 || state < 0 || region < 0 || map < 0)
        {
            throw new JsonException("Catalogue server entry is missing a field.");
        }

        // Guid ids are keyed by value, as AddOrUpdate keys them; any other id is keyed by its text.
        var isGuid = Guid.TryParse(id, out var guid);
        catalogue.AddOrUpdateParsed(guid, isGuid ? null : id, name, state, region, map, players, maxPlayers, host, gamePort, queryPort, verified, modded, modCount);
    }
}
