/*
 * Drives the launcher through LaunchedForm and its static services. It checks the first posted
 * state, settings that survive a round trip or fall back to defaults, and the signed update
 * payload format. It also covers portable-build refusals for updates and autostart, and a
 * screenshot tour run as a separate mono process.
 */
using System.Diagnostics;
using System.Text;
using App.Strings;
using Microsoft.Win32;
using Xunit;

namespace Launcher.Tests;

public class StartupTests
{
    [Fact]
    public void LauncherStartsAndPostsItsFirstState()
    {
        using var launched = new LaunchedForm();

        Assert.Equal(StringTable.GetString21(), launched.Form.Text);
        // The first state the form posts reports the launcher as not installed, auto-update on and
        // the startup option unavailable.
        var state = launched.States.First();
        Assert.Equal(StringTable.GetString143(), state.GetProperty("status").GetString());
        Assert.False(state.GetProperty("installed").GetBoolean());
        Assert.True(state.GetProperty("settings").GetProperty("autoUpdate").GetBoolean());
        Assert.False(state.GetProperty("settings").GetProperty("startupAvailable").GetBoolean());
    }

    [Fact]
    public void SettingsAreReadBackAndACorruptFileGivesDefaults()
    {
        // Save writes to and Load reads from this path, so the test can corrupt it directly later.
        string path = LaunchedForm.SettingsPath;
        new UserSettings { CloseToTray = true, AutoUpdate = false, LastGame = "web-game" }.Save();
        var loaded = UserSettings.Load();
        Assert.True(loaded.CloseToTray);
        Assert.False(loaded.AutoUpdate);
        Assert.Equal("web-game", loaded.LastGame);

        // Invalid JSON makes Load return defaults, which are the opposite of each saved value, so
        // a stale read would fail these asserts.
        File.WriteAllText(path, "{ not json");
        loaded = UserSettings.Load();
        Assert.False(loaded.CloseToTray);
        Assert.True(loaded.AutoUpdate);
        Assert.Null(loaded.LastGame);
    }

    [Fact]
    public void SignedPayloadJoinsPrefixVersionAndUpperCaseHashAndAMalformedSignatureIsInvalid()
    {
        // The payload is prefix, version and hash joined by the separator, with the hash
        // upper-cased: "abc123" becomes "ABC123". A signature that is not base64 gives false
        // rather than an exception.
        string separator = StringTable.GetString11();
        Assert.Equal(StringTable.GetString73() + separator + "1.2.3" + separator + "ABC123",
            Encoding.UTF8.GetString(SignatureVerifier.BuildSignedPayload("1.2.3", "abc123")));
        Assert.False(SignatureVerifier.VerifySignature("1.2.3", "abc123", "not base64!"));
    }

    [Fact]
    public async Task APortableBuildDoesNotUpdate()
    {
        Assert.False(await UpdateService.CheckForUpdates());
        Assert.Equal(StringTable.GetString143(), UpdateService.Status);
    }

    [Fact]
    public void EnablingAutostartIsRefusedOnAPortableBuildAndDisablingRemovesTheRunValue()
    {
        // On a portable build the enable request writes nothing, so Enabled stays false.
        StartupRegistration.SetEnabled(true);
        Assert.False(StartupRegistration.Enabled);

        // Writing the value straight into the registry key simulates a leftover entry, which
        // Enabled reports, and disabling must delete it.
        using (var key = Registry.CurrentUser.CreateSubKey(StringTable.GetString77()))
            key.SetValue(StringTable.GetString73(), "stale");
        Assert.True(StartupRegistration.Enabled);
        StartupRegistration.SetEnabled(false);
        Assert.False(StartupRegistration.Enabled);
    }

    [Fact]
    public void TheScreenshotTourRunsToItsEndFromTheCommandLine()
    {
        string folder = Path.Combine(LaunchedForm.DataHome, "tour");
        string program = Path.Combine(AppContext.BaseDirectory, "Launcher.exe");
        // Standard input is closed and standard output is drained to the end, so the child can
        // neither wait for input nor block on a full output pipe.
        using var tour = Process.Start(new ProcessStartInfo("mono", $"\"{program}\" {StringTable.GetString71()} \"{folder}\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        });
        tour.StandardInput.Close();
        tour.StandardOutput.ReadToEnd();
        // The tour gets up to two minutes to finish.
        Assert.True(tour.WaitForExit(120000));
        // The tour writes a marker file with the expected text. Every other file in the folder
        // counts as a screenshot, and there must be 15, each loading as an image.
        Assert.Equal(StringTable.GetString136(), File.ReadAllText(Path.Combine(folder, StringTable.GetString112())));
        var shots = Directory.GetFiles(folder).Where(file => Path.GetFileName(file) != StringTable.GetString112()).ToList();
        Assert.Equal(15, shots.Count);
        Assert.All(shots, shot => { using var image = Image.FromFile(shot); });
    }
}
