/*
 * Tests of the launcher's jobs. Each test builds an install folder in a temporary directory with
 * the service stand-in, opens LauncherForm on it and acts as the page through the WebView2
 * stand-in's input line. Update starts need their own command line, so those tests run the exe
 * under Mono and type into it with xdotool. tests/run.sh supplies the display and a private
 * LocalApplicationData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own GUID-named root and form;
/// the assembly attribute runs tests one at a time, which matters because Serve binds one fixed
/// port and all tests share the log folder.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    private static readonly string Version = typeof(LauncherForm).Assembly.GetName().Version.ToString(3);
    private static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private readonly string root = Path.Combine(Path.GetTempPath(), "jalsalin-test-" + Guid.NewGuid().ToString("N"));
    private LauncherForm form;

    public LauncherTests()
    {
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        if (form != null && !form.IsDisposed)
        {
            // The busy marker is removed first because, as CloseWaitsWhileTheServiceIsBusy shows,
            // a present marker keeps the form open on close.
            File.Delete(Path.Combine(root, "service-busy"));
            form.Close();
            Until(() => form.IsDisposed);
        }
        // A launcher run as its own process leaves its service behind when it is killed.
        var portFile = Path.Combine(root, "runtime-port.json");
        if (File.Exists(portFile))
            try { Process.GetProcessById(int.Parse(System.Text.RegularExpressions.Regex.Match(File.ReadAllText(portFile), "\"pid\": (\\d+)").Groups[1].Value)).Kill(); } catch (ArgumentException) { }
    }

    /// <summary>
    /// Places runtime/Python/python.exe (a wrapper that runs python3) and launcher.pyc compiled
    /// from the given service source, the service stand-in by default.
    /// </summary>
    private void Install(string service = null)
    {
        var source = Path.Combine(root, "service.py");
        // The default source is launcher_service.py copied from the test output folder; a given
        // string is written as the service instead.
        if (service == null) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_service.py"), source);
        else File.WriteAllText(source, service);
        var python = Path.Combine(root, "runtime", "Python", "python.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(python));
        // A shell script under the name python.exe, so the launcher finds the runtime at that path
        // while python3 does the work.
        File.WriteAllText(python, "#!/bin/sh\nexec python3 \"$@\"\n");
        Run("chmod", "+x \"" + python + "\"");
        // doraise=True makes a syntax error in the service source raise, so python3 exits with a
        // nonzero code and Run's assertion fails the test here rather than later.
        Run("python3", "-c \"import py_compile, sys; py_compile.compile(sys.argv[1], sys.argv[2], doraise=True)\" \"" + source + "\" \"" + Path.Combine(root, "launcher.pyc") + "\"");
    }

    /// <summary>
    /// Waits for the process and asserts exit code 0, so any failing helper command fails the test
    /// at once.
    /// </summary>
    private static void Run(string file, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    private void Open()
    {
        // Set before the form exists so that awaits in the form's code resume on this thread,
        // where Until pumps the message queue.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form = new LauncherForm(root);
        form.Show();
    }

    /// <summary>
    /// Pumps the form's messages until the condition holds, failing after the timeout.
    /// </summary>
    private static void Until(Func<bool> condition, int seconds = 20)
    {
        // The condition is checked before each pump, so a condition already true returns without
        // processing any messages; otherwise messages are pumped about every 20 ms.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var inner in All(child)) yield return inner;
        }
    }

    private string Page() { return All(form).OfType<RichTextBox>().Single().Text; }

    /// <summary>
    /// LinkLabel derives from Label and is excluded; the result is null while no panel holds a
    /// plain label, and SingleOrDefault throws if two do.
    /// </summary>
    private string PanelText() { return All(form).OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).Where(l => !(l is LinkLabel)).Select(l => l.Text).SingleOrDefault(); }

    private void StartPage()
    {
        Install();
        Open();
        Until(() => Page().Contains("[page] http://127.0.0.1:"));
    }

    /// <summary>
    /// Enters a line into the WebView2 stand-in's input, as a person acting as the page does.
    /// </summary>
    private void Type(string line)
    {
        var input = All(form).OfType<TextBox>().Single();
        input.Text = line;
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });
    }

    private static string Log(string name) { return Path.Combine(LocalData, "JalsaLin", "logs", name); }

    [Fact]
    public void WindowFitsTheWorkArea()
    {
        // A 1280 by 850 window centred in a 1920 by 1040 area: (1920 − 1280) / 2 = 320 and (1040 −
        // 850) / 2 = 95.
        Assert.Equal(new Rectangle(320, 95, 1280, 850), LauncherForm.WindowBoundsForWorkArea(new Rectangle(0, 0, 1920, 1040), Point.Empty, true));
        Assert.Equal(new Rectangle(628, 178, 1280, 850), LauncherForm.WindowBoundsForWorkArea(new Rectangle(0, 0, 1920, 1040), new Point(1000, 500), false));
        // An 800 by 600 area is too small for 1280 by 850, so the window is 12 pixels inside each
        // edge (800 − 24 = 776, 600 − 24 = 576), and the point −50, −50 does not push it outside.
        Assert.Equal(new Rectangle(12, 12, 776, 576), LauncherForm.WindowBoundsForWorkArea(new Rectangle(0, 0, 800, 600), new Point(-50, -50), false));
        // A 1 by 1 area is expected back unchanged, with no margin taken off.
        Assert.Equal(new Rectangle(5, 5, 1, 1), LauncherForm.WindowBoundsForWorkArea(new Rectangle(5, 5, 1, 1), Point.Empty, true));
    }

    [Fact]
    public void StartsTheServiceAndShowsItsPage()
    {
        StartPage();
        Assert.True(File.Exists(Path.Combine(root, "runtime-port.json")));
        Assert.Contains("service listening on", File.ReadAllText(Log("launcher-backend.log")));
    }

    [Fact]
    public void MissingRuntimeShowsTheRepairPanel()
    {
        // No Install call, so the install folder has no runtime and no launcher.pyc.
        Open();
        Until(() => PanelText() != null);
        Assert.StartsWith("Среда лаунчера повреждена.", PanelText());
    }

    [Fact]
    public void ServiceThatExitsIsReportedWithItsLastError()
    {
        Install("import sys\nprint('starting')\nsys.stderr.write('port in use\\n')\nsys.exit(3)\n");
        Open();
        Until(() => PanelText() != null);
        Assert.Contains("Локальный сервис завершился с кодом 3.\nПричина: port in use", PanelText());
    }

    [Fact]
    public void StorageFolderChoiceIsPostedBack()
    {
        StartPage();
        // Accepts the folder dialog once its modal loop is running.
        var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += delegate
        {
            // Any open form other than the launcher is taken to be the folder dialog.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (dialog == null) return;
            timer.Stop();
            dialog.AcceptButton.PerformClick();
        };
        timer.Start();
        Type("{\"type\":\"choose-storage-folder\"}");
        // Type returns only after the message handler returns, so the timer is stopped here once
        // the dialog shown from that handler has been accepted.
        timer.Dispose();
        Until(() => Page().Contains("[message to page] {\"type\":\"storage-folder\",\"path\":"));
    }

    [Fact]
    public void MessagesFromThePageOnlyGrantTheMicrophone()
    {
        StartPage();
        Type("permission microphone");
        Type("permission notifications");
        // No waiting is needed because Type raises PermissionRequested synchronously;
        // notifications keep Default, the initial State of the event args, so the launcher left
        // them unset.
        Assert.Contains("[permission Microphone] Allow", Page());
        Assert.Contains("[permission Notifications] Default", Page());
    }

    [Fact]
    public void CloseWaitsWhileTheServiceIsBusy()
    {
        StartPage();
        File.WriteAllText(Path.Combine(root, "service-busy"), "");
        Type("close");
        var end = DateTime.UtcNow.AddSeconds(3);
        // The condition stays false for 3 seconds, which keeps messages pumping so the form has
        // time to react to the first close.
        Until(() => DateTime.UtcNow > end);
        Assert.False(form.IsDisposed);
        File.Delete(Path.Combine(root, "service-busy"));
        Type("close");
        Until(() => form.IsDisposed);
        // A completed close also removes the port file, so Dispose has no service left to kill.
        Assert.False(File.Exists(Path.Combine(root, "runtime-port.json")));
    }

    [Fact]
    public void RestartClosesWithoutTheBusyCheck()
    {
        StartPage();
        File.WriteAllText(Path.Combine(root, "service-busy"), "");
        Type("{\"type\":\"restart\"}");
        Until(() => form.IsDisposed);
    }

    /// <summary>
    /// Serves the installer at the tests' RecoveryBaseAddress, or answers 404, for one request.
    /// </summary>
    private static HttpListener Serve(bool found)
    {
        var listener = new HttpListener();
        // Must match the RecoveryBaseAddress the tests configure, with the installer under
        // /stable/.
        listener.Prefixes.Add("http://127.0.0.1:8417/");
        listener.Start();
        // BeginGetContext is called once, so only the first request is answered; disposing the
        // listener at the end of the using block stops it.
        listener.BeginGetContext(result =>
        {
            var context = listener.EndGetContext(result);
            var body = File.ReadAllBytes(typeof(LauncherTests).Assembly.Location);
            // 200 only when found is set and the path names this version's installer; the body is
            // written on a 404 too.
            context.Response.StatusCode = found && context.Request.Url.AbsolutePath == "/stable/JalsaLinLauncher-" + Version + ".exe" ? 200 : 404;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }, null);
        return listener;
    }

    /// <summary>
    /// The repair button is taken to be the only button with text.
    /// </summary>
    private Button Repair() { return All(form).OfType<Button>().Single(b => b.Text.Length > 0); }

    [Fact]
    public void RepairDownloadsAndStartsTheInstaller()
    {
        var installer = Path.Combine(LocalData, "JalsaLin", "update", "native-repair", "JalsaLinLauncher-" + Version + ".exe");
        // Deleted first so the existence check at the end proves this run downloaded the
        // installer.
        File.Delete(installer);
        Open();
        Until(() => PanelText() != null);
        using (Serve(true))
        {
            Repair().PerformClick();
            Until(() => form.IsDisposed);
        }
        // The installer served is this test assembly; InstallerStandIn.Main records its arguments.
        var arguments = Path.Combine(root, "installer-args");
        Until(() => File.Exists(arguments));
        // InstallerStandIn joins its arguments with spaces, so this checks the exact switches and
        // their order.
        Assert.Equal("/NORESTART /DIR=" + root, File.ReadAllText(arguments));
        Assert.True(File.Exists(installer));
    }

    [Fact]
    public void FailedRepairDownloadOffersARetry()
    {
        Open();
        Until(() => PanelText() != null);
        using (Serve(false))
        {
            Repair().PerformClick();
            Until(() => Repair().Text == "Повторить восстановление");
        }
        // The panel shows the download error, whose message carries the 404 status.
        Assert.Contains("404", PanelText());
        Assert.True(Repair().Enabled);
    }

    /// <summary>
    /// Runs the built exe from the install folder as an update start, with the service reporting
    /// the given launcherVersion.
    /// </summary>
    private Process StartUpdate(string serviceVersion)
    {
        Install();
        foreach (var name in new[] { "JalsaLinLauncher.exe", "Microsoft.Web.WebView2.Stub.dll" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(root, name));
        // UseShellExecute must be false for EnvironmentVariables to reach the child; the state
        // file sits in root, so each test gets its own.
        var start = new ProcessStartInfo("mono", "JalsaLinLauncher.exe \"--update-startup=" + Path.Combine(root, "state") + "\"") { UseShellExecute = false, WorkingDirectory = root };
        start.EnvironmentVariables["JALSALIN_LAUNCHER_VERSION"] = serviceVersion;
        return Process.Start(start);
    }

    [Fact]
    public void UpdateStartWithAnotherServiceVersionFails()
    {
        // The log folder is shared by every test in a run, so an old error log is deleted to keep
        // an earlier run from satisfying the wait.
        File.Delete(Log("launcher-error.log"));
        using (var launcher = StartUpdate("0.0.0"))
        {
            try { Until(() => File.Exists(Log("launcher-error.log")) && File.ReadAllText(Log("launcher-error.log")).Contains("Версия локального сервиса не совпадает с версией лаунчера.")); }
            finally { launcher.Kill(); }
        }
    }

    [Fact]
    public void UpdateStartReportsReadyFromThePage()
    {
        var state = Path.Combine(root, "state");
        using (var launcher = StartUpdate(Version))
        {
            try
            {
                // Clicks the input line at the bottom of the window and types the page's message
                // until the launcher has handled it.
                Until(() =>
                {
                    // Each attempt re-finds and focuses the window, so attempts made before it
                    // appears simply repeat; a nonzero xdotool exit fails the test at once through
                    // Run's assertion instead of retrying.
                    Run("xdotool", "search --sync --onlyvisible --name \"JalsaLin Multiplayer\" windowfocus --sync %1 mousemove --window %1 100 840 click 1 type '{\"type\":\"launcher-ready\"}'");
                    Run("xdotool", "key Return");
                    Thread.Sleep(1000);
                    return File.Exists(state);
                }, 40);
            }
            finally { launcher.Kill(); }
        }
        // The whole state file must be exactly "ready", since File.WriteAllText overwrites it.
        Assert.Equal("ready", File.ReadAllText(state));
    }
}

/// <summary>Stands in for the installer the repair test serves: records its arguments in the folder that /DIR names.</summary>
internal static class InstallerStandIn
{
    private static void Main(string[] args)
    {
        // Takes args[1] as the /DIR= switch, as the repair test expects "/NORESTART /DIR=<root>",
        // and writes installer-args into that folder.
        File.WriteAllText(Path.Combine(args[1].Substring("/DIR=".Length), "installer-args"), string.Join(" ", args));
    }
}
