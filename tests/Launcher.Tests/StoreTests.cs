/*
 * Round-trips the file stores through a temporary folder. The catalogue cache must give the same
 * servers and SavedAt whether it is saved from a list or a compact catalogue and read back in
 * either form. A missing cache gives an empty result, while a malformed one throws JsonException.
 * Favourites persist as a set, recents keep 20 de-duplicated ids newest first, and settings fall
 * back to defaults when the file is missing or corrupt.
 */
using System.Text.Json;
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// The three servers cover a GUID id and a text id, a null QueryPort, a null endpoint and
    /// maxPlayers 0.
    /// </summary>
    private static readonly ServerSummary[] Servers =
    [
        new("3f2b8c1e-5a4d-4e6f-9b7a-1c2d3e4f5a6b", "Guid server", "online", "EU", "Alpha", 12, 60, new ServerEndpoint("203.0.113.10", 2302, 27016), true, false, 0),
        new("text-id", "Text server", "offline", "NA", "Beta", 0, 32, new ServerEndpoint("beta.example.net", 2402, null), false, true, 4),
        new("9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d", "No address", "starting", "OCE", "Gamma", 3, 0, null, true, true, 2),
    ];

    [Fact]
    public async Task ServerListRoundTripsAsListAndCompact()
    {
        var cache = new ServerCatalogueCache(_temp.File("cache.json"));
        // Taken before the save, so SavedAt can be bounded between this time and the time after
        // loading.
        var before = DateTimeOffset.UtcNow;

        await cache.SaveAsync(Servers);
        var list = await cache.LoadAsync();
        var compact = await cache.LoadCompactAsync();

        // The list form and the compact form give the same servers, in the same order, with the
        // same SavedAt.
        Assert.Equal(Servers, list.Servers);
        Assert.Equal(Servers, compact.Catalogue.ToList());
        Assert.InRange(list.SavedAt!.Value, before, DateTimeOffset.UtcNow);
        Assert.Equal(list.SavedAt, compact.SavedAt);
    }

    [Fact]
    public async Task CompactCatalogueRoundTrips()
    {
        var cache = new ServerCatalogueCache(_temp.File("cache.json"));
        var catalogue = new CompactServerCatalogue();
        foreach (var server in Servers)
        {
            catalogue.AddOrUpdate(server);
        }

        await cache.SaveAsync(catalogue);
        var loaded = await cache.LoadCompactAsync();

        Assert.Equal(Servers, loaded.Catalogue.ToList());
        Assert.NotNull(loaded.SavedAt);
    }

    [Fact]
    public async Task MissingCacheIsEmptyAndCacheWithoutServerArrayThrows()
    {
        var cache = new ServerCatalogueCache(_temp.File("cache.json"));
        // A missing file is not an error: the list form is empty and the compact form is the
        // shared Empty instance.
        Assert.True((await cache.LoadAsync()).IsEmpty);
        Assert.Same(CompactCatalogueCacheSnapshot.Empty, await cache.LoadCompactAsync());

        // None of these holds a Servers array. The first lacks the property, the second's
        // "Servers" is an object (skipped because it is not a StartArray), and the third's root is
        // not an object. Each is refused as corrupt rather than read as empty.
        foreach (var json in new[] { "{\"SavedAt\":null,\"Total\":2}", "{\"Servers\":{}}", "[]" })
        {
            await File.WriteAllTextAsync(cache.CachePath, json);
            await Assert.ThrowsAsync<JsonException>(() => cache.LoadCompactAsync());
        }

        // The list form also refuses an entry that lacks Map, State and Region.
        await File.WriteAllTextAsync(cache.CachePath, "{\"Servers\":[{\"Id\":\"x\",\"Name\":\"No map\"}]}");
        await Assert.ThrowsAsync<JsonException>(() => cache.LoadAsync());
    }

    [Fact]
    public async Task FavoritesRoundTripAsASet()
    {
        var store = new FavoritesStore(_temp.File("favorites.json"));
        Assert.Empty(await store.LoadAsync());

        // The repeated "b" is dropped, and the file keeps first-seen order in compact JSON,
        // ["b","a"].
        await store.SaveAsync(["b", "a", "b"]);

        Assert.Equal(new HashSet<string> { "a", "b" }, await new FavoritesStore(_temp.File("favorites.json")).LoadAsync());
        Assert.Equal("[\"b\",\"a\"]", await File.ReadAllTextAsync(_temp.File("favorites.json")));
    }

    [Fact]
    public async Task RecentAddPutsNewestFirstWithoutRepeatsAndKeepsTwenty()
    {
        var store = new RecentServersStore(_temp.File("recent.json"));
        // Adding s0 to s24 keeps s24 down to s5, since s0 to s4 fall off past 20. Re-adding s20
        // moves it to the front, giving s20, s24, s23, and so on down to s5.
        for (var i = 0; i < 25; i++)
        {
            await store.AddAsync($"s{i}");
        }

        await store.AddAsync("s20");
        var recent = await store.LoadAsync();

        Assert.Equal(20, recent.Count);
        Assert.Equal(["s20", "s24", "s23"], recent.Take(3));
        Assert.Equal("s5", recent[^1]);
    }

    [Fact]
    public async Task RecentSaveKeepsOrderDropsRepeatsAndKeepsTwenty()
    {
        var store = new RecentServersStore(_temp.File("recent.json"));

        // The input de-duplicates to b, a, s0…s29, which is 32 ids. The first 20 are kept, ending
        // at s17.
        await store.SaveAsync(new[] { "b", "a", "b" }.Concat(Enumerable.Range(0, 30).Select(i => $"s{i}")));
        var recent = await store.LoadAsync();

        Assert.Equal(20, recent.Count);
        Assert.Equal(["b", "a", "s0"], recent.Take(3));
        Assert.Equal("s17", recent[^1]);
    }

    [Fact]
    public async Task SettingsSaveAsCamelCaseAndLoadBack()
    {
        var path = _temp.File("settings.json");
        var store = new LauncherSettingsStore(path);
        // Counts Changed events; a single save raises exactly one.
        var changed = 0;
        store.Changed += () => changed++;
        var settings = new LauncherSettings
        {
            PlayerName = "Survivor", SkipIntro = false, NoSplash = false, NoPause = true, Windowed = true, Borderless = true,
            DoLogs = true, ProfilesPath = "/profiles", ForceWorkshopDownloads = false, ForceRealLaunch = false, DiscordPresenceEnabled = true,
        };

        await store.SaveAsync(settings);

        Assert.Equal(1, changed);
        // The space after the colon shows the file is written indented, with camelCase names.
        Assert.Contains("\"playerName\": \"Survivor\"", await File.ReadAllTextAsync(path));
        // Comparing serialised forms checks every settings property at once.
        var expected = JsonSerializer.Serialize(settings);
        // A new store reads the file when it is constructed, so Current already holds the saved
        // values.
        Assert.Equal(expected, JsonSerializer.Serialize(new LauncherSettingsStore(path).Current));
        Assert.Equal(expected, JsonSerializer.Serialize(await store.LoadAsync()));
    }

    [Fact]
    public async Task MissingOrCorruptSettingsGiveDefaults()
    {
        var path = _temp.File("settings.json");
        var defaults = JsonSerializer.Serialize(new LauncherSettings());
        Assert.Equal(defaults, JsonSerializer.Serialize(new LauncherSettingsStore(path).Current));

        // A corrupt file gives defaults both at construction and from LoadAsync, rather than an
        // exception.
        await File.WriteAllTextAsync(path, "{ not json");
        var store = new LauncherSettingsStore(path);

        Assert.Equal(defaults, JsonSerializer.Serialize(store.Current));
        Assert.Equal(defaults, JsonSerializer.Serialize(await store.LoadAsync()));
    }

    [Fact]
    public void DistributionIsDirectOffWindows()
    {
        // The test expects the Direct distribution on this host, never the store one.
        Assert.Equal(LauncherDistribution.Direct, LauncherDistributionContext.Current);
        Assert.False(LauncherDistributionContext.IsMicrosoftStore);
    }
}
