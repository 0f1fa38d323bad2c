/*
 * Pins the ordering, filtering, search and limit rules of CatalogueSearch.Filter against four
 * servers that differ on every filtered field. It also pins how CompactServerCatalogue keys ids,
 * swaps slots on removal and lists regions and maps. The last theory feeds one input to both the
 * list search and the compact catalogue and expects identical results, so the two stay in step.
 */
using Launcher.Core.Models;

namespace Launcher.Tests;

public sealed class CatalogueTests
{
    private const string A = "0a000000-0000-4000-8000-000000000001";
    private const string B = "0b000000-0000-4000-8000-000000000002";
    private const string C = "0c000000-0000-4000-8000-000000000003";
    /// <summary>
    /// D is not a GUID, so the compact catalogue keys it by its exact text rather than by GUID
    /// value.
    /// </summary>
    private const string D = "text-d";

    /// <summary>
    /// The empty favourites set for tests that want no favourites.
    /// </summary>
    private static readonly HashSet<string> NoIds = new();

    /// <summary>
    /// Every server is "online" and, unless host is null, has ports 2302 and 27016; a null host
    /// gives a server with no endpoint.
    /// </summary>
    private static ServerSummary Server(
        string id, string name, int players = 0, int maxPlayers = 10, string region = "EU", string map = "Alpha",
        string? host = "alpha.example.net", bool verified = false, bool modded = false, int modCount = 0)
        => new(id, name, "online", region, map, players, maxPlayers,
            host is null ? null : new ServerEndpoint(host, 2302, 27016), verified, modded, modCount);

    // A: full EU server; B: modded NA server with free slots; C: empty verified OCE server with a
    // mod list; D: text id, no endpoint and no slots.
    private static readonly ServerSummary[] Servers =
    [
        Server(A, "Delta", players: 10, maxPlayers: 10, region: "EU", map: "Alpha", verified: true),
        Server(B, "Bravo", players: 5, maxPlayers: 20, region: "NA", map: "Beta", host: "bravo.example.org", modded: true, modCount: 1),
        Server(C, "Charlie", players: 0, maxPlayers: 30, region: "OCE", map: "Gamma", verified: true, modCount: 3),
        Server(D, "alpha", players: 5, maxPlayers: 0, region: "EU", map: "Beta", host: null),
    ];

    private static string[] Ids(IEnumerable<ServerSummary> servers) => servers.Select(server => server.Id).ToArray();

    [Fact]
    public void AllViewPutsFavouritesFirstThenSortsByPlayers()
    {
        // C ranks first as the only favourite despite having 0 players. Then A has 10, and D and B
        // tie on 5. D ("alpha") comes before B ("Bravo"), which shows names compare ignoring case;
        // an ordinal comparison would put "B" first.
        var result = CatalogueSearch.Filter(Servers, null, new HashSet<string> { C });

        Assert.Equal([C, A, D, B], Ids(result));
    }

    [Fact]
    public void FavoritesAndRecentViewsKeepOnlyTheirIds()
    {
        // Both favourites have 5 players, so D comes before B on the same name tie-break.
        var favorites = CatalogueSearch.Filter(Servers, "", new HashSet<string> { B, D }, [], new CatalogueFilter(CatalogueView.Favorites));
        // The repeated C keeps its first, lower rank, so C comes before A.
        var recent = CatalogueSearch.Filter(Servers, "", NoIds, [C, "unknown", A, C], new CatalogueFilter(CatalogueView.Recent));

        Assert.Equal([D, B], Ids(favorites));
        Assert.Equal([C, A], Ids(recent));
    }

