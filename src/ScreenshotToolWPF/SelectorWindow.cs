/*
 * Shows a captured screenshot over the whole virtual screen and lets the user pick a rectangle of
 * it. The user can drag out a region, click the window under the pointer, press Enter to take the
 * monitor under the cursor, or cancel with Escape or a right-click. Pointer positions arrive in
 * DIPs relative to _root, and Sx and Sy scale them into image pixels. ShowSelection stores each
 * candidate in _selection and redraws the dim mask, frame and size tag by converting back through
 * ToDip. Window hit tests add the _vb origin to reach screen coordinates, and results are shifted
 * back into image pixels. Finish stores Result and closes the window; with placeOnScreen false the
 * window is parked off-screen and never activated, while the internal pointer methods can still
 * drive it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace ScreenshotToolWPF;

/// On-screen result picker. Presentation only; the matching logic lives in ShotMath.
/// Drags out a region or hovers a window under the cursor. The returned
/// rectangle is in PIXELS of the captured image.
public sealed class SelectorWindow : Window
{
    private static readonly Color Accent = Color.FromRgb(0x08, 0x91, 0xB2);

    private readonly BitmapSource _shot;
    /// <summary>
    /// Virtual-screen bounds in physical pixels. Adding its X/Y to an image-pixel coordinate gives
    /// a screen coordinate, and subtracting reverses that.
    /// </summary>
    private readonly Int32Rect _vb;
    private readonly IReadOnlyList<WindowInfo> _windows;
    private readonly CaptureMode _mode;
    private readonly bool _placeOnScreen;

    private readonly Grid _root;
    private readonly Path _dim;
    private readonly Rectangle _frame;
    private readonly Border _sizeTag;
    private readonly Border _hint;
    private readonly Border _loupe;
    private readonly ImageBrush _loupeBrush;
    private readonly TextBlock _loupeText;

    /// <summary>
    /// Press point in root DIPs. It is null while no left button is held, set by PointerDown and
    /// cleared by PointerUp.
    /// </summary>
    private Point? _down;
    private bool _dragging;
    /// <summary>
    /// Current candidate in image pixels, where Empty means nothing is highlighted. A finished drag
    /// returns this value.
    /// </summary>
    private Int32Rect _selection = Int32Rect.Empty;

    /// <summary>
    /// Null after Escape or a right-click; otherwise the chosen rectangle in image pixels.
    /// </summary>
    public Int32Rect? Result { get; private set; }
    internal Int32Rect Selection => _selection;

    public SelectorWindow(BitmapSource shot, Int32Rect virtualBounds, IReadOnlyList<WindowInfo> windows,
        CaptureMode mode, string hint, bool placeOnScreen = true)
    {
        _shot = shot;
        _vb = virtualBounds;
        _windows = windows;
        _mode = mode;
        _placeOnScreen = placeOnScreen;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = placeOnScreen;
        Background = System.Windows.Media.Brushes.Black;
        Cursor = mode == CaptureMode.Window ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Cross;
        Title = "Screenshot Tool";
        UseLayoutRounding = true;
        // Off-screen mode: Left = -20000 keeps the window out of view and ShowActivated = false
        // keeps it from taking focus. OnSourceInitialized and Loaded also skip placement and
        // activation in this mode.
        if (!placeOnScreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -20000;
            Top = 0;
            ShowActivated = false;
        }

        _root = new Grid();
        // Fill makes the image cover _root exactly, so Sx and Sy are plain scale factors.
        // Nearest-neighbour scaling keeps pixels sharp when DIPs and pixels differ.
        var image = new Image { Source = shot, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        _root.Children.Add(image);

        // Black overlay at alpha 0x78 that ShowSelection cuts a hole into. It is not hit-testable,
        // so mouse input reaches the window.
        _dim = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x78, 0, 0, 0)), IsHitTestVisible = false };
        _root.Children.Add(_dim);

        _frame = new Rectangle
        {
            Stroke = new SolidColorBrush(Accent),
            StrokeThickness = 2,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
        _root.Children.Add(_frame);

        _sizeTag = MakeTag();
        _root.Children.Add(_sizeTag);

        _hint = MakeTag();
        _hint.Padding = new Thickness(16, 9, 16, 9);
        _hint.CornerRadius = new CornerRadius(8);
        ((TextBlock)_hint.Child).Text = hint;
        ((TextBlock)_hint.Child).FontSize = 13;
        _root.Children.Add(_hint);

        // The loupe: a magnified pixel grid under the cursor.
        _loupeBrush = new ImageBrush(shot) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_loupeBrush, BitmapScalingMode.NearestNeighbor);
        // The 120-DIP grid shows 15×15 pixels, so each pixel appears 8 DIPs wide. The two 1.5-DIP
        // rectangles form a centred crosshair.
        var lg = new Grid { Width = 120, Height = 120 };
        lg.Children.Add(new Rectangle { Fill = _loupeBrush });
        lg.Children.Add(new Rectangle { Width = 1.5, Fill = new SolidColorBrush(Color.FromArgb(0xB0, Accent.R, Accent.G, Accent.B)) });
        lg.Children.Add(new Rectangle { Height = 1.5, Fill = new SolidColorBrush(Color.FromArgb(0xB0, Accent.R, Accent.G, Accent.B)) });
        _loupeText = new TextBlock { Foreground = System.Windows.Media.Brushes.White, FontSize = 10.5,
            FontFamily = new FontFamily("Segoe UI"), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 1) };
        var lstack = new StackPanel();
        lstack.Children.Add(new Border { BorderBrush = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(1.5), Child = lg });
        lstack.Children.Add(_loupeText);
        _loupe = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x08, 0x33, 0x44)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Child = lstack,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _root.Children.Add(_loupe);

        Content = _root;

        // Capturing the mouse keeps move and up events coming to this window for the whole drag.
        MouseLeftButtonDown += (_, e) => { CaptureMouse(); PointerDown(e.GetPosition(_root)); };
        MouseMove += (_, e) => PointerMove(e.GetPosition(_root));
        MouseLeftButtonUp += (_, e) => { ReleaseMouseCapture(); PointerUp(e.GetPosition(_root)); };
        MouseRightButtonUp += (_, _) => Finish(null);
        KeyDown += (_, e) => PressKey(e.Key);
        Loaded += (_, _) =>
        {
            // Runs after layout, so the dim mask covers the real ActualWidth and ActualHeight
            // rather than the 1×1 fallback.
            ShowSelection(Int32Rect.Empty);
            if (!_placeOnScreen)
                return;
            Activate();
            Focus();
            Keyboard.Focus(this);
            PlaceHint();
            // Light the thing under the cursor now, not after the first twitch.
            PointerMove(Mouse.GetPosition(_root));
        };
    }

    private static Border MakeTag()
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x08, 0x33, 0x44)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = new TextBlock { Foreground = System.Windows.Media.Brushes.White, FontSize = 11.5,
                FontFamily = new FontFamily("Segoe UI Semibold") },
        };
    }

    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint after,
        int x, int y, int cx, int cy, uint flags);

    // DPI-change messages are swallowed on this window, and it is placed over the whole
    // virtual screen in physical pixels. ShowSelection converts through ToDip.
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (!_placeOnScreen)
            return;
        var src = (HwndSource)PresentationSource.FromVisual(this)!;
        src.AddHook((nint h, int msg, nint w, nint l, ref bool handled) =>
        {
            // Handling WM_DPICHANGED keeps the window at the physical size and position
            // SetWindowPos gave it.
            if (msg == 0x2E0 /*WM_DPICHANGED*/) handled = true;
            return nint.Zero;
        });
        // The size is in raw pixels, so _root's DIP size can differ from the image's pixel size.
        // Sx and Sy absorb that difference.
        SetWindowPos(src.Handle, /*HWND_TOPMOST*/ new nint(-1), _vb.X, _vb.Y, _vb.Width, _vb.Height, 0x0040 /*SWP_SHOWWINDOW*/);
    }

    // ---- mapping --------------------------------------------------------

    private double Sx => _shot.PixelWidth / Math.Max(1, _root.ActualWidth);
    private double Sy => _shot.PixelHeight / Math.Max(1, _root.ActualHeight);

    /// <summary>
    /// Divides by the scale. With Sx = Sy = 1.5, the pixel rect (300,150,600,300) becomes the DIP
    /// rect (200,100,400,200).
    /// </summary>
    private Rect ToDip(Int32Rect r) => new(r.X / Sx, r.Y / Sy, r.Width / Sx, r.Height / Sy);

    private void PlaceHint()
    {
        // Clips the monitor under the cursor to the virtual screen and makes it image-relative. It
        // then centres the hint horizontally, 24 DIPs below that monitor's top, and leaves it
        // unmoved if the overlap is empty.
        var (cx, cy) = ScreenGrab.Cursor();
        var monBounds = ShotMath.Intersect(ScreenGrab.MonitorAt(cx, cy), _vb);
        if (monBounds.IsEmpty)
            return;
        var r = ToDip(new Int32Rect(monBounds.X - _vb.X, monBounds.Y - _vb.Y, monBounds.Width, monBounds.Height));
        _hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _hint.Margin = new Thickness(r.X + (r.Width - _hint.DesiredSize.Width) / 2, r.Y + 24, 0, 0);
    }

    // ---- pointer --------------------------------------------------------

    internal void PointerDown(Point p)
    {
        _down = p;
        _dragging = false;
    }

    internal void PointerMove(Point p)
    {
        // Window mode ignores drags and always falls through to hover highlighting.
        if (_down is { } d && _mode != CaptureMode.Window)
        {
            // Moving more than 4 DIPs on either axis turns a press into a drag; smaller jitter
            // still counts as a click.
            if (!_dragging && (Math.Abs(p.X - d.X) > 4 || Math.Abs(p.Y - d.Y) > 4))
                _dragging = true;
            if (_dragging)
            {
                // Passes the root's DIP size and the image's pixel size so that the rectangle
                // between press and pointer comes back in image pixels.
                ShowSelection(ShotMath.ToPixels(ShotMath.FromPoints(d, p),
                    _root.ActualWidth, _root.ActualHeight, _shot.PixelWidth, _shot.PixelHeight));
                UpdateLoupe(p);
                return;
            }
        }
        // Hover, or a press still under the drag threshold, highlights the window under the
        // pointer.
        ShowSelection(WindowUnder(p));
        UpdateLoupe(p);
    }

    internal void PointerUp(Point p)
    {
        bool wasDrag = _dragging;
        _down = null;
        _dragging = false;
        if (wasDrag)
        {
            // A drag under 4 pixels in either dimension is dropped and the highlight cleared, and
            // the window stays open.
            if (_selection.Width >= 4 && _selection.Height >= 4)
                Finish(_selection);
            else
                ShowSelection(Int32Rect.Empty);
            return;
        }
        // A click finishes with the window under the release point; where no window is found,
        // nothing happens.
        var w = WindowUnder(p);
        if (!w.IsEmpty)
            Finish(w);
    }

    internal void PressKey(Key key)
    {
        if (key == Key.Escape)
        {
            Finish(null);
            return;
        }
        if (key == Key.Enter)
        {
            // Uses the cursor's monitor clipped to the virtual screen, in image pixels, or the
            // whole image when there is no overlap.
            var (px, py) = ScreenGrab.Cursor();
            var m = ShotMath.Intersect(ScreenGrab.MonitorAt(px, py), _vb);
            Finish(m.IsEmpty ? new Int32Rect(0, 0, _shot.PixelWidth, _shot.PixelHeight)
                : new Int32Rect(m.X - _vb.X, m.Y - _vb.Y, m.Width, m.Height));
        }
    }

    private Int32Rect WindowUnder(Point p)
    {
        // Example: p.X = 100, Sx = 1.5 and _vb.X = -1920 give 150 - 1920 = -1770 in screen pixels.
        int px = (int)(p.X * Sx) + _vb.X;
        int py = (int)(p.Y * Sy) + _vb.Y;
        var w = ShotMath.WindowAt(_windows, px, py);
        if (w is null)
            return Int32Rect.Empty;
        var c = ShotMath.Intersect(w.Bounds, _vb);
        // Windows extending past the virtual screen are clipped first, then shifted back into
        // image pixels.
        return c.IsEmpty ? c : new Int32Rect(c.X - _vb.X, c.Y - _vb.Y, c.Width, c.Height);
    }

    // ---- drawing --------------------------------------------------------

    private void ShowSelection(Int32Rect sel)
    {
        _selection = sel;
        var whole = new RectangleGeometry(new Rect(0, 0, Math.Max(1, _root.ActualWidth), Math.Max(1, _root.ActualHeight)));
        if (sel.IsEmpty)
        {
            _dim.Data = whole;
            _frame.Visibility = _sizeTag.Visibility = Visibility.Collapsed;
            return;
        }
        var r = ToDip(sel);
        // Excluding the selection from the full-root rectangle leaves it undimmed.
        _dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude, whole, new RectangleGeometry(r));
        // A rectangle's stroke lies inside its bounds, so growing 1 DIP each way centres the 2-DIP
        // stroke on the selection edge.
        _frame.Margin = new Thickness(r.X - 1, r.Y - 1, 0, 0);
        _frame.Width = r.Width + 2;
        _frame.Height = r.Height + 2;
        _frame.Visibility = Visibility.Visible;

        ((TextBlock)_sizeTag.Child).Text = $"{sel.Width} × {sel.Height} px";
        _sizeTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The tag sits 6 DIPs above the selection; if that puts its top under 4, it moves 6 DIPs
        // inside the top edge.
        double ty = r.Y - _sizeTag.DesiredSize.Height - 6;
        if (ty < 4)
            ty = r.Y + 6;
        _sizeTag.Margin = new Thickness(Math.Max(4, r.X), ty, 0, 0);
        _sizeTag.Visibility = Visibility.Visible;
    }

    private void UpdateLoupe(Point p)
    {
        // The loupe is hidden in window mode and before layout.
        if (_mode == CaptureMode.Window || _root.ActualWidth < 1)
        {
            _loupe.Visibility = Visibility.Collapsed;
            return;
        }
        double sx = p.X * Sx, sy = p.Y * Sy;
        // Viewbox snaps to the pixel the cursor is in and centres it, so sub-pixel movement is
        // steady.
        _loupeBrush.Viewbox = new Rect(Math.Floor(sx) - 7, Math.Floor(sy) - 7, 15, 15);
        // The label shows virtual-screen pixel coordinates.
        _loupeText.Text = $"{(int)sx + _vb.X}, {(int)sy + _vb.Y}";

        _loupe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var ds = _loupe.DesiredSize;
        // Placed 22 DIPs down-right of the pointer, flipped to the other side when it would
        // overflow, then clamped at 0.
        double mx = p.X + 22, my = p.Y + 22;
        if (mx + ds.Width > _root.ActualWidth) mx = p.X - 22 - ds.Width;
        if (my + ds.Height > _root.ActualHeight) my = p.Y - 22 - ds.Height;
        _loupe.Margin = new Thickness(Math.Max(0, mx), Math.Max(0, my), 0, 0);
        _loupe.Visibility = Visibility.Visible;
    }

    private void Finish(Int32Rect? result)
    {
        // Result is set before Close so the caller can read it once the window has closed.
        Result = result;
        Close();
    }
}
