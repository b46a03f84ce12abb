/*
 * Adds or removes the current executable in the per-user Run registry key, so the launcher starts
 * at sign-in; this works only for installed copies.
 */
using System;
using Microsoft.Win32;
using App.Strings;

namespace Launcher;

internal static class StartupRegistration
{
    private const string RunKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ValueName = "EvroNix";

    public static bool Available => UpdateService.IsInstalled;

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(StringTable.GetString77());
            // Startup counts as enabled only when the value exists and is a string; a missing key
            // yields false.
            return key?.GetValue(StringTable.GetString73()) is string;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        // Enabling is refused for a copy that is not installed, while disabling always goes ahead.
        if (enabled && !Available) return;

        using var key = Registry.CurrentUser.CreateSubKey(StringTable.GetString77());

        // The command is the process path between fixed prefix and suffix strings. Disabling
        // passes false, so removing an absent value is not an error.
        if (enabled)
            key.SetValue(StringTable.GetString73(), StringTable.GetString78() + Environment.ProcessPath + StringTable.GetString79());
        else
            key.DeleteValue(StringTable.GetString73(), false);
    }
}
