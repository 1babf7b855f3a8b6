using System.Diagnostics;
using System.IO;

namespace Evnevia.Shared;

/// <summary>
/// Opening an Explorer window from the app.
///
/// Explorer is always started by its absolute path in the Windows folder, without
/// the shell and without a lookup through `PATH`, so no other `explorer.exe`
/// lying around the disk can be picked up instead.
/// </summary>
internal static class SafeShell
{
    internal static string ExplorerPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    /// <summary>Opens the folder in Explorer.</summary>
    internal static void OpenFolder(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
        // Quotes are stripped so the path cannot close its quoting and add extra Explorer
        // arguments.
        Run("\"" + dir.Replace("\"", "") + "\"");
    }

    /// <summary>Opens Explorer with the file selected. For a nonexistent file at least the folder itself.</summary>
    internal static void SelectFile(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return;
        if (File.Exists(file))
        {
            Run("/select,\"" + file.Replace("\"", "") + "\"");
            return;
        }
        // A missing file falls back to its folder, and only if that folder exists.
        OpenFolder(Path.GetDirectoryName(file));
    }

    private static void Run(string args)
    {
        // UseShellExecute is false, so the exact executable path is run. Failures are ignored.
        try { Process.Start(new ProcessStartInfo(ExplorerPath, args) { UseShellExecute = false })?.Dispose(); }
        catch { }
    }
}
