// Stand-in for the WebView2 runtime: hands on to Debian's headless chromium over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder;

        /// <summary>
        /// This stub ignores browserExecutableFolder, and WebView2.EnsureCoreWebView2Async starts
        /// chromium found through the shell instead, unlike WebView2, which loads its runtime from
        /// that folder when one is given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Plain fields that nothing here reads, so setting them changes nothing in the browser,
        /// unlike the WebView2 settings, which switch those browser features on or off.
        /// </summary>
        public bool AreBrowserAcceleratorKeysEnabled, AreDefaultContextMenusEnabled, AreDevToolsEnabled;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;

        /// <summary>
        /// The page script wraps every posted value in String, so this stub always returns text,
        /// whereas WebView2 fails here when the posted message was not a string.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            return Message;
        }
    }

    public class CoreWebView2
    {
        private readonly Control control;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JToken>> replies = new ConcurrentDictionary<int, TaskCompletionSource<JToken>>();
        private int lastId;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(Control control)
        {
            this.control = control;
        }

        internal async Task AttachAsync(string debuggerUrl)
        {
            await socket.ConnectAsync(new Uri(debuggerUrl), CancellationToken.None);
            _ = Task.Run(ReceiveAsync);
            await Send("Page.enable");
            await Send("Runtime.enable");
            await Send("Runtime.addBinding", new { name = "webviewPostMessage" });
            await AddScriptToExecuteOnDocumentCreatedAsync("window.chrome = window.chrome || {}; chrome.webview = { postMessage: function (m) { webviewPostMessage(String(m)); } };");
        }

        public void Navigate(string uri)
        {
            _ = Send("Page.navigate", new { url = uri });
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JToken reply = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            JToken value = reply["exceptionDetails"] == null ? reply.SelectToken("result.value") : null;
            return value == null ? "null" : value.ToString(Formatting.None);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return (string)(await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"];
        }

        private async Task<JToken> Send(string method, object parameters = null)
        {
            int id = Interlocked.Increment(ref lastId);
            TaskCompletionSource<JToken> reply = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            replies[id] = reply;
            byte[] text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { id, method, @params = parameters ?? new object() }));
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
            return await reply.Task;
        }

        private async Task ReceiveAsync()
        {
            byte[] buffer = new byte[65536];
            MemoryStream text = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                JObject message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                text.SetLength(0);
                TaskCompletionSource<JToken> reply;
                if (message["id"] != null && replies.TryRemove((int)message["id"], out reply))
                    reply.SetResult(message["result"] ?? message);
                else if ((string)message["method"] == "Runtime.bindingCalled")
                    control.BeginInvoke((Action<JToken>)(payload => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = (string)payload })), message["params"]["payload"]);
                else if ((string)message["method"] == "Page.loadEventFired")
                    _ = PaintAsync();
            }
        }

        /// <summary>
        /// The stub shows the page only as a screenshot taken after each load event and stretched
        /// over the control. Later page changes, mouse and keyboard never reach it, unlike
        /// WebView2, which hosts the live page.
        /// </summary>
        private async Task PaintAsync()
        {
            JToken screenshot = await Send("Page.captureScreenshot");
            Image page = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)screenshot["data"])));
            control.BeginInvoke((Action)(() => control.BackgroundImage = page));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Process browser;

        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public WebView2()
        {
            BackgroundImageLayout = ImageLayout.Stretch;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null)
                return;

            ProcessStartInfo start = new ProcessStartInfo("sh", "-c \"chromium --headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update --disable-sync --no-first-run --remote-debugging-port=0 --window-size=" + Width + "," + Height + " '--user-data-dir=" + environment?.UserDataFolder + "' about:blank & exec 2>&-; read x; kill $!; wait\"");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardError = true;
            browser = Process.Start(start);
            TaskCompletionSource<string> listening = new TaskCompletionSource<string>();
            _ = Task.Run(() =>
            {
                for (string line; (line = browser.StandardError.ReadLine()) != null;)
                    if (line.StartsWith("DevTools listening on "))
                        listening.TrySetResult(line.Substring(22));
                listening.TrySetException(new Exception("chromium ended before DevTools listened"));
            });
            string host = new Uri(await listening.Task).Authority;
            JArray targets = JArray.Parse(await new HttpClient().GetStringAsync("http://" + host + "/json/list"));
            CoreWebView2 core = new CoreWebView2(this);
            await core.AttachAsync((string)targets.First(t => (string)t["type"] == "page")["webSocketDebuggerUrl"]);
            core.WebMessageReceived += (s, e) => WebMessageReceived?.Invoke(this, e);
            CoreWebView2 = core;
        }

        protected override void Dispose(bool disposing)
        {
            if (browser != null)
            {
                browser.StandardInput.Close();
                browser.WaitForExit();
            }
            base.Dispose(disposing);
        }
    }
}
