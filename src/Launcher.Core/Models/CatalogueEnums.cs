/*
 * Filter, view and sort options for a server catalogue.
 */
namespace Launcher.Core.Models;

public enum CatalogueServerType
{
    /// <summary>
    /// Zero-valued, so default for this enum.
    /// </summary>
    Any,
    Vanilla,
    Modded,
}

public enum CatalogueView
{
    All,
    Favorites,
    Recent,
}

public enum CatalogueSort
{
    Players,
    Name,
    Map,
    Region,
    Mods,
}
