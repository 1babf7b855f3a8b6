using System.ComponentModel;
using System.IO;

namespace ScreenshotToolWPF;

/// <summary>
/// One item of the main window's history list. The item template binds Entry, and the item
/// buttons carry the whole item in their Tag.
/// </summary>
public sealed class HistoryVm : INotifyPropertyChanged
{
    public HistoryVm(HistoryEntry entry, MainWindow owner)
    {
        Entry = entry;
    }

    public HistoryEntry Entry { get; }

    /// <summary>The entry's image file in the history's images folder.</summary>
    public string FullPath => Path.Combine(MainWindow.ImagesDir, Entry.FileName);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Redraws the bound list item, e.g. after a language switch.</summary>
    public void Refresh()
    {
        // An empty name tells the bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>The editor saved a new image (perhaps cropped), so the item is redrawn.</summary>
    public void InvalidateThumbnail()
    {
        Refresh();
    }
}
