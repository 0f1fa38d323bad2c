/*
 * Pins how DeepLinkParser reads the launcher's own server links and how it rewrites Discord join
 * links into them through a base64url secret. It also pins the quoted shell open command and that
 * both ProtocolRegistrar registrations return false on the host these tests run on.
 */
using System.Text;
using Launcher.Core.Security;
using Launcher.Infrastructure;

namespace Launcher.Tests;

public sealed class DeepLinkTests
{
    /// <summary>
    /// Taken from the registrar, so these tests follow whatever scheme it registers.
    /// </summary>
    private static readonly string Own = ProtocolRegistrar.Scheme;

    private static string Secret(string serverId) => LaunchManifestVerifier.Base64UrlEncode(Encoding.UTF8.GetBytes(serverId));

    [Fact]
    public void ServerIdIsReadFromOwnLinks()
    {
        // The scheme and the "server" host match ignoring case. Leading, trailing and doubled
        // outer slashes are dropped, but the inner one in "eu/42" is kept.
        Assert.True(DeepLinkParser.TryParseServerId($"{Own.ToUpperInvariant()}://SERVER//eu/42//", out var id));
        Assert.Equal("eu/42", id);

        Assert.False(DeepLinkParser.TryParseServerId("https://server/42", out _));
        // A host other than "server", or an empty id, is refused.
        Assert.False(DeepLinkParser.TryParseServerId($"{Own}://join/42", out _));
        Assert.False(DeepLinkParser.TryParseServerId($"{Own}://server/", out _));
        Assert.False(DeepLinkParser.TryParseServerId("not a link", out _));
    }

    [Fact]
    public void LaunchLinksNormaliseToOwnServerLinks()
    {
        Assert.True(DeepLinkParser.TryNormalizeLaunchUri($"{Own}://Server/42/", out var own));
        Assert.Equal(DeepLinkParser.BuildServerUri("42"), own);

        // The parameter name matches ignoring case ("SECRET"), and other parameters such as "from"
        // are ignored.
        Assert.True(DeepLinkParser.TryNormalizeLaunchUri($"discord-123456789012345678://join?from=chat&SECRET={Secret("eu-7")}", out var joined));
        Assert.Equal(DeepLinkParser.BuildServerUri("eu-7"), joined);
    }

    [Theory]
    [InlineData("discordx-1://join?secret=ZXUtNw")]
    [InlineData("discord-1://other?secret=ZXUtNw")]
    [InlineData("discord-1://join?from=chat")]
    [InlineData("discord-1://join?secret=ZXUtN")]
    [InlineData("discord-1://join?secret=ICA")]
    public void DiscordLinksWithoutAJoinableSecretAreRefused(string uri)
    {
        Assert.False(DeepLinkParser.TryNormalizeLaunchUri(uri, out var normalized));
        // On refusal the out value is an empty string, not null.
        Assert.Equal("", normalized);
    }

    [Fact]
    public void OpenCommandQuotesPathAndArgument()
    {
        // Both the path and %1 are quoted, so spaces in either stay within one argument.
        Assert.Equal("\"C:\\Program Files\\Launcher\\Launcher.exe\" \"%1\"", ProtocolRegistrar.BuildOpenCommand("C:\\Program Files\\Launcher\\Launcher.exe"));
    }

    [Fact]
    public void RegistrationIsRefusedOffWindows()
    {
        // The test expects a non-Windows host, where both registrations return false.
        var exe = Environment.ProcessPath;

        Assert.False(ProtocolRegistrar.EnsureRegistered(exe));
        Assert.False(ProtocolRegistrar.EnsureDiscordApplicationRegistered("123456789012345678", exe));
    }
}
