using System.Text;
using Launcher.Core.Security;

namespace Launcher.Core;

/// <summary>
/// A Discord join secret carries the server id as unpadded base64url UTF-8 text.
/// </summary>
public static class DiscordJoinSecret
{
    public static bool TryDecode(string? secret, out string serverId)
    {
        serverId = string.Empty;
        if (string.IsNullOrWhiteSpace(secret))
        {
            return false;
        }

        try
        {
            serverId = Encoding.UTF8.GetString(LaunchManifestVerifier.Base64UrlDecode(secret.Trim()));
        }
        catch (FormatException)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(serverId);
    }
}
