/*
 * Checks how the form opens, leaves and refuses catalog entries, and the AppCatalog rules, against
 * the catalog file shipped next to the test binaries. That catalog must hold the entries web-game,
 * web-app and store-game among four in all. Catalog swaps the file for the length of a using
 * block. Opening an entry is one page message naming its id.
 */
using System.ComponentModel;
using System.Reflection;
using App.Strings;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Launcher.Tests;

public class CatalogTests
{
    private static void Open(LaunchedForm launched, string id) =>
        launched.Send(StringTable.GetString30(), StringTable.GetString34(), StringTable.GetString31(), id);

    [Fact]
    public void OpeningAWebGameShowsItsLoadingArtUntilItHasLoadedAndAFailedLoadShowsTheError()
    {
        using var launched = new LaunchedForm();
        var navigated = new List<string>();
        // The two handlers write to one list, so the assert at 568 proves that navigation started
        // for the game's URL and then completed, in that order.
        launched.Web.NavigationCompleted += (_, _) => navigated.Add("done");
        launched.Web.NavigationStarting += (_, e) => navigated.Add(e.Uri);
        Open(launched, "web-game");

        Assert.Equal("web-game", launched.State.GetProperty("active").GetString());
        Assert.True(launched.Get<WebView2>("web").Visible);
        Assert.False(launched.Get<WebView2>("ui").Visible);
        var splash = launched.Get<Panel>("splash");
        Assert.True(splash.Visible);
        Assert.NotNull(launched.Get<Image>("splashImage"));
        LaunchedForm.PumpUntil(() => navigated.Contains("done"));
        Assert.Equal(["https://game.example/play/", "done"], navigated);
        // The splash is still up right after the load completes, and hides only later; the wait
        // here is capped at 5 seconds.
        Assert.True(splash.Visible);
        LaunchedForm.PumpUntil(() => !splash.Visible, 5000);

        // A failed completion is faked with the id stored in pendingNav, so the form treats it as
        // its current navigation and shows the error again on the splash.
        launched.Web.Raise("NavigationCompleted", new CoreWebView2NavigationCompletedEventArgs
        {
            NavigationId = launched.Get<ulong>("pendingNav"), IsSuccess = false, WebErrorStatus = CoreWebView2WebErrorStatus.Unknown,
        });
        Assert.True(splash.Visible);
        // The error title is the entry's name followed by GetString60().
        Assert.Equal("Web Game" + StringTable.GetString60(), launched.Get<string>("errorTitle"));
        // Drawing the splash into a bitmap checks that painting the error state does not throw.
        using var screen = new Bitmap(splash.Width, splash.Height);
        splash.DrawToBitmap(screen, splash.ClientRectangle);
    }

    [Fact]
    public void TheCatalogButtonKeepsTheGameAndEscapeTearsItDown()
    {
        using var launched = new LaunchedForm();
        var navigated = new List<string>();
        launched.Web.NavigationStarting += (_, e) => navigated.Add(e.Uri);
        Open(launched, "web-game");
        LaunchedForm.PumpUntil(() => navigated.Count == 1);

        // The button is found by its text, GetString24(). Clicking it brings the catalog back
        // while the game stays active and hidden.
        launched.Get<Panel>("gameBar").Controls.OfType<Button>().Single(b => b.Text == StringTable.GetString24()).PerformClick();
        Assert.True(launched.Get<WebView2>("ui").Visible);
        Assert.False(launched.Get<WebView2>("web").Visible);
        Assert.Equal("web-game", launched.State.GetProperty("active").GetString());

        // After this message no entry is active, the game view goes to GetString68(), and the
        // catalog view stays shown.
        launched.Send(StringTable.GetString30(), StringTable.GetString35());
        Assert.Null(launched.State.GetProperty("active").GetString());
        LaunchedForm.PumpUntil(() => navigated.Count == 2);
        Assert.Equal(StringTable.GetString68(), navigated[1]);
        Assert.True(launched.Get<WebView2>("ui").Visible);
    }

    [Fact]
    public void SelectingSavesTheLastGame()
    {
        using var launched = new LaunchedForm();
        launched.Send(StringTable.GetString30(), StringTable.GetString38(), StringTable.GetString31(), "web-game");
        Assert.Equal("web-game", UserSettings.Load().LastGame);
        // An id not in the catalog must leave the saved LastGame as it was.
        launched.Send(StringTable.GetString30(), StringTable.GetString38(), StringTable.GetString31(), "no-such-game");
        Assert.Equal("web-game", UserSettings.Load().LastGame);
    }

