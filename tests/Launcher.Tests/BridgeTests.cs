/*
 * Drives a LauncherForm through catalog-page messages and checks what it posts back and writes to
 * disk: setting changes, messages it must ignore, the sandbox rules of the game view, clearing of
 * profile data, and closing to the tray. Every test builds its own LaunchedForm, which deletes the
 * data home first, so each one starts from the form's default settings with no settings file.
 * Messages are key/value pairs whose StringTable keys and values are used as they stand.
 */
using System.Text.Json;
using App.Strings;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Launcher.Tests;

public class BridgeTests
{
    [Fact]
    public void EachSettingMessageChangesSavesAndPostsItsSetting()
    {
        using var launched = new LaunchedForm();
        // keys and names are parallel arrays. The message for keys[i] must flip the posted state's
        // settings.names[i], and also the same name with its first letter capitalised in the saved
        // file; for example, closeToTray is read back as CloseToTray.
        string[] keys = [StringTable.GetString44(), StringTable.GetString45(), StringTable.GetString46(), StringTable.GetString47()];
        string[] names = ["closeToTray", "autoUpdate", "fullscreenGames", "shareStats"];
        for (int i = 0; i < keys.Length; i++)
        {
            // Sending the negation of the current value makes the check hold whatever the form's
            // default is.
            bool before = launched.State.GetProperty("settings").GetProperty(names[i]).GetBoolean();
            launched.Send(StringTable.GetString30(), StringTable.GetString42(), StringTable.GetString32(), keys[i], StringTable.GetString33(), !before);
            Assert.Equal(!before, launched.State.GetProperty("settings").GetProperty(names[i]).GetBoolean());
            // The file is read again on every pass, so each change must already be written when
            // Send returns.
            using var saved = JsonDocument.Parse(File.ReadAllText(LaunchedForm.SettingsPath));
            Assert.Equal(!before, saved.RootElement.GetProperty(char.ToUpperInvariant(names[i][0]) + names[i].Substring(1)).GetBoolean());
        }

        // Autostart is refused on a portable build, and the state posted says so.
        int count = launched.States.Count;
        // Exactly one new state is expected, so a refused change still posts the state, with
        // startup left false.
        launched.Send(StringTable.GetString30(), StringTable.GetString42(), StringTable.GetString32(), StringTable.GetString48(), StringTable.GetString33(), true);
        Assert.Equal(count + 1, launched.States.Count);
        Assert.False(launched.State.GetProperty("settings").GetProperty("startup").GetBoolean());
    }

    [Fact]
    public void MalformedOrForeignMessagesChangeNothing()
    {
        using var launched = new LaunchedForm();
        int count = launched.States.Count;
        // The value is the string "true", not a JSON boolean, so the form must ignore it even
        // though the key is a real one.
        launched.Send(StringTable.GetString30(), StringTable.GetString42(), StringTable.GetString32(), StringTable.GetString44(), StringTable.GetString33(), "true");
        // volume is not a key the form knows.
        launched.Send(StringTable.GetString30(), StringTable.GetString42(), StringTable.GetString32(), "volume", StringTable.GetString33(), true);
        // This message comes from another origin than the catalog page, so even a known message
        // must be dropped.
        launched.SendFrom("https://other.example/", StringTable.GetString30(), StringTable.GetString37());
        // Nothing was posted and nothing was saved. The constructor deleted the data home and was
        // given no settings JSON, so any settings file here would have come from these messages.
        Assert.Equal(count, launched.States.Count);
        Assert.False(File.Exists(LaunchedForm.SettingsPath));
    }