    /// <summary>
    /// Mods puts C (3) and B (1) first, then D and A tie on 0 and fall to name order, "alpha"
    /// before "Delta". Map and Region tie D with A or B, and these ties also fall to name.
    /// </summary>
    [Theory]
    [InlineData(CatalogueSort.Players, new[] { A, D, B, C })]
    [InlineData(CatalogueSort.Mods, new[] { C, B, D, A })]
    [InlineData(CatalogueSort.Name, new[] { D, B, C, A })]
    [InlineData(CatalogueSort.Map, new[] { A, D, B, C })]
    [InlineData(CatalogueSort.Region, new[] { D, A, B, C })]
    public void EachSortOrdersAndBreaksTiesByNameThenId(CatalogueSort sort, string[] expected)
    {
        var result = CatalogueSearch.Filter(Servers, null, NoIds, [], new CatalogueFilter(Sort: sort));

        Assert.Equal(expected, Ids(result));
    }

    [Fact]
    public void EqualNamesAndCountsFallBackToOrdinalId()
    {
        // "Same" and "same" tie ignoring case and have equal players, so ordinal id decides: "0a…"
        // (A) before "0b…" (B).
        var twins = new[] { Server(B, "Same", players: 1), Server(A, "same", players: 1) };

        Assert.Equal([A, B], Ids(CatalogueSearch.Filter(twins, null, NoIds)));
    }

    /// <summary>
    /// Matching ignores case ("eu", "BETA"). Modded includes C, whose flag is false but whose
    /// ModCount is 3. HasAvailableSlots drops A (10/10) and D (maxPlayers 0). Results keep the
    /// default players order.
    /// </summary>
    public static TheoryData<CatalogueFilter, string[]> Filters => new()
    {
        { new CatalogueFilter(Region: "eu"), [A, D] },
        { new CatalogueFilter(Map: "BETA"), [D, B] },
        { new CatalogueFilter(ServerType: CatalogueServerType.Vanilla), [A, D] },
        { new CatalogueFilter(ServerType: CatalogueServerType.Modded), [B, C] },
        { new CatalogueFilter(HasPlayers: true), [A, D, B] },
        { new CatalogueFilter(HasAvailableSlots: true), [B, C] },
        { new CatalogueFilter(VerifiedOnly: true), [A, C] },
    };

    [Theory]
    [MemberData(nameof(Filters))]
    public void FiltersKeepOnlyMatchingServers(CatalogueFilter filter, string[] expected)
    {
        Assert.Equal(expected, Ids(CatalogueSearch.Filter(Servers, null, NoIds, [], filter)));
    }

    /// <summary>
    /// The search is trimmed and matched ignoring case against name, map, region and host. "na"
    /// only hits B's region NA, and "example.org" only hits B's host.
    /// </summary>
    [Theory]
    [InlineData(" DELTA ", new[] { A })]
    [InlineData("gamma", new[] { C })]
    [InlineData("na", new[] { B })]
    [InlineData("example.org", new[] { B })]
    [InlineData("nothing", new string[0])]
    public void SearchMatchesNameMapRegionOrHost(string search, string[] expected)
    {
        Assert.Equal(expected, Ids(CatalogueSearch.Filter(Servers, search, NoIds)));
    }

    [Fact]
    public void MaxResultsKeepsTheBestMatches()
    {
        Assert.Equal([A, D], Ids(CatalogueSearch.Filter(Servers, null, NoIds, maxResults: 2)));
        // A limit of 0 behaves like a limit of one, keeping the top server rather than none.
        Assert.Equal([A], Ids(CatalogueSearch.Filter(Servers, null, NoIds, maxResults: 0)));
    }

