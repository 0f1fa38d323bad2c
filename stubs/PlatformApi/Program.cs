// Stand-in for the launcher platform API, which can't be had here. It serves only
// GET /launcher/releases/latest: the release of the highest version in the releases JSON file named
// as the first argument, or 404 when the file holds none. The remaining arguments go to ASP.NET Core,
// so --urls binds it to this machine:
//   dotnet run --project stubs/PlatformApi -- stubs/PlatformApi/releases.json --urls http://127.0.0.1:5080
using System.Text.Json;
using Launcher.Infrastructure;

var releasesPath = Path.GetFullPath(args[0]);
var app = WebApplication.CreateBuilder(args[1..]).Build();

app.MapGet("/launcher/releases/latest", () =>
{
    // The file is read on each request, so an edited releases file is served without a restart.
    using var document = JsonDocument.Parse(File.ReadAllText(releasesPath));
    JsonElement? latest = null;
    foreach (var release in document.RootElement.EnumerateArray())
    {
        if (latest is null || LauncherVersion.IsNewer(Version(release), Version(latest.Value)))
        {
            latest = release.Clone();
        }
    }

    return latest is null ? Results.NotFound() : Results.Json(latest.Value);
});

app.Run();

static string Version(JsonElement release) => release.GetProperty("version").GetString() ?? "";
