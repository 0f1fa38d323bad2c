/*
 * Selects and orders the servers a catalogue view shows. Filter runs each server through the view,
 * search and filter switches in one pass, keeps only the best maxResults in a bounded heap, then
 * sorts the survivors with the same comparer that chose them, so the cut and the final order
 * agree.
 */
namespace Launcher.Core.Models;

public sealed record CatalogueFilter(
    CatalogueView View = CatalogueView.All,
    CatalogueSort Sort = CatalogueSort.Players,
    string? Region = null,
    string? Map = null,
    CatalogueServerType ServerType = CatalogueServerType.Any,
    bool HasPlayers = false,
    bool HasAvailableSlots = false,
    bool VerifiedOnly = false);

public static class CatalogueSearch
{
    public const int DefaultMaxResults = 400;

    public static IReadOnlyList<ServerSummary> Filter(
        IReadOnlyList<ServerSummary> catalogue,
        string? search,
        IReadOnlySet<string> favoriteIds,
        int maxResults = DefaultMaxResults)
    {
        // Short form with no recent history and a default CatalogueFilter: the All view, favorites
        // first, then by player count.
        return Filter(catalogue, search, favoriteIds, Array.Empty<string>(), new CatalogueFilter(), maxResults);
    }

    public static IReadOnlyList<ServerSummary> Filter(
        IReadOnlyList<ServerSummary> catalogue,
        string? search,
        IReadOnlySet<string> favoriteIds,
        IReadOnlyList<string> recentIds,
        CatalogueFilter filter,
        int maxResults = DefaultMaxResults)
    {
        // A zero or negative limit is treated as one.
        maxResults = Math.Max(1, maxResults);
        var trimmed = search?.Trim() ?? "";
        // Maps each recent id to the index of its first appearance, so ["a","b","a"] gives a→0 and
        // b→1 and a duplicate keeps its earliest rank.
        var recentRanks = recentIds
            .Select((id, index) => (id, index))
            .GroupBy(item => item.id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().index, StringComparer.Ordinal);

        var displayComparer = Comparer<ServerSummary>.Create((left, right) =>
        {
            if (filter.View == CatalogueView.Recent)
            {
                // The indexer has no fallback; it only works because the Recent view skips any
                // server missing from recentRanks before it is enqueued.
                var rankCompare = recentRanks[left.Id].CompareTo(recentRanks[right.Id]);
                if (rankCompare != 0)
                {
                    return rankCompare;
                }
            }
            else if (filter.View == CatalogueView.All)
            {
                // Compares right against left so a favorite (true) sorts before a non-favorite.
                var favoriteCompare = favoriteIds.Contains(right.Id).CompareTo(favoriteIds.Contains(left.Id));
                if (favoriteCompare != 0)
                {
                    return favoriteCompare;
                }
            }

            // Text keys sort ascending and case-insensitively; Mods and the default Players key
            // compare right to left so larger counts come first.
            var compare = filter.Sort switch
            {
                CatalogueSort.Name => StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name),
                CatalogueSort.Map => StringComparer.OrdinalIgnoreCase.Compare(left.Map, right.Map),
                CatalogueSort.Region => StringComparer.OrdinalIgnoreCase.Compare(left.Region, right.Region),
                CatalogueSort.Mods => right.ModCount.CompareTo(left.ModCount),
                _ => right.Players.CompareTo(left.Players)
            };

            if (compare != 0)
            {
                return compare;
            }

            // Name, then ordinal Id, break ties so the order is total and both eviction and the
            // final sort are deterministic.
            var name = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
            return name == 0
                ? StringComparer.Ordinal.Compare(left.Id, right.Id)
                : name;
        });
        // The heap's comparer inverts the display order, so its head is the match that would be
        // shown last and Dequeue evicts it.
        var matches = new PriorityQueue<ServerSummary, ServerSummary>(
            Comparer<ServerSummary>.Create((left, right) => -displayComparer.Compare(left, right)));

        foreach (var item in catalogue)
        {
            if (filter.View == CatalogueView.Favorites && !favoriteIds.Contains(item.Id))
            {
                continue;
            }

            if (filter.View == CatalogueView.Recent && !recentRanks.ContainsKey(item.Id))
            {
                continue;
            }

            // An empty search matches everything; otherwise the text must appear in name, map,
            // region or endpoint host, and a null Endpoint is no match.
            if (trimmed.Length > 0
                && !item.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                && !item.Map.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                && !item.Region.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                && item.Endpoint?.Host.Contains(trimmed, StringComparison.OrdinalIgnoreCase) != true)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(filter.Region)
                && !string.Equals(item.Region, filter.Region, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(filter.Map)
                && !string.Equals(item.Map, filter.Map, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var modded = item.Modded || item.ModCount > 0;
            if (filter.ServerType == CatalogueServerType.Vanilla && modded)
            {
                continue;
            }

            if (filter.ServerType == CatalogueServerType.Modded && !modded)
            {
                continue;
            }

            if (filter.HasPlayers && item.Players <= 0)
            {
                continue;
            }

            if (filter.HasAvailableSlots
                && (item.MaxPlayers <= 0 || item.Players >= item.MaxPlayers))
            {
                continue;
            }

            if (filter.VerifiedOnly && !item.Verified)
            {
                continue;
            }

            matches.Enqueue(item, item);
            // With maxResults 2 and players 10, 5, 8, enqueuing 8 makes three entries and the
            // 5-player server is dequeued, leaving 10 and 8.
            if (matches.Count > maxResults)
            {
                matches.Dequeue();
            }
        }

        // UnorderedItems yields heap order, so the survivors are re-sorted for display.
        var results = matches.UnorderedItems.Select(item => item.Element).ToList();
        results.Sort(displayComparer);
        return results;
    }
}