    [Fact]
    public void EntriesThatCannotOpenOpenNothing()
    {
        // This catalog has three entries that must not open: a web entry with an http URL, an
        // entry of type GetString50() with no URL, and a store entry whose store page is not on
        // the Steam store host.
        using var catalog = LaunchedForm.Catalog($$"""
            [{"id":"plain","name":"Plain","type":"{{StringTable.GetString15()}}","url":"http://plain.example/"},
             {"id":"soon","name":"Soon","type":"{{StringTable.GetString50()}}"},
             {"id":"fake-store","name":"Fake","type":"{{StringTable.GetString36()}}","steamAppId":"1","storeUrl":"https://store.example/app/1"}]
            """);
        using var launched = new LaunchedForm();
        int count = launched.States.Count;
        // The message box is armed before any Open. Only plain is expected to show a box, and the
        // check right after Open works because a modal box holds Send until it is answered.
        var refused = LaunchedForm.AnswerMessageBox(DialogResult.OK);
        Open(launched, "plain");
        Assert.True(refused.IsCompleted);
        Open(launched, "soon");
        Open(launched, "fake-store");
        // No state was posted for any of the three, and the game view never became visible.
        Assert.Equal(count, launched.States.Count);
        Assert.False(launched.Get<WebView2>("web").Visible);
    }

    [Fact]
    public void ATrustedStoreEntryGoesToItsStorePageWithoutSteam()
    {
        using var launched = new LaunchedForm();
        // Mono cannot hand a URL to the shell (see shared/DESIGN.md); its error shows the page was opened.
        Assert.Throws<Win32Exception>(() =>
            launched.Send(StringTable.GetString30(), StringTable.GetString36(), StringTable.GetString31(), "store-game"));
    }

    [Fact]
    public void GamesOpenFullscreenWhenAskedAndF11TogglesIt()
    {
        // With FullscreenGames on, the web-app entry keeps its sizable border while web-game opens
        // borderless.
        using var launched = new LaunchedForm("{\"FullscreenGames\":true}");
        Open(launched, "web-app");
        Assert.Equal(FormBorderStyle.Sizable, launched.Form.FormBorderStyle);
        launched.Send(StringTable.GetString30(), StringTable.GetString35());

        Open(launched, "web-game");
        Assert.Equal(FormBorderStyle.None, launched.Form.FormBorderStyle);
        // OnKeyDown is protected, so F11 presses are delivered to the game view through
        // reflection. Each press toggles the border between None and Sizable.
        var pressKey = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        pressKey.Invoke(launched.Get<WebView2>("web"), [new KeyEventArgs(Keys.F11)]);
        Assert.Equal(FormBorderStyle.Sizable, launched.Form.FormBorderStyle);
        pressKey.Invoke(launched.Get<WebView2>("web"), [new KeyEventArgs(Keys.F11)]);
        Assert.Equal(FormBorderStyle.None, launched.Form.FormBorderStyle);
    }

    [Fact]
    public void CatalogRules()
    {
        using (LaunchedForm.Catalog(null))
            Assert.Empty(AppCatalog.LoadAll());
        using (LaunchedForm.Catalog("[{ corrupt"))
            Assert.Empty(AppCatalog.LoadAll());
        // Once both using blocks have restored the shipped file, all four entries load again.
        Assert.Equal(4, AppCatalog.LoadAll().Count);

        // An explicit :443 matches the https default port, and host case is ignored. A different
        // scheme, port or host each fails.
        Assert.True(AppCatalog.IsSameOrigin("https://game.example/a", "https://GAME.example:443/b"));
        Assert.False(AppCatalog.IsSameOrigin("https://game.example/", "http://game.example/"));
        Assert.False(AppCatalog.IsSameOrigin("https://game.example/", "https://game.example:8443/"));
        Assert.False(AppCatalog.IsSameOrigin("https://game.example/", "https://other.example/"));

        Assert.True(AppCatalog.IsTrustedStoreEntry(AppCatalog.FindById("store-game")));
        Assert.False(AppCatalog.IsTrustedStoreEntry(new AppEntry { StoreUrl = "http://store.steampowered.com/app/1" }));
        Assert.False(AppCatalog.IsTrustedStoreEntry(new AppEntry { StoreUrl = "https://store.example/app/1" }));

        Assert.NotNull(AppCatalog.ResolveLocalFile("art/blank.png"));
        // A full path, even one ResolveLocalFile itself returned, is rooted and therefore
        // rejected.
        Assert.Null(AppCatalog.ResolveLocalFile(AppCatalog.ResolveLocalFile("art/blank.png")));
        // The path first climbs out of the folder and then back in, and normalises to Launcher.exe
        // directly inside the catalog folder. It passes the prefix check, so null here comes from
        // the file not existing there.
        Assert.Null(AppCatalog.ResolveLocalFile("../catalog/art/blank.png/../../Launcher.exe"));
        // This file exists, but it resolves into the base directory, outside the catalog folder,
        // so the prefix check rejects it.
        Assert.Null(AppCatalog.ResolveLocalFile("../Launcher.Tests.dll"));
        Assert.Null(AppCatalog.ResolveLocalFile("art/missing.png"));
    }
}
