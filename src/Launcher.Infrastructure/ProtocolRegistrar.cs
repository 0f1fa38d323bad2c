/*
 * Registers custom URL schemes for the current user under HKCU Software\Classes, so that opening a
 * dayzplatform: or discord-<id> link runs the launcher exe with the link as its first argument.
 * Both public entry points check the exe path first and then go through WriteProtocolHkcu, which
 * returns false instead of throwing.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Launcher.Infrastructure;

/// <summary>
/// Registers <c>dayzplatform:</c> under HKEY_CURRENT_USER\Software\Classes.
/// </summary>
public static class ProtocolRegistrar
{
    public const string Scheme = "dayzplatform";

    public static string BuildOpenCommand(string exePath)
    {
        // Quoting "%1" keeps a link containing spaces as one argument. For example, C:\Apps\L.exe
        // gives "C:\Apps\L.exe" "%1".
        return $"\"{exePath}\" \"%1\"";
    }

    public static string BuildDiscordOpenCommand(string exePath) => BuildOpenCommand(exePath);

    /// <summary>
    /// Idempotent. Re-writes the open command only if it differs.
    /// </summary>
    public static bool EnsureRegistered(string? exePath = null)
    {
        if (!OperatingSystem.IsWindows()) return false;

        // Defaults to the current process path. The path must end in .exe and exist on disk, or
        // nothing is written.
        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        if (!File.Exists(exePath)) return false;

        return WriteHkcu(exePath);
    }

    public static bool EnsureDiscordApplicationRegistered(string applicationId, string? exePath = null)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The application ID must be 17 to 20 ASCII digits, which also keeps the scheme name
        // limited to digits after "discord-".
        if (applicationId.Length is < 17 or > 20 || !applicationId.All(char.IsAsciiDigit))
            return false;

        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) ||
            !exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(exePath))
        {
            return false;
        }

        return WriteProtocolHkcu(
            $"discord-{applicationId}",
            $"URL:Run Discord application {applicationId}",
            exePath,
            BuildDiscordOpenCommand(exePath));
    }


    [SupportedOSPlatform("windows")]
    private static bool WriteHkcu(string exePath)
    {
        try
        {
            return WriteProtocolHkcu(Scheme, "URL:DayZ Platform Protocol", exePath, BuildOpenCommand(exePath));
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool WriteProtocolHkcu(
        string scheme,
        string description,
        string exePath,
        string command)
    {
        try
        {
            // CreateSubKey opens the key when it already exists and creates it otherwise, in
            // writable mode either way.
            var classesKey = Registry.CurrentUser.CreateSubKey($"Software\\Classes\\{scheme}")
                ?? throw new InvalidOperationException("Could not open HKCU Classes");
            using (classesKey)
            {
                classesKey.SetValue("", description);
                // The empty "URL Protocol" value is what makes Windows treat this class key as a
                // URL scheme handler.
                classesKey.SetValue("URL Protocol", "");

                using (var iconKey = classesKey.CreateSubKey("DefaultIcon"))
                    iconKey?.SetValue("", $"{exePath},0");

                using var commandKey = classesKey.CreateSubKey(@"shell\open\command");
                // Only the command is compared before writing, ignoring case. The description and
                // icon are rewritten on every call.
                if (!string.Equals(commandKey?.GetValue("") as string, command, StringComparison.OrdinalIgnoreCase))
                    commandKey?.SetValue("", command);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
