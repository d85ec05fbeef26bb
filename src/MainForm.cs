/*
 * Hosts a web chat portal in a window and turns the portal's socket traffic into desktop
 * notifications. At startup the form creates a WebView2 with its own data folder and injects a
 * script that wraps the page's WebSocket so every incoming frame is posted back to the host. It
 * then navigates to the configured portal address. Each posted frame is run on the UI thread,
 * stripped of its framing and parsed as JSON, and may raise a toast and a taskbar overlay badge
 * showing the unread count read from the page. Closing by the user hides the window to the tray,
 * and the tray menu's Quit item exits.
 */
using Microsoft.WindowsAPICodePack.Taskbar;
using Newtonsoft.Json;
using System.Reflection;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;
using Application = System.Windows.Forms.Application;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace LorlaTro
{
    public class MainForm : System.Windows.Forms.Form
    {
        private Point offset;
        /// <summary>
        /// Set by the constructor so the static ShowMainFormFromAnotherInstance can reach the live
        /// form; it holds the most recently constructed MainForm.
        /// </summary>
        private static MainForm _instance;
        private NotifyIcon notifyIcon1;
        /// <summary>
        /// Unread count as the text returned by ExecuteScriptAsync, such as "3"; it starts at "0"
        /// so the badge code clears the overlay until a real count arrives.
        /// </summary>
        private string icons = "0";
        private string pageLink = "";
        private WebView2 Chats;
        private bool isDragging = false;
        /// <summary>
        /// Text of the last new-message payload; the same text arriving twice in a row raises only
        /// one toast.
        /// </summary>
        private string lastMessage = "";
        /// <summary>
        /// 0 when no call toast is showing and 1 after one is shown; the toast's callback sets it
        /// back to 0, so only one call toast is up at a time.
        /// </summary>
        private int showToast = 0;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Sequential layout matching the shell's notify-icon structure; the ByValTStr fields are
        /// fixed inline buffers of 128, 256 and 64 characters, and CharSet.Auto selects Unicode on
        /// Windows NT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int Shell_NotifyIcon(int message, NOTIFYICONDATA pnid);

        /// <summary>
        /// InitializeComponent must run first because it creates notifyIcon1 and Chats, which the
        /// following lines use; InitializeWebView is async void, so it returns at its first await
        /// and the tray menu is built while the browser environment is still being created.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InitializeWebView();
            FormClosing += MainForm_FormClosing;
            _instance = this;
            notifyIcon1.DoubleClick += NotifyIcon_DoubleClick;
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.ShowImageMargin = false;
            contextMenu.Renderer = new CustomMenuRenderer(); // Use the custom renderer

            // This item has no click handler and only labels the menu above the separator.
            ToolStripMenuItem appNameItem = new ToolStripMenuItem("LorlaTro Application");
            appNameItem.Padding = new Padding(13, 8, 13, 8); // Set the padding as desired
            appNameItem.Margin = new Padding(0); // Remove margin to prevent default space before text
            contextMenu.Items.Add(appNameItem); // Add application name item to the context menu
            contextMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem restoreMenuItem = new ToolStripMenuItem("Restore");
            restoreMenuItem.Padding = new Padding(13, 8, 13, 8); // Set the padding as desired
            restoreMenuItem.Margin = new Padding(0);

            restoreMenuItem.Click += (s, e) => RestoreFromTray();
            contextMenu.Items.Add(restoreMenuItem);


            ToolStripMenuItem quitMenuItem = new ToolStripMenuItem("Quit");
            quitMenuItem.Padding = new Padding(13, 8, 13, 8); // Set the padding as desired
            quitMenuItem.Margin = new Padding(0);
            quitMenuItem.Click += (s, e) => ExitApplication();
            contextMenu.Items.Add(quitMenuItem);

            notifyIcon1.ContextMenuStrip = contextMenu;
        }

     


        /// <summary>
        /// Creates the folder if needed and grants the current user full control of it. It contains
        /// no await, so despite being async it runs to completion before the caller continues.
        /// </summary>
        public async void EnsureFolderPermissions(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return; // No Windows ACLs to set

            DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
            DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
            IdentityReference currentUser = WindowsIdentity.GetCurrent().User;

            // The user SID can be null, in which case the folder is left with its existing ACL.
            if (currentUser != null)
            {
                // AddAccessRule merges with the existing rules; ContainerInherit and ObjectInherit
                // with no propagation flags apply the grant to the folder, its subfolders and its
                // files.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    currentUser,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                directoryInfo.SetAccessControl(directorySecurity);
            }
        }

        async void InitializeWebView()
        {
            // The profile lives per user, for example under
            // LocalApplicationData\LorlaTro\WebView2Data.
            string webViewDataFolder = Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
"LorlaTro", "WebView2Data");

            EnsureFolderPermissions(webViewDataFolder);
            try{
                
                // A null browser folder makes WebView2 use the installed runtime.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, webViewDataFolder);

                await Chats.EnsureCoreWebView2Async(env);
                Chats.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                Chats.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                Chats.CoreWebView2.Settings.AreDevToolsEnabled = false;
                // The handler and the injected script are set up before Navigate, because a
                // document-created script only affects documents loaded after it is registered.
                Chats.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
                await InjectWebSocketMonitoringScript();
                Chats.CoreWebView2.Navigate(Properties.Settings.Default.PortalUrl);
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show("Access is denied: " + ex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred: " + ex.Message);
            }
        }

        private async Task InjectWebSocketMonitoringScript()
        {
            // Replaces window.WebSocket with a function that builds the real socket and forwards
            // the data of each received message through postMessage. Because it runs when each
            // document is created, sockets opened later by the page scripts go through it.
            string script = @"
                (function() {
                    const originalWebSocket = window.WebSocket;
                    window.WebSocket = function(url, protocols) {
                        const ws = new originalWebSocket(url, protocols);

                        ws.addEventListener('message', function(event) {
                            window.chrome.webview.postMessage(event.data);
                        });

                        ws.addEventListener('open', function(event) {
                            console.log('WebSocket connection opened');
                        });

                        ws.addEventListener('close', function(event) {
                            console.log('WebSocket connection closed');
                        });

                        ws.addEventListener('error', function(event) {
                            console.error('WebSocket error:', event);
                        });

                        return ws;
                    };
                })();
            ";

            await Chats.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
        }

        /// <summary>
        /// Reads the currently open chat id and the number of .ryb-new-msg elements from the page
        /// before examining the frame, so both reflect the page at the moment the frame arrives.
        /// </summary>
        private async void HandleWebMessageAsync(CoreWebView2WebMessageReceivedEventArgs e)
        {
            string chatID = await Chats.CoreWebView2.ExecuteScriptAsync("document.getElementById('ryb-chat-id').getAttribute('data-id')");
            // ExecuteScriptAsync returns its result JSON-encoded, so a string id arrives wrapped
            // in quotes that must be trimmed before comparing.
            chatID = chatID.Trim('"');

            icons = await Chats.CoreWebView2.ExecuteScriptAsync("document.querySelectorAll('.ryb-new-msg').length");

            string message = e.TryGetWebMessageAsString();

            // Strips socket framing: 42["have-a-message",{...}] becomes "have-a-message",{...} by
            // dropping the three leading characters and the final bracket; a bare [ ... ] loses
            // one character at each end.
            if (message.StartsWith("42[") && message.EndsWith("]"))
            {
                message = message.Substring(3, message.Length - 4);
            }
            else if (message.StartsWith("[") && message.EndsWith("]"))
            {
                message = message.Substring(1, message.Length - 2);
            }

            if (message.Contains("have-a-message"))
            {

                // Removing the quoted event name and its comma leaves only the JSON object for the
                // deserializer.
                message = message.Replace("\"have-a-message\",", "");

                // Produces a dynamic JSON object, so the comparisons with strings and true below
                // are resolved at run time against its tokens.
                dynamic payload = JsonConvert.DeserializeObject(message);

                if( payload["action"] == "new-message" && payload["sendNotification"] == true)
                {

                    string senderName = payload.name.ToString();
                    string latestMsg = payload.newMessage.message.ToString();

                    string userImage = payload.image;
                    string currentChatID = payload.newMessage.chatId;
                    string pageLink = payload.pageLink;

                    // A toast is raised only for a chat other than the one on screen and only for
                    // text that differs from the previous message; lastMessage is updated in
                    // either case.
                    if (currentChatID != chatID && lastMessage != latestMsg)
                    {

                        Show_NotificationBadge(icons);
                        await ToastHelper.ShowImageToastAsync(senderName, latestMsg, userImage);

                    }

                    lastMessage = latestMsg;
                }

                else
                {
                    if( payload["action"] == "new-call" && payload["sendNotification"] == true)
                    {
                        // hasVideo true gives "Video Call"; anything else gives "Audio Call".
                        string callType = payload["hasVideo"] == true ? "Video Call" : "Audio Call";
                        string currentChatID = payload.chatId;
                        string userName = payload.name;
                        string userImage = payload.image;

                        if (currentChatID != chatID && showToast == 0) {
                            ToastHelper.ShowInteractiveToast(userName, callType, userImage, () => showToast = 0);
                            showToast = 1;
                        }

                        Console.WriteLine(payload);
                    }

                }

            }

            // Any frame whose stripped text contains "opened" refreshes the badge from the count
            // just read, whether or not it was also handled as a message above.
            if (message.Contains("opened"))
            {
                WebView_DOMContentLoaded();
            }
        }

        /// <summary>
        /// Invoke runs HandleWebMessageAsync on the UI thread, which the ExecuteScriptAsync calls
        /// inside it require; Invoke returns once the handler reaches its first await.
        /// </summary>
        private async void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Invoke((MethodInvoker)delegate
            {
                HandleWebMessageAsync(e);
            });
        }

        private void NotifyIcon_BalloonTipClicked(string pageLink)
        {
        }

        private async void UpdateWebViewSource(string url)
        {
            await Chats.EnsureCoreWebView2Async();
            Chats.WebMessageReceived += WebView_WebMessageReceived;
            await InjectWebSocketMonitoringScript();
            Chats.CoreWebView2.Navigate(url);
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }

        /// <summary>
        /// Clamps the count to 5 so that only badge1 to badge5 resources are needed; for example
        /// "8" becomes "5" and loads badge5.ico. Int32.Parse throws if the page returned something
        /// other than a number.
        /// </summary>
        private void Show_NotificationBadge(string icons)
        {
            if (Int32.Parse(icons) > 5)
                icons = "5";

            if (TaskbarManager.IsPlatformSupported)
            {
                if (icons != "0")
                {
                    // The using block disposes the loaded icon once the overlay has been set.
                    using (Icon hIcon = LoadIconFromResources("LorlaTro.Resources.badge" + icons + ".ico")) //Number of notifications are appended to the file name
                        TaskbarManager.Instance.SetOverlayIcon(Handle, hIcon, "");
                }
            }

            // This clearing call runs outside the platform check above.
            if (icons == "0")
                TaskbarManager.Instance.SetOverlayIcon(Handle, null, "");
        }

        /// <summary>
        /// Sends NIM_ADD (0) with NIF_ICON set, so only hIcon and the handle in the structure are
        /// meant to be read.
        /// </summary>
        private static void SetOverlayIcon(IntPtr hWnd, IntPtr hIcon, string description)
        {
            NOTIFYICONDATA data = new NOTIFYICONDATA();

            // cbSize must be the marshalled size so the shell can tell which version of the
            // structure it received.
            data.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
            data.hWnd = hWnd;
            data.uFlags = 0x00000002; // NIF_ICON message
            data.hIcon = hIcon;
            data.szTip = description;
            Shell_NotifyIcon(0x00000000, data);
        }

        /// <summary>
        /// Resource names are namespace-qualified, such as LorlaTro.Resources.badge3.ico; a name
        /// that is not embedded yields a null stream and a FileNotFoundException.
        /// </summary>
        private System.Drawing.Icon LoadIconFromResources(string resourcePath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Icon resource not found.", resourcePath);
                }

                byte[] iconData = new byte[stream.Length];
                stream.Read(iconData, 0, iconData.Length);

                using (MemoryStream memoryStream = new MemoryStream(iconData))
                {
                    return new Icon(memoryStream);
                }
            }
        }
        /// <summary>
        /// Runs when an "opened" frame arrives, not on a browser DOM event, and redraws the badge
        /// from the stored count.
        /// </summary>
        private void WebView_DOMContentLoaded()
        {

            Show_NotificationBadge(icons);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.Invalidate(); // Redraw the form when it's resized
        }

        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
            }
        }

        /// <summary>
        /// Only a close started by the user is cancelled and turned into hiding to the tray;
        /// Application.Exit raises this event with ApplicationExitCall, so Quit and system shutdown
        /// still close the form.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                notifyIcon1.Visible = true;
            }
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            RestoreFromTray();
        }

        /// <summary>
        /// The window is shown before its state is set back to Normal, and the tray icon is hidden
        /// while the window is visible.
        /// </summary>
        private void RestoreFromTray()
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            notifyIcon1.Visible = false;
        }

        /// <summary>
        /// Requires a MainForm to have been constructed, since it works through the static
        /// _instance; BringToFront and Activate move the window to the foreground.
        /// </summary>
        public static void ShowMainFormFromAnotherInstance()
        {
            _instance.Show();
            _instance.WindowState = FormWindowState.Normal;
            _instance.notifyIcon1.Visible = false;
            _instance.BringToFront();
            _instance.Activate();
        }

        /// <summary>
        /// The tray icon is hidden before exiting so it does not linger in the notification area.
        /// </summary>
        private void ExitApplication()
        {
            notifyIcon1.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// Stores the form's background colour in the ThemeColor user setting and writes the
        /// settings to disk.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            Properties.Settings.Default.ThemeColor = this.BackColor;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// components owns notifyIcon1, so disposing it also removes the tray icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// BeginInit and EndInit bracket the WebView2 setup so its properties are applied together;
        /// the browser fills the fixed-size 1434 by 861 client area.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.Chats = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.Chats)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "LorlaTro";
            // 
            // Chats
            // 
            this.Chats.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Chats.Location = new System.Drawing.Point(0, 0);
            this.Chats.Name = "Chats";
            this.Chats.Size = new System.Drawing.Size(1434, 861);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(1434, 861);
            this.Controls.Add(this.Chats);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LorlaTro";
            ((System.ComponentModel.ISupportInitialize)(this.Chats)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