    [Fact]
    public void TheGameViewIsSandboxed()
    {
        using var launched = new LaunchedForm();
        var web = launched.Web;
        var cancelled = new Dictionary<string, bool>();
        // This handler is added after the form's own handlers, so it records the Cancel value that
        // the form decided on.
        web.NavigationStarting += (_, e) => cancelled[e.Uri] = e.Cancel;
        launched.Send(StringTable.GetString30(), StringTable.GetString34(), StringTable.GetString31(), "web-game");
        LaunchedForm.PumpUntil(() => cancelled.Count == 1);
        // Navigating the view directly, around the form, shows the rule is by origin: another host
        // is cancelled, while another path on the game's host is allowed.
        web.Navigate("https://other.example/");
        web.Navigate("https://game.example/next/");
        LaunchedForm.PumpUntil(() => cancelled.Count == 3);
        Assert.False(cancelled["https://game.example/play/"]);
        Assert.True(cancelled["https://other.example/"]);
        Assert.False(cancelled["https://game.example/next/"]);

        // Only a page can raise these events, so the test fires them through Raise and reads back
        // what the form's handlers set: the download is cancelled, the permission is denied, the
        // external scheme is cancelled, the ftp frame navigation is cancelled, and the popup is
        // marked handled.
        var download = new CoreWebView2DownloadStartingEventArgs();
        web.Raise("DownloadStarting", download);
        Assert.True(download.Cancel);
        var permission = new CoreWebView2PermissionRequestedEventArgs();
        web.Raise("PermissionRequested", permission);
        Assert.Equal(CoreWebView2PermissionState.Deny, permission.State);
        var scheme = new CoreWebView2LaunchingExternalUriSchemeEventArgs();
        web.Raise("LaunchingExternalUriScheme", scheme);
        Assert.True(scheme.Cancel);
        var frame = new CoreWebView2NavigationStartingEventArgs { Uri = "ftp://game.example/file" };
        web.Raise("FrameNavigationStarting", frame);
        Assert.True(frame.Cancel);
        var popup = new CoreWebView2NewWindowRequestedEventArgs { Uri = "https://ads.example/", IsUserInitiated = false };
        web.Raise("NewWindowRequested", popup);
        Assert.True(popup.Handled);
    }

    [Fact]
    public void ClearingDataAsksThenEmptiesTheProfileAndNotifiesOnce()
    {
        using var launched = new LaunchedForm();
        // A file is placed in the data folder so the test can see that clearing removes it.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(AppEnvironment.DataDir).FullName, "cookies"), "");
        // The answer must be set up before Send. The confirmation box opens inside the message
        // handler, so Send does not return until the timer has answered it.
        var asked = LaunchedForm.AnswerMessageBox(DialogResult.OK);
        launched.Send(StringTable.GetString30(), StringTable.GetString41());
        // Wait for the posted notice equal to GetString110() as well as the answer, since the data
        // is cleared and the notice posted after the box closes.
        LaunchedForm.PumpUntil(() => asked.IsCompleted && launched.State.GetProperty("notice").GetString() == StringTable.GetString110());
        Assert.Empty(Directory.GetFileSystemEntries(AppEnvironment.DataDir));
        // The next posted state carries a null notice, so the notice appears once only.
        launched.Send(StringTable.GetString30(), StringTable.GetString37());
        Assert.Null(launched.State.GetProperty("notice").GetString());
    }

    [Fact]
    public void ClosingOrAHiddenStartWithCloseToTrayGoesToTheTray()
    {
        // The settings JSON is written before the form is built, so the form starts with
        // CloseToTray already on.
        using (var launched = new LaunchedForm("{\"CloseToTray\":true}"))
        {
            launched.Form.Close();
            // Pumping for 200 ms lets any work posted by Close run before the form is checked. It
            // must still be alive and hidden, with the tray icon shown.
            LaunchedForm.Pump(200);
            Assert.False(launched.Form.IsDisposed);
            Assert.False(launched.Form.Visible);
            Assert.True(launched.Get<NotifyIcon>("tray").Visible);
        }
        using (var launched = new LaunchedForm("{\"CloseToTray\":true}", startHidden: true))
        {
            Assert.False(launched.Form.Visible);
            Assert.True(launched.Get<NotifyIcon>("tray").Visible);
        }
    }
}
