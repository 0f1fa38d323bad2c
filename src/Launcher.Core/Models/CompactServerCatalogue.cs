/*
 * Stores server summaries in compact form: each server is a small struct whose text fields are
 * indexes into per-field string pools, so repeated names, regions, maps and hosts are kept once.
 * Each server is found by its identity, which is a parsed Guid or, failing that, the raw id text,
 * through one of two dictionaries that map the identity to a list position. The public methods
 * take and return ServerSummary, or write JSON straight from the pools. The internal
 * AddOrUpdateParsed path expects pool indexes that were obtained from this same catalogue's Intern
 * methods. Filter applies the view and criteria and keeps the best N matches in a bounded heap,
 * using the same comparer that then sorts them.
 */
using System.Text.Json;

namespace Launcher.Core.Models;

public sealed class CompactServerCatalogue
{
    /// <summary>
    /// Upper bound for any requested preallocation, so a huge or hostile capacity hint cannot
    /// reserve unbounded memory.
    /// </summary>
    private const int MaximumPreallocation = 1_000_000;

    /// <summary>
    /// Verified and modded are packed as bits in Entry.Flags, so each entry needs one byte for
    /// both.
    /// </summary>
    private const byte VerifiedFlag = 1 << 0;
    private const byte ModdedFlag = 1 << 1;

    private readonly List<Entry> _entries;
    /// <summary>
    /// Both index dictionaries map an identity to a position in _entries, and an identity lives in
    /// exactly one of them. Remove must keep these positions correct after it moves an entry.
    /// </summary>
    private readonly Dictionary<Guid, int> _guidIndex;
    private readonly Dictionary<string, int> _textIndex;
    private readonly StringPool _textIds;
    private readonly StringPool _names;
    private readonly StringPool _states;
    private readonly StringPool _regions;
    private readonly StringPool _maps;
    private readonly StringPool _hosts;

    public CompactServerCatalogue(int capacity = 0)
    {
        // Negative hints clamp to 0. Only the entry list and the Guid index get the full size; the
        // pools are sized from smaller fractions or fixed caps.
        capacity = Math.Clamp(capacity, 0, MaximumPreallocation);
        var initialCapacity = CapacityWithUpdateHeadroom(capacity);
        _entries = new List<Entry>(initialCapacity);
        _guidIndex = new Dictionary<Guid, int>(initialCapacity);
        _textIndex = new Dictionary<string, int>(Math.Min(capacity, 16), StringComparer.Ordinal);
        _textIds = new StringPool(Math.Min(capacity, 16));
        // Names get one slot per six servers, up to 32,768, and hosts one per twenty, up to
        // 16,384. For example, a hint of 60,000 gives 10,000 name slots and 3,000 host slots.
        _names = new StringPool(Math.Min(32_768, Math.Max(0, capacity / 6)));
        _states = new StringPool(Math.Min(capacity, 16));
        _regions = new StringPool(Math.Min(capacity, 64));
        _maps = new StringPool(Math.Min(capacity, 128));
        _hosts = new StringPool(Math.Min(16_384, Math.Max(0, capacity / 20)));
    }

    public int Count => _entries.Count;

    internal void EnsureCapacity(int capacity)
    {
        // Grows only the entry list and the Guid index, with the same headroom the constructor
        // uses. It never shrinks them.
        var requested = CapacityWithUpdateHeadroom(Math.Clamp(capacity, 0, MaximumPreallocation));
        _entries.EnsureCapacity(requested);
        _guidIndex.EnsureCapacity(requested);
    }

    public void TrimExcess()
    {
        // Shrinks only when capacity is more than 25% above the target. For example, 1,000 entries
        // give a target of 1,016, so a list with capacity 1,270 stays and one with 1,271 is cut to
        // 1,016.
        var requested = CapacityWithUpdateHeadroom(_entries.Count);
        if (_entries.Capacity > requested + requested / 4)
            _entries.Capacity = requested;
        // Dictionary.EnsureCapacity(0) changes nothing and returns the current capacity, so it
        // serves here as a capacity probe.
        if (_guidIndex.Count > 0 && _guidIndex.EnsureCapacity(0) > requested + requested / 4)
            _guidIndex.TrimExcess(requested);
        _textIndex.TrimExcess();
        _textIds.TrimExcess();
        _names.TrimExcess();
        _states.TrimExcess();
        _regions.TrimExcess();
        _maps.TrimExcess();
        _hosts.TrimExcess();
    }

