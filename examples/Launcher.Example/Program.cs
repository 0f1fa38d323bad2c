using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Infrastructure;

// Shows the two libraries working together on a saved catalogue, the favourite and recent stores, a
// deep link and an update check against the API base url given (the stub in stubs/PlatformApi).
if (args.Length != 5)
{
    Console.Error.WriteLine("Usage: Launcher.Example <cache file> <data folder> <search> <deep link> <api base url>");
    return 1;
}

var (cachePath, dataFolder, search, deepLink, apiBaseUrl) = (args[0], args[1], args[2], args[3], args[4]);
var logger = new FileDiagnosticLogger(Path.Combine(dataFolder, "launcher.log"));

var snapshot = await new ServerCatalogueCache(cachePath).LoadCompactAsync();
var catalogue = snapshot.Catalogue;
Console.WriteLine($"{catalogue.Count} servers, saved at {snapshot.SavedAt:u}");
Console.WriteLine($"Regions: {string.Join(", ", catalogue.GetRegions())}");
Console.WriteLine($"Maps: {string.Join(", ", catalogue.GetMaps())}");

var favorites = await new FavoritesStore(Path.Combine(dataFolder, "favorites.json")).LoadAsync();
var recentStore = new RecentServersStore(Path.Combine(dataFolder, "recent.json"));
var recent = await recentStore.LoadAsync();
Console.WriteLine($"Servers matching \"{search}\":");
foreach (var server in catalogue.Filter(search, favorites, recent, new CatalogueFilter(), maxResults: 5))
{
    Print(server);
}

// A link that does not parse, or names a server not in the catalogue, is reported and the run goes on.
if (DeepLinkParser.TryNormalizeLaunchUri(deepLink, out var serverLink)
    && DeepLinkParser.TryParseServerId(serverLink, out var serverId)
    && catalogue.TryGet(serverId, out var linked))
{
    Console.WriteLine($"Deep link {serverLink}:");
    Print(linked);
    await recentStore.AddAsync(linked.Id);
}
else
{
    Console.WriteLine($"Deep link not resolved: {deepLink}");
}

var updater = new ReleaseUpdater(new PlatformApiClient(apiBaseUrl), logger);
var update = await updater.CheckForUpdatesAsync();
Console.WriteLine(update.UpdateAvailable
    ? $"Update {update.LatestVersion} available (current {update.CurrentVersion}): {update.Notes} {update.DownloadUrl}"
    : $"No update (current {update.CurrentVersion}): {update.Notes}");
logger.Info($"Example run finished with {catalogue.Count} servers");
return 0;

static void Print(ServerSummary server)
    => Console.WriteLine($"  {server.Name} [{server.Region}, {server.Map}] {server.Players}/{server.MaxPlayers} "
        + (server.Endpoint is null ? "no address" : $"{server.Endpoint.Host}:{server.Endpoint.GamePort}"));
