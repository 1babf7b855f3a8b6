/*
 * Runs an editor window over a bitmap: an Image shows the base picture, a Canvas of the same pixel
 * size holds the markup, and mouse or test-hook calls flow through PointerDown, PointerMove and
 * PointerUp to draw, erase, pixelate or crop. Every finished change becomes an Edit record pushed
 * through Commit, so Undo and Redo only ever replay Revert or Apply on the canvas and on _source.
 * Zoom is a ScaleTransform on the grid that holds both layers, so canvas coordinates stay in image
 * pixels at every zoom. Saving, copying and Save As all go through Flatten, which renders the
 * image plus the canvas at real pixel size. The _dirty flag drives the unsaved-changes prompt on
 * close and is cleared only by a successful in-place save or by Discard.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using DrawingColor = System.Drawing.Color;
using Path = System.Windows.Shapes.Path;
using WinPoint = System.Windows.Point;
using WinSize = System.Windows.Size;

namespace ScreenshotToolWPF;

/// <summary>Annotate / crop result: an image plus the markup.</summary>
public partial class AnnotationWindow : Window
{
    // ---------------- tools, models, history ----------------

    internal enum Tool { Arrow, Line, Rect, Ellipse, Highlight, Text, Step, Pen, Eraser, Blur, Crop }

    /// <summary>One undoable action, stored as where it came from / where it went.</summary>
    private abstract record Edit;
    /// <summary>
    /// Pushed for every new shape, step, text block and pixelate patch; undo removes the element
    /// and redo re-adds the same instance.
    /// </summary>
    private sealed record AddEdit(UIElement Element) : Edit;
    /// <summary>
    /// Carries a list so one entry can hold a single erased element or every element removed by
    /// Clear.
    /// </summary>
    private sealed record RemoveEdit(List<UIElement> Elements) : Edit;
    /// <summary>
    /// Keeps the uncropped image and the separate markup elements, so undo restores editable
    /// annotations rather than the baked pixels.
    /// </summary>
    private sealed record CropEdit(BitmapSource OldSource, List<UIElement> OldElements,
                                   BitmapSource NewSource) : Edit;

    /// <summary>
    /// Same letters that ApplyLabels shows in the tool tips; used only when no modifier key is
    /// held.
    /// </summary>
    private static readonly Dictionary<Key, Tool> ToolKeys = new()
    {
        [Key.A] = Tool.Arrow, [Key.L] = Tool.Line, [Key.R] = Tool.Rect, [Key.E] = Tool.Ellipse,
        [Key.H] = Tool.Highlight, [Key.T] = Tool.Text, [Key.N] = Tool.Step, [Key.P] = Tool.Pen,
        [Key.X] = Tool.Eraser, [Key.B] = Tool.Blur, [Key.C] = Tool.Crop,
    };

    // ---------------- state ----------------

    private BitmapSource _source;
    /// <summary>
    /// Maps label keys such as "editor_title" to display text; every visible string and status
    /// message goes through it.
    /// </summary>
    private readonly Func<string, string> _t;
    private readonly string? _targetPath;     // file to overwrite in place
    private readonly string? _savedPath;      // screenshot file to overwrite, if its folder still exists
    private readonly string _saveAsDir;
    private readonly string _filePrefix;
    /// <summary>
    /// Used as a stack (last entry is undone first); a List so the newest entry can be read by
    /// index.
    /// </summary>
    private readonly List<Edit> _undo = [];
    /// <summary>
    /// Emptied by Commit, so any new edit after an undo drops the redo chain.
    /// </summary>
    private readonly Stack<Edit> _redo = [];
    private Tool _tool = Tool.Arrow;
    private Color _color = Color.FromRgb(0xEF, 0x44, 0x44);
    private double _stroke = 4;
    /// <summary>
    /// Set by Commit and by every undo or redo; cleared only by a successful SaveInPlace or by
    /// Discard.
    /// </summary>
    private bool _dirty;

    // zoom
    private readonly ScaleTransform _zoom = new(1, 1);
    /// <summary>
    /// True while the zoom follows the window size; any manual zoom through SetZoom without keepFit
    /// turns it off.
    /// </summary>
    private bool _fitMode = true;
    /// <summary>
    /// Screen scales (image pixel to physical pixel) that ZoomStep moves between, not raw ScaleX
    /// values.
    /// </summary>
    private static readonly double[] Steps = { 0.10, 0.25, 0.33, 0.50, 0.67, 0.75, 1, 1.25, 1.50, 2, 3, 4, 6, 8 };

    // drawing
    private WinPoint _start;
    /// <summary>
    /// True from pointer-down to pointer-up for drag tools and the eraser; Text and Step are single
    /// clicks and never set it.
    /// </summary>
    private bool _drawing;
    /// <summary>
    /// The shape being drawn; null once PointerUp commits or discards it.
    /// </summary>
    private UIElement? _active;
    /// <summary>
    /// The open text box while the text tool is editing; non-null also makes the window ignore its
    /// own shortcuts.
    /// </summary>
    private TextBox? _textBox;

    /// <summary>Fired after a successful overwrite-in-place, with what was saved.</summary>
    public event Action<BitmapSource>? Saved;

    /// <summary>
    /// Takes the image, the label lookup, the in-place and mirror save paths, the Save As folder
    /// and the file-name prefix.
    /// </summary>
    public AnnotationWindow(BitmapSource source, Func<string, string> t,
                            string? targetPath, string? savedPath, string saveAsDir, string filePrefix)
    {
        InitializeComponent();
        _t = t;
        _targetPath = targetPath;
        _savedPath = savedPath;
        _saveAsDir = saveAsDir;
        _filePrefix = filePrefix;
        _source = source;
        // A LayoutTransform rather than a RenderTransform changes the grid's laid-out size, so the
        // scroller's scroll range follows the zoom.
        editGrid.LayoutTransform = _zoom;
        SetSource(source);

        // Initial toolbar state: arrow tool, medium width and the red swatch, matching the field
        // defaults.
        tbArrow.IsChecked = true;
        widthMedium.IsChecked = true;
        swRed.IsChecked = true;
        ApplyLabels();
        UpdateButtons();

        // Fitting waits for Loaded because the scroller has no ActualWidth before layout, and
        // FitToWindow returns early on a non-positive size.
        Loaded += (_, _) =>
        {
            FitToWindow();
            Focus();
        };
        // Re-fit when the window itself is resized.
        scroller.SizeChanged += (_, _) => { if (_fitMode) FitToWindow(); };
    }

    /// <summary>Base image + canvas layers, sized to the image.</summary>
    private void SetSource(BitmapSource src)
    {
        // Both layers get the image's pixel size, so one canvas unit is one image pixel and
        // annotation coordinates can be used as pixel rectangles.
        _source = src;
        imgBase.Source = src;
        editGrid.Width = annCanvas.Width = src.PixelWidth;
        editGrid.Height = annCanvas.Height = src.PixelHeight;
        UpdateInfo();
    }

    // ---------------- labels & tool selection ----------------

    private void ApplyLabels()
    {
        Title = _t("editor_title");
        btnUndo.Content = "↶  " + _t("editor_undo");
        btnRedo.Content = "↷  " + _t("editor_redo");
        btnClear.Content = _t("editor_clear");
        btnCancel.Content = _t("editor_close");
        btnSaveAs.Content = _t("editor_save_as");
        btnCopy.Content = _t("editor_copy");
        btnSave.Content = _t("editor_save");
        btnUndo.ToolTip = "Ctrl+Z";
        btnRedo.ToolTip = "Ctrl+Y";
        btnCopy.ToolTip = "Ctrl+C";
        btnSave.ToolTip = _t("editor_save_tip");
        btnSaveAs.ToolTip = "Ctrl+Shift+S";
        btnZoomOut.ToolTip = btnZoomIn.ToolTip = _t("editor_zoom_tip");
        btnZoomFit.ToolTip = _t("editor_fit");

        // Each tuple pairs a tool button with its label key and its shortcut letter, giving tips
        // such as "Arrow  (A)".
        foreach (var (btn, key, letter) in new[]
        {
            (tbArrow, "tool_arrow", "A"), (tbLine, "tool_line", "L"), (tbRect, "tool_rect", "R"),
            (tbEllipse, "tool_ellipse", "E"), (tbHighlight, "tool_highlight", "H"), (tbText, "tool_text", "T"),
            (tbStep, "tool_step", "N"), (tbPen, "tool_pen", "P"), (tbBlur, "tool_blur", "B"),
            (tbCrop, "tool_crop", "C"), (tbEraser, "tool_eraser", "X"),
        })
            btn.ToolTip = _t(key) + "  (" + letter + ")";

        widthThin.ToolTip = _t("width_thin");
        widthMedium.ToolTip = _t("width_medium");
        widthThick.ToolTip = _t("width_thick");
        swCustom.ToolTip = _t("color_custom");
    }

    /// <summary>
    /// Order here does not matter; SelectTool matches buttons by their Tag string.
    /// </summary>
    private IEnumerable<ToggleButton> ToolButtons =>
        new ToggleButton[] { tbArrow, tbLine, tbRect, tbEllipse, tbHighlight, tbText, tbStep, tbPen, tbBlur, tbCrop, tbEraser };

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag must be the exact Tool enum name; Enum.Parse throws on any other text.
        if (sender is ToggleButton tb)
            SelectTool(Enum.Parse<Tool>((string)tb.Tag));
    }

    internal void SelectTool(Tool tool)
    {
        // Finalizes any open text box first, so switching tools never leaves a half-edited box
        // behind.
        CommitText();
        _tool = tool;
        // Checks only the button whose Tag equals the new tool name, keeping the toggle buttons
        // mutually exclusive.
        foreach (var b in ToolButtons)
            b.IsChecked = b.Tag is string k && k == tool.ToString();

        annCanvas.Cursor = tool switch
        {
            Tool.Text => Cursors.IBeam,
            Tool.Eraser => Cursors.Hand,
            _ => Cursors.Cross,
        };
        // Only tools with a non-obvious gesture get a hint; the rest clear the status line.
        lblStatus.Text = tool switch
        {
            Tool.Crop => _t("hint_crop"),
            Tool.Blur => _t("hint_blur"),
            Tool.Eraser => _t("hint_eraser"),
            Tool.Text => _t("hint_text"),
            Tool.Step => _t("hint_step"),
            _ => ""
        };
    }

    private void Width_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton tb) return;
        // These are toggle buttons, not radio buttons, so exclusivity is kept by hand.
        foreach (var b in new[] { widthThin, widthMedium, widthThick })
            b.IsChecked = b == tb;
        // Invariant culture makes a decimal Tag parse the same under any UI locale.
        _stroke = double.Parse((string)tb.Tag!, CultureInfo.InvariantCulture);
    }

    private void Swatch_Checked(object sender, RoutedEventArgs e)
    {
        // The swatch's own background brush is the source of the chosen color.
        if (sender is RadioButton rb && rb.Background is SolidColorBrush b)
            _color = b.Color;
    }

    private void SwatchCustom_Click(object sender, RoutedEventArgs e)
    {
        // Uses the Windows Forms color dialog, seeded with the current color; the alpha is dropped
        // because only RGB is kept.
        using var dlg = new System.Windows.Forms.ColorDialog
        {
            Color = DrawingColor.FromArgb(_color.R, _color.G, _color.B),
            FullOpen = true,
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // On OK the custom swatch is painted with the choice and its placeholder text is
            // hidden, then execution continues to check the swatch.
            _color = Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B);
            swCustom.Background = new SolidColorBrush(_color);
            ((TextBlock)swCustom.Content).Visibility = Visibility.Collapsed;
        }
        else if (swCustom.Background is not SolidColorBrush { Color.A: > 0 })
        {
            // Cancelled with no previous custom color — fall back to a preset.
            ((new[] { swRed, swYellow, swGreen, swBlue, swWhite, swBlack })
                .FirstOrDefault(s => ((SolidColorBrush)s.Background).Color == _color) ?? swRed)
                .IsChecked = true;
            // Returns so the lines below, which read the custom swatch's color, do not run on a
            // swatch that has none.
            return;
        }
        // Cancel with a previous custom color reselects it, so _color matches the swatch that ends
        // up checked.
        _color = ((SolidColorBrush)swCustom.Background).Color;
        swCustom.IsChecked = true;
    }

    /// <summary>Test hook — picks a color the way a swatch would.</summary>
    internal void SetColor(Color c) => _color = c;

    /// <summary>
    /// Each call builds a new frozen brush, so an element keeps its color even after _color
    /// changes.
    /// </summary>
    private Brush ColorBrush => Frozen(new SolidColorBrush(_color));
    private static Brush Frozen(SolidColorBrush b) { b.Freeze(); return b; }

    /// <summary>Font size for the text tool, chosen by stroke width.</summary>
    private double TextSize =>
        _stroke <= 2 ? 18 : _stroke <= 4 ? 26 : 38;

    // ---------------- mouse input ----------------

    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click of a double-click has already run PointerDown, so the second click is
        // ignored.
        if (e.ClickCount > 1) return;  // double-click only commits text
        // Capture keeps move and up events coming when a drag leaves the canvas.
        annCanvas.CaptureMouse();
        PointerDown(e.GetPosition(annCanvas));
        e.Handled = true;
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drawing)
            PointerMove(e.GetPosition(annCanvas));
    }

    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Released before PointerUp so capture never lingers, even when PointerUp returns early.
        annCanvas.ReleaseMouseCapture();
        PointerUp(e.GetPosition(annCanvas));
    }

    internal void PointerDown(WinPoint p)
    {
        // A click while a text box is open first commits that text.
        if (_textBox != null)
        {
            CommitText();
            // With the text tool the click only closes the box; a following click starts a new
            // one.
            if (_tool == Tool.Text) return;     // this click was the click-away
        }
        _start = p;

        switch (_tool)
        {
            case Tool.Text: StartText(p); break;
            case Tool.Step: PlaceStep(p); break;
            // The eraser removes what is under the press point at once and keeps erasing while
            // dragging.
            case Tool.Eraser: _drawing = true; EraseAt(p); break;

            default:
                _drawing = true;
                // Every drag tool creates its element here at zero size; PointerMove then grows
                // it.
                UIElement el = _tool switch
                {
                    Tool.Arrow => new Path { Fill = ColorBrush, Data = ArrowGeometry(p, p, _stroke) },
                    Tool.Rect => new Rectangle { Stroke = ColorBrush, StrokeThickness = _stroke, RadiusX = 2, RadiusY = 2 },
                    Tool.Ellipse => new Ellipse { Stroke = ColorBrush, StrokeThickness = _stroke },
                    Tool.Highlight => new Rectangle { Fill = Frozen(new SolidColorBrush(Color.FromArgb(0x66, _color.R, _color.G, _color.B))) },
                    Tool.Line => new Line
                    {
                        X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                        Stroke = ColorBrush, StrokeThickness = _stroke,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    },
                    Tool.Pen => new Polyline
                    {
                        Stroke = ColorBrush, StrokeThickness = _stroke,
                        StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        Points = [p],
                    },
                    // Blur + Crop preview both as the same dashed selection box.
                    _ => new Rectangle
                    {
                        Stroke = Brushes.White, StrokeThickness = 1.5,
                        StrokeDashArray = [4, 3],
                        Fill = Frozen(new SolidColorBrush(Color.FromArgb(0x40, 0x08, 0x91, 0xB2))),
                    },
                };
                _active = el;
                // Line, Path and Polyline carry their own coordinates; other shapes are placed by
                // Canvas.Left/Top and sized in PointerMove.
                if (el is Shape s and not (Line or Path or Polyline))
                {
                    Canvas.SetLeft(s, p.X);
                    Canvas.SetTop(s, p.Y);
                }
                annCanvas.Children.Add(el);
                break;
        }
    }

    internal void PointerMove(WinPoint p)
    {
        // Guards test-hook calls that arrive without a press or after a single-click tool.
        if (!_drawing) return;
        // Only the moving point is clamped to the image; _start stays where the press happened.
        p = ClampToImage(p);

        if (_tool == Tool.Eraser) { EraseAt(p); return; }

        switch (_active)
        {
            case Line l: l.X2 = p.X; l.Y2 = p.Y; break;
            case Path arrow: arrow.Data = ArrowGeometry(_start, p, _stroke); break;
            // Each move adds one point, so stroke smoothness follows the mouse event rate.
            case Polyline pl: pl.Points.Add(p); break;
            case Shape s:
                // Box shapes, including the highlight and the blur/crop marker, are refitted from
                // the drag start to the current point on each move.
                var r = ShotMath.FromPoints(_start, p);
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
                    _tool is Tool.Rect or Tool.Ellipse)
                {
                    // Example: start (100,100), pointer (40,130) gives a 60×30 box, so size is 60
                    // and the square spans x 40–100 and y 100–160, growing toward the pointer's
                    // side.
                    double size = Math.Max(r.Width, r.Height);     // constrain to a square
                    r = new Rect(p.X < _start.X ? _start.X - size : _start.X,
                                 p.Y < _start.Y ? _start.Y - size : _start.Y, size, size);
                }
                Canvas.SetLeft(s, r.X);
                Canvas.SetTop(s, r.Y);
                s.Width = r.Width;
                s.Height = r.Height;
                break;
        }
    }

    internal void PointerUp(WinPoint p)
    {
        if (!_drawing) return;
        // Runs one last move so the release point counts and a shape that never moved still gets a
        // real (zero) width and height for TooSmall.
        PointerMove(p);
        _drawing = false;
        if (_tool == Tool.Eraser) return;   // erasing is committed per removal

        var el = _active;
        _active = null;
        if (el == null) return;

        if (_tool is Tool.Blur or Tool.Crop)
        {
            // The dashed box is removed in both cases; only its bounds are used.
            annCanvas.Children.Remove(el);  // only a temporary selection marker
            var rect = (Rectangle)el;
            var area = ShotMath.Clamp(
                new Rect(Canvas.GetLeft(rect), Canvas.GetTop(rect), rect.Width, rect.Height),
                _source.PixelWidth, _source.PixelHeight);
            // Selections under 4 pixels in either direction count as accidental clicks and change
            // nothing.
            if (area.IsEmpty || area.Width < 4 || area.Height < 4) return;
            if (_tool == Tool.Blur) Pixelate(area);
            else Crop(area);
            return;
        }

        // Tiny shapes from plain clicks are dropped so they never reach the undo history.
        if (TooSmall(el))
        {
            annCanvas.Children.Remove(el);
            return;
        }
        Commit(new AddEdit(el));
    }

    /// <summary>
    /// Keeps drag points between 0 and the image's pixel width and height.
    /// </summary>
    private WinPoint ClampToImage(WinPoint p) => new(
        Math.Clamp(p.X, 0, _source.PixelWidth), Math.Clamp(p.Y, 0, _source.PixelHeight));

    /// <summary>
    /// Limits: a line needs 5 pixels of combined x and y travel, an arrow 8 pixels from start to
    /// its tagged end, a pen stroke two points, a box 3 pixels each way; an untagged arrow is
    /// always too small.
    /// </summary>
    private bool TooSmall(UIElement el) => el switch
    {
        Line l => Math.Abs(l.X2 - l.X1) + Math.Abs(l.Y2 - l.Y1) < 5,
        Path { Tag: WinPoint start } => (_start - start).Length < 8,
        Path => true,
        Polyline pl => pl.Points.Count < 2,
        Shape s => s.Width < 3 || s.Height < 3,
        _ => false,
    };

    /// <summary>Arrow from <paramref name="from"/> to <paramref name="to"/>, sized by <paramref name="width"/>.</summary>
    private Geometry ArrowGeometry(WinPoint from, WinPoint to, double width)
    {
        // Builds one filled polygon (tapered shaft plus head) rather than a stroked line, so the
        // arrow is drawn with Fill.
        var dir = to - from;
        double len = dir.Length;
        var g = new StreamGeometry();
        // Drags under half a pixel get an empty frozen geometry instead of dividing by a near-zero
        // length.
        if (len < 0.5) { g.Freeze(); return g; }

        dir /= len;
        var side = new Vector(-dir.Y, dir.X);
        // For width 4 the head is 10 + 12.8 = 22.8 long and 12.54 to each side, but never longer
        // than the arrow; the shaft is 2 wide at the shoulder and 1.2 at the tail.
        double head = Math.Min(len, 10 + width * 3.2);   // arrow-head length
        double headHalf = head * 0.55;
        double halfW = width / 2;
        var shoulder = to - dir * head;

        using (var ctx = g.Open())
        {
            // Seven points go tail, shoulder, head wing, tip, other wing, other shoulder, other
            // tail; the figure is closed and filled.
            ctx.BeginFigure(from + side * halfW * 0.6, true, true);
            ctx.LineTo(shoulder + side * halfW, true, true);
            ctx.LineTo(shoulder + side * headHalf, true, true);
            ctx.LineTo(to, true, true);
            ctx.LineTo(shoulder - side * headHalf, true, true);
            ctx.LineTo(shoulder - side * halfW, true, true);
            ctx.LineTo(from - side * halfW * 0.6, true, true);
        }
        g.Freeze();
        // On the first call from PointerDown _active does not yet hold this arrow, so the tag is
        // only set by later moves.
        if (_active is Path arrow) arrow.Tag = to;   // end point, used for the too-small check
        return g;
    }

    /// <summary>Next step number: one past the highest number on the canvas.</summary>
    internal int NextStep =>
        annCanvas.Children.OfType<FrameworkElement>()
            .Select(e => e.Tag is int n ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// For stroke 4 the badge is 22 + 16 = 38 across with a 19-point number; a thicker width gives
    /// a bigger badge.
    /// </summary>
    private void PlaceStep(WinPoint p)
    {
        double d = 22 + _stroke * 4;
        // Number is one past the highest step still on the canvas, so after steps 1, 2, 3 and
        // erasing 2 the next one is 4.
        int number = NextStep;
        var group = new Grid
        {
            Width = d, Height = d,
            Tag = number,                    // Tag holds the step number
        };
        group.Children.Add(new Ellipse
        {
            Fill = ColorBrush,
            Stroke = Brushes.White,
            StrokeThickness = Math.Max(1.5, _stroke / 3),
        });
        // White text on a saturated color, black on a light one.
        bool light = _color.R * 0.299 + _color.G * 0.587 + _color.B * 0.114 > 170;
        group.Children.Add(new TextBlock
        {
            Text = number.ToString(),
            Foreground = light ? Brushes.Black : Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = d * 0.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Centered on the click point, unlike drag shapes, which start at the press corner.
        Canvas.SetLeft(group, p.X - d / 2);
        Canvas.SetTop(group, p.Y - d / 2);
        annCanvas.Children.Add(group);
        // Added and committed in one step: a step badge has no drag phase.
        Commit(new AddEdit(group));
    }

    // ---------------- text tool ----------------

    private void StartText(WinPoint p)
    {
        var tb = new TextBox
        {
            MinWidth = 60,
            FontSize = TextSize,
            Foreground = ColorBrush,
            CaretBrush = ColorBrush,
            // A faint strip so the empty box is locatable without hiding the image.
            Background = Frozen(new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF))),
            BorderBrush = ColorBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            AcceptsReturn = true,
            FontFamily = new FontFamily("Segoe UI Semibold"),
        };
        Canvas.SetLeft(tb, p.X);
        // Raised by 0.7 of the font size (about 18 pixels at size 26) so the typed line sits near
        // the clicked point.
        Canvas.SetTop(tb, p.Y - TextSize * 0.7);
        annCanvas.Children.Add(tb);
        _textBox = tb;

        // Enter commits, Shift+Enter inserts a new line through AcceptsReturn, and Esc drops the
        // box without an edit.
        tb.PreviewKeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            { CommitText(); ke.Handled = true; }
            else if (ke.Key == Key.Escape) { DiscardText(); ke.Handled = true; }
        };
        // The identity check stops a second commit once CommitText has already taken this box.
        tb.LostKeyboardFocus += (_, _) => { if (_textBox == tb) CommitText(); };
        // Focus is set on Loaded because the box cannot take keyboard focus before it is in the
        // visual tree.
        tb.Loaded += (_, _) => { tb.Focus(); Keyboard.Focus(tb); };
    }

    /// <summary>Test hook — types into the open text box.</summary>
    internal void TypeText(string text)
    {
        // Sets the whole text at once; does nothing when no box is open.
        if (_textBox != null) _textBox.Text = text;
    }

    private void DiscardText()
    {
        if (_textBox == null) return;
        annCanvas.Children.Remove(_textBox);
        _textBox = null;
        // Gives keyboard focus back to the window so its shortcuts work again.
        Focus();
    }

    internal void CommitText()
    {
        if (_textBox == null) return;
        var tb = _textBox;
        // Cleared before the box is removed, so the focus loss caused by removal finds _textBox no
        // longer equal to it and does not commit twice.
        _textBox = null;
        annCanvas.Children.Remove(tb);

        // Empty or whitespace-only text leaves no element and no undo entry.
        if (string.IsNullOrWhiteSpace(tb.Text)) return;
        var text = new TextBlock
        {
            Text = tb.Text.TrimEnd(),
            FontSize = tb.FontSize, FontFamily = tb.FontFamily,
            Foreground = tb.Foreground,
            // Outline-ish shadow so the text stays readable on any background.
            Effect = new DropShadowEffect
            {
                BlurRadius = 3, ShadowDepth = 0, Opacity = 0.55,
                Color = IsLight(tb.Foreground) ? Colors.Black : Colors.White,
            },
        };
        // The +3 offset equals the box's 1-pixel border plus 2-pixel padding, so the text stays
        // where it was typed.
        Canvas.SetLeft(text, Canvas.GetLeft(tb) + 3);
        Canvas.SetTop(text, Canvas.GetTop(tb) + 3);
        annCanvas.Children.Add(text);
        Commit(new AddEdit(text));
    }

    /// <summary>
    /// Same luminance test and threshold as the step badge; non-solid brushes count as dark.
    /// </summary>
    private static bool IsLight(Brush b) =>
        b is SolidColorBrush sb && sb.Color.R * 0.299 + sb.Color.G * 0.587 + sb.Color.B * 0.114 > 170;

    // ---------------- eraser ----------------

    private void EraseAt(WinPoint p)
    {
        // The hit may be a nested visual, such as the number inside a step badge; the loop climbs
        // to the canvas's direct child so the whole annotation is removed.
        var hit = VisualTreeHelper.HitTest(annCanvas, p)?.VisualHit;
        while (hit != null && !(hit is UIElement u && VisualTreeHelper.GetParent(u) == annCanvas))
            hit = VisualTreeHelper.GetParent(hit);
        // When nothing is hit, the climb ends at null and nothing is erased.
        if (hit is UIElement el && el != annCanvas)
        {
            annCanvas.Children.Remove(el);
            Commit(new RemoveEdit(new List<UIElement> { el }));
        }
    }

    // ---------------- blur / crop ----------------

    private void Pixelate(Int32Rect area)
    {
        // Pixelates _source, the base image without markup, and lays the result over the area as
        // an ordinary annotation, so it can be undone or erased.
        var block = new Image
        {
            Source = ImageFiles.Pixelate(_source, area),
            Width = area.Width, Height = area.Height,
            Stretch = Stretch.Fill,
        };
        Canvas.SetLeft(block, area.X);
        Canvas.SetTop(block, area.Y);
        annCanvas.Children.Add(block);
        Commit(new AddEdit(block));
    }

    private void Crop(Int32Rect area)
    {
        // Markup is baked in before cropping so it is cut along with the picture.
        var baked = Flatten();                              // markup becomes part of the image
        // The removed elements are kept for undo; the canvas restarts empty on the cropped image.
        var oldEls = annCanvas.Children.Cast<UIElement>().ToList();
        var oldSource = _source;
        annCanvas.Children.Clear();

        SetSource(ImageFiles.Crop(baked, area));
        Commit(new CropEdit(oldSource, oldEls, _source));

        // A new image size needs a refit in fit mode; otherwise only the size and zoom text is
        // refreshed.
        if (_fitMode) FitToWindow(); else UpdateInfo();
    }

    // ---------------- undo / redo ----------------

    private void Commit(Edit e)
    {
        // Every recorded change clears redo and marks the image unsaved.
        _undo.Add(e);
        _redo.Clear();
        _dirty = true;
        UpdateButtons();
    }

    /// <summary>
    /// Redo direction; AddEdit re-adds the same element instance it recorded.
    /// </summary>
    private void Apply(Edit e)
    {
        switch (e)
        {
            case AddEdit a: annCanvas.Children.Add(a.Element); break;
            case RemoveEdit r: foreach (var el in r.Elements) annCanvas.Children.Remove(el); break;
            case CropEdit c:
                // Redo of a crop reuses the stored cropped bitmap instead of cropping again.
                annCanvas.Children.Clear();
                SetSource(c.NewSource);
                break;
        }
    }

    private void Revert(Edit e)
    {
        switch (e)
        {
            case AddEdit a: annCanvas.Children.Remove(a.Element); break;
            case RemoveEdit r: foreach (var el in r.Elements) annCanvas.Children.Add(el); break;
            case CropEdit c:
                // Undo of a crop brings back the uncropped image and the separate markup elements
                // in their earlier order.
                annCanvas.Children.Clear();
                SetSource(c.OldSource);
                foreach (var el in c.OldElements) annCanvas.Children.Add(el);
                break;
        }
    }

    internal void Undo()
    {
        // Pending text is committed first so it becomes its own entry and is the one undone.
        CommitText();
        if (_undo.Count == 0) return;
        var e = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Revert(e);
        _redo.Push(e);
        AfterHistoryChange(e);
    }

    internal void Redo()
    {
        if (_redo.Count == 0) return;
        var e = _redo.Pop();
        Apply(e);
        _undo.Add(e);
        AfterHistoryChange(e);
    }

    /// <summary>
    /// Undo and redo also count as unsaved changes; a crop changes the image size, so the fit is
    /// redone.
    /// </summary>
    private void AfterHistoryChange(Edit e)
    {
        _dirty = true;
        UpdateButtons();
        if (e is CropEdit && _fitMode) FitToWindow();
    }

    private void BtnUndo_Click(object sender, RoutedEventArgs e) => Undo();
    private void BtnRedo_Click(object sender, RoutedEventArgs e) => Redo();

    /// <summary>
    /// Clear is recorded as one RemoveEdit holding every element, so one undo restores them all.
    /// </summary>
    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        CommitText();
        var all = annCanvas.Children.Cast<UIElement>().ToList();
        if (all.Count == 0) return;
        annCanvas.Children.Clear();
        Commit(new RemoveEdit(all));
    }

    private void UpdateButtons()
    {
        btnUndo.IsEnabled = _undo.Count > 0;
        btnRedo.IsEnabled = _redo.Count > 0;
        // Clear is enabled whenever the canvas has any element.
        btnClear.IsEnabled = annCanvas.Children.Count > 0;
    }

    // ---------------- zoom ----------------

    private double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleX;
    /// <summary>Zoom where an image pixel maps to one physical screen pixel.</summary>
    private double ActualSize => 1 / DpiScale;

    internal void FitToWindow()
    {
        _fitMode = true;
        // 52 pixels are kept free around the image; without a positive size, such as before
        // layout, nothing changes.
        double availW = scroller.ActualWidth - 52, availH = scroller.ActualHeight - 52;
        if (availW <= 0 || availH <= 0) return;

        // Never scale up past 100% on open — a small capture stays crisp and readable.
        double z = Math.Min(ActualSize, Math.Min(availW / _source.PixelWidth, availH / _source.PixelHeight));
        SetZoom(z, keepFit: true);
    }

    private void SetZoom(double z, bool keepFit = false)
    {
        _fitMode = keepFit;
        // Every zoom ends between 0.05 and 8 in ScaleX units.
        z = Math.Clamp(z, 0.05, 8.0);
        _zoom.ScaleX = _zoom.ScaleY = z;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        // Returns early while lblInfo is not yet assigned.
        if (lblInfo == null) return;
        // Shows the screen scale, not ScaleX: ScaleX 0.667 at 150% scaling reads as 100 %.
        int pct = (int)Math.Round(_zoom.ScaleX * DpiScale * 100);
        lblInfo.Text = $"{_source.PixelWidth} × {_source.PixelHeight} px  ·  {pct} %";
        // In fit mode the button shows the fit label, otherwise "100 %".
        btnZoomFit.Content = _fitMode ? _t("editor_fit") : "100 %";
    }

    private void ZoomStep(int dir)
    {
        // Example at 150% scaling with ScaleX 0.667: cur is 1.0, zoom in picks 1.25 and sets
        // ScaleX to 0.833; with no larger step it uses 8.0, with no smaller one 0.10.
        double cur = _zoom.ScaleX * DpiScale;       // actual screen scale shown
        double next = dir > 0
            ? Steps.FirstOrDefault(s => s > cur + 0.01, 8.0)
            : Steps.LastOrDefault(s => s < cur - 0.01, 0.10);
        SetZoom(next / DpiScale);
    }

    private void BtnZoomIn_Click(object sender, RoutedEventArgs e) => ZoomStep(1);
    private void BtnZoomOut_Click(object sender, RoutedEventArgs e) => ZoomStep(-1);
    private void BtnZoomFit_Click(object sender, RoutedEventArgs e)
    {
        // Toggles: from fit mode to one image pixel per screen pixel, otherwise back to fit.
        if (_fitMode) SetZoom(ActualSize);
        else FitToWindow();
    }

    private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Plain wheel input is left to the scroller; only Ctrl+wheel zooms, and it is marked
        // handled so the view does not also scroll.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        ZoomStep(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    // ---------------- keyboard ----------------

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Letters typed in an open text box must not switch tools or trigger shortcuts.
        if (_textBox != null) return;          // the text box owns the keyboard
        var mods = Keyboard.Modifiers;

        // Esc: abort the stroke in progress *first*; a second Esc closes the editor.
        if (e.Key == Key.Escape)
        {
            // The eraser has no _active element, so Esc while erasing closes the window.
            if (_drawing && _active != null)
            {
                annCanvas.Children.Remove(_active);
                _active = null;
                _drawing = false;
                annCanvas.ReleaseMouseCapture();
            }
            else Close();
            e.Handled = true;
            return;
        }

        if (mods.HasFlag(ModifierKeys.Control))
        {
            bool shift = mods.HasFlag(ModifierKeys.Shift);
            switch (e.Key)
            {
                case Key.Z: if (shift) Redo(); else Undo(); break;
                case Key.Y: Redo(); break;
                case Key.C: BtnCopy_Click(this, e); break;
                case Key.S: if (shift) BtnSaveAs_Click(this, e); else SaveInPlace(); break;
                case Key.OemPlus or Key.Add: ZoomStep(1); break;
                case Key.OemMinus or Key.Subtract: ZoomStep(-1); break;
                case Key.D0 or Key.NumPad0: FitToWindow(); break;
                // Other Ctrl combinations are left unhandled so they reach the focused control.
                default: return;
            }
            e.Handled = true;
            return;
        }

        // Tool letters work only with no modifiers held, so Ctrl+C copies instead of picking Crop.
        if (mods == ModifierKeys.None && ToolKeys.TryGetValue(e.Key, out var tool))
        {
            SelectTool(tool);
            e.Handled = true;
        }
    }

    // ---------------- save / export ----------------

    /// <summary>Image plus markup, rendered at the image's real pixel size (not the zoomed view).</summary>
    internal BitmapSource Flatten()
    {
        // Commits any open text box so typed text is included in the output.
        CommitText();
        int w = _source.PixelWidth, h = _source.PixelHeight;
        // Updates layout so elements added since the last pass have their sizes before the canvas
        // is used as a brush.
        annCanvas.UpdateLayout();

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(_source, new Rect(0, 0, w, h));
            if (annCanvas.Children.Count > 0)
                // Draw the canvas 1:1 in image pixels, independent of the zoom.
                dc.DrawRectangle(new VisualBrush(annCanvas)
                {
                    Stretch = Stretch.None, AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top, ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, w, h),
                }, null, new Rect(0, 0, w, h));
        }
        // 96 DPI makes one device-independent unit one output pixel, so the bitmap is exactly the
        // image's pixel size.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Overwrites the source file the window opened with.</summary>
    internal bool SaveInPlace()
    {
        BitmapSource flat;
        bool copied = false;
        try
        {
            flat = Flatten();
            // Assumes _targetPath is set; a null path ends up in the catch below as a save error.
            ImageFiles.Save(flat, _targetPath!, 92);
            // Also update the screenshot file, if its folder still exists.
            if (_savedPath != null && Directory.Exists(System.IO.Path.GetDirectoryName(_savedPath)))
            {
                // The same flattened bitmap is written to the mirror file.
                ImageFiles.Save(flat, _savedPath, 92);
                copied = true;
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves _dirty unchanged, so closing still prompts; a failure on the
            // mirror file also reports failure even though the target file was written.
            lblStatus.Text = string.Format(_t("err_save"), ex.Message);
            return false;
        }
        _dirty = false;
        lblStatus.Text = copied
            ? string.Format(_t("editor_saved_to"), _savedPath)
            : _t("editor_saved");
        // Subscribers get the exact bitmap that was written.
        Saved?.Invoke(flat);
        return true;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    { if (SaveInPlace()) Close(); }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        // Copies the flattened image; the clipboard result decides the status text and _dirty is
        // not changed.
        lblStatus.Text = ImageFiles.TryCopyToClipboard(Flatten())
            ? _t("editor_copied") : _t("err_clipboard");
    }

    private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg",
            FileName = ShotNames.FileName(_filePrefix, DateTime.Now, "png"),
            InitialDirectory = Directory.Exists(_saveAsDir)
                ? _saveAsDir
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            AddExtension = true, OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != true) return;

        string path = dlg.FileName;
        // FilterIndex counts from 1, so 2 is the JPEG entry; a name without a JPEG ending is
        // switched to .jpg.
        if (dlg.FilterIndex == 2 && !path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                                 && !path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            path = System.IO.Path.ChangeExtension(path, ".jpg");

        try
        {
            // Save As does not clear _dirty, so closing afterwards still asks about the in-place
            // file.
            ImageFiles.Save(Flatten(), path, 92);
            lblStatus.Text = string.Format(_t("editor_saved_to"), path);
        }
        catch (Exception ex)
        {
            lblStatus.Text = string.Format(_t("err_save"), ex.Message);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    internal bool IsDirty => _dirty;
    internal BitmapSource Source => _source;
    /// <summary>
    /// Counts canvas children, which includes an open text box.
    /// </summary>
    internal int AnnotationCount => annCanvas.Children.Count;
    /// <summary>
    /// Raw ScaleX, without the DPI factor the zoom label applies.
    /// </summary>
    internal double Zoom => _zoom.ScaleX;

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Pending text counts as an edit before deciding whether to prompt.
        CommitText();
        if (!_dirty) return;

        var r = MessageBox.Show(this, _t("editor_unsaved"), _t("editor_title"),
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel keeps the window open, Yes keeps it open only when the save fails, and No closes
        // and drops the changes.
        if (r == MessageBoxResult.Cancel || (r == MessageBoxResult.Yes && !SaveInPlace()))
            e.Cancel = true;
    }

    /// <summary>Closes without the unsaved-changes prompt (the caller already decided).</summary>
    internal void Discard()
    {
        // Clearing the flag makes Window_Closing return before the prompt.
        _dirty = false;
        Close();
    }
}
