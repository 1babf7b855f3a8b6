/*
 * Window handle, title and screen-pixel bounds, which SelectorWindow hit-tests and clips.
 */
using System.Windows;

namespace ScreenshotToolWPF;

public sealed record WindowInfo(nint Handle, string Title, Int32Rect Bounds);
