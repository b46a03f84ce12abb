/*
 * Resolves the launcher's per-user folders under local application data, hands out one shared
 * WebView2 environment rooted at DataDir, and opens web links in the default browser with a short
 * rate limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using App.Strings;

namespace Launcher;

internal static class AppEnvironment
{
    private static Task<CoreWebView2Environment> webViewEnvironment;
    private static DateTime lastBrowserOpen;

    public static string BaseDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString95());

    public static string DataDir => Path.Combine(BaseDir, StringTable.GetString96());

    /// <summary>
    /// The creation task is cached on the first call, so every caller awaits the same environment
    /// and profile folder.
    /// </summary>
    public static Task<CoreWebView2Environment> GetWebViewEnvironment() =>
        webViewEnvironment ??= CoreWebView2Environment.CreateAsync(null, DataDir);

    public static void OpenInBrowser(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
        // An open within one second of the last accepted one is dropped; a second call 0.4 s later
        // does nothing.
        if (DateTime.UtcNow - lastBrowserOpen < TimeSpan.FromSeconds(1)) return;
        lastBrowserOpen = DateTime.UtcNow;
        Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }
}
