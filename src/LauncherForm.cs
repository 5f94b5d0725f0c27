/*
 * Hosts a bundled local Python service inside a borderless, fixed-size window and shows that
 * service's web page in a WebView2 control. At startup it launches the service with redirected
 * output and polls a port file until a TCP probe connects. It then opens WebView2 on the loopback
 * URL and handles web messages only from that origin. On close, it asks the service whether a
 * session is busy; if so, it minimises to a tray notice instead of exiting. Any startup failure
 * writes an error log and replaces the page with a repair panel that downloads and runs an
 * installer.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

internal sealed class LauncherForm : Form
{
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The two message constants are used by BeginWindowDrag. ChromeHeight is both the caption
    /// button height and the strip at the top of the web view that starts a window drag.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x2, ChromeHeight = 28;
    private static readonly Color ContentChrome = Color.FromArgb(10, 10, 13);
    private readonly string root;
    private readonly WebView2 webView;
    private Process backend;
    private string launcherUrl;
    /// <summary>
    /// Guards startupOutput, lastBackendError and the backend log file. Output and error lines
    /// arrive on process reader threads, while Fail and WaitForBackendAsync read from the UI side.
    /// </summary>
    private readonly object backendLogLock = new object();
    private readonly StringBuilder startupOutput = new StringBuilder();
    /// <summary>
    /// Completed when the service's stdout reports end of stream (a null Data line). The
    /// errorClosed field below does the same for stderr; WaitForBackendAsync waits on both so the
    /// last stderr line is captured before it reports an exit.
    /// </summary>
    private readonly TaskCompletionSource<bool> outputClosed = new TaskCompletionSource<bool>();
    private readonly TaskCompletionSource<bool> errorClosed = new TaskCompletionSource<bool>();
    private string lastBackendError = "";
    private string startupError = "";
    /// <summary>
    /// allowClose lets the next Close pass CheckClose without asking the service. closeCheckPending
    /// stops overlapping busy queries when close is requested repeatedly.
    /// </summary>
    private bool allowClose, closeCheckPending;
    private NotifyIcon backgroundNotice;
    private Timer backgroundNoticeTimer;

    /// <summary>
    /// Builds a log file path and creates the folder on every call. A marker JSON file in the
    /// install root switches logging to a separate product folder under LocalApplicationData.
    /// </summary>
    private string LogPath(string name)
    {
        var product = File.Exists(Path.Combine(root, "jalsalin-admin-test.json")) ? "JalsaLin Admin Test" : "JalsaLin";
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product, "logs");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, name);
    }

    internal LauncherForm(string rootPath)
    {
        root = rootPath;
        Text = "JalsaLin Multiplayer";
        var icon = Path.Combine(root, "jalsalin.ico");
        if (File.Exists(icon))
        {
            try { Icon = new Icon(icon); }
            catch { }
        }
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        Padding = Padding.Empty;
        // Sizes the window from the work area of the screen under the cursor and centres it there.
        // Setting MinimumSize and MaximumSize to the same size keeps the user from resizing the
        // borderless window.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        StartPosition = FormStartPosition.Manual;
        Bounds = WindowBoundsForWorkArea(area, area.Location, true);
        MinimumSize = Size;
        MaximumSize = Size;
        BackColor = ContentChrome;
        webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = ContentChrome };
        // Without a title bar, a left press within the top ChromeHeight pixels of the web view
        // moves the window.
        webView.MouseDown += (sender, args) =>
        {
            if (args.Button == MouseButtons.Left && args.Y <= ChromeHeight) BeginWindowDrag();
        };
        var controlPanel = new FlowLayoutPanel
        {
            Width = 88, Height = ChromeHeight, Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Margin = Padding.Empty, Padding = Padding.Empty,
            BackColor = Color.Transparent
        };
        var minimize = CaptionButton("minimize", Color.FromArgb(31, 31, 37));
        var close = CaptionButton("close", Color.FromArgb(169, 24, 51));
        minimize.Click += (_, __) => WindowState = FormWindowState.Minimized;
        close.Click += (_, __) => Close();
        controlPanel.Controls.Add(minimize);
        controlPanel.Controls.Add(close);
        // Placed from ClientSize after Bounds is set, so the minimise and close buttons sit flush
        // with the right edge; the Right anchor keeps them there if the width changes later.
        controlPanel.Location = new Point(ClientSize.Width - controlPanel.Width, 0);
        Controls.Add(webView);
        Controls.Add(controlPanel);
        controlPanel.BringToFront();
        // Startup begins only after the window is first shown, so failures are drawn onto a
        // visible form.
        Shown += async (_, __) => await StartAsync();
        FormClosing += CheckClose;
        // StopBackend is hooked both here and to ApplicationExit, so it can run twice; its null
        // checks and swallowed exceptions make the second call harmless.
        FormClosed += (_, __) => StopBackend();
        Application.ApplicationExit += (_, __) => StopBackend();
    }

    /// <summary>
    /// Makes a flat, text-less caption button that paints its own glyph: a horizontal line for
    /// minimize and two crossing lines for close. It swaps to hoverColor while the pointer is over
    /// it.
    /// </summary>
    private static Button CaptionButton(string glyph, Color hoverColor)
    {
        var button = new Button
        {
            Text = string.Empty, AccessibleName = glyph == "close" ? "Закрыть" : "Свернуть",
            Width = 44, Height = ChromeHeight,
            FlatStyle = FlatStyle.Flat, BackColor = ContentChrome,
            ForeColor = Color.FromArgb(201, 201, 205), Margin = Padding.Empty,
            TabStop = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.MouseEnter += (_, __) => button.BackColor = hoverColor;
        button.MouseLeave += (_, __) => button.BackColor = ContentChrome;
        button.Paint += (sender, args) =>
        {
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new Pen(button.ForeColor, 1.15F))
            {
                if (glyph == "minimize") args.Graphics.DrawLine(pen, 16, 14, 28, 14);
                else if (glyph == "close")
                {
                    args.Graphics.DrawLine(pen, 17, 9, 27, 19);
                    args.Graphics.DrawLine(pen, 27, 9, 17, 19);
                }
            }
        };
        return button;
    }

    /// <summary>
    /// Fits a window of at most 1280x850 inside the area with up to a 12-pixel margin on each side,
    /// never below 1x1. Example: a 1920x1040 area gives 12-pixel margins and a 1280x850 window,
    /// centred at (320, 95). Without centring, a desired point of (1000, 500) is clamped to (628,
    /// 178) so the window stays inside the margins. A 800x600 area shrinks the window to 776x576.
    /// </summary>
    internal static Rectangle WindowBoundsForWorkArea(Rectangle area, Point desired, bool center)
    {
        var marginX = Math.Min(12, Math.Max(0, (area.Width - 1) / 2));
        var marginY = Math.Min(12, Math.Max(0, (area.Height - 1) / 2));
        var width = Math.Min(1280, Math.Max(1, area.Width - 2 * marginX));
        var height = Math.Min(850, Math.Max(1, area.Height - 2 * marginY));
        var x = center ? area.Left + (area.Width - width) / 2 : Math.Max(area.Left + marginX, Math.Min(desired.X, area.Right - marginX - width));
        var y = center ? area.Top + (area.Height - height) / 2 : Math.Max(area.Top + marginY, Math.Min(desired.Y, area.Bottom - marginY - height));
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Re-fits the window to the work area of the screen it is on now, keeping its position when it
    /// still fits. The size limits are cleared first because the old fixed Minimum/MaximumSize
    /// would otherwise clamp the new Bounds. They are then re-applied at the new size.
    /// </summary>
    private void FitCurrentWorkArea()
    {
        if (IsDisposed || WindowState != FormWindowState.Normal) return;
        var wanted = WindowBoundsForWorkArea(Screen.FromRectangle(Bounds).WorkingArea, Location, false);
        if (Bounds == wanted) return;
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        Bounds = wanted;
        MinimumSize = wanted.Size;
        MaximumSize = wanted.Size;
    }

    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        // After default handling, a fixed set of window messages, plus the size message when
        // wParam is zero, queue a refit through BeginInvoke. The refit therefore runs after the
        // message has finished instead of re-entering layout inside WndProc.
        if (message.Msg == 0x232 || message.Msg == 0x7E || message.Msg == 0x1A || (message.Msg == 0x5 && message.WParam == IntPtr.Zero))
            if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)FitCurrentWorkArea);
    }

    /// <summary>
    /// Order matters here: start the service, wait for its port, create the WebView2 environment,
    /// register handlers, then navigate. Any exception along the way is recorded in startupError
    /// and shown through Fail.
    /// </summary>
    private async Task StartAsync()
    {
        var python = Path.Combine(root, "runtime", "Python", "python.exe");
        var script = Path.Combine(root, "launcher.pyc");
        BeginStartupLog();
        if (!File.Exists(python) || !File.Exists(script))
        {
            Fail("Среда лаунчера повреждена. Переустановите приложение.");
            return;
        }
        try
        {
            var portFile = Path.Combine(root, "runtime-port.json");
            // Removes a port file left by an earlier run, so WaitForBackendAsync reads only the
            // port written by this process.
            if (File.Exists(portFile)) File.Delete(portFile);
            var startInfo = new ProcessStartInfo
            {
                FileName = python,
                Arguments = "-u -X utf8 \"" + script + "\"",
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            // Passes this launcher's process id to the service through its environment.
            startInfo.EnvironmentVariables["JALSALIN_HOST_PID"] = Process.GetCurrentProcess().Id.ToString();
            backend = Process.Start(startInfo);
            backend.OutputDataReceived += (sender, args) =>
            {
                if (args.Data != null) AppendBackendLog(args.Data, false);
                else outputClosed.TrySetResult(true);
            };
            backend.ErrorDataReceived += (sender, args) =>
            {
                if (args.Data != null) AppendBackendLog(args.Data, true);
                else errorClosed.TrySetResult(true);
            };
            // Asynchronous reads must begin after the handlers are attached, and before waiting,
            // so the service cannot block on a full pipe while starting.
            backend.BeginOutputReadLine();
            backend.BeginErrorReadLine();
            launcherUrl = await WaitForBackendAsync(portFile, backend);
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaLin", "WebView2");
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            var environment = await CoreWebView2Environment.CreateAsync(null, userData, options);
            await webView.EnsureCoreWebView2Async(environment);
            var allowedOrigin = new Uri(launcherUrl);
            // Grants only microphone requests whose scheme, host and port equal the service URL.
            // The grant is not saved in the profile, and any other request is left unhandled for
            // the default behaviour.
            webView.CoreWebView2.PermissionRequested += (_, args) =>
            {
                Uri requested;
                var trusted = Uri.TryCreate(args.Uri, UriKind.Absolute, out requested) &&
                    string.Equals(requested.Scheme, allowedOrigin.Scheme, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(requested.Host, allowedOrigin.Host, StringComparison.OrdinalIgnoreCase) &&
                    requested.Port == allowedOrigin.Port;
                if (args.PermissionKind == CoreWebView2PermissionKind.Microphone && trusted)
                {
                    args.State = CoreWebView2PermissionState.Allow;
                    args.SavesInProfile = false;
                    args.Handled = true;
                }
            };
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // Messages from any other origin are dropped. The rest are dispatched by regex on the
            // raw JSON "type" field, tested in this order: ready, folder choice, external link,
            // recovery link, then a substring fallback.
            webView.CoreWebView2.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs args)
            {
                Uri source;
                if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) ||
                    !string.Equals(source.Scheme, allowedOrigin.Scheme, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(source.Host, allowedOrigin.Host, StringComparison.OrdinalIgnoreCase) ||
                    source.Port != allowedOrigin.Port) return;
                var message = args.WebMessageAsJson;
                // Reports readiness to UpdateStartup; a failure there is ignored so the page keeps
                // working.
                if (Regex.IsMatch(message, "\"type\"\\s*:\\s*\"launcher-ready\"")) { try { UpdateStartup.Write("ready"); } catch { } }
                else if (Regex.IsMatch(message, "\"type\"\\s*:\\s*\"choose-storage-folder\""))
                {
                    using (var dialog = new FolderBrowserDialog())
                    {
                        dialog.Description = "Выберите новую папку для ресурсов JalsaLin";
                        dialog.ShowNewFolderButton = true;
                        // The chosen path is posted back as JSON with type "storage-folder"; a
                        // cancelled dialog posts nothing.
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            webView.CoreWebView2.PostWebMessageAsJson(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { type = "storage-folder", path = dialog.SelectedPath }));
                    }
                }
                else
                {
                    // Captures the first http or https url after an "external" type, stopping at a
                    // quote or backslash. The next line turns JSON-escaped "\/" back into "/"
                    // before the shell opens it.
                    var externalMatch = Regex.Match(message, "\\\"type\\\"\\s*:\\s*\\\"external\\\"[\\s\\S]*?\\\"url\\\"\\s*:\\s*\\\"(https?://[^\\\"\\\\]+)\\\"");
                    if (externalMatch.Success)
                    {
                        var externalUrl = externalMatch.Groups[1].Value.Replace("\\/", "/");
                        try { Process.Start(new ProcessStartInfo { FileName = externalUrl, UseShellExecute = true }); }
                        catch { }
                    }
                    else if (Regex.IsMatch(message, "\"type\"\\s*:\\s*\"telegram-recovery\""))
                    {
                        try
                        {
                            // Deserialising into a string dictionary throws if any value is not a
                            // string; that and every other error here is swallowed, so a bad
                            // payload opens nothing.
                            var payload = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(message);
                            string telegramUrl;
                            if (payload.TryGetValue("url", out telegramUrl))
                            {
                                var match = Regex.Match(telegramUrl, "\\Ahttps://t\\.me/([A-Za-z0-9_]{5,32})\\?start=(recover_[A-Za-z0-9_-]{32})\\z");
                                if (match.Success)
                                {
                                    var appUrl = "tg://resolve?domain=" + match.Groups[1].Value + "&start=" + match.Groups[2].Value;
                                    try { Process.Start(new ProcessStartInfo { FileName = appUrl, UseShellExecute = true }); }
                                    catch (Win32Exception) { Process.Start(new ProcessStartInfo { FileName = telegramUrl, UseShellExecute = true }); }
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // Reached only when no known type matched. Any message containing "drag"
                        // or "restart" (case-insensitive) triggers the action, queued to run after
                        // the handler returns. The restart sets allowClose, so the close skips the
                        // busy check.
                        if (message.IndexOf("drag", StringComparison.OrdinalIgnoreCase) >= 0) BeginInvoke((Action)BeginWindowDrag);
                        if (message.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0) BeginInvoke((Action)delegate { allowClose = true; Close(); });
                    }
                }
            };
            webView.CoreWebView2.WindowCloseRequested += (sender, args) => Close();
            webView.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                if (args.IsSuccess)
                {
                    Text = "JalsaLin Multiplayer";
                    return;
                }
                // A failed navigation is retried every 350 ms for as long as the service process
                // is alive; once it exits, the page stays as it is.
                if (backend == null || backend.HasExited) return;
                await Task.Delay(350);
                webView.CoreWebView2.Navigate(launcherUrl);
            };
            webView.CoreWebView2.Navigate(launcherUrl);
        }
        catch (Exception ex)
        {
            startupError = ex.ToString();
            Fail("Не удалось запустить лаунчер:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Polls up to 120 times, with a 100 ms pause after each try, so a port file that never appears
    /// ends the wait after about 12 seconds. Each connect probe can add up to 500 ms. It returns
    /// the loopback URL once a TCP connect to the parsed port succeeds within that time.
    /// </summary>
    private async Task<string> WaitForBackendAsync(string portFile, Process backend)
    {
        for (var attempt = 0; attempt < 120; attempt++)
        {
            if (backend.HasExited)
            {
                // Gives the reader threads up to 1.5 seconds to deliver the last stderr lines, so
                // the exception can quote the service's final error.
                await Task.WhenAny(Task.WhenAll(outputClosed.Task, errorClosed.Task), Task.Delay(1500));
                string reason;
                lock (backendLogLock) reason = lastBackendError;
                throw new InvalidOperationException("Локальный сервис завершился с кодом " + backend.ExitCode + "." + (reason.Length == 0 ? "" : "\nПричина: " + reason));
            }
            if (File.Exists(portFile))
            {
                try
                {
                    var content = File.ReadAllText(portFile);
                    var match = Regex.Match(content, "\\\"port\\\"\\s*:\\s*(\\d+)");
                    int port;
                    if (match.Success && int.TryParse(match.Groups[1].Value, out port))
                    {
                        using (var probe = new TcpClient())
                        {
                            var connect = probe.ConnectAsync("127.0.0.1", port);
                            if (await Task.WhenAny(connect, Task.Delay(500)) == connect && probe.Connected)
                            {
                                // During an update start, the port file must also carry this
                                // service's pid and a launcherVersion equal to this assembly's
                                // three-part version. The mismatch exception is not caught by the
                                // handlers below and ends the wait.
                                if (UpdateStartup.IsUpdating)
                                {
                                    var runtime = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(content);
                                    object pid, version;
                                    if (runtime == null || !runtime.TryGetValue("pid", out pid) || !object.Equals(pid, backend.Id) ||
                                        !runtime.TryGetValue("launcherVersion", out version) ||
                                        !object.Equals(version, Assembly.GetExecutingAssembly().GetName().Version.ToString(3)))
                                        throw new InvalidOperationException("Версия локального сервиса не совпадает с версией лаунчера.");
                                }
                                return "http://127.0.0.1:" + port + "/";
                            }
                        }
                    }
                }
                catch (SocketException) { }
                catch (IOException) { }
            }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("Локальный сервис не запустился.");
    }

    /// <summary>
    /// Kills the service if it is still running and waits up to 2 seconds for it to exit. It then
    /// disposes the tray notice and its timer and deletes the port file.
    /// </summary>
    private void StopBackend()
    {
        try { if (backend != null && !backend.HasExited) { backend.Kill(); backend.WaitForExit(2000); } }
        catch { }
        if (backgroundNotice != null) { backgroundNotice.Dispose(); backgroundNotice = null; }
        if (backgroundNoticeTimer != null) { backgroundNoticeTimer.Dispose(); backgroundNoticeTimer = null; }
        try { File.Delete(Path.Combine(root, "runtime-port.json")); } catch { }
    }

    /// <summary>
    /// Closing is cancelled before any await, because FormClosing reads args.Cancel only when the
    /// handler first returns. The busy query then runs off the UI thread. If the service is not
    /// busy, or the query fails with a web or IO error, the form closes again with allowClose set.
    /// Shutdown, Task Manager, a service that never started, or one that already exited all close
    /// at once.
    /// </summary>
    private async void CheckClose(object sender, FormClosingEventArgs args)
    {
        if (allowClose || args.CloseReason == CloseReason.WindowsShutDown || args.CloseReason == CloseReason.TaskManagerClosing || launcherUrl == null || backend == null || backend.HasExited) return;
        args.Cancel = true;
        if (closeCheckPending) return;
        closeCheckPending = true;
        var blocked = false;
        try
        {
            try { blocked = await Task.Run(() => GetLauncherCloseRestriction()); }
            catch (WebException) { }
            catch (IOException) { }
        }
        finally { closeCheckPending = false; }
        // The form may have been disposed while the query ran.
        if (IsDisposed) return;
        if (!blocked) { allowClose = true; Close(); return; }
        WindowState = FormWindowState.Minimized;
        // The tray icon and its timer are created once and reused. Each blocked close shows the
        // balloon again and restarts the 8-second timer that hides the icon.
        if (backgroundNotice == null)
        {
            backgroundNotice = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Visible = true, Text = "JalsaLin Multiplayer" };
            backgroundNotice.DoubleClick += delegate { WindowState = FormWindowState.Normal; Activate(); };
            backgroundNoticeTimer = new Timer { Interval = 8000 };
            backgroundNoticeTimer.Tick += delegate { backgroundNotice.Visible = false; backgroundNoticeTimer.Stop(); };
        }
        backgroundNotice.Visible = true;
        backgroundNotice.ShowBalloonTip(6000, "JalsaLin продолжает работать", "Окно свёрнуто, чтобы сохранить подключение и голосовой чат. После выхода из игры лаунчер можно закрыть.", ToolTipIcon.Info);
        backgroundNoticeTimer.Stop();
        backgroundNoticeTimer.Start();
    }
    /// <summary>
    /// Asks the service's close-state endpoint and treats a "busy": true field as blocking. With
    /// Proxy null, the loopback request skips any system proxy. The 1.5-second timeouts bound how
    /// long a close waits. Only the first 1024 characters of the reply are examined.
    /// </summary>
    private bool GetLauncherCloseRestriction()
    {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(launcherUrl), "/api/host/close-state"));
        request.Proxy = null;
        request.Timeout = 1500;
        request.ReadWriteTimeout = 1500;
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            var chars = new char[1024];
            var count = reader.ReadBlock(chars, 0, chars.Length);
            return Regex.IsMatch(new string(chars, 0, count), "\"busy\"\\s*:\\s*true");
        }
    }
    /// <summary>
    /// Releasing mouse capture, then sending a caption-area button-down, hands the drag to the
    /// system's own window-move loop.
    /// </summary>
    private void BeginWindowDrag()
    {
        if (WindowState == FormWindowState.Minimized) return;
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
    }

    /// <summary>
    /// Starts each run's backend log by overwriting the file with a UTC timestamp, the three-part
    /// assembly version and the install path. The same header also begins the in-memory startup
    /// output.
    /// </summary>
    private void BeginStartupLog()
    {
        var header = DateTime.UtcNow.ToString("O") + " JalsaLin " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + Environment.NewLine + "Install: " + root + Environment.NewLine;
        lock (backendLogLock)
        {
            startupOutput.Append(header);
            try { File.WriteAllText(LogPath("launcher-backend.log"), header, Encoding.UTF8); } catch { }
        }
    }

    /// <summary>
    /// Appends a service line to memory and to the log file. The in-memory copy keeps only the last
    /// 32768 characters: at 33000 the first 232 are removed. A non-blank stderr line, cut to 512
    /// characters, becomes lastBackendError.
    /// </summary>
    private void AppendBackendLog(string line, bool isError = false)
    {
        lock (backendLogLock)
        {
            startupOutput.AppendLine(line);
            if (startupOutput.Length > 32768) startupOutput.Remove(0, startupOutput.Length - 32768);
            if (isError && !string.IsNullOrWhiteSpace(line))
                lastBackendError = line.Length > 512 ? line.Substring(0, 512) : line;
            try { File.AppendAllText(LogPath("launcher-backend.log"), line + Environment.NewLine, Encoding.UTF8); } catch { }
        }
    }

    /// <summary>
    /// Overwrites the error log with the captured output, the exception text and the message. It
    /// then hides the web view and lays a full-window panel over it with repair, download, help and
    /// log-location actions.
    /// </summary>
    private void Fail(string message)
    {
        try
        {
            lock (backendLogLock)
                File.WriteAllText(LogPath("launcher-error.log"), startupOutput + Environment.NewLine + startupError + Environment.NewLine + DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
        var errorPath = LogPath("launcher-error.log");
        if (webView != null) webView.Visible = false;
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = ContentChrome, Padding = new Padding(48) };
        var label = new Label { Dock = DockStyle.Fill, Text = message + Environment.NewLine + Environment.NewLine + "Восстановите лаунчер официальным установщиком. Аккаунт, настройки и ресурсы сохранятся.", ForeColor = Color.FromArgb(226, 226, 231), BackColor = ContentChrome, Font = new Font("Segoe UI", 12F, FontStyle.Regular), TextAlign = ContentAlignment.MiddleCenter };
        panel.Controls.Add(label);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Padding = new Padding(0, 16, 0, 0) };
        var repair = new Button { AutoSize = true, MinimumSize = new Size(240, 42), Text = "Восстановить лаунчер", ForeColor = Color.White, BackColor = Color.FromArgb(169, 24, 51), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11F), Padding = new Padding(12, 4, 12, 4), Margin = new Padding(0, 0, 0, 16) };
        repair.FlatAppearance.BorderSize = 0;
        // Downloads an installer for this version, stops the service so files are free, and runs
        // the installer against this install folder. It then closes without the busy check. On
        // failure the label shows the error and the button is re-enabled for another try.
        repair.Click += async delegate
        {
            repair.Enabled = false;
            repair.Text = "Загружаем установщик…";
            try
            {
                var destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaLin", "update", "native-repair");
                var installer = await LauncherRecovery.DownloadAsync(Assembly.GetExecutingAssembly().GetName().Version.ToString(3), destination);
                // The form may have closed during the download, so nothing else runs on a disposed
                // form.
                if (IsDisposed) return;
                StopBackend();
                Process.Start(new ProcessStartInfo { FileName = installer, Arguments = "/NORESTART /DIR=\"" + root + "\"", UseShellExecute = true });
                allowClose = true; Close();
            }
            catch (Exception ex) { if (IsDisposed) return; label.Text = message + Environment.NewLine + Environment.NewLine + ex.Message; repair.Enabled = true; repair.Text = "Повторить восстановление"; }
        };
        var guide = new LinkLabel { AutoSize = true, Text = "Как исправить ошибку запуска", LinkColor = Color.FromArgb(255, 177, 191), Font = new Font("Segoe UI", 11F) };
        guide.LinkClicked += delegate { try { Process.Start(new ProcessStartInfo { FileName = "https://launcher-help.example/wiki.html?article=error-startup-error", UseShellExecute = true }); } catch { } };
        var log = new LinkLabel { AutoSize = true, MaximumSize = new Size(640, 0), Text = errorPath, LinkColor = Color.FromArgb(226, 226, 231), Font = new Font("Segoe UI", 10F) };
        // Opens Explorer with the error log selected.
        log.LinkClicked += delegate { try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + errorPath + "\"", UseShellExecute = true }); } catch { } };
        var download = new LinkLabel { AutoSize = true, Text = "Скачать установщик вручную", LinkColor = Color.FromArgb(226, 226, 231), Font = new Font("Segoe UI", 11F) };
        download.LinkClicked += delegate { try { Process.Start(new ProcessStartInfo { FileName = "https://launcher-updates.example/stable/JalsaLinLauncher-latest.exe", UseShellExecute = true }); } catch { } };
        actions.Controls.Add(repair);
        actions.Controls.Add(download);
        actions.Controls.Add(guide);
        actions.Controls.Add(log);
        panel.Controls.Add(actions);
        Controls.Add(panel);
        // Added last and brought to front so it covers both the hidden web view and the caption
        // buttons.
        panel.BringToFront();
    }
}
