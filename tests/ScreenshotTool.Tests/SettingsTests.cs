/*
 * Tests ShotSettings key=value files: value escaping, parsing of lines, Flag's accepted spellings,
 * and that every HotkeyChoice survives a save and load through Hotkeys.Key and Hotkeys.Parse.
 */
using ScreenshotToolWPF;
using Xunit;

namespace ScreenshotTool.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackAsWritten()
    {
        using var dir = new TempDir();
        // The ScreenshotTool subfolder does not exist yet, so this passes only if Save creates it.
        var path = Path.Combine(dir.Path, "ScreenshotTool", "settings.dat");
        // %41 would come back as "A" if the value were not escaped; the trailing space stays.
        const string folder = @"D:\Shots 100%41 = done ";
        ShotSettings.Save(path, new Dictionary<string, string> { ["folder"] = folder, ["dark"] = "1" });

        var loaded = ShotSettings.Load(path);

        Assert.Equal(folder, loaded["folder"]);
        Assert.True(ShotSettings.Flag(loaded, "dark", false));
    }

    [Fact]
    public void FlagIsSetOnlyByOneOrTrueAndDefaultsWhenMissing()
    {
        var d = new Dictionary<string, string>
        {
            ["a"] = "1", ["b"] = "true", ["c"] = "True", ["d"] = "TRUE", ["e"] = "yes", ["f"] = "0",
        };

        // "1", "true" and "True" count as set.
        Assert.All(new[] { "a", "b", "c" }, k => Assert.True(ShotSettings.Flag(d, k, false)));
        // Matching is exact, so "TRUE", "yes" and "0" are unset even with a default of true.
        Assert.All(new[] { "d", "e", "f" }, k => Assert.False(ShotSettings.Flag(d, k, true)));
        Assert.True(ShotSettings.Flag(d, "missing", true));
        Assert.False(ShotSettings.Flag(d, "missing", false));
    }

    [Fact]
    public void LoadSkipsKeylessLinesTrimsKeysAndTakesTheLastDuplicate()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "settings.dat");
        // "=orphan" has an empty key and "no separator" has no '=', so both are skipped. "  format
        // =jpg" trims to format and is then overwritten by format=png, which leaves two keys.
        File.WriteAllLines(path, ["=orphan", "no separator", "  format  =jpg", "format=png", "delay=3"]);

        var loaded = ShotSettings.Load(path);

        Assert.Equal(2, loaded.Count);
        Assert.Equal("png", loaded["format"]);
        Assert.Equal("3", loaded["delay"]);
        // A missing file loads as an empty dictionary.
        Assert.Empty(ShotSettings.Load(Path.Combine(dir.Path, "missing.dat")));
    }

    [Fact]
    public void HotkeyChoiceComesBackFromTheSettingsFile()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "settings.dat");
        foreach (var choice in Enum.GetValues<HotkeyChoice>())
        {
            // As MainWindow saves and loads it.
            ShotSettings.Save(path, new Dictionary<string, string> { ["hotkey"] = Hotkeys.Key(choice) });
            var s = ShotSettings.Load(path);
            // A missing hotkey entry passes null to Parse.
            Assert.Equal(choice, Hotkeys.Parse(s.TryGetValue("hotkey", out var hk) ? hk : null));
        }
    }

    [Fact]
    public void UnknownHotkeyTextMeansCtrlShiftSAndOffRegistersNoKeys()
    {
        // Unknown text and null both fall back to CtrlShiftS.
        Assert.Equal(HotkeyChoice.CtrlShiftS, Hotkeys.Parse("F13"));
        Assert.Equal(HotkeyChoice.CtrlShiftS, Hotkeys.Parse(null));
        Assert.Null(Hotkeys.Keys(HotkeyChoice.Off));
    }
}
