// Stand-in for Microsoft.Web.WebView2 (the WinForms control and its Core), whose Edge WebView2 runtime,
// a renderer, does not exist on this platform. It loads no pages: a navigation raises the control's events
// on the UI thread, each line on standard input is a message from the page shown in a view that accepts
// web messages (the catalog), each message posted to a page is one line on standard output, and a preview
// is a PNG of the view's background with the document's address on it.
using System.Drawing.Imaging;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// In this stub, setting Source before EnsureCoreWebView2Async throws a
        /// NullReferenceException, because CoreWebView2 is still null. The real control starts its
        /// own initialization instead.
        /// </summary>
        public Uri Source { set => CoreWebView2.Navigate(value.AbsoluteUri); }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // In this stub, a null userDataFolder makes Directory.CreateDirectory throw, and
            // browserExecutableFolder is ignored. The real CreateAsync falls back to a default
            // data folder when none is given.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    // The events that only a page raises are raised here through Raise, by name.
#pragma warning disable CS0067
    public class CoreWebView2
    {
        private static readonly List<CoreWebView2> views = [];
        private static ulong lastNavigationId;
        private readonly WebView2 owner;
        private readonly SynchronizationContext uiThread = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        private readonly List<Regex> filters = [];
        private string document = "about:blank";

        internal CoreWebView2(WebView2 owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            Profile = new CoreWebView2Profile(environment.UserDataFolder);
            views.Add(this);
            if (views.Count == 1)
                new Thread(ReadPageMessages) { IsBackground = true }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; }
        /// <summary>
        /// This is always false here, while the real property reports whether the page has an
        /// element in fullscreen.
        /// </summary>
        public bool ContainsFullScreenElement => false;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        // No page is loaded, so the mapped folder is never read.
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
        }

        /// <summary>Filters use the control's wildcards: * for any run of characters, ? for one.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));

        public void Navigate(string uri)
        {
            ulong id = ++lastNavigationId;
            uiThread.Post(_ =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = id };
                NavigationStarting?.Invoke(this, starting);
                // A cancelled navigation ends here with no NavigationCompleted at all. The real
                // control still raises NavigationCompleted, with IsSuccess false and
                // WebErrorStatus OperationCanceled.
                if (starting.Cancel)
                    return;
                if (filters.Any(filter => filter.IsMatch(uri)))
                    WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } });
                document = uri;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { NavigationId = id, IsSuccess = true });
                DocumentTitleChanged?.Invoke(this, null);
            }, null);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        /// <summary>
        /// No script runs in this stub and every call yields the JSON text null. The real method
        /// runs the script and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var bitmap = new Bitmap(Math.Max(owner.Width, 1), Math.Max(owner.Height, 1));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(owner.DefaultBackgroundColor);
                graphics.DrawString(document, owner.Font, Brushes.Gray, 8, 8);
            }
            bitmap.Save(imageStream, ImageFormat.Png);
            return Task.CompletedTask;
        }

        /// <summary>For tests: raises an event that only a page could cause, as the page would.</summary>
        internal void Raise<T>(string eventName, T args) =>
            ((EventHandler<T>)typeof(CoreWebView2).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this))?.Invoke(this, args);

        /// <summary>The console plays the catalog page: each line read is one web message.</summary>
        private void ReadPageMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string message = line;
                uiThread.Post(_ =>
                {
                    foreach (var view in views.Where(view => view.Settings.IsWebMessageEnabled).ToList())
                        view.WebMessageReceived?.Invoke(view, new CoreWebView2WebMessageReceivedEventArgs { Source = view.document, WebMessageAsJson = message });
                }, null);
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        /// <summary>
        /// This starts as true here, whereas the real setting starts as false. Apart from
        /// IsWebMessageEnabled, which ReadPageMessages checks, none of these settings has any
        /// effect in this stub.
        /// </summary>
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public class CoreWebView2Profile(string dataFolder)
    {
        public Task ClearBrowsingDataAsync()
        {
            // This deletes every file and subfolder under the profile's data folder. The real
            // method clears browsing data through the browser and does not empty the folder
            // itself.
            foreach (string folder in Directory.GetDirectories(dataFolder))
                Directory.Delete(folder, true);
            foreach (string file in Directory.GetFiles(dataFolder))
                File.Delete(file);
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public ulong NavigationId { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public ulong NavigationId { get; internal set; }
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    public class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);

        public void SetHeader(string name, string value) => headers[name] = value;
        public string GetHeader(string name) => headers[name];
        public bool Contains(string name) => headers.ContainsKey(name);
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2HostResourceAccessKind { DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    public enum CoreWebView2WebResourceContext { All }
}
