/*
 * Reads a manifest public key ID and a base64 key from the assembly's metadata attributes during
 * type initialization. It exposes them as a map from key ID to raw key bytes. A missing, blank,
 * non-base64 or wrong-length value yields an empty map.
 */
using System.Reflection;

namespace Launcher.Infrastructure;

public static class LauncherTrustedKeys
{
    private static IReadOnlyDictionary<string, byte[]> SingleKey(string idMetadata, string keyMetadata)
    {
        var id = Metadata(idMetadata);
        var key = Metadata(keyMetadata);
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(key))
            return new Dictionary<string, byte[]>(StringComparer.Ordinal);

        try
        {
            var decoded = Convert.FromBase64String(key.Trim());
            // Only a 32-byte decoded key is kept. The trimmed ID becomes the sole entry, compared
            // ordinally.
            return decoded.Length == 32
                ? new Dictionary<string, byte[]>(StringComparer.Ordinal) { [id.Trim()] = decoded }
                : new Dictionary<string, byte[]>(StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, byte[]>(StringComparer.Ordinal);
        }
    }

    private static string? Metadata(string key) =>
        typeof(LauncherTrustedKeys).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;

    public static IReadOnlyDictionary<string, byte[]> ManifestPublicKeys { get; } =
        SingleKey("LauncherManifestPublicKeyId", "LauncherManifestPublicKeyRawBase64");
}
