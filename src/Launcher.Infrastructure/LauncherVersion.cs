/*
 * Reports the running launcher's version and decides whether one version string is newer than
 * another.
 */
using System.Reflection;

namespace Launcher.Infrastructure;

public static class LauncherVersion
{
    public static string Current
    {
        get
        {
            // GetEntryAssembly can return null in some hosts, so the executing assembly is used
            // instead.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                var plus = info.IndexOf('+');
                // Build metadata after '+' is dropped, so "1.4.2+abc123" gives "1.4.2". A string
                // that starts with '+' is returned unchanged.
                return plus > 0 ? info[..plus] : info;
            }

            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    public static bool IsNewer(string latest, string current)
    {
        if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(current))
            return false;

        // If either side fails to parse, the strings are compared ordinally without case, so
        // "beta" counts as newer than "alpha".
        if (!TryParse(latest, out var l) || !TryParse(current, out var c))
            return !string.Equals(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Compare(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase) > 0;

        // Numeric comparison: "v1.10.0" against "1.9.3" gives 1.10.0 > 1.9.3, which is true.
        return l > c;
    }

    private static bool TryParse(string raw, out Version version)
    {
        version = new Version(0, 0, 0);
        var s = raw.Trim();
        // The leading 'v' and everything from the first '-' are dropped, so "1.2.0-beta" parses as
        // 1.2.0 and is not newer than "1.2.0".
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        var dash = s.IndexOf('-');
        if (dash > 0) s = s[..dash];

        var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return false;

        try
        {
            var major = int.Parse(parts[0]);
            var minor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            var patch = parts.Length > 2 ? int.Parse(parts[2]) : 0;
            version = new Version(major, minor, patch);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
