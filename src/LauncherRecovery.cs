/*
 * Downloads the official installer for a launcher version, for the repair panel. The base address
 * is the RecoveryBaseAddress appSetting, so a run can point it at another server.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading.Tasks;

internal static class LauncherRecovery
{
    private const string DefaultBaseAddress = "https://launcher-updates.example/stable/";

    /// <summary>
    /// Saves JalsaLinLauncher-{version}.exe into destination, creating the folder, and returns the
    /// file's full path. An HTTP error or a failed connection throws a WebException.
    /// </summary>
    internal static async Task<string> DownloadAsync(string version, string destination)
    {
        var baseAddress = ConfigurationManager.AppSettings["RecoveryBaseAddress"];
        if (string.IsNullOrEmpty(baseAddress)) baseAddress = DefaultBaseAddress;
        Directory.CreateDirectory(destination);
        var name = "JalsaLinLauncher-" + version + ".exe";
        var path = Path.GetFullPath(Path.Combine(destination, name));
        using (var client = new WebClient())
            await client.DownloadFileTaskAsync(new Uri(new Uri(baseAddress), name), path);
        return path;
    }
}
