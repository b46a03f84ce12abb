namespace Launcher;

/// <summary>
/// One catalog entry: a web game or app, a store entry, or an entry the catalog only shows.
/// </summary>
internal class AppEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string Url { get; set; }
    public bool IsApp { get; set; }
    public string SteamAppId { get; set; }
    public string StoreUrl { get; set; }
    public string Icon { get; set; }
    public string Loading { get; set; }
}
