/*
 * Update manager subclass that exposes the downloaded-packages folder, so UpdateService can find
 * and hash package files.
 */
using Velopack;
using Velopack.Sources;

namespace Launcher;

internal class LauncherUpdateManager : UpdateManager
{
    public LauncherUpdateManager(IUpdateSource source)
        : base(source) { }

    public string PackagesDir => Locator.PackagesDir;
}