    /// <summary>
    /// Adds 1% spare room, kept between 16 and 4,096, so later inserts do not force an immediate
    /// resize. For example, 1,000 becomes 1,016, 100,000 becomes 101,000 and 1,000,000 becomes
    /// 1,004,096, while 0 stays 0.
    /// </summary>
    private static int CapacityWithUpdateHeadroom(int count)
        => count == 0 ? 0 : checked(count + Math.Min(4_096, Math.Max(16, count / 100)));

    public void AddOrUpdate(ServerSummary server)
    {
        ArgumentNullException.ThrowIfNull(server);
        // Any text that Guid.TryParse accepts becomes a Guid identity, so the same Guid written in
        // braces or in plain hyphenated form finds the same entry.
        var identity = Identity.Parse(server.Id);
        // The strings are interned before the lookup. An update overwrites the entry in place and
        // keeps its list position.
        var entry = CreateEntry(identity, server);
        if (TryGetIndex(identity, out var existing))
        {
            _entries[existing] = entry;
            return;
        }

        var index = _entries.Count;
        _entries.Add(entry);
        AddIndex(identity, index);
    }

    internal void AddOrUpdateParsed(
        Guid id,
        string? textId,
        int name,
        int state,
        int region,
        int map,
        int players,
        int maxPlayers,
        int endpointHost,
        int gamePort,
        int? queryPort,
        bool verified,
        bool modded,
        int modCount)
    {
        // A null textId marks a Guid identity. Otherwise the text is used as given and is not run
        // through Identity.Parse.
        var identity = textId is null
            ? new Identity(id, string.Empty, true)
            : new Identity(Guid.Empty, textId, false);
        var flags = (byte)((verified ? VerifiedFlag : 0) | (modded ? ModdedFlag : 0));
        var entry = new Entry(
            identity.Guid,
            identity.IsGuid ? -1 : _textIds.Add(identity.Text),
            name,
            state,
            region,
            map,
            endpointHost,
            players,
            maxPlayers,
            endpointHost >= 0 ? gamePort : 0,
            endpointHost >= 0 && queryPort is { } qp ? qp : -1,
            modCount,
            flags);

        if (TryGetIndex(identity, out var existing))
        {
            _entries[existing] = entry;
            return;
        }

        var index = _entries.Count;
        _entries.Add(entry);
        AddIndex(identity, index);
    }

    /// <summary>
    /// Each method interns the current JSON string token into its own pool and returns the index to
    /// pass to AddOrUpdateParsed for the matching field.
    /// </summary>
    internal int InternName(ref Utf8JsonReader reader) => _names.Add(ref reader);
    internal int InternState(ref Utf8JsonReader reader) => _states.Add(ref reader);
    internal int InternRegion(ref Utf8JsonReader reader) => _regions.Add(ref reader);
    internal int InternMap(ref Utf8JsonReader reader) => _maps.Add(ref reader);
    internal int InternHost(ref Utf8JsonReader reader) => _hosts.Add(ref reader);

    public bool Remove(string id)
    {
        var identity = Identity.Parse(id);
        if (!TryGetIndex(identity, out var index))
            return false;

        // Removal swaps the last entry into the freed position and then drops the tail, so it runs
        // in O(1) but changes the order of the remaining entries. Interned strings stay in the
        // pools.
        RemoveIndex(identity);
        var lastIndex = _entries.Count - 1;
        if (index != lastIndex)
        {
            var moved = _entries[lastIndex];
            _entries[index] = moved;
            // The entry that moved needs its dictionary position rewritten, or later lookups would
            // reach the wrong slot or run past the end of the list.
            SetIndex(GetIdentity(moved), index);
        }
        _entries.RemoveAt(lastIndex);
        return true;
    }

