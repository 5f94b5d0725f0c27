/*
 * Hosts a borderless, fixed-size window that starts a local Python backend, waits for it to
 * publish a port, and then shows that local page in an embedded WebView2 browser. StartAsync runs
 * once the form is shown. It deletes any old port file, launches the backend with its output
 * appended to a log, and uses WaitForBackendAsync to poll the port file and probe the TCP port
 * until it answers. The page talks back through web messages to open external links, drag the
 * window or close it, and the top ChromeHeight pixels also act as a drag area. Closing the form or
 * exiting the application kills the backend and removes the port file, and any startup failure
 * replaces the browser with an error panel through Fail.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Height in pixels of the top strip that serves both as the drag area and as the caption
    /// button height.
    /// </summary>
    private const int ChromeHeight = 28;
    private readonly string root;
    private readonly WebView2 webView;
    /// <summary>
    /// Stays null until StartAsync launches the process, so StopBackend and the navigation retry
    /// check it first.
    /// </summary>
    private System.Diagnostics.Process? backend;
    /// <summary>
    /// Empty until WaitForBackendAsync returns. Navigation, retries and the permission origin check
    /// all depend on it.
    /// </summary>
    private string launcherUrl = string.Empty;
    /// <summary>
    /// Serializes log appends, because stdout and stderr callbacks may arrive on different threads
    /// at the same time.
    /// </summary>
    private readonly object backendLogLock = new object();

    internal LauncherForm(string rootPath)
    {
        root = rootPath;
        Text = "RedSuns Multiplayer";

        var iconPath = Path.Combine(root, "redsuns.ico");
        if (File.Exists(iconPath))
        {
            // A missing or unreadable icon is ignored, so the window still opens with the default
            // icon.
            try { Icon = new Icon(iconPath); } catch { }
        }
        AutoScaleMode = AutoScaleMode.None;
        // The size comes from the working area of the screen under the cursor, capped at 1280x850
        // with a 24-pixel margin. For example, a 1366x728 work area gives a 1280x704 client.
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        int maximumWidth = Math.Max(1, screen.Width - 24);
        int maximumHeight = Math.Max(1, screen.Height - 24);
        ClientSize = new Size(Math.Min(1280, maximumWidth), Math.Min(850, maximumHeight));
        // Equal minimum and maximum sizes fix the window size.
        MinimumSize = ClientSize;
        MaximumSize = ClientSize;
        StartPosition = FormStartPosition.Manual;
        // Centers the window in the working area. Max(0) keeps the top-left corner on screen if
        // the window is larger.
        Location = new Point(
            screen.Left + Math.Max(0, (screen.Width - Width) / 2),
            screen.Top + Math.Max(0, (screen.Height - Height) / 2)
        );
        BackColor = Color.FromArgb(10, 10, 13);
        // There is no native title bar, so dragging and the caption buttons are supplied by this
        // form.
        FormBorderStyle = FormBorderStyle.None;
        Padding = Padding.Empty;

        webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(10, 10, 13)
        };
        // A left press within the top strip starts a native window move.
        webView.MouseDown += (_, args) =>
        {
            if (args.Button == MouseButtons.Left && args.Y <= ChromeHeight)
                BeginWindowDrag();
        };

        // The width of 88 fits exactly two 44-pixel caption buttons side by side.
        var controls = new FlowLayoutPanel
        {
            Width = 88,
            Height = ChromeHeight,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent
        };
        var minimize = CaptionButton("minimize", Color.FromArgb(31, 31, 37));
        var close = CaptionButton("close", Color.FromArgb(169, 24, 51));
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        close.Click += (_, _) => Close();
        controls.Controls.Add(minimize);
        controls.Controls.Add(close);
        controls.Location = new Point(ClientSize.Width - controls.Width, 0);

        Controls.Add(webView);
        Controls.Add(controls);
        // Raised above the docked browser so the buttons draw on top of the page.
        controls.BringToFront();

        // Startup waits for Shown so the window is visible first. StartAsync catches its own
        // exceptions, so this async handler does not throw.
        Shown += async (_, _) => await StartAsync();
        // Both hooks may call StopBackend. A second call does nothing, because it checks HasExited
        // and ignores errors.
        FormClosed += (_, _) => StopBackend();
        Application.ApplicationExit += (_, _) => StopBackend();
    }

    private static readonly Color ContentChrome = Color.FromArgb(10, 10, 13);

    /// <summary>
    /// Builds a flat button with no text whose glyph is drawn in Paint. A glyph value other than
    /// "minimize" or "close" draws nothing, and hovering swaps the background to hoverColor.
    /// </summary>
    private static Button CaptionButton(string glyph, Color hoverColor)
    {
        var button = new Button
        {
            Text = string.Empty,
            AccessibleName = glyph == "close" ? "Закрыть" : "Свернуть",
            Width = 44,
            Height = ChromeHeight,
            FlatStyle = FlatStyle.Flat,
            BackColor = ContentChrome,
            ForeColor = Color.FromArgb(201, 201, 205),
            Margin = Padding.Empty,
            TabStop = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.MouseEnter += (_, _) => button.BackColor = hoverColor;
        button.MouseLeave += (_, _) => button.BackColor = ContentChrome;
        button.Paint += (_, args) =>
        {
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(button.ForeColor, 1.15f);
            // The minimize line sits at the vertical middle (y = 14), and the close cross is two
            // diagonals from (17,9) to (27,19).
            if (glyph == "minimize")
                args.Graphics.DrawLine(pen, 16, ChromeHeight / 2, 28, ChromeHeight / 2);
            else if (glyph == "close")
            {
                args.Graphics.DrawLine(pen, 17, 9, 27, 19);
                args.Graphics.DrawLine(pen, 27, 9, 17, 19);
            }
        };
        return button;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
    }

    private async Task StartAsync()
    {
        // Both the bundled interpreter and the script must exist under root. Otherwise the error
        // panel is shown and no process is started.
        var python = Path.Combine(root, "runtime", "Python", "pythonw.exe");
        var launcher = Path.Combine(root, "launcher.py");
        if (!File.Exists(python) || !File.Exists(launcher))
        {
            Fail("Среда лаунчера повреждена. Переустановите приложение.");
            return;
        }

        try
        {
            var portFile = Path.Combine(root, "runtime-port.json");
            // Deleting the old port file first ensures WaitForBackendAsync reads only a port
            // written by the new process.
            if (File.Exists(portFile)) File.Delete(portFile);
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = python,
                Arguments = $"\"{launcher}\"",
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Passes this process's id to the backend through an environment variable.
            startInfo.EnvironmentVariables["REDSUNS_HOST_PID"] = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            backend = System.Diagnostics.Process.Start(startInfo);
            // The handlers are attached before BeginOutputReadLine so that no early lines are
            // lost. A null Data value marks the end of the stream and is skipped.
            backend!.OutputDataReceived += (_, args) =>
            {
                if (args.Data is not null)
                    AppendBackendLog(args.Data);
            };
            backend.ErrorDataReceived += (_, args) =>
            {
                if (args.Data is not null)
                    AppendBackendLog(args.Data);
            };
            backend.BeginOutputReadLine();
            backend.BeginErrorReadLine();
            // Throws if the backend exits or never answers. The catch below logs that and shows it
            // through Fail.
            launcherUrl = await WaitForBackendAsync(portFile, backend);

            // The browser profile is kept in per-user local application data, and the autoplay
            // flag lets the page play media without a click.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RedSuns", "WebView2");
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            var environment = await CoreWebView2Environment.CreateAsync(null, userData, options);
            await webView.EnsureCoreWebView2Async(environment);

            var allowedLocalOrigin = new Uri(launcherUrl);
            webView.CoreWebView2.PermissionRequested += (_, args) =>
            {
                bool isLocalOrigin = Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) &&
                    string.Equals(uri.Scheme, allowedLocalOrigin.Scheme, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(uri.Host, allowedLocalOrigin.Host, StringComparison.OrdinalIgnoreCase) &&
                    uri.Port == allowedLocalOrigin.Port;
                // Only notification requests from that origin are granted, and the grant is not
                // saved to the profile. Other requests are left to the default handling.
                if (args.PermissionKind == CoreWebView2PermissionKind.Notifications && isLocalOrigin)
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
            // Messages are matched as raw JSON text with a regex instead of being parsed. An
            // "external" message with an http or https url opens that URL through the shell, and
            // the captured URL ends at the first quote or backslash.
            webView.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                string message = args.WebMessageAsJson;
                var externalMatch = System.Text.RegularExpressions.Regex.Match(
                    message,
                    "\\\"type\\\"\\s*:\\s*\\\"external\\\"[\\s\\S]*?\\\"url\\\"\\s*:\\s*\\\"(https?://[^\\\"\\\\]+)\\\""
                );
                if (externalMatch.Success)
                {
                    string externalUrl = externalMatch.Groups[1].Value.Replace("\\/", "/");
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(externalUrl) { UseShellExecute = true }); }
                    catch { /* browser unavailable; ignore silently */ }
                    return;
                }
                // Otherwise these checks look for the substrings anywhere in the JSON. A message
                // containing both words starts a drag and then closes the form. BeginInvoke runs
                // each action on the UI thread after this handler returns.
                if (message.IndexOf("drag", StringComparison.OrdinalIgnoreCase) >= 0)
                    BeginInvoke(new Action(BeginWindowDrag));
                if (message.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0)
                    BeginInvoke(new Action(Close));
            };
            webView.CoreWebView2.WindowCloseRequested += (_, _) => Close();
            // A failed navigation is retried after 350 ms while the backend is still running, so
            // it repeats until a load succeeds or the backend exits.
            webView.CoreWebView2.NavigationCompleted += async (_, args) =>
            {
                if (args.IsSuccess)
                {
                    Text = "RedSuns Multiplayer";
                    return;
                }
                if (backend is not null && !backend.HasExited)
                {
                    await Task.Delay(350);
                    webView.CoreWebView2.Navigate(launcherUrl);
                }
            };
            webView.CoreWebView2.Navigate(launcherUrl);
        }
        catch (Exception exception)
        {
            try
            {
                // Overwrites the log with the full exception, and Fail then appends a timestamped
                // line after it.
                File.WriteAllText(Path.Combine(root, "launcher-error.log"), exception.ToString());
            }
            catch
            {
            }

            Fail("Не удалось запустить лаунчер:\n" + exception.Message);
        }
    }

    /// <summary>
    /// Makes up to 120 attempts with 100 ms pauses, plus up to 500 ms per connect probe, so a port
    /// file that never appears fails after about 12 seconds. An IOException from a partly written
    /// file or a SocketException from a refused connect just leads to the next attempt.
    /// </summary>
    private static async Task<string> WaitForBackendAsync(string portFile, System.Diagnostics.Process backend)
    {
        for (int attempt = 0; attempt < 120; attempt++)
        {
            // Checked on every attempt so that a crash surfaces at once with its exit code.
            if (backend.HasExited)
                throw new InvalidOperationException("Локальный сервис завершился с кодом " + backend.ExitCode + ".");

            if (File.Exists(portFile))
            {
                try
                {
                    string json = File.ReadAllText(portFile);
                    var match = System.Text.RegularExpressions.Regex.Match(json, "\\\"port\\\"\\s*:\\s*(\\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int port))
                    {
                        string url = $"http://127.0.0.1:{port}/";
                        using var client = new TcpClient();
                        try
                        {
                            var connectTask = client.ConnectAsync("127.0.0.1", port);
                            // A connect that takes longer than 500 ms is abandoned, and the client
                            // is disposed by the using declaration.
                            var completed = await Task.WhenAny(connectTask, Task.Delay(500));
                            if (completed == connectTask && client.Connected)
                                return url;
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
                catch (IOException)
                {
                }
            }

            await Task.Delay(100);
        }

        throw new InvalidOperationException("Локальный сервис не запустился.");
    }

    private void StopBackend()
    {
        try
        {
            // Kills the process and then waits up to 2 seconds. Errors are ignored, since the
            // process may exit between the check and the kill.
            if (backend is not null && !backend.HasExited)
            {
                backend.Kill();
                backend.WaitForExit(2000);
            }
        }
        catch
        {
        }

        // Best-effort cleanup of the runtime port file
        try
        {
            var portFile = Path.Combine(root, "runtime-port.json");
            if (File.Exists(portFile)) File.Delete(portFile);
        }
        catch  { }
    }

    // Win32 API to drag the window (since native title bar is hidden)
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    /// <summary>
    /// Releasing mouse capture and sending a non-client left-button-down on the caption makes
    /// Windows run its own move loop, as if the title bar were dragged. It is skipped while
    /// minimized.
    /// </summary>
    private void BeginWindowDrag()
    {
        if (WindowState == FormWindowState.Minimized) return;
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
    }

    /// <summary>
    /// Each line is appended under the lock. A failed write drops the line, so logging never
    /// interrupts reading the backend output.
    /// </summary>
    private void AppendBackendLog(string line)
    {
        try
        {
            lock (backendLogLock)
                File.AppendAllText(Path.Combine(root, "launcher-backend.log"), line + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends a UTC ISO 8601 timestamped message to the error log, hides the browser and overlays
    /// a full-window panel that shows the message with advice. Each call adds another panel on top.
    /// </summary>
    private void Fail(string message)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(root, "launcher-error.log"),
                DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine
            );
        }
        catch
        {
        }
        if (webView is not null)
            webView.Visible = false;
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ContentChrome,
            Padding = new Padding(48)
        };
        var label = new Label
        {
            Dock = DockStyle.Fill,
            Text = message + Environment.NewLine + Environment.NewLine +
                   "Проверьте журнал launcher-error.log и переустановите лаунчер, если ошибка повторяется.",
            ForeColor = Color.FromArgb(226, 226, 231),
            BackColor = ContentChrome,
            Font = new Font("Segoe UI", 12F),
            TextAlign = ContentAlignment.MiddleCenter
        };
        panel.Controls.Add(label);
        Controls.Add(panel);
        panel.BringToFront();
    }
}
