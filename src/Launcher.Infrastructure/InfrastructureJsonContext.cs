using System.Text.Json.Serialization;

namespace Launcher.Infrastructure;

/// <summary>
/// Default property names are kept, so the list form of the catalogue cache uses the same names as
/// the compact form written by CompactServerCatalogue.WriteJson.
/// </summary>
[JsonSerializable(typeof(CatalogueCacheWriteDocument))]
[JsonSerializable(typeof(List<string>))]
internal partial class InfrastructureJsonContext : JsonSerializerContext;
