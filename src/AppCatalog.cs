using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Launcher;

/// <summary>
/// The catalog shipped beside the program: catalog/catalog.json and the art it names.
/// </summary>
internal static class AppCatalog
{
    private const string FolderName = "catalog";
    private const string FileName = "catalog.json";
    private const string StoreHost = "store.steampowered.com";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static string Folder => Path.Combine(AppContext.BaseDirectory, FolderName);

    /// <summary>
    /// A missing, unreadable or corrupt catalog, and a JSON null, all yield an empty list.
    /// </summary>
    public static List<AppEntry> LoadAll()
    {
        try
        {
            string path = Path.Combine(Folder, FileName);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<AppEntry>>(File.ReadAllText(path), JsonOptions)?.Where(e => e is not null).ToList() ?? [];
        }
        catch (Exception)
        {
        }

        return [];
    }

    public static AppEntry FindById(string id) => LoadAll().FirstOrDefault(e => e.Id == id);

    public static bool IsHttpsUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Same scheme, host and port; anything that is not an absolute URI matches nothing.
    /// </summary>
    public static bool IsSameOrigin(string a, string b) =>
        Uri.TryCreate(a, UriKind.Absolute, out Uri first) && Uri.TryCreate(b, UriKind.Absolute, out Uri second) &&
        first.Scheme == second.Scheme && first.Port == second.Port &&
        string.Equals(first.Host, second.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A store entry is trusted only when its store page is https on the store's own host.
    /// </summary>
    public static bool IsTrustedStoreEntry(AppEntry entry) =>
        IsHttpsUrl(entry.StoreUrl) && string.Equals(new Uri(entry.StoreUrl).Host, StoreHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Full path of an existing file inside the catalog folder; null for empty, absolute, escaping or
    /// missing paths.
    /// </summary>
    public static string ResolveLocalFile(string path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
            return null;

        string root = Path.GetFullPath(Folder) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, path));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
    }
}
