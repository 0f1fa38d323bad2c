/*
 * Verifies launch manifests, returning success plus an optional reason string.
 */
using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

public sealed record ManifestVerificationResult(bool Ok, string? Reason = null);

public interface IManifestVerifier
{
    ManifestVerificationResult Verify(LaunchManifest manifest);
}
