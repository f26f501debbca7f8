// Stand-in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime) off Windows: only the members
// IFC Merge calls. The browser's work is handed to Debian's chromium over the Chrome DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// This stub has only two failure kinds; WebView2's enum has more, such as an unresponsive
    /// render process or a frame's render process exiting.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    /// <summary>
    /// Nothing in this stub reads these settings, so turning off DevTools, context menus or the
    /// status bar changes nothing, unlike WebView2, which applies them.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    /// <summary>
    /// This stub's args carry no IsSuccess or WebErrorStatus, unlike WebView2's, and the event is
    /// raised on the page's load event.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }
        /// <summary>
        /// Objects posted from the page arrive here as JSON text, because the injected script
        /// stringifies them; WebView2 throws from this method when the message was not a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2 : IDisposable
    {
        const string Binding = "__ifcMergeWebViewPost";
        readonly SynchronizationContext ui;
        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        readonly ClientWebSocket socket = new ClientWebSocket();
        Process browser;
        string profileDir, sessionId, targetId, pageUrl = "about:blank";
        int nextId;
        volatile bool disposed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings { AreDevToolsEnabled = true, AreDefaultContextMenusEnabled = true, IsStatusBarEnabled = true };
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        CoreWebView2(SynchronizationContext ui) { this.ui = ui; }

        internal static async Task<CoreWebView2> StartAsync(Rectangle screen, SynchronizationContext ui)
        {
            var core = new CoreWebView2(ui);
            try { await core.LaunchAsync(screen).ConfigureAwait(false); }
            catch { core.Dispose(); throw; }
            return core;
        }

        async Task LaunchAsync(Rectangle r)
        {
            profileDir = Path.Combine(Path.GetTempPath(), "ifcmerge-webview2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profileDir);
            string args = "--app=data:, --window-position=" + r.X + "," + r.Y + " --window-size=" + Math.Max(100, r.Width) + "," + Math.Max(100, r.Height)
                + " --remote-debugging-port=0 --user-data-dir=\"" + profileDir + "\" --no-first-run --no-default-browser-check --disable-background-networking"
                + " --disable-component-update --disable-sync --enable-unsafe-swiftshader" + (Environment.UserName == "root" ? " --no-sandbox --test-type" : "");
            browser = Process.Start(new ProcessStartInfo("chromium", args) { UseShellExecute = false, RedirectStandardError = true });
            var endpoint = new TaskCompletionSource<string>();
            // chromium prints its DevTools address on stderr; the pipe is drained for the browser's whole life.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = browser.StandardError.ReadLine()) != null)
                    if (line.StartsWith("DevTools listening on ", StringComparison.Ordinal)) endpoint.TrySetResult(line.Substring(22).Trim());
                endpoint.TrySetResult(null);
            }) { IsBackground = true };
            reader.Start();
            if (await Task.WhenAny(endpoint.Task, Task.Delay(30000)).ConfigureAwait(false) != endpoint.Task || endpoint.Task.Result == null)
                throw new InvalidOperationException("The browser runtime (chromium) did not start.");
            browser.EnableRaisingEvents = true;
            browser.Exited += (s, e) => { if (!disposed) Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited })); };
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            await socket.ConnectAsync(new Uri(endpoint.Task.Result), CancellationToken.None).ConfigureAwait(false);
            var receiving = Task.Run(ReceiveLoopAsync);
            for (int attempt = 0; targetId == null; attempt++)
            {
                foreach (var t in (JArray)(await SendAsync("Target.getTargets", null, null).ConfigureAwait(false))["targetInfos"])
                    if ((string)t["type"] == "page") { targetId = (string)t["targetId"]; break; }
                if (targetId == null) { if (attempt > 50) throw new InvalidOperationException("The browser opened no page."); await Task.Delay(100).ConfigureAwait(false); }
            }
            sessionId = (string)(await SendAsync("Target.attachToTarget", new JObject { ["targetId"] = targetId, ["flatten"] = true }, null).ConfigureAwait(false))["sessionId"];
            await SendAsync("Target.setDiscoverTargets", new JObject { ["discover"] = true }, null).ConfigureAwait(false);
            foreach (string domain in new[] { "Page.enable", "Runtime.enable", "Inspector.enable" }) await SendAsync(domain, null, sessionId).ConfigureAwait(false);
            await SendAsync("Runtime.addBinding", new JObject { ["name"] = Binding }, sessionId).ConfigureAwait(false);
            await SendAsync("Page.addScriptToEvaluateOnNewDocument", new JObject { ["source"] = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){" + Binding + "(typeof m==='string'?m:JSON.stringify(m));}};" }, sessionId).ConfigureAwait(false);
            // Every document request pauses here so that NavigationStarting can cancel it.
            await SendAsync("Fetch.enable", new JObject { ["patterns"] = new JArray(new JObject { ["resourceType"] = "Document", ["requestStage"] = "Request" }) }, sessionId).ConfigureAwait(false);
        }

        void OnProcessExit(object sender, EventArgs e) { Dispose(); }

        async Task<JObject> SendAsync(string method, JObject parameters, string session)
        {
            int id = Interlocked.Increment(ref nextId);
            var done = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = done;
            var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JObject() };
            if (session != null) message["sessionId"] = session;
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await sendLock.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch { pending.TryRemove(id, out done); throw; }
            finally { sendLock.Release(); }
            JObject reply = await done.Task.ConfigureAwait(false);
            if (reply["error"] != null) throw new InvalidOperationException(method + ": " + (string)reply["error"]["message"]);
            return (JObject)reply["result"] ?? new JObject();
        }

        void Post(string method, JObject parameters, string session) { SendAsync(method, parameters, session).ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }

        async Task ReceiveLoopAsync()
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var json = JObject.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    TaskCompletionSource<JObject> waiter;
                    if (json["id"] != null) { if (pending.TryRemove((int)json["id"], out waiter)) waiter.TrySetResult(json); }
                    else Dispatch((string)json["method"], (JObject)json["params"]);
                }
            }
            catch { }
            foreach (var id in pending.Keys) { TaskCompletionSource<JObject> waiter; if (pending.TryRemove(id, out waiter)) waiter.TrySetException(new InvalidOperationException("The browser connection closed.")); }
        }

        void Dispatch(string method, JObject p)
        {
            switch (method)
            {
                case "Runtime.bindingCalled":
                    if ((string)p["name"] == Binding) { var args = new CoreWebView2WebMessageReceivedEventArgs { Source = pageUrl, Message = (string)p["payload"] }; Raise(() => WebMessageReceived?.Invoke(this, args)); }
                    break;
                case "Page.frameNavigated":
                    if (p["frame"]["parentId"] == null) pageUrl = (string)p["frame"]["url"];
                    break;
                case "Page.loadEventFired":
                    Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
                    break;
                case "Inspector.targetCrashed":
                    Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited }));
                    break;
                case "Fetch.requestPaused":
                    var starting = new CoreWebView2NavigationStartingEventArgs { Uri = (string)p["request"]["url"] };
                    string requestId = (string)p["requestId"];
                    Raise(() =>
                    {
                        NavigationStarting?.Invoke(this, starting);
                        if (starting.Cancel) Post("Fetch.failRequest", new JObject { ["requestId"] = requestId, ["errorReason"] = "Aborted" }, sessionId);
                        else Post("Fetch.continueRequest", new JObject { ["requestId"] = requestId }, sessionId);
                    });
                    break;
                case "Target.targetCreated":
                    var info = p["targetInfo"];
                    if ((string)info["openerId"] != targetId || (string)info["type"] != "page") break;
                    var window = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)info["url"] };
                    Raise(() =>
                    {
                        NewWindowRequested?.Invoke(this, window);
                        // Chromium has already opened the popup by this point, and it is then
                        // closed; WebView2 raises the event before any window exists and opens
                        // none when Handled is set.
                        if (window.Handled) Post("Target.closeTarget", new JObject { ["targetId"] = info["targetId"] }, null);
                    });
                    break;
            }
        }

        // Handlers run on the UI thread that made the control, and are read there, as WebView2 does.
        void Raise(Action handler) { ui.Post(_ => handler(), null); }

        internal void Navigate(string url) { Post("Page.navigate", new JObject { ["url"] = url }, sessionId); }
        internal void Reload() { Post("Page.reload", null, sessionId); }

        internal async void SetWindowBounds(Rectangle r)
        {
            try
            {
                var window = await SendAsync("Browser.getWindowForTarget", new JObject { ["targetId"] = targetId }, null).ConfigureAwait(false);
                await SendAsync("Browser.setWindowBounds", new JObject { ["windowId"] = window["windowId"], ["bounds"] = new JObject { ["left"] = r.X, ["top"] = r.Y, ["width"] = Math.Max(100, r.Width), ["height"] = Math.Max(100, r.Height) } }, null).ConfigureAwait(false);
            }
            catch { }
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var reply = await SendAsync("Runtime.evaluate", new JObject { ["expression"] = javaScript, ["returnByValue"] = true, ["awaitPromise"] = false }, sessionId).ConfigureAwait(false);
            // As in WebView2: the result JSON-encoded, "null" for undefined or a thrown exception.
            JToken value = reply["exceptionDetails"] == null ? reply["result"]["value"] : null;
            return value == null ? "null" : value.ToString(Formatting.None);
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var reply = await SendAsync("Page.captureScreenshot", new JObject { ["format"] = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" }, sessionId).ConfigureAwait(false);
            byte[] image = Convert.FromBase64String((string)reply["data"]);
            await imageStream.WriteAsync(image, 0, image.Length).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            try { if (socket.State == WebSocketState.Open) SendAsync("Browser.close", null, null).Wait(2000); } catch { }
            try { socket.Abort(); } catch { }
            try { if (browser != null && !browser.WaitForExit(3000)) browser.Kill(); } catch { }
            for (int attempt = 0; attempt < 5 && profileDir != null && Directory.Exists(profileDir); attempt++)
            {
                try { Directory.Delete(profileDir, true); } catch { Thread.Sleep(200); }
            }
        }
    }
}
