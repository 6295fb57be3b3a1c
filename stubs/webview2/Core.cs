// WebView2 stand-in (stubs/webview2), the Microsoft.Web.WebView2.Core assembly. A browser is a host
// that is not rebuilt here: this assembly has only the names and members that ElviDex.exe calls,
// and the build uses it in place of the WebView2 package. It loads no web content. A navigation
// raises the events the code handles, in their order (NavigationStarting, SourceChanged,
// NavigationCompleted, DocumentTitleChanged), and its content comes from one of two places:
//  - WebResourceRequested, when a filter is added: the response the handler gives is the page;
//  - a page file, named by ELVIDEX_WEBVIEW2_PAGE, for the address it gives:
//      { "address": "https://www.tiktok.com/@someone/live", "title": "Someone (@someone) is LIVE",
//        "script": { "state": "ACTIVE", "reason": "", "ownerUid": "...", "roomId": "..." },
//        "sockets": [ { "url": "wss://webcast.tiktok.com/webcast/im/?room_id=...",
//                       "frames": [ {"type":"comment","nickname":"Ann","uid":"1","text":"hi"} ],
//                       "close": false } ] }
//    "script" is what every ExecuteScriptAsync evaluates to on that page. Once Network.enable was
//    called, each socket raises Network.webSocketCreated, webSocketHandshakeResponseReceived (101),
//    one webSocketFrameReceived per frame (opcode 2; the payload is the frame's JSON in base64, the
//    plain format that stubs/central decodes) and, with "close", webSocketClosed.
// Any other address fails to load, as with no network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

