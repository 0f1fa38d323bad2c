/*
 * Pins LaunchManifestVerifier. Each test signs the canonical JSON of a manifest with a fresh
 * Ed25519 key from NSec and then verifies it against a fixed clock. Verification must succeed with
 * a single key or a keyId map, and every altered field must give its own refusal reason. Further
 * tests pin the offset-free canonical form, base64url encoding and the empty trusted key set.
 */
using System.Text;
using Launcher.Core.Models;
using Launcher.Core.Security;
using Launcher.Infrastructure;
using NSec.Cryptography;

namespace Launcher.Tests;

public sealed class ManifestTests : IDisposable
{
    /// <summary>
    /// The verifier reads time through () =&gt; Now, so expiry checks do not depend on the real
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The manifest was issued one minute before Now and expires five minutes after it. Its
    /// signature value is empty until Sign fills it in.
    /// </summary>
    private static readonly LaunchManifest Unsigned = new(
        1, "manifest-1", "server-1", "dayz", Now.AddMinutes(-1), Now.AddMinutes(5),
        new StructuredLaunchFields("203.0.113.5", 2302, false,
            [new ModReference("workshop", "123", "Map pack", true, 1, ["122"])], "dayz_standard", ["noPause", "skipIntro"]),
        new ManifestSignature("ed25519", "key-1", ""));

    /// <summary>
    /// Plaintext export is allowed so that PublicKey can export the raw public key. The key is
    /// disposed with the test class.
    /// </summary>
    private readonly Key _key = Key.Create(SignatureAlgorithm.Ed25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });

    public void Dispose() => _key.Dispose();

    private byte[] PublicKey => _key.PublicKey.Export(KeyBlobFormat.RawPublicKey);

    private LaunchManifest Sign(LaunchManifest manifest)
    {
        // The signed bytes are the canonical JSON of the manifest while its signature value is
        // still empty.
        var payload = Encoding.UTF8.GetBytes(LaunchManifestVerifier.BuildCanonicalJson(manifest));
        var signature = LaunchManifestVerifier.Base64UrlEncode(SignatureAlgorithm.Ed25519.Sign(_key, payload));
        return manifest with { Signature = manifest.Signature with { Value = signature } };
    }

    [Fact]
    public void SignedManifestVerifiesWithEitherKeyForm()
    {
        var signed = Sign(Unsigned);
        var single = new LaunchManifestVerifier(PublicKey, () => Now);
        var keyed = new LaunchManifestVerifier(new Dictionary<string, byte[]> { ["key-1"] = PublicKey }, () => Now);

        Assert.True(single.Verify(signed).Ok);
        Assert.True(keyed.Verify(signed).Ok);
        // Changing ServerId after signing breaks the signature. An unknown KeyId is reported
        // before any signature check.
        Assert.Equal("Invalid signature", keyed.Verify(signed with { ServerId = "server-2" }).Reason);
        Assert.Equal("Public key not configured",
            keyed.Verify(signed with { Signature = signed.Signature with { KeyId = "key-2" } }).Reason);
    }

    public static TheoryData<string, string> Refusals => new()
    {
        { "version", "Unsupported manifest version" },
        { "expired", "Manifest expired" },
        { "game", "Unsupported game id" },
        { "octet", "Malformed endpoint" },
        { "space", "Malformed endpoint" },
        { "port", "Malformed endpoint" },
        { "profile", "Unsupported connect profile" },
        { "flag", "Unsupported launch flag" },
        { "algorithm", "Unsupported signature algorithm" },
        { "blank", "Missing signature" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void EachRefusalGivesItsReason(string change, string reason)
    {
        var fields = Unsigned.Fields;
        // Every change is made after signing, yet each expects its own reason rather than "Invalid
        // signature", so these checks are reported ahead of the signature mismatch.
        var manifest = Sign(Unsigned);
        manifest = change switch
        {
            "version" => manifest with { Version = 2 },
            "expired" => manifest with { ExpiresAt = Now },
            "game" => manifest with { GameId = "other" },
            "octet" => manifest with { Fields = fields with { Address = "203.0.113.256" } },
            "space" => manifest with { Fields = fields with { Address = "host name" } },
            "port" => manifest with { Fields = fields with { Port = 0 } },
            "profile" => manifest with { Fields = fields with { ConnectProfile = "custom" } },
            "flag" => manifest with { Fields = fields with { ExtraAllowlistedFlags = ["-filePatching"] } },
            "algorithm" => manifest with { Signature = manifest.Signature with { Algorithm = "rsa" } },
            _ => manifest with { Signature = manifest.Signature with { Value = " " } },
        };

        var result = new LaunchManifestVerifier(PublicKey, () => Now).Verify(manifest);

        Assert.False(result.Ok);
        Assert.Equal(reason, result.Reason);
    }

    [Fact]
    public void CanonicalJsonIsOffsetFreeAndBase64UrlRoundTrips()
    {
        // Shifting to +05:00 keeps the same instant. IssuedAt is Now minus one minute, so the
        // canonical form shows 11:59 UTC with milliseconds and Z.
        var shifted = Unsigned with { IssuedAt = Unsigned.IssuedAt.ToOffset(TimeSpan.FromHours(5)) };
        // 0xfb 0xff 0xbf splits into the 6-bit values 62, 63, 62, 63, which are '-', '_', '-', '_'
        // in the base64url alphabet. The 5 bytes give 7 characters with no padding.
        byte[] data = [0xfb, 0xff, 0xbf, 0x01, 0x02];

        Assert.Equal(LaunchManifestVerifier.BuildCanonicalJson(Unsigned), LaunchManifestVerifier.BuildCanonicalJson(shifted));
        Assert.Contains("\"issuedAt\":\"2026-12-01T11:59:00.000Z\"", LaunchManifestVerifier.BuildCanonicalJson(shifted));
        Assert.Equal("-_-_AQI", LaunchManifestVerifier.Base64UrlEncode(data));
        Assert.Equal(data, LaunchManifestVerifier.Base64UrlDecode("-_-_AQI"));
    }

    [Fact]
    public void BuildWithoutKeyTrustsNoKey()
    {
        // With no configured keys, even a correctly signed manifest is refused as unconfigured.
        Assert.Empty(LauncherTrustedKeys.ManifestPublicKeys);

        var result = new LaunchManifestVerifier(LauncherTrustedKeys.ManifestPublicKeys, () => Now).Verify(Sign(Unsigned));

        Assert.Equal("Public key not configured", result.Reason);
    }
}
