/*
 * Tests ShotHistory: a Save then Load round trip, the entries Load drops, and how Prune trims a
 * newest-first list.
 */
using ScreenshotToolWPF;
using Xunit;

namespace ScreenshotTool.Tests;

public class HistoryTests
{
    [Fact]
    public void SavedHistoryLoadsBackWithItsFields()
    {
        using var dir = new TempDir();
        var images = Directory.CreateDirectory(Path.Combine(dir.Path, "images")).FullName;
        var json = Path.Combine(dir.Path, "history.json");
        var entries = new[]
        {
            new HistoryEntry { FileName = "a.png", Time = new DateTime(2026, 12, 1, 9, 30, 15), Width = 800, Height = 600, SavedPath = @"C:\Shots\a.png" },
            new HistoryEntry { FileName = "b.png", Time = new DateTime(2026, 11, 30, 8, 0, 0), Width = 10, Height = 20 },
        };
        foreach (var e in entries)
        {
            // Load keeps only entries whose image exists in the images folder, so each one gets a
            // one-byte file.
            File.WriteAllBytes(Path.Combine(images, e.FileName), [1]);
        }

        ShotHistory.Save(json, entries);
        var loaded = ShotHistory.Load(json, images);

        // The tuples check order and all five fields, including the null SavedPath of b.png.
        Assert.Equal(entries.Select(e => (e.FileName, e.Time, e.Width, e.Height, e.SavedPath)),
            loaded.Select(e => (e.FileName, e.Time, e.Width, e.Height, e.SavedPath)));
    }

    [Fact]
    public void LoadDropsUnsafeNamesAndMissingImagesAndReadsOldTicks()
    {
        using var dir = new TempDir();
        var images = Directory.CreateDirectory(Path.Combine(dir.Path, "images")).FullName;
        // This file exists, so only the name check keeps "../outside.png" out.
        File.WriteAllBytes(Path.Combine(dir.Path, "outside.png"), [1]);
        File.WriteAllBytes(Path.Combine(images, "old.png"), [1]);
        var json = Path.Combine(dir.Path, "history.json");
        var time = new DateTime(2020, 5, 6, 7, 8, 9);
        // The $$ raw string lets {{time.Ticks}} interpolate while single braces stay JSON. The two
        // names with ".." must fail the name check, gone.png has no image, and old.png gives its
        // time only as ticks under "Ts".
        File.WriteAllText(json, $$"""
            [{"FileName":".."},{"FileName":"../outside.png"},{"FileName":"gone.png"},{"FileName":"old.png","Ts":{{time.Ticks}}}]
            """);

        // Assert.Single fails unless exactly one entry survives, and then returns it.
        var entry = Assert.Single(ShotHistory.Load(json, images));

        Assert.Equal(("old.png", time), (entry.FileName, entry.Time));
    }

    [Fact]
    public void HistoryThatIsNotAJsonArrayLoadsEmpty()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(Path.Combine(dir.Path, "a.png"), [1]);
        var json = Path.Combine(dir.Path, "history.json");
        // A single object rather than an array yields nothing, even though a.png exists.
        File.WriteAllText(json, """{"FileName":"a.png"}""");

        Assert.Empty(ShotHistory.Load(json, dir.Path));
    }

    [Fact]
    public void PruneKeepsTheNewestAndReturnsTheRemovedOldestFirst()
    {
        // Newest first, as the main window keeps its list.
        var list = Enumerable.Range(1, 5).Select(i => new HistoryEntry { FileName = $"{i}.png" }).ToList();

        // With five entries and a limit of 3, the list keeps 1 to 3, and the removed entries come
        // back reversed, 5 then 4.
        var removed = ShotHistory.Prune(list, 3);

        Assert.Equal(new[] { "1.png", "2.png", "3.png" }, list.Select(e => e.FileName));
        Assert.Equal(new[] { "5.png", "4.png" }, removed.Select(e => e.FileName));
    }
}
