// Stand-in for the WebView2 runtime (Windows-only): Debian's Chromium, headless, driven over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Has no properties here, so options such as AdditionalBrowserArguments or Language cannot be
    /// set through it as they can in WebView2. Extra Chromium flags come only from the
    /// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS variable.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly ConcurrentDictionary<int, Tuple<string, TaskCompletionSource<D>>> calls = new ConcurrentDictionary<int, Tuple<string, TaskCompletionSource<D>>>();
        internal readonly ConcurrentDictionary<string, CoreWebView2> Views = new ConcurrentDictionary<string, CoreWebView2>();
        Task sending = Task.FromResult(0), receiving;
        int last;

        /// <summary>
        /// browserExecutableFolder and options are ignored, and /usr/bin/chromium is always
        /// started, whereas WebView2 runs the runtime in browserExecutableFolder when one is given.
        /// A null userDataFolder makes Directory.CreateDirectory throw here, while WebView2 falls
        /// back to a default folder.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var args = new List<string> { "--headless", "--remote-debugging-port=0", "--user-data-dir=" + userDataFolder, "--no-sandbox", "--disable-gpu", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync", "--disable-popup-blocking", "--disable-features=BackForwardCache" };
            foreach (var word in (Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                if (word[0] == '-') args.Add(word); else args[args.Count - 1] += " " + word;
            var portFile = Path.Combine(Directory.CreateDirectory(userDataFolder).FullName, "DevToolsActivePort");
            File.Delete(portFile);
            var browser = Process.Start(new ProcessStartInfo("/usr/bin/chromium", string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            AppDomain.CurrentDomain.ProcessExit += delegate { try { browser.Kill(); } catch (Exception) { } };
            browser.OutputDataReceived += delegate { };
            browser.ErrorDataReceived += delegate { };
            browser.BeginOutputReadLine();
            browser.BeginErrorReadLine();
            string[] port = { };
            for (int i = 0; port.Length < 2 && i < 300; i++)
            {
                if (browser.HasExited) break;
                await Task.Delay(100);
                if (File.Exists(portFile)) port = File.ReadAllLines(portFile);
            }
            if (port.Length < 2) throw new InvalidOperationException("Chromium did not start");
            var environment = new CoreWebView2Environment();
            await environment.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port[0] + port[1]), CancellationToken.None);
            environment.receiving = Task.Run(environment.Receive);
            var downloads = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).FullName;
            await environment.Send("Browser.setDownloadBehavior", new { behavior = "allow", downloadPath = downloads });
            await environment.Send("Target.setDiscoverTargets", new { discover = true });
            return environment;
        }

        internal Task<D> Send(string method, object parameters = null, string session = null)
        {
            var id = Interlocked.Increment(ref last);
            var reply = new TaskCompletionSource<D>(TaskCreationOptions.RunContinuationsAsynchronously);
            calls[id] = Tuple.Create(session, reply);
            if (receiving.IsCompleted) Fail(null);
            var message = new D { { "id", id }, { "method", method }, { "params", parameters ?? new D() } };
            if (session != null) message["sessionId"] = session;
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(Json.Serialize(message)));
            lock (calls) sending = sending.ContinueWith(_ => socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
            return reply.Task;
        }

        async Task Receive()
        {
            var buffer = new byte[1 << 16];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var message = Json.Deserialize<D>(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length));
                    text.SetLength(0);
                    object value;
                    Tuple<string, TaskCompletionSource<D>> call;
                    if (message.TryGetValue("id", out value))
                    {
                        if (!calls.TryRemove((int)value, out call)) continue;
                        if (message.TryGetValue("error", out value)) call.Item2.SetException(new InvalidOperationException((string)((D)value)["message"]));
                        else call.Item2.SetResult((D)message["result"]);
                    }
                    else if (message.TryGetValue("sessionId", out value))
                    {
                        CoreWebView2 view;
                        if (Views.TryGetValue((string)value, out view)) view.On((string)message["method"], (D)message["params"]);
                    }
                    else foreach (var view in Views.Values) view.On((string)message["method"], (D)message["params"]);
                }
            }
            catch (Exception) { }
            Fail(null);
        }

        internal void Fail(string session)
        {
            Tuple<string, TaskCompletionSource<D>> removed;
            foreach (var call in calls)
                if ((session == null || call.Value.Item1 == session) && calls.TryRemove(call.Key, out removed)) removed.Item2.SetException(new InvalidOperationException("The browser or page was closed"));
        }
    }

    /// <summary>
    /// Holds only a few of WebView2's error statuses, with the same numbers. Any other failure maps
    /// to Unknown.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, ConnectionAborted = 9, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14 }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal byte[] Body;
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
        public Stream Content => Body == null ? null : new MemoryStream(Body);
    }

    public class CoreWebView2WebResourceResponseView
    {
        internal CoreWebView2 View;
        internal string Id;
        public int StatusCode { get; internal set; }

        public async Task<Stream> GetContentAsync()
        {
            if (Id == null) return null;
            var reply = await View.Call("Network.getResponseBody", new { requestId = Id });
            var body = (string)reply["body"];
            return new MemoryStream((bool)reply["base64Encoded"] ? Convert.FromBase64String(body) : Encoding.UTF8.GetBytes(body));
        }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() => Done.TrySetResult(true);
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public string Uri { get; internal set; }
        public CoreWebView2 NewWindow { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() => Deferral = new CoreWebView2Deferral();
    }

    public class CoreWebView2
    {
        /// <summary>
        /// Gives pages a window.chrome.webview that is only an EventTarget for PostWebMessageAsJson
        /// and has none of WebView2's postMessage, so pages cannot send messages to the host.
        /// window.close is routed to WindowCloseRequested through the __webview2Close binding.
        /// </summary>
        const string Shim = "(()=>{const w=new EventTarget();window.chrome=window.chrome||{};window.chrome.webview=w;window.close=()=>__webview2Close('')})()";
        sealed class Request { public string Url, Method, Data; public bool HasData; public int Status; }
        readonly CoreWebView2Environment environment;
        readonly SynchronizationContext ui;
        readonly string target, session;
        readonly Dictionary<string, Request> requests = new Dictionary<string, Request>();
        string navigation;
        bool navigating, closed;
        int documentStatus;
        internal bool CanGoBack;
        internal Control Picture;

        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<object> DocumentTitleChanged;

        CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui, string target, string session)
        {
            this.environment = environment; this.ui = ui; this.target = target; this.session = session;
        }

        internal static async Task<CoreWebView2> Create(CoreWebView2Environment environment, Size size)
        {
            var target = (string)(await environment.Send("Target.createTarget", new { url = "" }))["targetId"];
            var session = (string)(await environment.Send("Target.attachToTarget", new { targetId = target, flatten = true }))["sessionId"];
            var view = environment.Views[session] = new CoreWebView2(environment, SynchronizationContext.Current, target, session);
            await Task.WhenAll(view.Call("Page.enable"), view.Call("Network.enable"), view.Call("Page.setLifecycleEventsEnabled", new { enabled = true }), view.Call("Runtime.enable"),
                view.Call("Fetch.enable", new { patterns = new[] { new { resourceType = "Document", requestStage = "Request" } } }),
                view.Call("Runtime.addBinding", new { name = "__webview2Close" }), view.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Shim }));
            view.Resize(size);
            return view;
        }

        internal Task<D> Call(string method, object parameters = null) =>
            closed ? Task.FromException<D>(new InvalidOperationException("The WebView2 was closed")) : environment.Send(method, parameters, session);

        internal void Resize(Size size)
        {
            if (size.Width > 0 && size.Height > 0) Call("Emulation.setDeviceMetricsOverride", new { width = size.Width, height = size.Height, deviceScaleFactor = 1, mobile = false });
        }

        internal void Close()
        {
            closed = true;
            environment.Views.TryRemove(session, out _);
            environment.Fail(session);
            environment.Send("Target.closeTarget", new { targetId = target });
        }

        void Post(Action action) { ui.Post(_ => { if (!closed) action(); }, null); }

        void Complete(bool success, CoreWebView2WebErrorStatus status)
        {
            navigating = false;
            Post(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status }));
        }

        static CoreWebView2WebErrorStatus Status(string error) =>
            error == "net::ERR_ABORTED" ? CoreWebView2WebErrorStatus.OperationCanceled :
            Regex.IsMatch(error, "REFUSED|CONNECTION_FAILED|UNREACHABLE") ? CoreWebView2WebErrorStatus.CannotConnect :
            Regex.IsMatch(error, "CONNECTION_(ABORTED|CLOSED|RESET)|EMPTY_RESPONSE") ? CoreWebView2WebErrorStatus.ConnectionAborted :
            error.Contains("NAME_NOT_RESOLVED") ? CoreWebView2WebErrorStatus.HostNameNotResolved :
            error.Contains("TIMED_OUT") ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown;

        async void Respond(string id, Request request, bool hasBody)
        {
            if (request.Data == null && request.HasData)
                try { request.Data = (string)(await Call("Network.getRequestPostData", new { requestId = id }))["postData"]; } catch (InvalidOperationException) { }
            var args = new CoreWebView2WebResourceResponseReceivedEventArgs
            {
                Request = new CoreWebView2WebResourceRequest { Uri = request.Url, Method = request.Method, Body = request.Data == null ? null : Encoding.UTF8.GetBytes(request.Data) },
                Response = new CoreWebView2WebResourceResponseView { View = this, Id = hasBody ? id : null, StatusCode = request.Status }
            };
            Post(() => WebResourceResponseReceived?.Invoke(this, args));
        }

        /// <summary>
        /// Handled is never read. A popup that no handler takes over never appears, because
        /// Target.targetCreated closes every page this one opens; WebView2 instead shows it in a
        /// new window when Handled stays false. A NewWindow set by the handler is only navigated to
        /// the URI, after any deferral completes.
        /// </summary>
        async void OpenWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, args);
            if (args.Deferral != null) await args.Deferral.Done.Task;
            args.NewWindow?.Navigate(uri);
        }

        void Title(string title)
        {
            if (title != DocumentTitle) { DocumentTitle = title; DocumentTitleChanged?.Invoke(this, null); }
        }

        /// <summary>
        /// The control only ever shows a screenshot taken after each top-level load, set as its
        /// background image. The picture is not repainted between loads, and mouse or keyboard
        /// input never reaches the page, unlike WebView2's live surface.
        /// </summary>
        async void Loaded()
        {
            try
            {
                Title((string)((D)(await Call("Target.getTargetInfo", new { targetId = target }))["targetInfo"])["title"]);
                var shot = await Call("Page.captureScreenshot");
                var old = Picture.BackgroundImage;
                Picture.BackgroundImage = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)shot["data"])));
                old?.Dispose();
            }
            catch (Exception) { }
        }

        internal void On(string method, D p)
        {
            Request request;
            object value;
            var id = p.TryGetValue("requestId", out value) ? (string)value : null;
            switch (method)
            {
                case "Fetch.requestPaused":
                    if ((string)p["frameId"] != target) { Call("Fetch.continueRequest", new { requestId = id }); break; }
                    var network = p.TryGetValue("networkId", out value) ? (string)value : id;
                    if (network != navigation)
                    {
                        if (navigating) Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
                        navigation = network; navigating = true; documentStatus = 0;
                    }
                    var uri = (string)((D)p["request"])["url"];
                    Post(() =>
                    {
                        var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
                        NavigationStarting?.Invoke(this, args);
                        if (args.Cancel) Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
                        else Call("Fetch.continueRequest", new { requestId = id });
                    });
                    break;
                case "Network.requestWillBeSent":
                    if (p.TryGetValue("redirectResponse", out value) && requests.TryGetValue(id, out request))
                    {
                        request.Status = (int)((D)value)["status"];
                        Respond(id, request, false);
                    }
                    var sent = (D)p["request"];
                    requests[id] = new Request { Url = (string)sent["url"], Method = (string)sent["method"], Data = sent.TryGetValue("postData", out value) ? (string)value : null, HasData = sent.ContainsKey("hasPostData") };
                    break;
                case "Network.responseReceived":
                    var status = (int)((D)p["response"])["status"];
                    if (requests.TryGetValue(id, out request)) request.Status = status;
                    if (id == navigation) documentStatus = status;
                    break;
                case "Network.loadingFinished":
                    if (requests.TryGetValue(id, out request)) { requests.Remove(id); Respond(id, request, true); }
                    break;
                case "Network.loadingFailed":
                    requests.Remove(id);
                    if (id == navigation && navigating) Complete(false, Status((string)p["errorText"]));
                    break;
                case "Page.frameNavigated":
                    var frame = (D)p["frame"];
                    if (frame.ContainsKey("parentId")) break;
                    if (frame.TryGetValue("unreachableUrl", out value)) Source = (string)value;
                    else
                    {
                        Source = (string)frame["url"] + (frame.TryGetValue("urlFragment", out value) ? (string)value : "");
                        if (!navigating && Source != "about:blank" && (string)frame["loaderId"] != navigation) { navigation = (string)frame["loaderId"]; navigating = true; documentStatus = 0; }
                    }
                    goto case "History";
                case "Page.navigatedWithinDocument":
                    if ((string)p["frameId"] != target) break;
                    Source = (string)p["url"];
                    goto case "History";
                case "History":
                    Call("Page.getNavigationHistory").ContinueWith(t => CanGoBack = ((System.Collections.IList)t.Result["entries"]).Cast<D>().Take((int)t.Result["currentIndex"]).Any(e => (string)e["url"] != "about:blank"), TaskContinuationOptions.OnlyOnRanToCompletion);
                    break;
                case "Page.lifecycleEvent":
                    if ((string)p["name"] != "load" || (string)p["frameId"] != target) break;
                    if (navigating && (string)p["loaderId"] == navigation) Complete(documentStatus < 400, CoreWebView2WebErrorStatus.Unknown);
                    Post(Loaded);
                    break;
                case "Page.windowOpen":
                    var open = (string)p["url"];
                    Post(() => OpenWindow(open));
                    break;
                case "Target.targetCreated":
                    var created = (D)p["targetInfo"];
                    if (created.TryGetValue("openerId", out value) && (string)value == target && (string)created["type"] == "page")
                        environment.Send("Target.closeTarget", new { targetId = created["targetId"] });
                    break;
                case "Target.targetInfoChanged":
                    var info = (D)p["targetInfo"];
                    var title = (string)info["title"];
                    if ((string)info["targetId"] == target) Post(() => Title(title));
                    break;
                case "Runtime.bindingCalled":
                    if ((string)p["name"] == "__webview2Close") Post(() => WindowCloseRequested?.Invoke(this, null));
                    break;
            }
        }

        public void Navigate(string uri) => Call("Page.navigate", new { url = uri });
        public void GoBack() => Call("Runtime.evaluate", new { expression = "history.back()" });
        public void Reload() => Call("Page.reload");

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            D reply;
            try { reply = await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true }); }
            catch (InvalidOperationException) when (!closed) { return "null"; }
            object value;
            if (reply.ContainsKey("exceptionDetails") || !((D)reply["result"]).TryGetValue("value", out value)) return "null";
            return Regex.Replace(CoreWebView2Environment.Json.Serialize(value), @"(?<!\\)((?:\\\\)*)\\u00(3c|3e|26|27)", m => m.Groups[1].Value + (char)Convert.ToInt32(m.Groups[2].Value, 16));
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            (string)(await Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"];

        public void PostWebMessageAsJson(string webMessageAsJson) =>
            Call("Runtime.evaluate", new { expression = "window.chrome.webview.dispatchEvent(new MessageEvent('message',{data:" + webMessageAsJson + "}))" });
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Uri Source
        {
            get { return CoreWebView2 == null ? source : new Uri(CoreWebView2.Source); }
            // Before EnsureCoreWebView2Async has run, the URI is only remembered and is navigated
            // to later, whereas setting Source on WebView2 starts initialisation by itself.
            set { source = value; CoreWebView2?.Navigate(value.AbsoluteUri); }
        }

        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;
        public void GoBack() => CoreWebView2?.GoBack();
        public void Reload() => CoreWebView2?.Reload();
        public Task<string> ExecuteScriptAsync(string script) =>
            (CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is not initialised")).ExecuteScriptAsync(script);

        /// <summary>
        /// A null environment fails here, while WebView2 creates a default environment in that
        /// case.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            var core = await CoreWebView2.Create(environment, ClientSize);
            core.Picture = this;
            core.NavigationCompleted += (sender, args) => NavigationCompleted?.Invoke(this, args);
            CoreWebView2 = core;
            if (source != null) core.Navigate(source.AbsoluteUri);
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); CoreWebView2?.Resize(ClientSize); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
