/*
 * User preferences stored as indented JSON under BaseDir. Load falls back to defaults, where
 * AutoUpdate and ShareStats are on, and Save replaces the file in one move.
 */
using System;
using System.IO;
using System.Text.Json;
using App.Strings;

namespace Launcher;

internal class UserSettings
{
    public bool CloseToTray { get; set; }

    public bool AutoUpdate { get; set; } = true;

    public bool FullscreenGames { get; set; }

    public bool ShareStats { get; set; } = true;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string LastGame { get; set; }

    private static string FilePath => Path.Combine(AppEnvironment.BaseDir, StringTable.GetString75());

    public static UserSettings Load()
    {
        try
        {
            // A file holding JSON null deserializes to null, and read or parse errors are caught,
            // so both cases give defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings();
        }
        catch (Exception)
        {
        }

        return new UserSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppEnvironment.BaseDir);
            string tempPath = FilePath + StringTable.GetString76();

            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, JsonOptions));
            // Writing to a temporary file first means an interrupted write leaves the old settings
            // intact; errors are swallowed.
            File.Move(tempPath, FilePath, true);
        }
        catch (Exception)
        {
        }
    }
}
