/*
 * Supplies the API base URL, and Resolve always returns the fixed production constant.
 */
namespace Launcher.Infrastructure;

/// <summary>Default API base URL.</summary>
public static class LauncherApiDefaults
{
    public const string ProductionApiBaseUrl = "https://api.launcher-service.example";

    public static string Resolve() => ProductionApiBaseUrl;
}
