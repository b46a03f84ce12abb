/*
 * Checks the release feed through Velopack. An update is accepted only after its package name,
 * metadata hash and a separately fetched signature check out; it is then downloaded, and the
 * package is rehashed after download and again before applying. A successful download is cached in
 * readyUpdate, which later checks return at once and the apply methods consume. Status holds a
 * user-facing string for the latest step, and problems go to a log file under BaseDir.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;
using App.Strings;

namespace Launcher;

internal static class UpdateService
{
    public const string ReleasesUrl = "https://updates.example/releases";
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Created lazily by Manager; CurrentVersion and IsInstalled turn any exception into null or
    /// false.
    /// </summary>
    private static LauncherUpdateManager manager;
    private static UpdateInfo readyUpdate;
    private static Task<bool> checkTask;

    public static string ReadyVersion => readyUpdate?.TargetFullRelease.Version.ToString();

    public static string Status { get; private set; } = StringTable.GetString94();

    public static string CurrentVersion { get { try { return Manager.CurrentVersion?.ToString(); } catch { return null; } } }
    public static bool IsInstalled { get { try { return Manager.IsInstalled; } catch { return false; } } }

    private static LauncherUpdateManager Manager => manager ??= new LauncherUpdateManager(new SimpleWebSource(StringTable.GetString87()));

    private static string LogPath => Path.Combine(AppEnvironment.BaseDir, StringTable.GetString88());

    public static Task<bool> CheckForUpdates()
    {
        // A new check starts only when none is running, so overlapping callers share one run; a
        // finished task is replaced, so each later call checks again.
        if (checkTask is null || checkTask.IsCompleted)
            checkTask = CheckForUpdatesCoreAsync();

        return checkTask;
    }

    private static async Task<bool> CheckForUpdatesCoreAsync()
    {
        if (!IsInstalled)
        {
            Status = StringTable.GetString143();
            return false;
        }

        if (readyUpdate is not null)
        {
            Status = StringTable.GetString37();
            return true;
        }

        Status = StringTable.GetString144();
        // TryDownloadUpdateAsync returns true when the update is ready, false for a package
        // problem worth retrying, and null for a final outcome. Two false results in a row end
        // with the failure status.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            bool? result = await TryDownloadUpdateAsync();
            if (result == true)
            {
                Status = StringTable.GetString37();
                return true;
            }

            if (result is null)
                return false;
        }

        Status = StringTable.GetString145();
        return false;
    }

    private static async Task<bool?> TryDownloadUpdateAsync()
    {
        try
        {
            var update = await Manager.CheckForUpdatesAsync();
            if (update is null)
            {
                Status = StringTable.GetString146();
                return null;
            }

            var asset = update.TargetFullRelease;
            string version = asset.Version.ToString();
            // The asset must have the expected package ID, a non-empty hash, and a file name made
            // of a fixed prefix, its own version and a fixed suffix.
            if (asset.PackageId != StringTable.GetString73() || string.IsNullOrEmpty(asset.SHA256) ||
                asset.FileName != StringTable.GetString147() + version + StringTable.GetString148())
            {
                Log(StringTable.GetString90() + version + StringTable.GetString149());
                Status = StringTable.GetString145();
                return null;
            }

            // The signature is fetched by escaped file name and must cover this version and
            // metadata hash before anything is downloaded.
            string signature = await http.GetStringAsync(StringTable.GetString150() + Uri.EscapeDataString(asset.FileName) + StringTable.GetString151());
            if (!SignatureVerifier.VerifySignature(version, asset.SHA256, signature))
            {
                Log(StringTable.GetString90() + version + StringTable.GetString152());
                Status = StringTable.GetString145();
                return null;
            }

            await Manager.DownloadUpdatesAsync(update);

            string packagePath = Path.Combine(Manager.PackagesDir, asset.FileName);
            if (!File.Exists(packagePath))
            {
                Log(StringTable.GetString90() + version + StringTable.GetString153());
                return false;
            }

            // The signature covers only the metadata hash, so the file's own hash must match it; a
            // mismatching file is deleted before the retry.
            if (!SignatureVerifier.ComputeSha256(packagePath).Equals(asset.SHA256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(packagePath);
                Log(StringTable.GetString90() + version + StringTable.GetString154());
                return false;
            }

            readyUpdate = update;
            Log(StringTable.GetString155() + version);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, network errors included, is logged and treated as final, so no second
            // attempt follows.
            Log(StringTable.GetString156() + ex.Message);
            Status = StringTable.GetString145();
            return null;
        }
    }

    public static void ApplyUpdatesAndRestart()
    {
        // There is no try here, so exceptions from applying reach the caller, unlike in
        // ApplyUpdatesOnExit.
        if (ValidateReadyUpdate())
            Manager.ApplyUpdatesAndRestart(readyUpdate.TargetFullRelease);
    }

    public static void ApplyUpdatesOnExit()
    {
        try
        {
            if (ValidateReadyUpdate())
                Manager.WaitExitThenApplyUpdates(readyUpdate.TargetFullRelease, true, false);
        }
        catch (Exception ex)
        {
            Log(StringTable.GetString89() + ex.Message);
        }
    }

    /// <summary>
    /// Rehashes the cached package before it is applied. If the file is missing or differs, it
    /// deletes the file, clears readyUpdate and returns false, so a later check downloads again.
    /// </summary>
    private static bool ValidateReadyUpdate()
    {
        if (readyUpdate is null)
            return false;

        var asset = readyUpdate.TargetFullRelease;
        string packagePath = Path.Combine(Manager.PackagesDir, asset.FileName);

        if (File.Exists(packagePath) && SignatureVerifier.ComputeSha256(packagePath).Equals(asset.SHA256, StringComparison.OrdinalIgnoreCase))
            return true;

        Log(StringTable.GetString90() + asset.Version + StringTable.GetString91());

        try
        {
            File.Delete(packagePath);
        }
        catch
        {
        }

        readyUpdate = null;
        return false;
    }

    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            // Each line is a local timestamp, a separator and the message; write failures are
            // ignored, so logging never throws.
            File.AppendAllText(LogPath, DateTime.Now.ToString(StringTable.GetString92()) + StringTable.GetString93() + message + Environment.NewLine);
        }
        catch
        {
        }
    }
}