#pragma warning disable 67 // events of the real API that nothing here raises

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolvable = 9, OperationCanceled = 14 }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2SourceChangedEventArgs : EventArgs { public bool IsNewDocument { get; internal set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }
    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs { public string ParameterObjectAsJson { get; internal set; } }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content; internal int StatusCode; internal string ReasonPhrase, Headers;
    }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        [DllImport("WebView2Loader.dll")]
        static extern int GetAvailableCoreWebView2BrowserVersionString(IntPtr browserExecutableFolder, out IntPtr versionInfo);

        internal readonly string UserDataFolder;
        public string BrowserVersionString { get; private set; }
        CoreWebView2Environment(string userDataFolder, string version) { UserDataFolder = userDataFolder; BrowserVersionString = version; }

        /// <summary>
        /// Empty in this stub; the real method sets the folder that WebView2Loader.dll is loaded
        /// from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>Asks the loader beside the program for the browser version, as the real one does, and makes the data folder.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            IntPtr version;
            // browserExecutableFolder is ignored here, unlike the real method, which looks for the
            // browser in that folder when one is given.
            if (GetAvailableCoreWebView2BrowserVersionString(IntPtr.Zero, out version) != 0 || version == IntPtr.Zero)
                throw new WebView2RuntimeNotFoundException("WebView2 stand-in: no browser version", null);
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder, Marshal.PtrToStringAnsi(version)));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers };
        }
    }

    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
        internal void Raise(CoreWebView2 sender, string json)
        {
            var handler = DevToolsProtocolEventReceived;
            if (handler != null) handler(sender, new CoreWebView2DevToolsProtocolEventReceivedEventArgs { ParameterObjectAsJson = json });
        }
    }

    public class CoreWebView2
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly SynchronizationContext ui;
        readonly Action<string, string> show;
        readonly List<string> filters = new List<string>();
        readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        Dictionary<string, object> page;
        bool networkEnabled;
        int navigation, sockets;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>Made by the WinForms control; show(address, text) puts what was loaded on screen.</summary>
        internal CoreWebView2(Action<string, string> show)
        {
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            this.show = show;
        }

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (!receivers.TryGetValue(eventName, out receiver)) receivers[eventName] = receiver = new CoreWebView2DevToolsProtocolEventReceiver();
            return receiver;
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            // Only Network.enable is accepted in this stub; the real method passes any DevTools
            // Protocol method on to the browser.
            if (methodName != "Network.enable") throw new NotSupportedException("WebView2 stand-in: " + methodName);
            networkEnabled = true;
            return Task.FromResult("{}");
        }

        /// <summary>
        /// Only a trailing '*' acts as a wildcard in this stub's matching; the real filter accepts
        /// '*' anywhere in the pattern.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { filters.Add(uri); }

        /// <summary>The value of the page file's "script"; a page without one evaluates to null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // The javaScript argument is never run here; the real method evaluates it in the page
            // and returns the result as JSON.
            object value = null;
            if (page != null) page.TryGetValue("script", out value);
            return Task.FromResult(Json.Serialize(value));
        }

        public void Navigate(string uri)
        {
            int current = ++navigation;
            ui.Post(_ => Load(uri, current), null);
        }

        void Load(string uri, int current)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            Raise(NavigationStarting, starting);
            if (starting.Cancel) { Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }); return; }
            Source = uri; page = null;
            Raise(SourceChanged, new CoreWebView2SourceChangedEventArgs { IsNewDocument = true });
            if (current != navigation) return;
            string title = uri, text = null;
            if (filters.Any(f => f == "*" || uri.StartsWith(f.TrimEnd('*'), StringComparison.Ordinal)))
            {
                var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                Raise(WebResourceRequested, request);
                var response = request.Response;
                if (response != null && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    text = response.Content == null ? "" : new StreamReader(response.Content, Encoding.UTF8).ReadToEnd();
                    var heading = Regex.Match(text, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    if (heading.Success) title = System.Net.WebUtility.HtmlDecode(heading.Groups[1].Value);
                    text = Regex.Replace(Regex.Replace(text, "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", "\n");
                    text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "\\s*\n\\s*", "\r\n")).Trim();
                }
                else if (response != null) text = null;
            }
            else
            {
                page = PageFor(uri);
                if (page != null)
                {
                    title = Convert.ToString(page["title"]);
                    text = "Page file: " + Environment.GetEnvironmentVariable("ELVIDEX_WEBVIEW2_PAGE") + "\r\nScript value: " + Json.Serialize(page.ContainsKey("script") ? page["script"] : null);
                }
            }
            show(uri, text ?? "This address could not be loaded here.");
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = text != null, WebErrorStatus = text != null ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.HostNameNotResolvable });
            if (text == null || current != navigation) return;
            DocumentTitle = title;
            Raise(DocumentTitleChanged, (object)null);
            if (page != null && page.ContainsKey("sockets"))
                foreach (Dictionary<string, object> socket in (ArrayList)page["sockets"]) Play(socket, current);
        }

        static Dictionary<string, object> PageFor(string uri)
        {
            string file = Environment.GetEnvironmentVariable("ELVIDEX_WEBVIEW2_PAGE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            var page = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            return string.Equals(Convert.ToString(page["address"]).TrimEnd('/'), uri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ? page : null;
        }

        /// <summary>Replays one socket of the page file, an event every 300 ms, while this navigation lasts.</summary>
        async void Play(Dictionary<string, object> socket, int current)
        {
            if (!networkEnabled) return;
            string id = "stand-in." + (++sockets);
            var steps = new List<Tuple<string, object>> {
                Tuple.Create("Network.webSocketCreated", (object)new { requestId = id, url = socket["url"] }),
                Tuple.Create("Network.webSocketHandshakeResponseReceived", (object)new { requestId = id, response = new { status = 101 } }) };
            if (socket.ContainsKey("frames"))
                foreach (var frame in (ArrayList)socket["frames"])
                    steps.Add(Tuple.Create("Network.webSocketFrameReceived", (object)new { requestId = id, response = new { opcode = 2, mask = false, payloadData = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(frame))) } }));
            if (socket.ContainsKey("close") && Convert.ToBoolean(socket["close"])) steps.Add(Tuple.Create("Network.webSocketClosed", (object)new { requestId = id }));
            foreach (var step in steps)
            {
                await Task.Delay(300);
                if (current != navigation) return;
                GetDevToolsProtocolEventReceiver(step.Item1).Raise(this, Json.Serialize(step.Item2));
            }
        }

        void Raise<T>(EventHandler<T> handler, T args) { if (handler != null) handler(this, args); }
    }
}
