/*
 * Checks launch manifests before they are used. Verify runs a fixed sequence of structural checks
 * (version, validity window, game id, endpoint, connect profile, flags, address characters,
 * signature shape) and returns the first failure reason. Only when a signature is required does it
 * resolve an Ed25519 public key and call VerifySignature. That method rebuilds the manifest with
 * BuildCanonicalJson, decodes the base64url signature and verifies it against those UTF-8 bytes,
 * so the signer must produce byte-identical JSON. Keys come from one raw key or a key-id
 * dictionary, depending on the constructor.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Core.Security;

public sealed class LaunchManifestVerifier : IManifestVerifier
{
    private readonly byte[]? _publicKeyRaw32;
    private readonly IReadOnlyDictionary<string, byte[]>? _trustedPublicKeysRaw32;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// When false, Verify only checks that the algorithm name and a signature value are present,
    /// never the signature bytes.
    /// </summary>
    private readonly bool _requireCryptographicSignature;

    public LaunchManifestVerifier(byte[]? publicKeyRaw32 = null, Func<DateTimeOffset>? clock = null, bool requireCryptographicSignature = false)
    {
        _publicKeyRaw32 = publicKeyRaw32;
        _trustedPublicKeysRaw32 = null;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Passing a 32-byte key turns verification on even if the flag is false; a key of any
        // other length leaves it off unless the flag is set.
        _requireCryptographicSignature = requireCryptographicSignature || (publicKeyRaw32 is not null && publicKeyRaw32.Length == 32);
    }

    public LaunchManifestVerifier(IReadOnlyDictionary<string, byte[]> trustedPublicKeysRaw32, Func<DateTimeOffset>? clock = null, bool requireCryptographicSignature = true)
    {
        _publicKeyRaw32 = null;
        _trustedPublicKeysRaw32 = trustedPublicKeysRaw32;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Verification defaults to on here, and the single-key field stays null, so an unknown key
        // id has no fallback.
        _requireCryptographicSignature = requireCryptographicSignature;
    }

    public ManifestVerificationResult Verify(LaunchManifest manifest)
    {
        if (manifest.Version != 1)
        {
            return new ManifestVerificationResult(false, "Unsupported manifest version");
        }

        // _clock is read separately for each bound; ExpiresAt equal to now already counts as
        // expired, while IssuedAt equal to now is accepted.
        if (manifest.ExpiresAt <= _clock())
        {
            return new ManifestVerificationResult(false, "Manifest expired");
        }

        if (manifest.IssuedAt > _clock())
        {
            return new ManifestVerificationResult(false, "Manifest not yet valid");
        }

        if (manifest.GameId is not ("dayz" or "arma3"))
        {
            return new ManifestVerificationResult(false, "Unsupported game id");
        }

        if (!IsValidEndpoint(manifest.Fields.Address, manifest.Fields.Port))
        {
            return new ManifestVerificationResult(false, "Malformed endpoint");
        }

        if (manifest.Fields.ConnectProfile is not ("dayz_standard" or "arma3_standard"))
        {
            return new ManifestVerificationResult(false, "Unsupported connect profile");
        }

        foreach (var flag in manifest.Fields.ExtraAllowlistedFlags)
        {
            if (flag is not "noPause" and not "skipIntro")
            {
                return new ManifestVerificationResult(false, "Unsupported launch flag");
            }
        }

        if (manifest.Fields.Address.IndexOfAny([' ', '"', ';', '|', '&']) >= 0)
        {
            return new ManifestVerificationResult(false, "Invalid address characters");
        }

        if (manifest.Signature.Algorithm != "ed25519")
        {
            return new ManifestVerificationResult(false, "Unsupported signature algorithm");
        }

        if (string.IsNullOrWhiteSpace(manifest.Signature.Value))
        {
            return new ManifestVerificationResult(false, "Missing signature");
        }

        if (_requireCryptographicSignature)
        {
            // Checked apart from VerifySignature so a missing key gets its own reason instead of
            // "Invalid signature".
            if (!TryResolvePublicKey(manifest.Signature.KeyId, out _))
            {
                return new ManifestVerificationResult(false, "Public key not configured");
            }

            if (!VerifySignature(manifest))
            {
                return new ManifestVerificationResult(false, "Invalid signature");
            }
        }

        return new ManifestVerificationResult(true);
    }

    /// <summary>
    /// Callers may pass canonicalJson to verify exact bytes they already hold; otherwise the JSON
    /// is rebuilt from the manifest.
    /// </summary>
    public bool VerifySignature(LaunchManifest manifest, string? canonicalJson = null)
    {
        if (!TryResolvePublicKey(manifest.Signature.KeyId, out var publicKeyRaw32))
        {
            return false;
        }

        // Key import, base64 decoding and verification failures all come back as false instead of
        // being thrown.
        try
        {
            var algorithm = SignatureAlgorithm.Ed25519;
            var publicKey = PublicKey.Import(algorithm, publicKeyRaw32, KeyBlobFormat.RawPublicKey);
            var payload = Encoding.UTF8.GetBytes(canonicalJson ?? BuildCanonicalJson(manifest));
            var signature = Base64UrlDecode(manifest.Signature.Value);
            return algorithm.Verify(publicKey, payload, signature);
        }
        catch
        {
            return false;
        }
    }

    private bool TryResolvePublicKey(string keyId, out byte[] publicKeyRaw32)
    {
        // A dictionary entry is used only if the key id is present and the stored key is exactly
        // 32 bytes, the raw Ed25519 public key size.
        if (_trustedPublicKeysRaw32 is not null
            && _trustedPublicKeysRaw32.TryGetValue(keyId, out publicKeyRaw32!)
            && publicKeyRaw32.Length == 32)
        {
            return true;
        }

        if (_publicKeyRaw32 is { Length: 32 })
        {
            publicKeyRaw32 = _publicKeyRaw32;
            return true;
        }

        publicKeyRaw32 = [];
        return false;
    }

    /// <summary>
    /// Property order, names and formatting here define the signed bytes; changing any of them
    /// makes existing signatures fail to verify.
    /// </summary>
    public static string BuildCanonicalJson(LaunchManifest manifest)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();
        writer.WriteNumber("version", manifest.Version);
        writer.WriteString("id", manifest.Id);
        writer.WriteString("serverId", manifest.ServerId);
        writer.WriteString("gameId", manifest.GameId);
        // Timestamps are converted to UTC and cut to milliseconds, so finer ticks are not covered
        // by the signature.
        writer.WriteString("issuedAt", manifest.IssuedAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
        writer.WriteString("expiresAt", manifest.ExpiresAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
        writer.WriteStartObject("fields");
        writer.WriteString("address", manifest.Fields.Address);
        writer.WriteNumber("port", manifest.Fields.Port);
        writer.WriteBoolean("passwordRequired", manifest.Fields.PasswordRequired);
        writer.WriteStartArray("mods");
        foreach (var mod in manifest.Fields.Mods)
        {
            writer.WriteStartObject();
            writer.WriteString("provider", mod.Provider);
            writer.WriteString("externalId", mod.ExternalId);
            writer.WriteString("name", mod.Name);
            writer.WriteBoolean("required", mod.Required);
            writer.WriteNumber("loadOrder", mod.LoadOrder);
            writer.WriteStartArray("dependencies");
            foreach (var dependency in mod.Dependencies)
            {
                writer.WriteStringValue(dependency);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.WriteString("connectProfile", manifest.Fields.ConnectProfile);
        writer.WriteStartArray("extraAllowlistedFlags");
        foreach (var flag in manifest.Fields.ExtraAllowlistedFlags)
        {
            writer.WriteStringValue(flag);
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteEndObject();
        // Pushes buffered output into buffer before WrittenSpan is read.
        writer.Flush();
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static bool IsValidEndpoint(string host, int port)
    {
        if (port is < 1 or > 65535)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(host) || host.Length > 255)
        {
            return false;
        }

        if (host.Contains('/') || host.Contains('\\') || host.Contains(' '))
        {
            return false;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$"))
        {
            return host.Split('.').All(part => int.TryParse(part, out var octet) && octet is >= 0 and <= 255);
        }

        // Otherwise the host must be a DNS-style name of at most 253 characters, in dot-separated
        // labels of 1–63 letters, digits or inner hyphens.
        return System.Text.RegularExpressions.Regex.IsMatch(host, @"^(?=.{1,253}$)([a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)(\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*$");
    }

    public static byte[] Base64UrlDecode(string input)
    {
        var normalized = input.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64UrlEncode strips: a 64-byte Ed25519 signature encodes to
        // 86 characters, and 86 % 4 = 2, so "==" is appended. A remainder of 1 gets no padding,
        // and FromBase64String throws.
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }

    public static string Base64UrlEncode(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');
}
