/*
 * STAND-IN for the Microsoft.Web.WebView2 package, built on systems where the WebView2 browser
 * engine cannot run (it is native Windows code). It holds only the types and members the launcher
 * calls. Navigate fetches the address over HTTP and shows the reply's text; posted messages are
 * shown too. A person acts as the page through the input line at the bottom: a JSON message is
 * raised as WebMessageReceived from the current page, "close" raises WindowCloseRequested, and
 * "permission microphone" or "permission notifications" raises PermissionRequested.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly RichTextBox page = new RichTextBox { ReadOnly = true, DetectUrls = false, Dock = DockStyle.Fill, ForeColor = Color.Gainsboro };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(input);
            input.KeyDown += (sender, args) =>
            {
                if (args.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                args.SuppressKeyPress = true;
                var line = input.Text.Trim();
                input.Clear();
                CoreWebView2.Raise(line);
            };
        }

        public Color DefaultBackgroundColor
        {
            get { return page.BackColor; }
            set { page.BackColor = value; BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, whereas
        /// the real control starts a browser process with that environment and can fail doing so.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }

        internal void Show(string text)
        {
            page.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2PermissionKind { Microphone, Notifications }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored and the task completes at once, whereas the real
        /// CreateAsync locates the WebView2 runtime and uses the given folders and browser
        /// arguments.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// These flags are only stored and nothing in this stub reads them, while the real settings
    /// change the browser's dev tools, context menus, status bar and zoom.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }

        public string Uri { get; private set; }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }

        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }

        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly WebView2 view;
        private string source = "about:blank";

        internal CoreWebView2(WebView2 view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Fetches the address without a proxy, shows the reply or the error, then reports the
        /// result on the UI thread.
        /// </summary>
        public async void Navigate(string uri)
        {
            source = uri;
            string text;
            bool success;
            try
            {
                // The reply is shown as plain text and never rendered, unlike the real control,
                // which renders the page.
                using (var client = new WebClient { Proxy = null, Encoding = System.Text.Encoding.UTF8 })
                    text = await client.DownloadStringTaskAsync(new Uri(uri));
                success = true;
            }
            catch (Exception ex) when (ex is WebException || ex is UriFormatException)
            {
                text = ex.Message;
                success = false;
            }
            if (view.IsDisposed) return;
            view.Show((success ? "[page] " : "[navigation failed] ") + uri + Environment.NewLine + text);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            view.Show("[message to page] " + webMessageAsJson);
        }

        /// <summary>
        /// Turns a typed line into the event the page would cause.
        /// </summary>
        internal void Raise(string line)
        {
            if (line == "close")
                WindowCloseRequested?.Invoke(this, null);
            else if (line.StartsWith("permission ", StringComparison.Ordinal))
            {
                CoreWebView2PermissionKind kind;
                if (!Enum.TryParse(line.Substring(11).Trim(), true, out kind)) return;
                var args = new CoreWebView2PermissionRequestedEventArgs(source, kind);
                PermissionRequested?.Invoke(this, args);
                view.Show("[permission " + kind + "] " + args.State);
            }
            else if (line.StartsWith("{", StringComparison.Ordinal))
            {
                view.Show("[message from page] " + line);
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, line));
            }
        }
    }
}
