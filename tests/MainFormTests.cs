/*
 * Drives the app end to end with xUnit. Each test instance starts a Node portal server on port
 * 8091, points the PortalUrl setting at it and runs the main form through a queue on one shared
 * STA thread. StartAsync waits until the form exists and its page reports a connected socket.
 * Tests then post messages, calls and chat openings to the portal and poll with Until. Helpers
 * read app state through reflection, the open forms list and the taskbar stub's overlay record.
 * Dispose kills the server, disposes the form on its own thread and waits for the message loop to
 * end.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.WindowsAPICodePack.Taskbar;
using Newtonsoft.Json;
using Xunit;

namespace LorlaTro.Tests
{
    // Each test starts the portal stand-in and LorlaTro; all share one UI thread, as Mono's WinForms posts every await to the first.
    public class MainFormTests : IDisposable
    {
        private const string Portal = "http://127.0.0.1:8091";
        /// <summary>
        /// Static, so the one UI thread started by the static constructor serves every test; queued
        /// work runs in the order added.
        /// </summary>
        private static readonly BlockingCollection<ThreadStart> uiThreadWork = new BlockingCollection<ThreadStart>();
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        /// <summary>
        /// Started for each test instance by the field initializer, before the constructor body
        /// runs.
        /// </summary>
        private readonly Process portal = Process.Start(new ProcessStartInfo("node", "../../../../stubs/portal/server.js") { UseShellExecute = false, RedirectStandardOutput = true, EnvironmentVariables = { { "PORT", "8091" } } });
        private MainForm form;
        private WebView2 chats;

        static MainFormTests()
        {
            Thread uiThread = new Thread(() =>
            {
                foreach (ThreadStart main in uiThreadWork.GetConsumingEnumerable())
                    main();
            });
            uiThread.IsBackground = true;
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }

        public MainFormTests()
        {
            // Blocks until the server writes its first output line, taken as the sign that it is
            // ready.
            portal.StandardOutput.ReadLine();
            // Sets the value through the indexer because the PortalUrl property has no setter. It
            // must happen before the form is created; the first test checks that the dashboard
            // loads from this address.
            Properties.Settings.Default["PortalUrl"] = Portal + "/dashboard/index";
        }

        public void Dispose()
        {
            portal.Kill();
            // form is null when a test has already quit the app. The wait gives Application.Run at
            // most ten seconds to return.
            form?.Invoke((MethodInvoker)form.Dispose);
            ended.Wait(10000);
        }

        private async Task StartAsync(ThreadStart main)
        {
            uiThreadWork.Add(() =>
            {
                main();
                // Set once the queued loop returns; Dispose and the quit test wait on it.
                ended.Set();
            });
            // The assignment inside the condition keeps the form once it shows up in
            // Application.OpenForms.
            await Until(async () => (form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null);
            chats = form.Controls.OfType<WebView2>().Single();
            // Ready only when the page's own socket object reports connected, so later posts to
            // the portal reach the app.
            await Until(async () => chats.CoreWebView2 != null && await chats.CoreWebView2.ExecuteScriptAsync("socket.connected") == "true");
        }

        private static void RunMainForm()
        {
            Application.Run(new MainForm());
        }

        private static async Task Until(Func<Task<bool>> condition)
        {
            // The condition is checked before each delay; after 300 failed checks 100 ms apart,
            // about 30 seconds, the assertion fails.
            for (int tries = 0; !await condition(); tries++)
            {
                Assert.True(tries < 300, "timed out");
                await Task.Delay(100);
            }
        }

        private NotifyIcon TrayIcon()
        {
            // Reads the private tray icon field by its name, so renaming that field breaks these
            // tests.
            return (NotifyIcon)typeof(MainForm).GetField("notifyIcon1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private string Toasts()
        {
            // Joins the texts of every control on every open form except the main one, with bars
            // between them. A toast adds an empty string, then its title and message, so checks
            // look for substrings such as Alice|Hello there. Runs on the form's thread.
            return (string)form.Invoke((Func<string>)(() => string.Join("|", Application.OpenForms.OfType<Form>().Where(f => f != form).SelectMany(f => f.Controls.OfType<Control>()).Select(c => c.Text))));
        }

        private bool OverlayIs(string badge)
        {
            Icon overlay;
            TaskbarManager.Instance.Overlays.TryGetValue(form.Handle, out overlay);
            // Both null counts as a match and means no badge; a null on only one side is a
            // mismatch.
            if (overlay == null || badge == null)
                return overlay == null && badge == null;
            // Compares the stored overlay's saved bytes with those of the embedded resource
            // LorlaTro.Resources.<badge>.ico.
            return IconBytes(overlay).SequenceEqual(IconBytes(new Icon(typeof(MainForm).Assembly.GetManifestResourceStream("LorlaTro.Resources." + badge + ".ico"))));
        }

        private static byte[] IconBytes(Icon icon)
        {
            MemoryStream bytes = new MemoryStream();
            icon.Save(bytes);
            return bytes.ToArray();
        }

        private async Task Post(string path, object body)
        {
            (await new HttpClient().PostAsync(Portal + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        }

        private Task Message(string chatId, string message, bool sendNotification = true)
        {
            // The sender is always Alice with the portal's avatar; passing false for
            // sendNotification marks a message that must not toast.
            return Post("/message", new { name = "Alice", chatId, message, image = Portal + "/avatar.png", sendNotification });
        }

        [Fact]
        public async Task StartOpensTheDashboardFromPortalUrl()
        {
            await StartAsync(RunMainForm);

            Assert.True(form.Visible);
            Assert.Equal("LorlaTro", form.Text);
            Assert.Equal("\"" + Portal + "/dashboard/index\"", await chats.CoreWebView2.ExecuteScriptAsync("location.href"));
        }

        [Fact]
        public async Task ClosingHidesToTrayAndRestoreAndQuitWork()
        {
            await StartAsync(RunMainForm);

            // Closing hides the window instead of ending the app, so the form stays and the tray
            // icon appears.
            form.Invoke((MethodInvoker)form.Close);
            Assert.False(form.Visible);
            Assert.True(TrayIcon().Visible);

            ToolStripItemCollection menu = TrayIcon().ContextMenuStrip.Items;
            // Menu items 2 and 3 act as restore and quit, as the assertions after each click show.
            form.Invoke((MethodInvoker)menu[2].PerformClick);
            Assert.True(form.Visible);
            Assert.False(TrayIcon().Visible);

            form.Invoke((MethodInvoker)menu[3].PerformClick);
            Assert.True(ended.Wait(10000));
            // Cleared so Dispose does not invoke on a form whose loop has already ended.
            form = null;
        }

        [Fact]
        public async Task SecondStartBringsTheHiddenWindowBack()
        {
            // Runs the real Main, so its pipe listener is active for the second start.
            await StartAsync(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
            form.Invoke((MethodInvoker)form.Close);
            Assert.False(form.Visible);

            // The second mono process connects to the pipe and exits, and then the first instance
            // shows its hidden window.
            Assert.True(Process.Start("mono", typeof(MainForm).Assembly.Location).WaitForExit(10000));
            await Until(async () => form.Visible);
            Assert.False(TrayIcon().Visible);
        }

        [Fact]
        public async Task NewMessageShowsToastAndCountBadge()
        {
            await StartAsync(RunMainForm);

            await Message("7", "Hello there");
            await Until(async () => Toasts().Contains("Alice|Hello there") && OverlayIs("badge1"));
            await Message("7", "Are you in?");
            await Until(async () => OverlayIs("badge2"));

            // Messages to the open chat 8 and those sent with sendNotification false must stay
            // silent. The last message marks that processing has caught up, and the one-second
            // delay gives any late toast time to appear before the absence checks.
            await Post("/open", new { chatId = "8" });
            await Message("8", "In the open chat");
            await Message("7", "Sent quietly", false);
            await Message("7", "Last one");
            await Until(async () => Toasts().Contains("Last one"));
            await Task.Delay(1000);
            Assert.DoesNotContain("In the open chat", Toasts());
            Assert.DoesNotContain("Sent quietly", Toasts());
        }

        [Fact]
        public async Task ACallToastShowsTillItIsClosed()
        {
            await StartAsync(RunMainForm);

            await Post("/call", new { name = "Bob", chatId = "9", hasVideo = true, image = Portal + "/avatar.png" });
            await Until(async () => Toasts().Contains("Bob|Video Call"));

            await Post("/call", new { name = "Carol", chatId = "9", hasVideo = false, image = Portal + "/avatar.png" });
            await Message("7", "After the calls");
            await Until(async () => Toasts().Contains("After the calls"));
            await Task.Delay(1000);
            // A second call while the first call toast is still open must not show a toast.
            Assert.DoesNotContain("Carol", Toasts());

            // Dismisses the single call toast, after which a new call shows a toast again.
            form.Invoke((MethodInvoker)(() => Application.OpenForms.OfType<Form>().SelectMany(f => f.Controls.OfType<Button>()).Single(b => b.Text == "Dismiss").PerformClick()));
            await Post("/call", new { name = "Dave", chatId = "9", hasVideo = false, image = Portal + "/avatar.png" });
            await Until(async () => Toasts().Contains("Dave|Audio Call"));
        }

        [Fact]
        public async Task OpeningTheChatClearsTheBadge()
        {
            await StartAsync(RunMainForm);

            await Message("5", "Unread");
            await Until(async () => OverlayIs("badge1"));
            await Post("/open", new { chatId = "5" });
            // Opening the chat clears the window's overlay to null.
            await Until(async () => OverlayIs(null));
        }
    }
}
