/*
 * Determines whether the launcher runs with an MSIX package identity by asking Windows for the
 * current package's full name. Detect runs on the first read of Current, and its answer is cached
 * for the rest of the process. Any non-Windows system counts as Direct.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Launcher.Infrastructure;

public enum LauncherDistribution
{
    Direct,
    MicrosoftStore,
}

/// <summary>
/// Detects whether the running launcher executable is MSIX-packaged (Microsoft
/// Store / WindowsApps). Direct downloads are not packaged.
/// </summary>
public static class LauncherDistributionContext
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Detect once, even when several threads read Current at
    /// the same time.
    /// </summary>
    private static readonly Lazy<LauncherDistribution> Detected = new(Detect);

    public static LauncherDistribution Current => Detected.Value;

    public static bool IsMicrosoftStore => Current == LauncherDistribution.MicrosoftStore;

    internal static LauncherDistribution FromPackageQueryResult(int result)
    {
        // A zero result or ERROR_INSUFFICIENT_BUFFER both mean a package identity exists.
        // APPMODEL_ERROR_NO_PACKAGE and every other code fall back to Direct.
        return result switch
        {
            0 or ErrorInsufficientBuffer => LauncherDistribution.MicrosoftStore,
            AppModelErrorNoPackage => LauncherDistribution.Direct,
            _ => LauncherDistribution.Direct,
        };
    }

    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(
        ref int packageFullNameLength,
        StringBuilder? packageFullName);

    private static LauncherDistribution Detect()
    {
        if (!OperatingSystem.IsWindows())
            return LauncherDistribution.Direct;

        var length = 0;
        // This first call passes length 0 and no buffer, so it only asks for the size. A packaged
        // process gets 122 back with length set.
        var result = GetCurrentPackageFullName(ref length, null);
        if (result == ErrorInsufficientBuffer && length > 0)
        {
            // The second call fills the buffer, but only its result code is used; the package name
            // itself is discarded.
            var buffer = new StringBuilder(length);
            result = GetCurrentPackageFullName(ref length, buffer);
        }

        return FromPackageQueryResult(result);
    }
}
