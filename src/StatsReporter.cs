/*
 * Sends usage events. Each event is serialized as JSON with a persistent random install ID, app
 * version, OS and architecture, signed through LauncherAuth, and POSTed with a five-second
 * timeout. Nothing is sent unless Enabled is set and the copy is installed, and any failure is
 * silently dropped. Report starts the request without awaiting it, so callers don't wait on the
 * network.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Strings;

namespace Launcher;

internal static class StatsReporter
{
    private const string StatsUrl = "https://updates.example/stats/count.php";
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };
    public static bool Enabled { get; set; }

    public static bool LocalTest => false;

    private static string IdPath => Path.Combine(AppEnvironment.BaseDir, StringTable.GetString80());
    /// <summary>
    /// This is null for copies that are not installed, and ReportAsync treats that as "don't send".
    /// </summary>
    private static string Target => UpdateService.IsInstalled ? StringTable.GetString81() : null;

    public static void Report(string eventName, string detail = "", int minutes = 0) => _ = ReportAsync(eventName, detail, minutes);

    public static async Task ReportAsync(string eventName, string detail = "", int minutes = 0)
    {
        string target = Target;
        if (!Enabled || target is null) return;
        try
        {
            // minutes is clamped to 0..720, so 1000 becomes 720 and -5 becomes 0; a null detail is
            // replaced by a fixed string.
            byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new {
                v = 1, uuid = GetOrCreateId(), target = eventName, src = detail ?? StringTable.GetString100(),
                runtime = Math.Clamp(minutes, 0, 720), version = GetAppVersion(), os = GetOsName(),
                arch = RuntimeInformation.OSArchitecture.ToString(),
                ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
            using var request = new HttpRequestMessage(HttpMethod.Post, target) { Content = new ByteArrayContent(payload) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(StringTable.GetString141());
            // The header is computed over the exact bytes sent, so the payload must not be
            // reserialized after this point.
            request.Headers.Add(StringTable.GetString142(), LauncherAuth.SignBytes(payload));
            // The response is disposed unread, and its status is not checked.
            using var response = await http.SendAsync(request).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    public static void DeleteId()
    {
        try { File.Delete(IdPath); } catch (Exception) { }
    }

    private static string GetOrCreateId()
    {
        try
        {
            if (File.Exists(IdPath))
            {
                string stored = File.ReadAllText(IdPath).Trim();
                // A stored ID is reused only if it is exactly 32 hex digits, returned in
                // lowercase; anything else is replaced.
                if (stored.Length == 32 && stored.All(Uri.IsHexDigit)) return stored.ToLowerInvariant();
            }
            // Sixteen random bytes give the 32 lowercase hex characters that the check above
            // accepts.
            string created = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Directory.CreateDirectory(AppEnvironment.BaseDir);
            File.WriteAllText(IdPath, created);
            return created;
        }
        // Any storage failure collapses to one shared sentinel rather than a fresh ID per launch,
        // which would quietly inflate the distinct-user count.
        catch (Exception) { return new string('0', 32); }
    }

    private static string GetAppVersion()
    {
        string version = UpdateService.CurrentVersion;
        return version is not null && Regex.IsMatch(version, StringTable.GetString82()) ? version : StringTable.GetString83();
    }

    private static string GetOsName()
    {
        Version osVersion = Environment.OSVersion.Version;
        // Any major version other than 10 maps to one string; on major 10, build 22000 or above
        // picks another, and build 19045 picks the third.
        return osVersion.Major != 10 ? StringTable.GetString84() : osVersion.Build >= 22000 ? StringTable.GetString86() : StringTable.GetString85();
    }
}
