namespace ScreenshotTool.Tests;

/// <summary>A folder of a test's own, removed when the test ends.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("screenshot-tool-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, true);
}
