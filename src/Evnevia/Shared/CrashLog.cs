using System.Globalization;
using System.IO;
using System.Reflection;

namespace Evnevia.Shared;

/// <summary>
/// Writes unhandled exceptions to a log file instead of letting the process silently die.
///
/// The writing never throws, and the dialog refuses to reenter itself - because a
/// log that breaks the app, or a stack of error boxes on a dying UI,
/// is worse than the crash itself.
/// </summary>
internal static class CrashLog
{
    private const int MaxLogFiles = 10;
    private static readonly object _lock = new();
    private static int _dialogOpen;
    private static string _appName = "App";

    /// <summary>Folder holding the logs for the current user. Stable across builds/versions.</summary>
    internal static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evnevia", _appName, "logs");

    /// <param name="appName">Short name - goes into the log folder path and the dialog title.</param>
    internal static void Install(System.Windows.Application app, string appName)
    {
        // The name becomes a folder in the log path, so characters invalid in file names are
        // dropped before use.
        _appName = new string(appName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());

        // This one does not take the process down - the exception is marked handled
        // and the app keeps running after the dialog.
        app.DispatcherUnhandledException += (_, e) =>
        {
            // Logged before the dialog, so the dialog can show the log path. Handled is set only
            // after the modal dialog closes.
            var log = Write("UI", e.Exception);
            ShowDialog(e.Exception, log);
            e.Handled = true;
        };

        // Only logged; a terminating exception is marked as fatal.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.IsTerminating ? "FATAL" : "DOMAIN", e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("TASK", e.Exception);
            // Marks the exception observed so it is not raised any further.
            e.SetObserved();
        };
    }

    /// <summary>Writes to the log, returns the path (null if it did not succeed).</summary>
    internal static string? Write(string kind, Exception? ex)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(LogDirectory);
                // One file per local day. The zero-padded year-month-day name makes name order
                // match date order.
                var path = Path.Combine(LogDirectory, $"crash-{DateTime.Now:yyyy-MM-dd}.log");
                var asm = Assembly.GetEntryAssembly()?.GetName();
                var entry = $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{kind}] {asm?.Name} {asm?.Version} | {Environment.OSVersion} | .NET {Environment.Version} | {CultureInfo.CurrentCulture.Name}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}";
                File.AppendAllText(path, entry);
                // Pruning runs inside the lock, so two writers never delete files at the same
                // time.
                Prune();
                return path;
            }
        }
        catch
        {
            // The last resort must in no circumstances be the thing that kills the app.
            return null;
        }
    }

    private static void Prune()
    {
        // Name order is newest first, so the first ten are kept. With 12 files, the two oldest
        // days go.
        foreach (var old in new DirectoryInfo(LogDirectory).GetFiles("crash-*.log")
                     .OrderByDescending(f => f.Name).Skip(MaxLogFiles))
            try { old.Delete(); } catch { } // locked - it will go out next time
    }

    private static void ShowDialog(Exception ex, string? logPath)
    {
        // Reentrance: an error raised while the dialog is open must not open another one.
        if (Interlocked.Exchange(ref _dialogOpen, 1) == 1) return;
        try
        {
            // Only sk, cs and de have translations; any other language falls back to English.
            var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var msg = lang switch
            {
                "sk" => "Nastala neočakávaná chyba. Aplikácia pokračuje, ale posledná akcia sa nemusela dokončiť.",
                "cs" => "Došlo k neočekávané chybě. Aplikace pokračuje, ale poslední akce se nemusela dokončit.",
                "de" => "Ein unerwarteter Fehler ist aufgetreten. Die App läuft weiter, die letzte Aktion wurde evtl. nicht abgeschlossen.",
                _ => "An unexpected error occurred. The app keeps running, but the last action may not have completed.",
            };
            // With no log path, because the write failed, the dialog leaves out the log line.
            var hint = logPath == null ? "" : lang switch
            {
                "sk" => "\n\nZáznam o chybe: " + logPath,
                "cs" => "\n\nZáznam o chybě: " + logPath,
                "de" => "\n\nFehlerprotokoll: " + logPath,
                _ => "\n\nError log: " + logPath,
            };
            System.Windows.MessageBox.Show(msg + "\n\n" + ex.Message + hint, _appName,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        catch { }
        finally { Interlocked.Exchange(ref _dialogOpen, 0); }
    }
}