    /// <summary>
    /// On a miss, server is set to null even though its type is non-nullable, so callers must check
    /// the return value.
    /// </summary>
    public bool TryGet(string id, out ServerSummary server)
    {
        if (TryGetIndex(Identity.Parse(id), out var index))
        {
            server = Materialize(_entries[index]);
            return true;
        }
        server = null!;
        return false;
    }

    public ServerSummary GetAt(int index) => Materialize(_entries[index]);

    /// <summary>
    /// Writes the same shape Materialize would produce, read straight from the pools without
    /// creating a ServerSummary. Guid ids are written through the Guid overload and text ids as
    /// stored.
    /// </summary>
    public void WriteJson(Utf8JsonWriter writer, int index)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var entry = _entries[index];
        writer.WriteStartObject();
        if (entry.TextId < 0)
            writer.WriteString("Id", entry.Id);
        else
            writer.WriteString("Id", _textIds[entry.TextId]);
        writer.WriteString("Name", _names[entry.Name]);
        writer.WriteString("State", _states[entry.State]);
        writer.WriteString("Region", _regions[entry.Region]);
        writer.WriteString("Map", _maps[entry.Map]);
        writer.WriteNumber("Players", entry.Players);
        writer.WriteNumber("MaxPlayers", entry.MaxPlayers);
        // A negative host index means there is no endpoint, written as JSON null. A negative query
        // port inside an endpoint is also written as null.
        if (entry.Host < 0)
            writer.WriteNull("Endpoint");
        else
        {
            writer.WriteStartObject("Endpoint");
            writer.WriteString("Host", _hosts[entry.Host]);
            writer.WriteNumber("GamePort", entry.GamePort);
            if (entry.QueryPort < 0)
                writer.WriteNull("QueryPort");
            else
                writer.WriteNumber("QueryPort", entry.QueryPort);
            writer.WriteEndObject();
        }
        writer.WriteBoolean("Verified", (entry.Flags & VerifiedFlag) != 0);
        writer.WriteBoolean("Modded", (entry.Flags & ModdedFlag) != 0);
        writer.WriteNumber("ModCount", entry.ModCount);
        writer.WriteEndObject();
    }

    public IReadOnlyList<ServerSummary> ToList()
    {
        var result = new List<ServerSummary>(_entries.Count);
        foreach (var entry in _entries)
            result.Add(Materialize(entry));
        return result;
    }

    /// <summary>
    /// Returns trimmed, non-blank values, each once regardless of case, in case-insensitive order.
    /// These suit filter drop-downs.
    /// </summary>
    public IReadOnlyList<string> GetRegions() => GetDistinctValues(entry => _regions[entry.Region]);

    public IReadOnlyList<string> GetMaps() => GetDistinctValues(entry => _maps[entry.Map]);

    public IReadOnlyList<ServerSummary> Filter(
        string? search,
        IReadOnlySet<string> favoriteIds,
        IReadOnlyList<string> recentIds,
        CatalogueFilter filter,
        int maxResults = CatalogueSearch.DefaultMaxResults)
    {
        // At least one result is always kept. A null or whitespace-only search becomes empty and
        // disables text matching.
        maxResults = Math.Max(1, maxResults);
        var term = search?.Trim() ?? string.Empty;
        var favorites = IdentitySet.Create(favoriteIds);
        var recentRanks = IdentityRanks.Create(recentIds);
        var comparer = new EntryComparer(this, filter, favorites, recentRanks);
        // PriorityQueue dequeues the smallest priority first. Negating the comparer makes the
        // smallest the entry that would sort last, so each Dequeue drops the current worst match.
        // Element and priority are both the list position, and the comparer looks the entry up by
        // it.
        var bestCandidates = new PriorityQueue<int, int>(Comparer<int>.Create((left, right) => -comparer.Compare(left, right)));

        for (var presentationOrder = 0; presentationOrder < _entries.Count; presentationOrder++)
        {
            var entry = _entries[presentationOrder];
            var identity = GetIdentity(entry);
            if (filter.View == CatalogueView.Favorites && !favorites.Contains(identity)) continue;
            if (filter.View == CatalogueView.Recent && !recentRanks.Contains(identity)) continue;
            // A server matches if the term appears, ignoring case, in its name, map or region, or
            // in its host when it has an endpoint.
            if (term.Length > 0 && !_names[entry.Name].Contains(term, StringComparison.OrdinalIgnoreCase)
                && !_maps[entry.Map].Contains(term, StringComparison.OrdinalIgnoreCase)
                && !_regions[entry.Region].Contains(term, StringComparison.OrdinalIgnoreCase)
                && !(entry.Host >= 0 && _hosts[entry.Host].Contains(term, StringComparison.OrdinalIgnoreCase))) continue;
            if (!string.IsNullOrWhiteSpace(filter.Region) && !string.Equals(_regions[entry.Region], filter.Region, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(filter.Map) && !string.Equals(_maps[entry.Map], filter.Map, StringComparison.OrdinalIgnoreCase)) continue;
            // A server counts as modded if its flag is set or it reports any mods, so ModCount 3
            // with the flag cleared is still excluded by the Vanilla filter.
            var modded = (entry.Flags & ModdedFlag) != 0 || entry.ModCount > 0;
            if (filter.ServerType == CatalogueServerType.Vanilla && modded) continue;
            if (filter.ServerType == CatalogueServerType.Modded && !modded) continue;
            if (filter.HasPlayers && entry.Players <= 0) continue;
            // A server with MaxPlayers of zero or less never counts as having free slots.
            if (filter.HasAvailableSlots && (entry.MaxPlayers <= 0 || entry.Players >= entry.MaxPlayers)) continue;
            if (filter.VerifiedOnly && (entry.Flags & VerifiedFlag) == 0) continue;

            // A bounded heap keeps the current best N candidates; its worst member is evicted only when a better one appears.
            bestCandidates.Enqueue(presentationOrder, presentationOrder);
            if (bestCandidates.Count > maxResults) bestCandidates.Dequeue();
        }

        // The heap's internal order is not sorted, so the kept positions are sorted with the same
        // comparer before being materialised.
        var retainedOrders = bestCandidates.UnorderedItems.Select(item => item.Element).ToList();
        retainedOrders.Sort(comparer);
        return retainedOrders.Select(index => Materialize(_entries[index])).ToList();
    }

    private IReadOnlyList<string> GetDistinctValues(Func<Entry, string> selector)
        => _entries.Select(selector).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();

    private Entry CreateEntry(Identity identity, ServerSummary server)
    {
        var endpoint = server.Endpoint;
        var flags = (byte)((server.Verified ? VerifiedFlag : 0) | (server.Modded ? ModdedFlag : 0));
        return new Entry(
            identity.Guid,
            identity.IsGuid ? -1 : _textIds.Add(identity.Text),
            _names.Add(server.Name),
            _states.Add(server.State),
            _regions.Add(server.Region),
            _maps.Add(server.Map),
            endpoint is null ? -1 : _hosts.Add(endpoint.Host),
            server.Players,
            server.MaxPlayers,
            endpoint?.GamePort ?? 0,
            endpoint?.QueryPort ?? -1,
            server.ModCount,
            flags);
    }

    private ServerSummary Materialize(Entry entry)
    {
        var identity = GetIdentity(entry);
        // The -1 sentinel for QueryPort turns back into null, reversing what CreateEntry and
        // AddOrUpdateParsed store.
        var endpoint = entry.Host < 0 ? null : new ServerEndpoint(_hosts[entry.Host], entry.GamePort, entry.QueryPort >= 0 ? entry.QueryPort : null);
        return new ServerSummary(
            identity.ToString(),
            _names[entry.Name],
            _states[entry.State],
            _regions[entry.Region],
            _maps[entry.Map],
            entry.Players,
            entry.MaxPlayers,
            endpoint,
            (entry.Flags & VerifiedFlag) != 0,
            (entry.Flags & ModdedFlag) != 0,
            entry.ModCount);
    }

    /// <summary>
    /// Rebuilds an identity from an entry. A non-negative TextId means a text identity, and
    /// otherwise the stored Guid is used.
    /// </summary>
    private Identity GetIdentity(Entry entry)
        => entry.TextId >= 0 ? new Identity(Guid.Empty, _textIds[entry.TextId], false) : new Identity(entry.Id, string.Empty, true);

    private bool TryGetIndex(Identity identity, out int index)
        => identity.IsGuid ? _guidIndex.TryGetValue(identity.Guid, out index) : _textIndex.TryGetValue(identity.Text, out index);

    private void AddIndex(Identity identity, int index)
    {
        if (identity.IsGuid) _guidIndex.Add(identity.Guid, index);
        else _textIndex.Add(identity.Text, index);
    }

    private void SetIndex(Identity identity, int index)
    {
        if (identity.IsGuid) _guidIndex[identity.Guid] = index;
        else _textIndex[identity.Text] = index;
    }

    private void RemoveIndex(Identity identity)
    {
        if (identity.IsGuid) _guidIndex.Remove(identity.Guid);
        else _textIndex.Remove(identity.Text);
    }

    /// <summary>
    /// All text fields are indexes into the matching pools, and Host is -1 when there is no
    /// endpoint.
    /// </summary>
    private readonly record struct Entry(
        Guid Id,
        int TextId,
        int Name,
        int State,
        int Region,
        int Map,
        int Host,
        int Players,
        int MaxPlayers,
        int GamePort,
        int QueryPort,
        int ModCount,
        byte Flags);

    private readonly record struct Identity(Guid Guid, string Text, bool IsGuid)
    {
        public static Identity Parse(string value)
            => Guid.TryParse(value, out var guid) ? new Identity(guid, string.Empty, true) : new Identity(Guid.Empty, value, false);

        /// <summary>
        /// Guid ids are always written back in hyphenated "D" form, whatever form they arrived in.
        /// </summary>
        public override string ToString() => IsGuid ? Guid.ToString("D") : Text;
    }

    /// <summary>
    /// Interns strings by ordinal equality and returns a stable index. Values are never removed, so
    /// every index it has handed out stays valid.
    /// </summary>
    private sealed class StringPool
    {
        private readonly List<string> _values;
        private readonly Dictionary<string, int> _indexes;
        public StringPool(int capacity = 0)
        {
            _values = new List<string>(capacity);
            _indexes = new Dictionary<string, int>(capacity, StringComparer.Ordinal);
        }
        public string this[int index] => _values[index];
        public int Add(string value)
        {
            // A repeated value returns its first index, so "EU" and "EU" share one slot while "eu"
            // gets its own.
            if (_indexes.TryGetValue(value, out var existing)) return existing;
            var index = _values.Count;
            _values.Add(value);
            _indexes.Add(value, index);
            return index;
        }

        public int Add(ref Utf8JsonReader reader) => Add(reader.GetString()!);

        public void TrimExcess()
        {
            var requested = CapacityWithUpdateHeadroom(_values.Count);
            if (_values.Capacity > requested + requested / 4)
                _values.Capacity = requested;
            // Uses the same 25% slack rule as the catalogue's own TrimExcess.
            if (_indexes.Count > 0 && _indexes.EnsureCapacity(0) > requested + requested / 4)
                _indexes.TrimExcess(requested);
        }
    }

    /// <summary>
    /// Splits favourite ids the same way catalogue identities are split, so a favourite written in
    /// another Guid form still matches.
    /// </summary>
    private sealed class IdentitySet
    {
        private readonly HashSet<Guid> _guids = new();
        private readonly HashSet<string> _texts = new(StringComparer.Ordinal);

        public static IdentitySet Create(IEnumerable<string> values)
        {
            var result = new IdentitySet();
            foreach (var value in values)
            {
                var identity = Identity.Parse(value);
                if (identity.IsGuid) result._guids.Add(identity.Guid);
                else result._texts.Add(identity.Text);
            }

            return result;
        }

        public bool Contains(Identity identity)
            => identity.IsGuid ? _guids.Contains(identity.Guid) : _texts.Contains(identity.Text);
    }

    private sealed class IdentityRanks
    {
        private readonly Dictionary<Guid, int> _guids = new();
        private readonly Dictionary<string, int> _texts = new(StringComparer.Ordinal);

        /// <summary>
        /// A rank is the id's position in the input. TryAdd keeps the first position, so for ["a",
        /// "b", "a"] "a" gets rank 0 and "b" rank 1, while the duplicate still takes up rank 2.
        /// </summary>
        public static IdentityRanks Create(IEnumerable<string> values)
        {
            var result = new IdentityRanks();
            var rank = 0;
            foreach (var value in values)
            {
                var identity = Identity.Parse(value);
                if (identity.IsGuid) result._guids.TryAdd(identity.Guid, rank);
                else result._texts.TryAdd(identity.Text, rank);
                rank++;
            }

            return result;
        }

        public bool Contains(Identity identity)
            => identity.IsGuid ? _guids.ContainsKey(identity.Guid) : _texts.ContainsKey(identity.Text);

        /// <summary>
        /// Throws for an unknown identity. Filter calls it only in the Recent view, after entries
        /// missing from the ranks have already been skipped.
        /// </summary>
        public int Get(Identity identity)
            => identity.IsGuid ? _guids[identity.Guid] : _texts[identity.Text];
    }

    private sealed class EntryComparer : IComparer<int>
    {
        private CompactServerCatalogue _owner;
        private CatalogueFilter _filter;
        private IdentitySet _favorites;
        private IdentityRanks _recentRanks;

        public EntryComparer(CompactServerCatalogue owner, CatalogueFilter filter, IdentitySet favorites, IdentityRanks recentRanks)
        {
            _owner = owner;
            _filter = filter;
            _favorites = favorites;
            _recentRanks = recentRanks;
        }

        /// <summary>
        /// Orders two list positions. In the Recent view, lower rank (more recent) comes first; in
        /// the All view, favourites come first. Then the chosen sort key applies, then name, then
        /// the id.
        /// </summary>
        public int Compare(int leftIndex, int rightIndex)
        {
            var left = _owner._entries[leftIndex];
            var right = _owner._entries[rightIndex];
            var leftIdentity = _owner.GetIdentity(left);
            var rightIdentity = _owner.GetIdentity(right);
            if (_filter.View == CatalogueView.Recent)
            {
                var recent = _recentRanks.Get(leftIdentity).CompareTo(_recentRanks.Get(rightIdentity));
                if (recent != 0) return recent;
            }
            else if (_filter.View == CatalogueView.All)
            {
                // The operands are reversed so that true sorts before false, which puts favourites
                // ahead.
                var favorite = _favorites.Contains(rightIdentity).CompareTo(_favorites.Contains(leftIdentity));
                if (favorite != 0) return favorite;
            }

            // Name, map and region sort ascending ignoring case. Mods, and any other sort value
            // including players, sort descending.
            var primary = _filter.Sort switch
            {
                CatalogueSort.Name => StringComparer.OrdinalIgnoreCase.Compare(_owner._names[left.Name], _owner._names[right.Name]),
                CatalogueSort.Map => StringComparer.OrdinalIgnoreCase.Compare(_owner._maps[left.Map], _owner._maps[right.Map]),
                CatalogueSort.Region => StringComparer.OrdinalIgnoreCase.Compare(_owner._regions[left.Region], _owner._regions[right.Region]),
                CatalogueSort.Mods => right.ModCount.CompareTo(left.ModCount),
                _ => right.Players.CompareTo(left.Players)
            };
            if (primary != 0) return primary;

            var display = StringComparer.OrdinalIgnoreCase.Compare(_owner._names[left.Name], _owner._names[right.Name]);
            if (display != 0) return display;
            // Guids are compared as big-endian bytes, which matches the ordinal order of their
            // hyphenated text. Pairs that mix a Guid with a text id fall through to comparing the
            // text forms ordinally.
            if (leftIdentity.IsGuid && rightIdentity.IsGuid)
            {
                Span<byte> leftBytes = stackalloc byte[16];
                Span<byte> rightBytes = stackalloc byte[16];
                leftIdentity.Guid.TryWriteBytes(leftBytes, bigEndian: true, out _);
                rightIdentity.Guid.TryWriteBytes(rightBytes, bigEndian: true, out _);
                return leftBytes.SequenceCompareTo(rightBytes);
            }

            return StringComparer.Ordinal.Compare(leftIdentity.ToString(), rightIdentity.ToString());
        }
    }
}
