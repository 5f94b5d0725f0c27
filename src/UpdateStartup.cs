/*
 * Tells whether this launcher was started by the updater. The updater passes
 * --update-startup=<file> naming a state file; the launcher writes its state ("ready") there so
 * the updater knows the new version came up. A normal start has no such argument.
 */
using System;
using System.IO;

internal static class UpdateStartup
{
    private const string Argument = "--update-startup=";

    /// <summary>
    /// The state file named on the command line, or null on a normal start.
    /// </summary>
    private static string StateFile()
    {
        foreach (var argument in Environment.GetCommandLineArgs())
            if (argument.StartsWith(Argument, StringComparison.Ordinal) && argument.Length > Argument.Length)
                return argument.Substring(Argument.Length);
        return null;
    }

    internal static bool IsUpdating { get { return StateFile() != null; } }

    /// <summary>
    /// Overwrites the state file with the given state; does nothing on a normal start.
    /// </summary>
    internal static void Write(string state)
    {
        var file = StateFile();
        if (file != null) File.WriteAllText(file, state);
    }
}
