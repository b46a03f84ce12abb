/*
 * Builds the launcher window for tests. XDG_DATA_HOME is pointed at a temporary folder unique to
 * the run, and standard output is captured so the JSON lines the form posts can be parsed back as
 * states. Helpers send page messages, pump the WinForms loop, answer message boxes and swap the
 * catalog file. Each instance deletes the data home before building its form, so every test starts
 * empty. Console output, the synchronization context and the catalog file are shared by the whole
 * process, which is why the assembly turns off test parallelisation.
 */
using System.Reflection;
using System.Text.Json;
using App.Strings;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// The launcher window as Program starts it, with the catalog page played through the WebView2
/// stand-in: messages go in as web messages, and what the form posts back is read from standard output.
/// </summary>
internal sealed class LaunchedForm : IDisposable
{
    /// <summary>
    /// The GUID in format N is 32 hex digits, so the data home of each run is a new folder.
    /// </summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter posted = new();
    private readonly TextWriter consoleOut = Console.Out;

    /// <summary>
    /// A static constructor runs before the first instance is built, so the variable is already set
    /// when any form is created.
    /// </summary>
    static LaunchedForm() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    public LaunchedForm(string settingsJson = null, bool startHidden = false)
    {
        if (Directory.Exists(DataHome))
            Directory.Delete(DataHome, true);
        if (settingsJson != null)
        {
            // The folder is created first because File.WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(AppEnvironment.BaseDir);
            File.WriteAllText(SettingsPath, settingsJson);
        }
        // Output is redirected before the form exists, so every line the form posts during startup
        // is captured.
        Console.SetOut(posted);
        // Installing a WinForms context before the form is built means the CoreWebView2 objects
        // created for it post their navigation work here. That work runs when PumpUntil calls
        // Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form = new LauncherForm(null, startHidden);
        Form.Show();
        // The constructor returns only after at least two state messages have been posted, or it
        // fails after the 10-second timeout.
        PumpUntil(() => States.Count >= 2);
    }

    public static string SettingsPath => Path.Combine(AppEnvironment.BaseDir, StringTable.GetString75());

    public LauncherForm Form { get; }
    public CoreWebView2 Ui => Get<WebView2>("ui").CoreWebView2;
    public CoreWebView2 Web => Get<WebView2>("web").CoreWebView2;

    /// <summary>
    /// The whole captured output is parsed again on every read. Only objects with a settings
    /// property count as states, so other posted messages never change the count.
    /// </summary>
    public List<JsonElement> States =>
        posted.ToString().Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement)
            .Where(message => message.TryGetProperty("settings", out _)).ToList();

    public JsonElement State => States.Last();

    /// <summary>
    /// Reads a private field of LauncherForm by name. A wrong name makes GetField return null, and
    /// the call then throws a NullReferenceException.
    /// </summary>
    public T Get<T>(string field) => (T)typeof(LauncherForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);

    /// <summary>A message from the catalog page, as key/value pairs of the page's JSON object.</summary>
    public void Send(params object[] pairs) => SendFrom(StringTable.GetString18() + StringTable.GetString139(), pairs);

    public void SendFrom(string source, params object[] pairs)
    {
        var message = new Dictionary<string, object>();
        // Pairs alternate key and value; for example, "a", 1, "b", true becomes {"a":1,"b":true}.
        // An odd count throws an IndexOutOfRangeException, and a repeated key keeps its last
        // value.
        for (int i = 0; i < pairs.Length; i += 2)
            message[(string)pairs[i]] = pairs[i + 1];
        // The event is raised straight on the catalog view. This skips standard input and the
        // IsWebMessageEnabled check, so the source address can be set freely.
        Ui.Raise("WebMessageReceived", new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = JsonSerializer.Serialize(message) });
    }

    public static void PumpUntil(Func<bool> done, int milliseconds = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done())
        {
            // A timeout fails the test through Assert instead of waiting forever. Each round
            // handles pending messages and then sleeps 10 ms.
            Assert.True(DateTime.UtcNow < until, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // The inner timeout is given a second more than the wait itself, so a plain pause is never
        // reported as a timeout.
        PumpUntil(() => DateTime.UtcNow >= until, milliseconds + 1000);
    }

    /// <summary>Answers the next message box that opens with the given button; the task ends when it has.</summary>
    public static Task AnswerMessageBox(DialogResult answer)
    {
        var answered = new TaskCompletionSource<bool>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The first visible open form that is not a LauncherForm is taken to be the box.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form is not LauncherForm && form.Visible);
            if (box == null)
                return;
            timer.Dispose();
            // Setting DialogResult on a form shown modally closes it, which returns the chosen
            // button to the code that opened it.
            box.DialogResult = answer;
            answered.SetResult(true);
        };
        timer.Start();
        return answered.Task;
    }

    /// <summary>Puts another catalog, or none for null, in place of the shipped one until disposed.</summary>
    public static IDisposable Catalog(string json)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "catalog", "catalog.json");
        string shipped = File.ReadAllText(path);
        if (json == null)
            File.Delete(path);
        else
            File.WriteAllText(path, json);
        // Restoring writes the shipped text back, which also recreates the file when null deleted
        // it.
        return new Restore(() => File.WriteAllText(path, shipped));
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    public void Dispose()
    {
        // The form is disposed before the console is restored, so anything it posts while closing
        // still goes to the captured writer.
        Form.Dispose();
        Console.SetOut(consoleOut);
    }
}