    [Fact]
    public void CompactAddOrUpdateKeepsTheSlotAndJoinsGuidSpellings()
    {
        var catalogue = new CompactServerCatalogue();
        // The undashed upper-case form and the braced form of A parse to the same GUID. The third
        // call therefore updates slot 0 instead of adding, and Count stays 2.
        catalogue.AddOrUpdate(Server(A.Replace("-", "").ToUpperInvariant(), "First"));
        catalogue.AddOrUpdate(Server(D, "Text"));
        catalogue.AddOrUpdate(Server("{" + A + "}", "Renamed", players: 7));

        Assert.Equal(2, catalogue.Count);
        // The stored id comes back in the lower-case dashed form, whatever spelling was added.
        Assert.Equal(Server(A, "Renamed", players: 7), catalogue.GetAt(0));
        Assert.True(catalogue.TryGet(A.ToUpperInvariant(), out var found));
        Assert.Equal("Renamed", found.Name);
        // Text ids match exactly, so an upper-cased D is not found.
        Assert.False(catalogue.TryGet(D.ToUpperInvariant(), out _));
        Assert.Equal([A, D], Ids(catalogue.ToList()));
    }

    [Fact]
    public void CompactRemoveRepointsTheEntrySwappedIntoTheFreedSlot()
    {
        // Removing A empties slot 0, and the last entry, D, moves into it. TryGet(D) still
        // succeeds only if its index entry was repointed. The second Remove(A) returns false.
        var catalogue = new CompactServerCatalogue(100);
        foreach (var server in Servers)
        {
            catalogue.AddOrUpdate(server);
        }

        Assert.True(catalogue.Remove(A));
        Assert.False(catalogue.Remove(A));
        catalogue.TrimExcess();

        Assert.Equal(D, catalogue.GetAt(0).Id);
        Assert.True(catalogue.TryGet(D, out var moved));
        Assert.Equal(Servers[3], moved);
        Assert.Equal([D, B, C], Ids(catalogue.ToList()));
    }

    [Fact]
    public void CompactRegionsAndMapsAreTrimmedDistinctAndSorted()
    {
        // " na " and "NA" collapse to one region, returned as "na" from the first spelling added
        // here. The blank map is dropped. "alpha" sorting before "Zeta" shows the sort ignores
        // case.
        var catalogue = new CompactServerCatalogue();
        catalogue.AddOrUpdate(Server(A, "a", region: " na ", map: "Zeta"));
        catalogue.AddOrUpdate(Server(B, "b", region: "NA", map: " "));
        catalogue.AddOrUpdate(Server(C, "c", region: "eu", map: "alpha"));

        Assert.Equal(["eu", "na"], catalogue.GetRegions());
        Assert.Equal(["alpha", "Zeta"], catalogue.GetMaps());
    }

    public static TheoryData<string?, CatalogueFilter> CompactCases => new()
    {
        { null, new CatalogueFilter() },
        { "a", new CatalogueFilter(Sort: CatalogueSort.Name) },
        { null, new CatalogueFilter(CatalogueView.Favorites, CatalogueSort.Mods) },
        { null, new CatalogueFilter(CatalogueView.Recent, CatalogueSort.Region) },
        { "example", new CatalogueFilter(Sort: CatalogueSort.Map, ServerType: CatalogueServerType.Vanilla, HasPlayers: true) },
        { null, new CatalogueFilter(Region: "EU", HasAvailableSlots: true, VerifiedOnly: true) },
    };

    [Theory]
    [MemberData(nameof(CompactCases))]
    public void CompactFilterGivesTheSameServersAsCatalogueSearch(string? search, CatalogueFilter filter)
    {
        // The extra server copies C's name and counts under the id "0e…03" but is unverified and
        // not a favourite, so ties reach the id comparison.
        var servers = Servers.Append(Server(C.Replace('c', 'e'), "Charlie", players: 0, maxPlayers: 30, region: "OCE", map: "Gamma")).ToList();
        var catalogue = new CompactServerCatalogue();
        servers.ForEach(catalogue.AddOrUpdate);
        var favorites = new HashSet<string> { C, D };
        string[] recent = [D, B, C];

        // Both results are compared element by element, in order, with a limit of 3.
        Assert.Equal(
            CatalogueSearch.Filter(servers, search, favorites, recent, filter, 3),
            catalogue.Filter(search, favorites, recent, filter, 3));
    }
}
