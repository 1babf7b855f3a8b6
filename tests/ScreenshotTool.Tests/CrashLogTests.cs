/*
 * Checks that CrashLog appends each entry to one crash file per day under the data folder and
 * keeps only the newest ten day files. The constructor points XDG_DATA_HOME at a fresh temp
 * folder, and Dispose restores the old value and deletes the folder.
 */
using Evnevia.Shared;
using Xunit;

namespace ScreenshotTool.Tests;

/// <summary>
/// The local application data folder is pointed at a temp folder through XDG_DATA_HOME; the
/// tests of this class run one at a time.
/// </summary>
public sealed class CrashLogTests : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// Read during field setup, before the constructor overwrites it, so Dispose can restore it; a
    /// null value removes the variable again.
    /// </summary>
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public CrashLogTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        _dir.Dispose();
    }

    /// <summary>
    /// The layout CrashLog is expected to build under XDG_DATA_HOME.
    /// </summary>
    private string Logs => Path.Combine(_dir.Path, "Evnevia", "App", "logs");

    [Fact]
    public void WriteAppendsKindAndExceptionToTheDaysLog()
    {
        CrashLog.Write("UI", new ArgumentException("first"));
        // Both writes land in the same file, named after today's local date.
        var path = CrashLog.Write("capture", new InvalidOperationException("grab failed"));

        Assert.Equal(Path.Combine(Logs, $"crash-{DateTime.Now:yyyy-MM-dd}.log"), path);
        var text = File.ReadAllText(path!);
        Assert.Contains("[UI]", text);
        Assert.Contains("System.ArgumentException: first", text);
        Assert.Contains("[capture]", text);
        Assert.Contains("System.InvalidOperationException: grab failed", text);
    }

    [Fact]
    public void WriteKeepsOnlyTheNewestTenDayFiles()
    {
        Directory.CreateDirectory(Logs);
        for (var day = 1; day <= 12; day++)
        {
            File.WriteAllText(Path.Combine(Logs, $"crash-2020-01-{day:00}.log"), "");
        }

        // A null exception still creates today's file, and writing it prunes the older ones.
        CrashLog.Write("UI", null);

        // Range(4, 9) gives days 04 to 12, and with today's file that makes ten. Days 01 to 03
        // must be deleted, and ordinal name order puts today's name last.
        var expected = Enumerable.Range(4, 9).Select(day => $"crash-2020-01-{day:00}.log")
            .Append($"crash-{DateTime.Now:yyyy-MM-dd}.log");
        Assert.Equal(expected, Directory.GetFiles(Logs).Select(Path.GetFileName).Order());
    }
}
