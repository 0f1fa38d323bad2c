/*
 * Tests the release updater against a fake HTTP handler rather than a network. Each test builds a
 * ReleaseUpdater over a PlatformApiClient whose HttpClient sends every request to the nested
 * Handler. The Handler records the request URI in _requests and answers with whatever _respond
 * currently returns. Tests swap _respond before calling CheckForUpdatesAsync to simulate other
 * releases or failures, and the diagnostic log is written inside the per-test temporary folder,
 * which is removed on Dispose.
 */
using System.Net;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure;

namespace Launcher.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Two artifacts: first linux-x64 with a null hash, then an uppercase WIN-X64 with a hash; the
    /// first test expects the uppercase entry to be chosen as the Windows artifact.
    /// </summary>
    private const string Release = """
        {"version":"1.10.0","notes":"Notes","changelog":{"summary":"Summary"},"artifacts":[
        {"platform":"linux-x64","url":"http://127.0.0.1/linux.tar.gz","sha256":null},
        {"platform":"WIN-X64","url":"http://127.0.0.1/win.zip","sha256":"abc123"}]}
        """;

    private readonly TempFolder _temp = new();
    private readonly List<Uri> _requests = new();
    /// <summary>
    /// Invoked on every request, so reassigning it mid-test changes only the later responses.
    /// </summary>
    private Func<HttpResponseMessage> _respond = () => Json(Release);

    public void Dispose() => _temp.Dispose();

    private static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };

    /// <summary>
    /// The base URL ends in a slash, and the expected request URL shows launcher/releases/latest
    /// appended directly after it.
    /// </summary>
    private ReleaseUpdater Updater(string currentVersion = "1.9.0")
        => new(new PlatformApiClient("http://127.0.0.1:5080/", new HttpClient(new Handler(this))), new FileDiagnosticLogger(_temp.File("log.txt")), currentVersion);

    [Fact]
    public async Task NewerReleaseIsOfferedWithTheWindowsArtifact()
    {
        var result = await Updater().CheckForUpdatesAsync();

        Assert.Equal(new UpdateCheckResult(true, "1.10.0", "Summary", "http://127.0.0.1/win.zip", "1.9.0", "abc123"), result);
        Assert.Equal("http://127.0.0.1:5080/launcher/releases/latest", Assert.Single(_requests).ToString());
    }

    [Fact]
    public async Task SameVersionIsNoUpdateAndFallsBackToFirstArtifactAndNotes()
    {
        // With no Windows artifact and a null changelog summary, the expected result falls back to
        // the first artifact's URL, its null hash and the top-level notes.
        _respond = () => Json(Release.Replace("WIN-X64", "osx-arm64").Replace("\"Summary\"", "null"));

        var result = await Updater("1.10.0").CheckForUpdatesAsync();

        Assert.Equal(new UpdateCheckResult(false, "1.10.0", "Notes", "http://127.0.0.1/linux.tar.gz", "1.10.0", null!), result);
    }

    [Fact]
    public async Task MissingOrFailingReleaseGivesNoUpdate()
    {
        // One updater serves both cases: 404 yields the fixed "No release metadata" note and no
        // version, while 500 yields a note containing the status code and an error line in the
        // log.
        _respond = () => new HttpResponseMessage(HttpStatusCode.NotFound);
        var updater = Updater();
        Assert.Equal(new UpdateCheckResult(false, null!, "No release metadata", null!, "1.9.0", null!), await updater.CheckForUpdatesAsync());

        _respond = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        var failed = await updater.CheckForUpdatesAsync();
        Assert.False(failed.UpdateAvailable);
        Assert.Contains("500", failed.Notes);
        Assert.Contains("[ERROR] Update check failed", await File.ReadAllTextAsync(_temp.File("log.txt")));
    }

    [Fact]
    public async Task SetBaseUrlPointsTheClientAtTheNewBase()
    {
        var updater = Updater();
        // No trailing slash here, yet the asserted URL still has exactly one slash before
        // launcher.
        updater.SetBaseUrl("http://127.0.0.1:6000");

        await updater.CheckForUpdatesAsync();

        Assert.Equal("http://127.0.0.1:6000/launcher/releases/latest", Assert.Single(_requests).ToString());
    }

    /// <summary>
    /// 1.10.0 beats 1.9.0 numerically rather than as text; a leading v is accepted; a -beta suffix
    /// is not newer than its release; 1.2.0 against the shorter 1.3 is false; a blank latest is not
    /// newer.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("v2.0", "1.99.99", true)]
    [InlineData("1.2.0-beta", "1.2.0", false)]
    [InlineData("1.2.0", "1.3", false)]
    [InlineData(" ", "1.0.0", false)]
    public void IsNewerComparesNumericParts(string latest, string current, bool newer)
    {
        Assert.Equal(newer, LauncherVersion.IsNewer(latest, current));
    }

    [Fact]
    public async Task ApplyingAnUpdateIsRefusedOffWindows()
    {
        var update = new UpdateCheckResult(true, "1.10.0", "Notes", "http://127.0.0.1/win.zip", "1.9.0", "abc123");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater().ApplyUpdateAsync(update));

        Assert.Contains("only supported on Windows", error.Message);
    }

    /// <summary>
    /// The primary constructor keeps the owning test instance, so requests and responses go through
    /// that test's own fields.
    /// </summary>
    private sealed class Handler(UpdateTests owner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            owner._requests.Add(request.RequestUri!);
            return Task.FromResult(owner._respond());
        }
    }
}
