using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class LauncherHost
{
    /// <summary>
    /// Kept in a static field so the named mutex stays owned for the whole run.
    /// </summary>
    private static Mutex instanceMutex;

    [STAThread]
    private static void Main()
    {
        // The Local\ prefix limits the check to the current user session; the first caller gets
        // ownership.
        instanceMutex = new Mutex(true, @"Local\redsunsLauncher", out bool isFirstInstance);
        if (!isFirstInstance)
        {
            MessageBox.Show("RedSuns Multiplayer уже запущен.", "RedSuns Multiplayer");
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The launcher form receives the folder holding the running executable.
        var gameDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        try
        {
            Application.Run(new LauncherForm(gameDir));
        }
        finally
        {
            // Released on the thread that acquired it, even if the form throws.
            instanceMutex.ReleaseMutex();
            instanceMutex.Dispose();
        }
    }
}
