/*
 * Entry point: lets Velopack run its install and uninstall hooks first, sets up Windows Forms
 * rendering, reads the log-directory and autostart flags, and runs the launcher form, logging
 * crashes when a log directory was given.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Velopack;
using App.Strings;

namespace Launcher;

internal static class Program
{
    public const string AutostartArg = "--autostart";

    [STAThread]
    private static void Main(string[] args)
    {
        // Auto-apply is off, so pending updates are applied only through UpdateService; before
        // uninstall the startup entry is removed and any error is ignored.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnBeforeUninstallFastCallback(static version => { try { StartupRegistration.SetEnabled(false); } catch { } })
            .Run();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        int index = Array.IndexOf(args, StringTable.GetString71());
        // The log directory is the argument after the flag; if the flag is absent or is the last
        // argument, the value is null and no crash handlers are attached.
        string logDirectory = index >= 0 && index + 1 < args.Length ? Path.GetFullPath(args[index + 1]) : null;
        bool autostart = args.Contains(StringTable.GetString72());

        void WriteCrashLog(object error)
        {
            try { Directory.CreateDirectory(logDirectory); File.WriteAllText(Path.Combine(logDirectory, StringTable.GetString112()), error.ToString()); } catch { }
        }

        if (logDirectory is not null)
        {
            // UI-thread exceptions are logged and the app exits; other unhandled exceptions are
            // only logged, and each crash overwrites the same file.
            Application.ThreadException += (_, e) => { WriteCrashLog(e.Exception); Application.Exit(); };
            AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrashLog(e.ExceptionObject);
        }

        Application.Run(new LauncherForm(logDirectory, autostart));
    }
}
