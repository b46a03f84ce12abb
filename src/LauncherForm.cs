/*
 * Runs a launcher window that holds two WebView2 views: a catalog UI served from the app's own
 * folder through a virtual host, and a game view that loads catalog entries by URL. The catalog
 * sends JSON web messages, which OnUiMessage turns into form actions, and the form replies by
 * posting a full state snapshot through PushState. OpenGame sets activeGame and sessionStart,
 * creates a fresh gameReady and starts navigation; OnGameNavigationCompleted completes gameReady
 * for the navigation id held in pendingNav, and the splash and screenshot tour both wait on it.
 * EscapeGame reports played minutes, sends the game view to an idle address and returns to the
 * catalog. Fullscreen, close-to-tray and a screenshot tour, which runs when a log directory is
 * given, all share the form's flags.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json;
using App.Strings;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Launcher;

/// <summary>
/// The launcher window: a WebView2 hosting the splash/catalog UI and one hosting the
/// web games themselves. Switching to a game is visibility-only - the catalog WebView2
/// keeps running underneath, which is what preserves all page state. Games are sandboxed:
/// external links open in the default browser, downloads are cancelled and no permission
/// prompts (notifications, geolocation...) ever reach the user.
/// </summary>
internal sealed class LauncherForm : Form
{
    private const string UiHost = "launcher.local";

    // Colors baked into the native bars so there is no flash before (or while) the
    // bundled UI renders.
    private static readonly Color AppBack = Color.FromArgb(0x06, 0x08, 0x0d);
    private static readonly Color BarBack = Color.FromArgb(0x0b, 0x0f, 0x16);
    /// <summary>
    /// Hover background for every button built by MakeBarButton.
    /// </summary>
    private static readonly Color RowHover = Color.FromArgb(0x18, 0x1f, 0x2b);
    private static readonly Color Accent = Color.FromArgb(0x39, 0xff, 0x7a);

    /// <summary>Settings keys the bundled UI may change through the bridge.</summary>
    private static readonly string[] SettingsKeys =
        [StringTable.GetString44(), StringTable.GetString45(), StringTable.GetString46(), StringTable.GetString48(), StringTable.GetString47()];

    /// <summary>
    /// The catalog view is the one shown at start; showing a game or the catalog only swaps the
    /// Visible flags of this view and the game view.
    /// </summary>
    private readonly WebView2 ui = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = AppBack };
    /// <summary>
    /// Stays hidden until ShowGame makes it visible; ShowCatalog hides it again without stopping
    /// the page.
    /// </summary>
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black, Visible = false };
    /// <summary>
    /// Visible only while the game view is shown and the window is not fullscreen; SetFullscreen
    /// and ShowGame both keep to that rule.
    /// </summary>
    private readonly Panel gameBar = new() { Dock = DockStyle.Top, Height = 44, BackColor = BarBack, Visible = false };
    private readonly Label gameName = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(0xde, 0xf0, 0xe4) };
    /// <summary>
    /// Floats over everything, centered near the top, and is positioned by hand in ShowEscHint
    /// because it is not docked.
    /// </summary>
    private readonly Label escHint = new() { Text = StringTable.GetString19(), AutoSize = false, Size = new Size(300, 40), Visible = false, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(0x14, 0x1a, 0x24), ForeColor = Color.White };
    /// <summary>
    /// Each tick stops the timer and hides escHint, so every hint stays up for 3000 ms counted from
    /// its latest ShowEscHint.
    /// </summary>
    private readonly System.Windows.Forms.Timer escTimer = new() { Interval = 3000 };
    private readonly Button exitButton = MakeBarButton(StringTable.GetString20(), DockStyle.Right);
    /// <summary>
    /// Painted by OnSplashPaint in one of two modes: loading art with a caption, or a load error
    /// page.
    /// </summary>
    private readonly Panel splash = new BufferedPanel();
    /// <summary>
    /// splashImage and splashText drive the loading mode; the three error fields below drive the
    /// error mode.
    /// </summary>
    private Image? splashImage;
    private string? splashText;
    private Image? errorIcon;
    /// <summary>
    /// A non-null errorTitle selects the error mode and keeps the splash up, both in
    /// HideLoadingAsync and in ShowGame.
    /// </summary>
    private string? errorTitle;
    private string? errorText;
    private readonly NotifyIcon tray;
    private readonly string? logDirectory;
    private readonly bool hideOnStart;
    private readonly UserSettings settings;
    /// <summary>
    /// Null whenever no game is loaded; it decides the exit button text, whether minutes are
    /// reported and whether closing asks for confirmation.
    /// </summary>
    private AppEntry? activeGame;
    /// <summary>
    /// UTC time the current game was opened, used by ReportActiveTimeAsync to count minutes.
    /// </summary>
    private DateTime sessionStart;
    /// <summary>
    /// NavigationId of the latest accepted same-origin navigation; completions with any other id
    /// are ignored by OnGameNavigationCompleted.
    /// </summary>
    private ulong pendingNav;
    /// <summary>
    /// Set only by the screenshot tour; when non-null it is reported as ready and also replaces the
    /// update status in PushState.
    /// </summary>
    private string? readyVersion;
    /// <summary>
    /// Replaced on every OpenGame, so comparing its Task by reference tells whether a newer game
    /// has been opened since.
    /// </summary>
    private TaskCompletionSource<bool>? gameReady;
    /// <summary>
    /// Window state to return to when fullscreen ends, since SetFullscreen forces the state to
    /// Maximized.
    /// </summary>
    private FormWindowState windowStateBeforeFullscreen = FormWindowState.Normal;
    /// <summary>
    /// fullscreen is the window's actual borderless state; appFullscreen is true when the launcher
    /// asked for it (F11 or the fullscreen-games setting) rather than the page.
    /// </summary>
    private bool fullscreen;
    private bool appFullscreen;
    /// <summary>
    /// Set before any close that must really exit, so OnFormClosing does not turn it into hiding to
    /// the tray.
    /// </summary>
    private bool exitRequested;
    /// <summary>
    /// One-shot message: it is set, sent in a single PushState, then cleared.
    /// </summary>
    private string? notice;

    /// <summary>
    /// Prefix that UI navigations and bridge message sources must start with to be accepted.
    /// </summary>
    private static string UiRoot => StringTable.GetString18();

    /// <summary>Mono's Windows Forms has no Control.DeviceDpi; there the layout falls back to 96 DPI.</summary>
    private new int DeviceDpi
    {
        get
        {
            try
            {
                return FormDeviceDpi();
            }
            catch (MissingMethodException)
            {
                return 96;
            }
        }
    }

    /// <summary>
    /// Reading base.DeviceDpi in its own non-inlined method means a runtime lacking that member
    /// throws MissingMethodException when this method is compiled on first call, which the
    /// DeviceDpi getter can catch instead of failing itself.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private int FormDeviceDpi() => base.DeviceDpi;

    /// <summary>
    /// Loads settings, builds and wires the controls, and leaves WebView2 start-up to the Load
    /// event, once the window exists.
    /// </summary>
    public LauncherForm(string? logDirectory, bool startHidden)
    {
        settings = UserSettings.Load();
        this.logDirectory = logDirectory;
        hideOnStart = startHidden;

        Text = StringTable.GetString21();
        ClientSize = new Size(1280, 760);
        MinimumSize = new Size(900, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = AppBack;
        Font = new Font(StringTable.GetString22(), 10f);
        Icon = LoadIcon();

        // A hidden start only minimizes here; the Shown handler then moves the window to the tray,
        // but only when CloseToTray is on.
        if (startHidden)
        {
            WindowState = FormWindowState.Minimized;
        }

        // The logo is rendered at the monitor's own DPI so it doesn't stretch on scaled
        // (QHD / 4K) displays.
        var logo = new PictureBox { Dock = DockStyle.Left, Width = 48, SizeMode = PictureBoxSizeMode.CenterImage, Image = LoadLogo(StringTable.GetString23(), size: 24) };

        var settingsButton = MakeBarButton(StringTable.GetString24(), DockStyle.Left);
        settingsButton.Click += (_, _) => ShowCatalog();

        // Unlike the settings button, which only shows the catalog, this one tears the game down.
        exitButton.Click += (_, _) => EscapeGame();

        gameBar.Controls.Add(gameName);
        gameBar.Controls.Add(settingsButton);
        gameBar.Controls.Add(logo);
        gameBar.Controls.Add(exitButton);

        splash.Dock = DockStyle.Fill;
        splash.Visible = false;

        // WinForms docks in reverse z-order, so the last-added gameBar docks first and takes the
        // top strip, and the Fill views share the area below it; escHint is not docked.
        Controls.Add(splash);
        Controls.Add(web);
        Controls.Add(ui);
        Controls.Add(gameBar);
        Controls.Add(escHint);

        splash.Paint += OnSplashPaint;
        // The splash drawing depends on the client size, so a resize must repaint it all.
        splash.Resize += (_, _) => splash.Invalidate();
        escTimer.Tick += (_, _) =>
        {
            escTimer.Stop();
            escHint.Visible = false;
        };
        // Draws a one-pixel accent line at alpha 70 along the bottom edge of the bar.
        gameBar.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(70, Accent));
            e.Graphics.DrawLine(pen, 0, gameBar.Height - 1, gameBar.Width, gameBar.Height - 1);
        };

        // A new NotifyIcon is not shown; HideToTray makes it visible and ShowFromTray hides it
        // again.
        tray = new NotifyIcon { Text = StringTable.GetString21(), Icon = Icon };
        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add(StringTable.GetString25(), null, (_, _) => ShowFromTray());
        // The exit item sets exitRequested first, so OnFormClosing lets the close go through
        // instead of hiding to the tray.
        tray.ContextMenuStrip.Items.Add(StringTable.GetString26(), null, (_, _) =>
        {
            exitRequested = true;
            Close();
        });
        tray.DoubleClick += (_, _) => ShowFromTray();

        // F11 is caught only on the game view; ToggleFullscreen also ignores it when the game view
        // is hidden.
        web.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F11)
            {
                e.Handled = true;
                ToggleFullscreen();
            }
        };

        // WebView2 setup is asynchronous, so it starts after the handle exists; failures other
        // than a missing runtime escape this async lambda.
        Load += async (_, _) => await EnsureWebViewsAsync();
        Shown += (_, _) => { if (hideOnStart && settings.CloseToTray) HideToTray(); };
        FormClosing += OnFormClosing;
        // On close the tray icon is removed, the current game's minutes are sent with at most a
        // 2-second wait, and updates are applied only outside the screenshot run.
        FormClosed += (_, _) =>
        {
            tray.Dispose();
            if (activeGame != null)
            {
                ReportActiveTimeAsync().Wait(TimeSpan.FromSeconds(2));
            }
            // A run with logDirectory set is the screenshot run; it never applies updates on exit.
            if (logDirectory == null)
            {
                UpdateService.ApplyUpdatesOnExit();
            }
        };
    }

    // -------------------------------------------------------- window chrome

    /// <summary>The app icon, from the embedded resource.</summary>
    private static Icon LoadIcon()
    {
        // Falls back to the system application icon when the embedded resource is missing.
        using var stream = typeof(LauncherForm).Assembly.GetManifestResourceStream(StringTable.GetString27());
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    /// <summary>Loads a UI logo from the bundled UI folder, rendered for this monitor.</summary>
    private Image? LoadLogo(string file, int size)
    {
        try
        {
            // The file is read fully into memory first, so no file handle stays open while the
            // image decodes from the stream.
            using var src = Image.FromStream(new MemoryStream(File.ReadAllBytes(
                Path.Combine(AppContext.BaseDirectory, StringTable.GetString5(), file))));
            // Worked example: 24 logical pixels at 144 DPI gives 24 * 144 / 96 = 36 pixels.
            size = size * DeviceDpi / 96;
            var bitmap = new Bitmap(size, size);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(src, 0, 0, size, size);
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared look for the game bar buttons: 130 px wide, flat, borderless, with RowHover on
    /// mouse-over.
    /// </summary>
    private static Button MakeBarButton(string text, DockStyle dock) => new()
    {
        Text = text,
        Dock = dock,
        Width = 130,
        FlatStyle = FlatStyle.Flat,
        ForeColor = Color.FromArgb(0xde, 0xf0, 0xe4),
        BackColor = BarBack,
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0, MouseOverBackColor = RowHover },
    };

    // ---------------------------------------------------------- lifecycle

    private async Task EnsureWebViewsAsync()
    {
        // One environment is created and reused for both views.
        CoreWebView2Environment env;
        try
        {
            env = await AppEnvironment.GetWebViewEnvironment();
            await ui.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(StringTable.GetString137(), StringTable.GetString21(),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            exitRequested = true;
            Close();
            return;
        }

        var core = ui.CoreWebView2;
        LockDown(core);
        // Serves the bundled UI folder under a virtual host name, with DenyCors limiting
        // cross-origin access to those files.
        core.SetVirtualHostNameToFolderMapping(StringTable.GetString138(),
            Path.Combine(AppContext.BaseDirectory, StringTable.GetString5()), CoreWebView2HostResourceAccessKind.DenyCors);
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.WebMessageReceived += OnUiMessage;
        // Pop-ups from the catalog never open a WebView window; their address goes to the default
        // browser.
        core.NewWindowRequested += static (_, e) =>
        {
            e.Handled = true;
            AppEnvironment.OpenInBrowser(e.Uri);
        };
        // Any top-level navigation outside UiRoot is cancelled and handed to the browser, so the
        // catalog view only ever shows the bundled UI.
        core.NavigationStarting += static (_, e) =>
        {
            if (!e.Uri.StartsWith(UiRoot, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                AppEnvironment.OpenInBrowser(e.Uri);
            }
        };

        await web.EnsureCoreWebView2Async(env);
        var gameCore = web.CoreWebView2;
        LockDown(gameCore);
        gameCore.Settings.IsWebMessageEnabled = false;  // games get no launcher bridge
        gameCore.Settings.AreHostObjectsAllowed = false;
        // The filters are registered once, with the whole catalog as loaded at start-up.
        LauncherAuth.RegisterResourceFilters(gameCore, AppCatalog.LoadAll());
        gameCore.NavigationStarting += OnGameNavigationStarting;
        // Game pop-ups are always suppressed; only user-initiated ones reach the browser, others
        // are dropped silently.
        gameCore.NewWindowRequested += static (_, e) =>
        {
            e.Handled = true;
            if (e.IsUserInitiated)
            {
                AppEnvironment.OpenInBrowser(e.Uri);
            }
        };
        gameCore.NavigationCompleted += OnGameNavigationCompleted;
        // Page title changes are ignored: the window caption is reset to the game name plus the
        // fixed suffix.
        gameCore.DocumentTitleChanged += (_, _) =>
        {
            if (activeGame != null)
            {
                Text = activeGame.Name + StringTable.GetString66();
            }
        };
        // The window stays fullscreen while either the page shows a fullscreen element or the
        // launcher asked for fullscreen.
        gameCore.ContainsFullScreenElementChanged += (_, _) =>
            SetFullscreen(gameCore.ContainsFullScreenElement || appFullscreen);

        // In a screenshot run the tour starts after the first UI navigation completes; the started
        // flag keeps later navigations from starting it again.
        if (logDirectory != null)
        {
            var started = false;
            core.NavigationCompleted += async (_, _) =>
            {
                if (started)
                {
                    return;
                }
                started = true;
                await RunScreenshotTourAsync();
            };
        }

        ui.Source = new Uri(UiRoot + StringTable.GetString139());
        // Stats are on only when the user shares them and, in a screenshot run, only in
        // StatsReporter's local test mode.
        StatsReporter.Enabled = settings.ShareStats && (logDirectory == null || StatsReporter.LocalTest);
        StatsReporter.Report(StringTable.GetString140(), StringTable.GetString100(), 0);

        // The automatic update check is skipped in screenshot runs.
        if (logDirectory == null && settings.AutoUpdate)
        {
            await CheckForUpdatesAsync();
        }
    }

    /// <summary>Turns off everything a game page could use to leave its sandbox.</summary>
    private static void LockDown(CoreWebView2 core)
    {
        // Applied to both views, so the catalog is locked down as well as the game.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.DownloadStarting += static (_, e) => e.Cancel = true;
        core.PermissionRequested += static (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.LaunchingExternalUriScheme += static (_, e) => e.Cancel = true;
        // Subframe navigations are filtered by scheme in AllowOnlyKnownSchemes.
        core.FrameNavigationStarting += AllowOnlyKnownSchemes;
    }

    /// <summary>
    /// A URI that cannot be parsed gets the fallback value from GetString100 as its scheme and is
    /// then checked like any other; a frame navigation with a scheme outside the five listed is
    /// cancelled.
    /// </summary>
    private static void AllowOnlyKnownSchemes(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var scheme = Uri.TryCreate(e.Uri, UriKind.Absolute, out var parsed) ? parsed.Scheme : StringTable.GetString100();
        if (scheme != StringTable.GetString101() && scheme != StringTable.GetString102()
            && scheme != StringTable.GetString103() && scheme != StringTable.GetString104()
            && scheme != StringTable.GetString105())
        {
            e.Cancel = true;
        }
    }

    private void OnGameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Navigation to the idle address used by EscapeGame is always allowed and is not recorded
        // in pendingNav.
        if (e.Uri == StringTable.GetString68())
        {
            return;
        }
        // Same-origin navigations of the active game proceed, and the newest id replaces
        // pendingNav so only its completion counts.
        if (activeGame != null && AppCatalog.IsSameOrigin(e.Uri, activeGame.Url))
        {
            pendingNav = e.NavigationId;
            return;
        }
        // Every other address is blocked; only user-initiated ones open in the browser, so
        // scripted redirects go nowhere.
        e.Cancel = true;
        if (e.IsUserInitiated)
        {
            AppEnvironment.OpenInBrowser(e.Uri);
        }
    }

    private void OnGameNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Completions of older or unrecorded navigations, such as the idle address, are ignored
        // here.
        if (e.NavigationId != pendingNav)
        {
            return;
        }
        // TrySetResult ignores a second completion, for example after an in-game same-origin
        // navigation.
        gameReady?.TrySetResult(e.IsSuccess);
        // A cancelled navigation, such as one replaced by a newer one, completes gameReady but
        // does not show the error page.
        if (!e.IsSuccess && activeGame != null && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            ShowLoadError(activeGame);
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        // State is pushed once right after the check starts and once after it ends, so the UI sees
        // the status before and after.
        var check = UpdateService.CheckForUpdates();
        PushState();
        await check;
        PushState();
    }

    private void ApplyUpdate()
    {
        // With nothing downloaded this is a no-op; with a game running the user must confirm
        // before restarting.
        if (UpdateService.ReadyVersion == null)
        {
            return;
        }
        if (activeGame != null && MessageBox.Show(StringTable.GetString28() + activeGame.Name + StringTable.GetString29(),
                StringTable.GetString21(), MessageBoxButtons.OKCancel) != DialogResult.OK)
        {
            return;
        }
        UpdateService.ApplyUpdatesAndRestart();
    }

    // ------------------------------------------------------ bridge -> host

    /// <summary>Every command comes from the bundled UI; messages from any other root are ignored.</summary>
    private void OnUiMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages whose source lies outside UiRoot are dropped before parsing.
        if (!e.Source.StartsWith(UiRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string? action;
        string? id;
        string? key;
        bool? enabled;
        try
        {
            // Malformed JSON or a non-object root ends handling silently.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            var root = doc.RootElement;
            action = Str(root, StringTable.GetString30());
            id = Str(root, StringTable.GetString31());
            key = Str(root, StringTable.GetString32());
            // enabled is set only for a literal JSON true or false; strings, numbers or a missing
            // property leave it null.
            enabled = root.TryGetProperty(StringTable.GetString33(), out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean() : null;
        }
        catch (JsonException)
        {
            return;
        }

        // Actions are matched in order against fixed strings; unknown actions, and actions missing
        // a needed id, do nothing.
        if (action == StringTable.GetString34())
        {
            if (id != null)
            {
                OpenGame(id);
            }
        }
        else if (action == StringTable.GetString35())
        {
            EscapeGame();
        }
        else if (action == StringTable.GetString36())
        {
            if (id != null)
            {
                LaunchEntry(id);
            }
        }
        else if (action == StringTable.GetString37())
        {
            PushState();
        }
        else if (action == StringTable.GetString38())
        {
            if (id != null)
            {
                SelectGame(id);
            }
        }
        else if (action == StringTable.GetString39())
        {
            ApplyUpdate();
        }
        else if (action == StringTable.GetString40())
        {
            // Update checks and data clearing run without being awaited, so the message handler
            // returns at once.
            _ = CheckForUpdatesAsync();
        }
        else if (action == StringTable.GetString41())
        {
            _ = ClearDataAsync();
        }
        else if (action == StringTable.GetString42())
        {
            // Only keys listed in SettingsKeys with a real boolean reach SetSetting.
            if (key != null && enabled != null && SettingsKeys.Contains(key))
            {
                SetSetting(key, enabled.Value);
            }
        }
    }

    private static string? Str(JsonElement element, string name)
    {
        // A missing property or a non-string value gives null.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    private void SelectGame(string id)
    {
        // Unknown ids are ignored; every known selection is reported, but settings are saved only
        // when the last game changes.
        if (AppCatalog.FindById(id) == null)
        {
            return;
        }
        StatsReporter.Report(StringTable.GetString43(), id, 0);
        if (settings.LastGame == id)
        {
            return;
        }
        settings.LastGame = id;
        settings.Save();
    }

    private void SetSetting(string key, bool value)
    {
        // A key matching no branch changes nothing, yet settings are still saved and state is
        // pushed.
        if (key == StringTable.GetString44())
        {
            settings.CloseToTray = value;
        }
        else if (key == StringTable.GetString45())
        {
            settings.AutoUpdate = value;
        }
        else if (key == StringTable.GetString46())
        {
            settings.FullscreenGames = value;
        }
        else if (key == StringTable.GetString47())
        {
            // Turning stats sharing off also disables the reporter at once and deletes its stored
            // id.
            StatsReporter.Enabled = settings.ShareStats = value;
            if (!value)
            {
                StatsReporter.DeleteId();
            }
        }
        else if (key == StringTable.GetString48())
        {
            // Startup registration can fail; the message is shown and the pushed state then
            // reflects StartupRegistration.Enabled as it really is.
            try
            {
                StartupRegistration.SetEnabled(value);
            }
            catch (Exception)
            {
                MessageBox.Show(StringTable.GetString49(), StringTable.GetString21());
            }
        }
        settings.Save();
        PushState();
    }

    private async Task ClearDataAsync()
    {
        var prompt = (activeGame != null
            ? StringTable.GetString107() + activeGame.Name + StringTable.GetString108()
            : StringTable.GetString106()) + StringTable.GetString109();
        // The second button, Cancel, is the default, so pressing Enter does not clear data.
        if (MessageBox.Show(prompt, StringTable.GetString21(), MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            return;
        }
        // The game is torn down before clearing so its page is not loaded while the data is
        // removed.
        EscapeGame();
        try
        {
            await web.CoreWebView2.Profile.ClearBrowsingDataAsync();
            notice = StringTable.GetString110();
        }
        catch (Exception)
        {
            notice = StringTable.GetString111();
        }
        // The notice goes out in exactly this one push and is then cleared.
        PushState();
        notice = null;
    }

    private void PushState()
    {
        // Before the catalog view's core exists this is a no-op because of the null-conditional
        // call.
        ui.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            active = activeGame?.Id,
            version = UpdateService.CurrentVersion,
            installed = UpdateService.IsInstalled,
            ready = UpdateService.ReadyVersion ?? readyVersion,
            status = readyVersion != null ? StringTable.GetString37() : UpdateService.Status,
            notice,
            settings = new
            {
                closeToTray = settings.CloseToTray,
                autoUpdate = settings.AutoUpdate,
                fullscreenGames = settings.FullscreenGames,
                startup = StartupRegistration.Enabled,
                startupAvailable = StartupRegistration.Available,
                shareStats = settings.ShareStats,
                lastGame = settings.LastGame,
            },
        }));
    }

    private void PostToUi(string type, string? value)
    {
        // The value is sent under both id and value.
        ui.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type, id = value, value }));
    }

    // ---------------------------------------------------------- navigation

    private void OpenGame(string id)
    {
        // Reopening the current game only brings its view back, without reloading it.
        if (activeGame?.Id == id)
        {
            ShowGame();
            return;
        }
        var game = AppCatalog.FindById(id);
        if (game == null)
        {
            return;
        }
        // Entries of the GetString36 type go to LaunchEntry, the GetString50 type is ignored, and
        // any type other than GetString15 gets a message.
        if (game.Type == StringTable.GetString36())
        {
            LaunchEntry(id);
            return;
        }
        if (game.Type == StringTable.GetString50())
        {
            return;
        }
        if (game.Type != StringTable.GetString15())
        {
            MessageBox.Show(game.Name + StringTable.GetString51(), StringTable.GetString21());
            return;
        }

        // Only URLs that AppCatalog.IsHttpsUrl accepts are loaded in the game view.
        if (!AppCatalog.IsHttpsUrl(game.Url))
        {
            MessageBox.Show(game.Name + StringTable.GetString52(), StringTable.GetString21());
            return;
        }

        // Replacing a running game needs confirmation; Cancel keeps the current one.
        if (activeGame != null)
        {
            var confirm = MessageBox.Show(
                $"{StringTable.GetString53()}{activeGame.Name}{StringTable.GetString54()}{game.Name}{StringTable.GetString55()}",
                StringTable.GetString21(), MessageBoxButtons.OKCancel);
            if (confirm != DialogResult.OK)
            {
                return;
            }
        }

        // Minutes are reported before activeGame and sessionStart change, because
        // ReportActiveTimeAsync reads both.
        MarkActiveTime();
        activeGame = game;
        sessionStart = DateTime.UtcNow;
        StatsReporter.Report(StringTable.GetString34(), game.Id, 0);
        // gameReady must exist before ShowLoading, which passes its Task to HideLoadingAsync.
        gameReady = new TaskCompletionSource<bool>();
        ShowLoading(game);
        web.CoreWebView2.Navigate(game.Url);
        ShowGame();
        PushState();
        // The screenshot run, which has logDirectory set, never switches to fullscreen. Apps never
        // open fullscreen either.
        if (settings.FullscreenGames && !game.IsApp && !fullscreen && logDirectory == null)
        {
            appFullscreen = true;
            SetFullscreen(true);
            ShowEscHint();
        }
    }

    /// <summary>Opens a store entry in the Steam client when it is installed, else its
    /// store page in the browser.</summary>
    private void LaunchEntry(string id)
    {
        // Returns quietly unless the id is a known entry of the GetString36 type that passes
        // AppCatalog.IsTrustedStoreEntry.
        var entry = AppCatalog.FindById(id);
        if (entry == null || entry.Type != StringTable.GetString36() || !AppCatalog.IsTrustedStoreEntry(entry))
        {
            return;
        }
        StatsReporter.Report(StringTable.GetString36(), id, 0);

        if (IsSteamInstalled())
        {
            var appId = entry.SteamAppId;
            // The app id must be 1 to 11 ASCII digits before it is appended to the GetString56
            // prefix and started through the shell.
            if (appId is { Length: > 0 and < 12 } && appId.All(char.IsAsciiDigit))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(StringTable.GetString56() + appId) { UseShellExecute = true });
                    return;
                }
                catch (Exception)
                {
                    // Fall back to the store page.
                }
            }
        }
        // Reached when the client is not found, the id is not valid, or starting the process
        // throws.
        AppEnvironment.OpenInBrowser(entry.StoreUrl);
    }

    private static bool IsSteamInstalled()
    {
        // The client counts as installed only when the registry value under the current user names
        // a file that exists.
        using var key = Registry.CurrentUser.OpenSubKey(StringTable.GetString57());
        var path = key?.GetValue(StringTable.GetString58()) as string;
        return path != null && File.Exists(path);
    }

    // ---------------------------------------------------------- splash

    private void ShowLoadError(AppEntry entry)
    {
        // The error page replaces any loading art; the entry's icon is loaded if it resolves to a
        // local file, and any failure leaves no icon.
        StatsReporter.Report(StringTable.GetString59(), entry.Id, 0);
        splashImage?.Dispose();
        splashImage = null;
        var iconPath = AppCatalog.ResolveLocalFile(entry.Icon);
        try
        {
            errorIcon = iconPath != null ? Image.FromStream(new MemoryStream(File.ReadAllBytes(iconPath))) : null;
        }
        catch (Exception)
        {
            errorIcon = null;
        }
        errorTitle = entry.Name + StringTable.GetString60();
        errorText = StringTable.GetString61();
        splash.Visible = true;
        splash.BringToFront();
        splash.Invalidate();
    }

    private void ClearLoadError()
    {
        errorIcon?.Dispose();
        errorIcon = null;
        errorTitle = null;
    }

    /// <summary>Shows a game's own art over a splash window while it starts up.</summary>
    private void ShowLoading(AppEntry entry)
    {
        // Clears any old error and hides the splash; an entry with no local loading art, or art
        // that fails to load, gets no splash at all.
        ClearLoadError();
        splashImage?.Dispose();
        splashImage = null;
        splash.Visible = false;
        var path = AppCatalog.ResolveLocalFile(entry.Loading);
        if (path == null)
        {
            return;
        }
        try
        {
            splashImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
        }
        catch (Exception)
        {
            return;
        }
        splashText = StringTable.GetString62() + entry.Name + StringTable.GetString63();
        splash.Visible = true;
        splash.BringToFront();
        splash.Invalidate();
        // gameReady is non-null here because OpenGame sets it just before calling ShowLoading.
        _ = HideLoadingAsync(gameReady!.Task);
    }

    private async Task HideLoadingAsync(Task<bool> navigation)
    {
        // Waits for the navigation or 30 s, whichever comes first, then 1.5 s more; a load
        // finishing at 2 s hides the splash at 3.5 s, and a load that never finishes at 31.5 s.
        await Task.WhenAny(navigation, Task.Delay(30000));
        await Task.Delay(1500);
        // The splash is hidden only when no other game was opened in the meantime, because that
        // would have replaced gameReady. It also stays up when a load error is being shown, which
        // sets errorTitle.
        if (ReferenceEquals(gameReady?.Task, navigation) && errorTitle == null)
        {
            splash.Visible = false;
        }
    }

    private void OnSplashPaint(object? sender, PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(AppBack);
        if (errorTitle != null)
        {
            PaintLoadError(graphics);
            return;
        }
        if (splashImage == null)
        {
            return;
        }
        var rect = splash.ClientRectangle;
        // Cover scaling fills the panel and crops the overflow: a 1920x1080 image in a 1280x760
        // panel takes max(0.667, 0.704) = 0.704, drawing 1351x760 starting at x = -35.5.
        var scale = Math.Max((float)rect.Width / splashImage.Width, (float)rect.Height / splashImage.Height);
        var width = splashImage.Width * scale;
        var height = splashImage.Height * scale;
        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        graphics.DrawImage(splashImage, (rect.Width - width) / 2f, (rect.Height - height) / 2f, width, height);
        // A 64 px band at alpha 170 along the bottom keeps the caption readable over the art.
        using var shade = new SolidBrush(Color.FromArgb(170, AppBack));
        graphics.FillRectangle(shade, 0, rect.Height - 64, rect.Width, 64);
        using var font = new Font(StringTable.GetString64(), 13f);
        TextRenderer.DrawText(graphics, splashText, font, new Rectangle(0, rect.Height - 64, rect.Width, 64),
            Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void PaintLoadError(Graphics graphics)
    {
        var rect = splash.ClientRectangle;
        // Layout is scaled from 96 DPI: at 144 DPI the scale is 1.5, giving a 144 px icon, 780 px
        // text width and a start 225 px above center.
        var scale = DeviceDpi / 96f;
        var iconSize = (int)(96f * scale);
        var textWidth = (int)(520f * scale);
        var y = rect.Height / 2 - (int)(150f * scale);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        if (errorIcon != null)
        {
            graphics.DrawImage(errorIcon, (rect.Width - iconSize) / 2, y, iconSize, iconSize);
        }
        // The icon's space is kept even when there is no icon, so the text sits in the same place.
        y += iconSize + (int)(24f * scale);
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak;
        using (var titleFont = new Font(StringTable.GetString64(), 18f))
        {
            TextRenderer.DrawText(graphics, errorTitle, titleFont,
                new Rectangle((rect.Width - textWidth) / 2, y, textWidth, (int)(40f * scale)), Color.White, flags);
        }
        y += (int)(48f * scale);
        using (var bodyFont = new Font(StringTable.GetString22(), 11f))
        {
            TextRenderer.DrawText(graphics, errorText, bodyFont,
                new Rectangle((rect.Width - textWidth) / 2, y, textWidth, (int)(80f * scale)), Color.FromArgb(169, 184, 174), flags);
        }
    }

    // ---------------------------------------------------------- views

    private void ShowGame()
    {
        // Requires activeGame to be set; callers only call this after setting or checking it.
        gameName.Text = activeGame!.Name;
        exitButton.Text = activeGame.IsApp ? StringTable.GetString65() : StringTable.GetString20();
        Text = activeGame.Name + StringTable.GetString66();
        gameBar.Visible = !fullscreen;
        web.Visible = true;
        ui.Visible = false;
        web.Focus();
        // The splash comes back over the game if an error is showing, or loading art exists and
        // the navigation has not finished yet.
        if (errorTitle != null || (splashImage != null && gameReady?.Task is { IsCompleted: false }))
        {
            splash.Visible = true;
            splash.BringToFront();
        }
    }

    /// <summary>Shows the catalog while the game, if any, keeps running underneath.</summary>
    private void ShowCatalog()
    {
        // Only the view changes; the game page keeps running, but a page fullscreen element is
        // exited by script first.
        splash.Visible = false;
        if (web.CoreWebView2?.ContainsFullScreenElement == true)
        {
            _ = web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString67());
        }
        appFullscreen = false;
        SetFullscreen(false);
        Text = StringTable.GetString21();
        gameBar.Visible = false;
        web.Visible = false;
        ui.Visible = true;
        PushState();
    }

    /// <summary>Backs out to the catalog and tears the game down.</summary>
    private void EscapeGame()
    {
        // No-op without a game; minutes are reported before activeGame is cleared, then the page
        // is unloaded by going to the idle address.
        if (activeGame == null)
        {
            return;
        }
        MarkActiveTime();
        activeGame = null;
        splash.Visible = false;
        ClearLoadError();
        web.CoreWebView2.Navigate(StringTable.GetString68());
        ShowCatalog();
    }

    private void MarkActiveTime()
    {
        _ = ReportActiveTimeAsync();
    }

    private Task ReportActiveTimeAsync()
    {
        if (activeGame == null)
        {
            return Task.CompletedTask;
        }

        // Rounded to whole minutes, so sessions under 30 seconds send nothing; 100 seconds is 1.67
        // minutes and reports 2.
        var minutes = (int)Math.Round((DateTime.UtcNow - sessionStart).TotalMinutes);
        if (minutes < 1)
        {
            return Task.CompletedTask;
        }
        return StatsReporter.ReportAsync(StringTable.GetString69(), activeGame.Id, minutes);
    }

    // ---------------------------------------------------------- fullscreen

    private void ToggleFullscreen()
    {
        // F11 does nothing while the catalog is shown.
        if (!web.Visible)
        {
            return;
        }
        // When the page holds a fullscreen element, the script exits it and clearing appFullscreen
        // lets the change event turn the window back to normal.
        if (web.CoreWebView2?.ContainsFullScreenElement == true)
        {
            appFullscreen = false;
            _ = web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString67());
            return;
        }
        // Otherwise the launcher's own fullscreen is flipped, with the hint shown on entry.
        appFullscreen = !fullscreen;
        SetFullscreen(appFullscreen);
        if (appFullscreen)
        {
            ShowEscHint();
        }
    }

    private void ShowEscHint()
    {
        // Centered horizontally, 24 px from the top of the client area.
        escHint.Location = new Point((ClientSize.Width - escHint.Width) / 2, 24);
        escHint.Visible = true;
        escHint.BringToFront();
        // Stop then Start restarts the 3-second countdown even if a hint is already showing.
        escTimer.Stop();
        escTimer.Start();
    }

    private void SetFullscreen(bool on)
    {
        // Repeated calls with the same value do nothing, so the state saved before fullscreen is
        // not overwritten.
        if (on == fullscreen)
        {
            return;
        }
        fullscreen = on;
        if (on)
        {
            windowStateBeforeFullscreen = WindowState;
            gameBar.Visible = false;
            FormBorderStyle = FormBorderStyle.None;
            // Going through Normal first makes the maximize apply again under the borderless
            // style, even if the window was already maximized.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
            return;
        }
        FormBorderStyle = FormBorderStyle.Sizable;
        WindowState = windowStateBeforeFullscreen;
        // The bar returns only when the game view is the one showing.
        gameBar.Visible = web.Visible;
        escHint.Visible = false;
    }

    // ---------------------------------------------------------- tray

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // The close goes ahead for an explicit exit, non-user closes, CloseToTray off, or a
        // screenshot run.
        if (exitRequested || e.CloseReason != CloseReason.UserClosing || !settings.CloseToTray || logDirectory != null)
        {
            return;
        }
        // Otherwise the close becomes a hide; with a game running the user must confirm, and
        // Cancel leaves the window as it is.
        e.Cancel = true;
        if (activeGame != null)
        {
            if (MessageBox.Show(StringTable.GetString53() + activeGame.Name + StringTable.GetString70(),
                    StringTable.GetString21(), MessageBoxButtons.OKCancel) != DialogResult.OK)
            {
                return;
            }
            EscapeGame();
        }
        HideToTray();
    }

    private void HideToTray()
    {
        // The tray icon stays visible only while the window is hidden.
        tray.Visible = true;
        Hide();
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
        tray.Visible = false;
    }

    // ---------------------------------------------------------- screenshots

    /// <summary>Walks through the catalog and a few games, saving a screenshot of each
    /// step into the log directory, then exits.</summary>
    private async Task RunScreenshotTourAsync()
    {
        // The log file gets the GetString136 text on success or the exception text on failure, and
        // the app exits either way.
        var logPath = Path.Combine(logDirectory!, StringTable.GetString112());
        try
        {
            Directory.CreateDirectory(logDirectory!);
            await Task.Delay(1500);
            await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString113()));
            PostToUi(StringTable.GetString114(), StringTable.GetString115());
            await Task.Delay(300);
            await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString116()));
            PostToUi(StringTable.GetString114(), StringTable.GetString117());

            // Each tab is opened in the UI and captured after 500 ms to let it render.
            string[] tabs = [StringTable.GetString118(), StringTable.GetString119(), StringTable.GetString120(), StringTable.GetString104(), StringTable.GetString103()];
            foreach (var tab in tabs)
            {
                PostToUi(StringTable.GetString121(), tab);
                await Task.Delay(500);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString122() + tab + StringTable.GetString123()));
            }

            PostToUi(StringTable.GetString124(), null);
            await Task.Delay(300);

            // The first entry flagged as an app of the GetString15 type is selected, captured,
            // opened and captured again after loading.
            var app = AppCatalog.LoadAll().FirstOrDefault(e => e.IsApp && e.Type == StringTable.GetString15());
            if (app != null)
            {
                PostToUi(StringTable.GetString38(), app.Id);
                await Task.Delay(1300);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString125()));
                OpenGame(app.Id);
                // Waits for the load or 30 s, then 4 s more before the capture.
                await Task.WhenAny(gameReady!.Task, Task.Delay(30000));
                await Task.Delay(4000);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString126()));
                EscapeGame();
            }

            var featured = AppCatalog.FindById(StringTable.GetString127());
            if (featured != null)
            {
                OpenGame(featured.Id);
                await Task.WhenAny(gameReady!.Task, Task.Delay(30000));
                await Task.Delay(1500);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString128()));
                EscapeGame();
            }

            var special = AppCatalog.LoadAll().FirstOrDefault(e => e.Type == StringTable.GetString50());
            if (special != null)
            {
                PostToUi(StringTable.GetString38(), special.Id);
                await Task.Delay(1300);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString129()));
            }

            var steam = AppCatalog.LoadAll().FirstOrDefault(e => e.Type == StringTable.GetString36());
            if (steam != null)
            {
                PostToUi(StringTable.GetString38(), steam.Id);
                await Task.Delay(1300);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString130()));
            }

            // First() throws on an empty catalog; the catch writes that to the log.
            PostToUi(StringTable.GetString38(), AppCatalog.LoadAll().First().Id);
            await Task.Delay(500);

            var webGame = AppCatalog.LoadAll().FirstOrDefault(e => e.Type == StringTable.GetString15() && !e.IsApp);
            if (webGame != null)
            {
                OpenGame(webGame.Id);
                await Task.Delay(400);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString131()));
                await Task.WhenAny(gameReady!.Task, Task.Delay(30000));
                // The web game is captured once during loading and again after up to 30 s of
                // loading plus a further 25 s.
                await Task.Delay(25000);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString132()));
                ShowCatalog();
                await Task.Delay(1000);
                await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString133()));
            }

            // A fake ready version makes PushState show the pending-update state for the last
            // capture.
            readyVersion = StringTable.GetString134();
            PushState();
            await Task.Delay(500);
            await CaptureScreenshotAsync(Path.Combine(logDirectory!, StringTable.GetString135()));
            File.WriteAllText(logPath, StringTable.GetString136());
        }
        catch (Exception ex)
        {
            File.WriteAllText(logPath, ex.ToString());
        }
        // exitRequested keeps close-to-tray from cancelling the exit.
        exitRequested = true;
        Application.Exit();
    }

    /// <summary>Saves the visible view, with the splash and the game bar drawn over it, as a PNG.</summary>
    private async Task CaptureScreenshotAsync(string path)
    {
        // Only the visible WebView's own content is captured, so the splash and the game bar are
        // drawn onto it by hand.
        var view = web.Visible ? web : ui;
        using var stream = new MemoryStream();
        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        stream.Position = 0;
        using var shot = new Bitmap(stream);
        if (splash.Visible)
        {
            using var overlayGraphics = Graphics.FromImage(shot);
            using var overlay = new Bitmap(splash.Width, splash.Height);
            splash.DrawToBitmap(overlay, new Rectangle(0, 0, splash.Width, splash.Height));
            // The splash overlay is stretched to the capture's size, which may differ from the
            // panel's pixel size.
            overlayGraphics.DrawImage(overlay, 0, 0, shot.Width, shot.Height);
        }
        var barHeight = gameBar.Visible ? gameBar.Height : 0;
        // The final image is taller by the bar height, with the bar on top and the capture below
        // it.
        using var composed = new Bitmap(shot.Width, shot.Height + barHeight);
        using (var graphics = Graphics.FromImage(composed))
        {
            if (barHeight > 0)
            {
                using var bar = new Bitmap(gameBar.Width, gameBar.Height);
                gameBar.DrawToBitmap(bar, new Rectangle(0, 0, gameBar.Width, gameBar.Height));
                graphics.DrawImage(bar, 0, 0, shot.Width, barHeight);
            }
            graphics.DrawImage(shot, 0, barHeight, shot.Width, shot.Height);
        }
        composed.Save(path, ImageFormat.Png);
    }
}
