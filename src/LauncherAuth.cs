using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Web.WebView2.Core;
using App.Strings;

namespace Launcher;

/// <summary>
/// Signs what the launcher sends, so the stats endpoint and the catalog's game servers can tell its
/// requests from others.
/// </summary>
internal static class LauncherAuth
{
    private const string SigningKey = "b1f6c0e24a9d4e7f8c3a5d6e7f901234";
    private const string AnyPath = "/*";

    /// <summary>
    /// Base64 of an HMAC-SHA256 over the bytes.
    /// </summary>
    public static string SignBytes(byte[] data)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SigningKey));
        return Convert.ToBase64String(hmac.ComputeHash(data));
    }

    /// <summary>
    /// Every request to the origin of a catalog web entry with an https URL carries the signature of
    /// its URI; requests to any other origin carry none.
    /// </summary>
    public static void RegisterResourceFilters(CoreWebView2 core, IEnumerable<AppEntry> entries)
    {
        var origins = entries.Where(e => e.Type == StringTable.GetString15() && AppCatalog.IsHttpsUrl(e.Url))
            .Select(e => new Uri(e.Url).GetLeftPart(UriPartial.Authority)).Distinct().ToList();
        foreach (string origin in origins)
            core.AddWebResourceRequestedFilter(origin + AnyPath, CoreWebView2WebResourceContext.All);

        core.WebResourceRequested += (_, e) =>
        {
            if (origins.Any(origin => AppCatalog.IsSameOrigin(e.Request.Uri, origin)))
                e.Request.Headers.SetHeader(StringTable.GetString142(), SignBytes(Encoding.UTF8.GetBytes(e.Request.Uri)));
        };
    }
}
