/*
 * Shows a capture's local image and lets the user annotate it with pen ink, rectangles, ellipses,
 * arrows, text and sticky notes on three stacked layers: ink, shapes, and text. The selected tool
 * decides which layer takes mouse input. Finished strokes, shapes, text and notes push a removal
 * closure onto one shared undo stack, which the undo button and Ctrl+Z pop. Saving and replacing
 * both flatten the container to a PNG at zoom 1. Replacing then uploads it, writes a local cache
 * copy, updates the recent-captures list, and shows the flattened image with all layers and undo
 * history cleared.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CoolTools.Models;
using CoolTools.Services;
using Path = System.IO.Path;

namespace CoolTools.Views;

public partial class PreviewWindow : Window
{
    /// <summary>
    /// Only Id, Filename and LocalPath are read here; the record itself is never modified.
    /// </summary>
    private readonly CaptureItem _capture;
    /// <summary>
    /// Color, size and tool are read when a new annotation is created, so changing them never
    /// restyles annotations already on a layer.
    /// </summary>
    private Color _currentColor = Colors.Red;
    private double _currentSize = 3;
    private AnnotationTool _currentTool;

    // Stack of undo actions (strokes, shapes and text elements added)
    private readonly Stack<Action> _undoActions = new();

    // Shape drawing state
    private Point _shapeStart;
    /// <summary>
    /// Drag state that lives from ShapeLayer_MouseDown to ShapeLayer_MouseUp; rectangles and
    /// ellipses use _activeShape, while arrows use the separate line and head pair.
    /// </summary>
    private Shape? _activeShape;
    private Line? _activeArrowLine;
    private Polygon? _activeArrowHead;
    private bool _isDrawingShape;

    // Zoom state
    private double _zoomLevel = 1.0;
    /// <summary>
    /// SetZoom clamps every request to this range, so stepping out from 5.0 by 0.1 stays at 5.0.
    /// </summary>
    private const double ZoomMin = 0.1;
    private const double ZoomMax = 5.0;
    private const double ZoomStep = 0.1;

    /// <summary>
    /// Only the title and the Loaded hook are set here; the image itself is read in OnLoaded.
    /// </summary>
    public PreviewWindow(CaptureItem capture)
    {
        InitializeComponent();
        _capture = capture;
        Title = $"Preview — {capture.Filename}";
        Loaded += OnLoaded;
    }

    /// <summary>
    /// On success the container takes the image's pixel size and ink undo tracking starts; on any
    /// failure the window falls back to the disabled placeholder.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A missing path and a missing file get the same treatment, and no load is attempted.
        if (_capture.LocalPath == null || !File.Exists(_capture.LocalPath))
        {
            Title = "Preview — File not found";
            DisableAnnotationTools();
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(_capture.LocalPath);
            // OnLoad decodes the whole file during EndInit, so a bad file throws inside this try
            // and the file is not kept open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            BackgroundImage.Source = bitmap;
            // Sizing the container to the bitmap's pixels makes annotation coordinates line up
            // with image pixels at zoom 1, which is the size RenderAnnotatedImage exports.
            CanvasContainer.Width = bitmap.PixelWidth;
            CanvasContainer.Height = bitmap.PixelHeight;

            // Attached only after a successful load, so ink undo entries exist only when there is
            // an image to draw on.
            InkLayer.StrokeCollected += InkLayer_StrokeCollected;
        }
        catch
        {
            Title = "Preview — Failed to load image";
            DisableAnnotationTools();
        }
    }

    /// <summary>
    /// The 400×300 placeholder is also what RenderAnnotatedImage would export if called after this;
    /// ReplaceOriginal_Click refuses in that state, while Save_Click does not check.
    /// </summary>
    private void DisableAnnotationTools()
    {
        CanvasContainer.Width = 400;
        CanvasContainer.Height = 300;
        InkLayer.EditingMode = InkCanvasEditingMode.None;
        InkLayer.IsHitTestVisible = false;
        ShapeLayer.IsHitTestVisible = false;
        TextLayer.IsHitTestVisible = false;
        ToolPointer.IsEnabled = false;
        ToolPen.IsEnabled = false;
        ToolRect.IsEnabled = false;
        ToolEllipse.IsEnabled = false;
        ToolArrow.IsEnabled = false;
        ToolText.IsEnabled = false;
        ToolPostIt.IsEnabled = false;
        ToolEraser.IsEnabled = false;
        SizeSlider.IsEnabled = false;
    }

    /// <summary>
    /// The button's Tag must parse as an AnnotationTool member name; a missing or unknown tag
    /// leaves the current tool and layer modes unchanged.
    /// </summary>
    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb) return;
        var tag = rb.Tag as string;
        if (tag == null) return;

        if (!Enum.TryParse<AnnotationTool>(tag, out var tool)) return;
        _currentTool = tool;
        ApplyToolMode();
    }

    /// <summary>
    /// Every layer is switched off first, so at most one layer receives input afterwards; Pointer
    /// leaves all of them off.
    /// </summary>
    private void ApplyToolMode()
    {
        // Reset all layers
        InkLayer.EditingMode = InkCanvasEditingMode.None;
        ShapeLayer.IsHitTestVisible = false;
        TextLayer.IsHitTestVisible = false;

        switch (_currentTool)
        {
            case AnnotationTool.Pointer:
                break;
            case AnnotationTool.Pen:
                InkLayer.EditingMode = InkCanvasEditingMode.Ink;
                // New attributes apply only to strokes drawn from now on, which is why the color
                // and size handlers rebuild them as well.
                InkLayer.DefaultDrawingAttributes = new DrawingAttributes
                {
                    Color = _currentColor,
                    Width = _currentSize,
                    Height = _currentSize,
                    FitToCurve = true,
                    IsHighlighter = false
                };
                break;
            case AnnotationTool.Eraser:
                InkLayer.EditingMode = InkCanvasEditingMode.EraseByPoint;
                break;
            case AnnotationTool.Rectangle:
            case AnnotationTool.Ellipse:
            case AnnotationTool.Arrow:
                ShapeLayer.IsHitTestVisible = true;
                break;
            case AnnotationTool.Text:
            case AnnotationTool.PostIt:
                TextLayer.IsHitTestVisible = true;
                break;
        }
    }

    /// <summary>
    /// Tags go through ColorConverter, so named colors and hex strings both work; an unparseable
    /// tag throws here.
    /// </summary>
    private void Color_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b) return;
        var tag = b.Tag as string;
        if (tag == null) return;

        _currentColor = (Color)ColorConverter.ConvertFromString(tag);
        // Only pen attributes need refreshing, because shapes, text and notes read _currentColor
        // when they are created.
        if (_currentTool == AnnotationTool.Pen)
        {
            InkLayer.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = _currentColor,
                Width = _currentSize,
                Height = _currentSize,
                FitToCurve = true
            };
        }
    }

    /// <summary>
    /// InkLayer is checked because the slider can raise ValueChanged while the XAML is still being
    /// built, before that field is set.
    /// </summary>
    private void SizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _currentSize = e.NewValue;
        if (_currentTool == AnnotationTool.Pen && InkLayer != null)
        {
            InkLayer.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = _currentColor,
                Width = _currentSize,
                Height = _currentSize,
                FitToCurve = true
            };
        }
    }

    // ================================================================
    // Ink strokes
    // ================================================================

    private void InkLayer_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
    {
        var stroke = e.Stroke;
        // The stroke is copied to a local so the undo removes this exact stroke, even if later
        // strokes were added or erased.
        _undoActions.Push(() => InkLayer.Strokes.Remove(stroke));
    }

    // ================================================================
    // Shape drawing (Rectangle, Ellipse, Arrow)
    // ================================================================

    private void ShapeLayer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The shape layer only has hit testing during shape tools, but this guard also ignores
        // clicks under any other tool.
        if (_currentTool != AnnotationTool.Rectangle
            && _currentTool != AnnotationTool.Ellipse
            && _currentTool != AnnotationTool.Arrow)
            return;

        _shapeStart = e.GetPosition(ShapeLayer);
        _isDrawingShape = true;
        // Capturing the mouse keeps MouseMove and MouseUp coming here even when the pointer leaves
        // the layer, so the drag always ends.
        ShapeLayer.CaptureMouse();

        var brush = new SolidColorBrush(_currentColor);
        brush.Freeze();

        if (_currentTool == AnnotationTool.Rectangle)
        {
            _activeShape = new Rectangle
            {
                Stroke = brush,
                StrokeThickness = _currentSize,
                Fill = Brushes.Transparent
            };
            // The shape starts at zero size at the press point and is only sized by MouseMove.
            Canvas.SetLeft(_activeShape, _shapeStart.X);
            Canvas.SetTop(_activeShape, _shapeStart.Y);
            ShapeLayer.Children.Add(_activeShape);
        }
        else if (_currentTool == AnnotationTool.Ellipse)
        {
            _activeShape = new Ellipse
            {
                Stroke = brush,
                StrokeThickness = _currentSize,
                Fill = Brushes.Transparent
            };
            Canvas.SetLeft(_activeShape, _shapeStart.X);
            Canvas.SetTop(_activeShape, _shapeStart.Y);
            ShapeLayer.Children.Add(_activeShape);
        }
        else if (_currentTool == AnnotationTool.Arrow)
        {
            // The line starts with zero length and the head has no points, so a click without
            // movement leaves nothing visible.
            _activeArrowLine = new Line
            {
                Stroke = brush,
                StrokeThickness = _currentSize,
                X1 = _shapeStart.X, Y1 = _shapeStart.Y,
                X2 = _shapeStart.X, Y2 = _shapeStart.Y
            };
            _activeArrowHead = new Polygon
            {
                Fill = brush
            };
            ShapeLayer.Children.Add(_activeArrowLine);
            ShapeLayer.Children.Add(_activeArrowHead);
        }
    }

    private void ShapeLayer_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDrawingShape) return;

        var pos = e.GetPosition(ShapeLayer);

        if (_currentTool == AnnotationTool.Rectangle || _currentTool == AnnotationTool.Ellipse)
        {
            if (_activeShape == null) return;
            // Width and height cannot be negative, so the corner is the smaller coordinate on each
            // axis. For example, start (100,50) and pointer (40,80) give left 40, top 50, width 60
            // and height 30.
            double x = Math.Min(_shapeStart.X, pos.X);
            double y = Math.Min(_shapeStart.Y, pos.Y);
            double w = Math.Abs(pos.X - _shapeStart.X);
            double h = Math.Abs(pos.Y - _shapeStart.Y);
            Canvas.SetLeft(_activeShape, x);
            Canvas.SetTop(_activeShape, y);
            _activeShape.Width = w;
            _activeShape.Height = h;
        }
        else if (_currentTool == AnnotationTool.Arrow)
        {
            if (_activeArrowLine == null || _activeArrowHead == null) return;
            // The line's start stays fixed; only its end and the head are recomputed on each move.
            UpdateArrowHead(_activeArrowHead, _activeArrowLine, _shapeStart, pos, _currentSize);
        }
    }

    private void ShapeLayer_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDrawingShape) return;
        _isDrawingShape = false;
        ShapeLayer.ReleaseMouseCapture();

        if (_currentTool == AnnotationTool.Arrow)
        {
            // The pieces are copied to locals before the fields are cleared, so the undo closure
            // keeps its own references. A zero-size shape still gets an undo entry.
            var line = _activeArrowLine;
            var head = _activeArrowHead;
            if (line != null && head != null)
            {
                _undoActions.Push(() =>
                {
                    ShapeLayer.Children.Remove(line);
                    ShapeLayer.Children.Remove(head);
                });
            }
            _activeArrowLine = null;
            _activeArrowHead = null;
        }
        else
        {
            var shape = _activeShape;
            if (shape != null)
            {
                _undoActions.Push(() => ShapeLayer.Children.Remove(shape));
            }
            _activeShape = null;
        }
    }

    /// <summary>
    /// Builds a triangle whose tip is at `to` and pulls the line's end back to the triangle's base,
    /// so the stroke does not poke through the tip. For from (0,0), to (100,0) and size 3: the unit
    /// vector is (1,0), headSize is max(12,12)=12, headWidth is max(8,9)=9, the offset is (0,4.5)
    /// and the base is (88,0). That gives points (100,0), (88,4.5) and (88,−4.5), with the line
    /// ending at x=88.
    /// </summary>
    private static void UpdateArrowHead(Polygon head, Line line, Point from, Point to, double strokeSize)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Under 1 px of drag the direction is unreliable, so the previous geometry is kept
        // unchanged.
        if (len < 1) return;

        double nx = dx / len;
        double ny = dy / len;

        double headSize = Math.Max(12, strokeSize * 4);
        double headWidth = Math.Max(8, strokeSize * 3);

        double px = -ny * headWidth * 0.5;
        double py = nx * headWidth * 0.5;

        double bx = to.X - nx * headSize;
        double by = to.Y - ny * headSize;

        head.Points.Clear();
        head.Points.Add(to);
        head.Points.Add(new Point(bx + px, by + py));
        head.Points.Add(new Point(bx - px, by - py));

        line.X2 = bx;
        line.Y2 = by;
    }

    // ================================================================
    // Text placement
    // ================================================================

    private void TextLayer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The text layer takes hit tests only for the Text and PostIt tools; other tools do
        // nothing here.
        var pos = e.GetPosition(TextLayer);

        if (_currentTool == AnnotationTool.Text)
        {
            PlaceTextBox(pos);
        }
        else if (_currentTool == AnnotationTool.PostIt)
        {
            PlacePostIt(pos);
        }
    }

    private void PlaceTextBox(Point pos)
    {
        var brush = new SolidColorBrush(_currentColor);
        brush.Freeze();

        // Font size grows with the size slider but never goes below 14: size 3 gives 14 and size 5
        // gives 20.
        var tb = new TextBox
        {
            Text = "",
            FontSize = Math.Max(14, _currentSize * 4),
            Foreground = brush,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = brush,
            MinWidth = 80,
            Padding = new Thickness(4, 2, 4, 2),
            AcceptsReturn = true
        };

        Canvas.SetLeft(tb, pos.X);
        Canvas.SetTop(tb, pos.Y);
        TextLayer.Children.Add(tb);

        // When it loses focus, an empty box is removed with no undo entry. Otherwise it is swapped
        // for a read-only TextBlock at the same spot, and only that block is recorded for undo.
        tb.LostFocus += (s, _) =>
        {
            if (s is not TextBox t) return;
            if (string.IsNullOrWhiteSpace(t.Text))
            {
                TextLayer.Children.Remove(t);
                return;
            }

            var finalized = new TextBlock
            {
                Text = t.Text,
                FontSize = t.FontSize,
                Foreground = t.Foreground,
                Padding = new Thickness(4, 2, 4, 2)
            };
            Canvas.SetLeft(finalized, Canvas.GetLeft(t));
            Canvas.SetTop(finalized, Canvas.GetTop(t));
            TextLayer.Children.Remove(t);
            TextLayer.Children.Add(finalized);

            _undoActions.Push(() => TextLayer.Children.Remove(finalized));
        };

        // Focus is queued on the dispatcher rather than set directly, so it runs after the current
        // mouse-down has been handled.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Func<bool>(() => tb.Focus()));
    }

    private void PlacePostIt(Point pos)
    {
        var bgColors = new[] { "#FEF3C7", "#FCE7F3", "#DBEAFE", "#D1FAE5" };
        // The color is picked from the undo stack size, not from a note count: with 5 undo
        // entries, 5 % 4 = 1 selects the second color.
        var bgBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColors[_undoActions.Count % bgColors.Length]));
        bgBrush.Freeze();

        var border = new Border
        {
            Width = 140,
            MinHeight = 100,
            Background = bgBrush,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
            BorderThickness = new Thickness(1)
        };

        var stack = new StackPanel();

        // A transparent strip above the text is the only area that starts a drag, leaving clicks
        // in the TextBox for editing.
        var dragHandle = new Border
        {
            Height = 16,
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            Margin = new Thickness(0, 0, 0, 4)
        };
        dragHandle.MouseLeftButtonDown += PostItHeader_MouseDown;
        dragHandle.MouseMove += PostItHeader_MouseMove;
        dragHandle.MouseLeftButtonUp += PostItHeader_MouseUp;
        stack.Children.Add(dragHandle);

        var tb = new TextBox
        {
            Text = "",
            FontSize = 12,
            Foreground = Brushes.Black,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60
        };
        stack.Children.Add(tb);

        border.Child = stack;

        Canvas.SetLeft(border, pos.X);
        Canvas.SetTop(border, pos.Y);
        TextLayer.Children.Add(border);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Func<bool>(() => tb.Focus()));

        // Unlike text boxes, a note is recorded for undo right away, even if it stays empty, and
        // its text remains editable.
        _undoActions.Push(() => TextLayer.Children.Remove(border));
    }

    /// <summary>
    /// This drag state is shared by all notes, which works because only one handle can hold mouse
    /// capture at a time.
    /// </summary>
    private bool _isDraggingPostIt;
    private Point _dragStart;
    private double _dragOrigLeft;
    private double _dragOrigTop;

    private void PostItHeader_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border header) return;
        // Finds the note by walking handle → StackPanel → Border, which relies on the structure
        // built in PlacePostIt.
        if (header.Parent is not StackPanel sp || sp.Parent is not Border border) return;

        _isDraggingPostIt = true;
        _dragStart = e.GetPosition(TextLayer);
        _dragOrigLeft = Canvas.GetLeft(border);
        _dragOrigTop = Canvas.GetTop(border);
        header.CaptureMouse();
        // Marking the event handled keeps ancestors that skip handled events from also reacting to
        // this press.
        e.Handled = true;
    }

    private void PostItHeader_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingPostIt || sender is not Border header) return;
        if (header.Parent is not StackPanel sp || sp.Parent is not Border border) return;

        var pos = e.GetPosition(TextLayer);
        // The new position is the starting position plus the pointer's movement: with a start at
        // 200,100 and a pointer moved +30,−10, the note lands at 230,90.
        Canvas.SetLeft(border, _dragOrigLeft + (pos.X - _dragStart.X));
        Canvas.SetTop(border, _dragOrigTop + (pos.Y - _dragStart.Y));
    }

    private void PostItHeader_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _isDraggingPostIt = false;
        if (sender is Border header)
            header.ReleaseMouseCapture();
    }

    // ================================================================
    // Undo
    // ================================================================

    private void Undo_Click(object sender, RoutedEventArgs e) => PerformUndo();

    /// <summary>
    /// Entries run last-in first-out, there is no redo, and an empty stack is a no-op.
    /// </summary>
    private void PerformUndo()
    {
        if (_undoActions.Count == 0) return;
        var action = _undoActions.Pop();
        action();
    }

    // ================================================================
    // Zoom
    // ================================================================

    private void SetZoom(double level)
    {
        // Clamping happens before the transform and label are updated, so 0.1 − 0.1 becomes 0.1;
        // at 1.0 the label reads "100%".
        _zoomLevel = Math.Max(ZoomMin, Math.Min(ZoomMax, level));
        CanvasScale.ScaleX = _zoomLevel;
        CanvasScale.ScaleY = _zoomLevel;
        ZoomLabel.Text = $"{(int)(_zoomLevel * 100)}%";
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(_zoomLevel + ZoomStep);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(_zoomLevel - ZoomStep);

    /// <summary>
    /// 40 px is taken from each viewport dimension, and the smaller ratio makes both sides fit. A
    /// 1040×740 viewport and a 2000×1400 image give 1000/2000 and 700/1400, so 0.5. Small images
    /// can be scaled above 1, up to ZoomMax.
    /// </summary>
    private void ZoomFit_Click(object sender, RoutedEventArgs e)
    {
        if (BackgroundImage.Source is not BitmapSource bmp) return;
        double viewW = CanvasScroller.ViewportWidth - 40;
        double viewH = CanvasScroller.ViewportHeight - 40;
        if (viewW <= 0 || viewH <= 0) return;

        double scaleX = viewW / bmp.PixelWidth;
        double scaleY = viewH / bmp.PixelHeight;
        SetZoom(Math.Min(scaleX, scaleY));
    }

    /// <summary>
    /// Without Ctrl the wheel scrolls as usual; with Ctrl the event is handled, so the scroller
    /// does not also scroll.
    /// </summary>
    private void CanvasScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            return;

        e.Handled = true;
        double delta = e.Delta > 0 ? ZoomStep : -ZoomStep;
        SetZoom(_zoomLevel + delta);
    }

    // ================================================================
    // Keyboard shortcuts
    // ================================================================

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a text box or note are left alone, so '+', '-' and Delete edit text
        // rather than zoom or delete.
        if (e.OriginalSource is TextBox) return;

        if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            PerformUndo();
            e.Handled = true;
        }
        else if (e.Key == Key.OemPlus || e.Key == Key.Add)
        {
            SetZoom(_zoomLevel + ZoomStep);
            e.Handled = true;
        }
        else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
        {
            SetZoom(_zoomLevel - ZoomStep);
            e.Handled = true;
        }
        else if (e.Key == Key.D0 && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // Ctrl+0 resets to actual size, while plain '+' and '-' zoom without a modifier.
            SetZoom(1.0);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && InkLayer.GetSelectedStrokes().Count > 0)
        {
            // The selection is copied into a new collection before removal, so the undo can add
            // back exactly those strokes.
            var selected = new StrokeCollection(InkLayer.GetSelectedStrokes());
            InkLayer.Strokes.Remove(selected);
            _undoActions.Push(() => InkLayer.Strokes.Add(selected));
            e.Handled = true;
        }
    }

    // ================================================================
    // Save / Replace
    // ================================================================

    private byte[] RenderAnnotatedImage()
    {
        // The editing mode is cleared and the scale set to 1 for the capture, then both are
        // restored; _zoomLevel is never changed, so it holds the zoom to restore.
        var prevMode = InkLayer.EditingMode;
        InkLayer.EditingMode = InkCanvasEditingMode.None;

        double prevZoom = _zoomLevel;
        CanvasScale.ScaleX = 1.0;
        CanvasScale.ScaleY = 1.0;
        // Layout is updated so the scale change takes effect before the container is rendered.
        CanvasContainer.UpdateLayout();

        // These are the bitmap's pixel size from OnLoaded, or 400×300 from DisableAnnotationTools.
        int w = (int)CanvasContainer.Width;
        int h = (int)CanvasContainer.Height;
        // At 96 DPI one device-independent unit is one pixel, so the output matches the
        // container's size.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        // Rendered through a brush, since rendering the container itself draws it at its offset in
        // the window (margin and centring), shifting the content and cropping the right and bottom.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawRectangle(new VisualBrush(CanvasContainer) { Viewbox = new Rect(0, 0, w, h), ViewboxUnits = BrushMappingMode.Absolute }, null, new Rect(0, 0, w, h));
        rtb.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        CanvasScale.ScaleX = prevZoom;
        CanvasScale.ScaleY = prevZoom;
        InkLayer.EditingMode = prevMode;
        return ms.ToArray();
    }

    /// <summary>
    /// The image is rendered before the dialog opens; cancelling discards it, and write errors are
    /// only reported in the status message.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var bytes = RenderAnnotatedImage();

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Path.GetFileNameWithoutExtension(_capture.Filename) + "_annotated.png",
            Filter = "PNG Image|*.png",
            InitialDirectory = Path.GetDirectoryName(_capture.LocalPath) ?? ""
        };

        if (dlg.ShowDialog() == true)
        {
            try
            {
                File.WriteAllBytes(dlg.FileName, bytes);
                AppState.Instance.StatusMessage = $"Saved annotated image: {dlg.FileName}";
            }
            catch (Exception ex) { AppState.Instance.StatusMessage = $"Save failed: {ex.Message}"; }
        }
    }

    private async void ReplaceOriginal_Click(object sender, RoutedEventArgs e)
    {
        // With no image loaded the render is only the blank placeholder, which must not overwrite
        // the original on the server.
        if (BackgroundImage.Source == null)
        {
            AppState.Instance.StatusMessage = "Replace failed: the image is not loaded";
            return;
        }
        var imageData = RenderAnnotatedImage();
        var filename = _capture.Filename;

        AppState.Instance.StatusMessage = "Replacing original...";

        try
        {
            // If the response carries no data, the method returns with no local changes and the
            // status still reads "Replacing original...".
            var result = await ApiClient.Instance.ReplaceUploadAsync(_capture.Id, imageData, filename, "image/png");
            if (result.Data == null) return;

            var cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CoolTools", "captures");
            Directory.CreateDirectory(cacheDir);
            // The cache file name joins the capture Id and the filename, and the written bytes are
            // the rendered PNG.
            var localCachePath = Path.Combine(cacheDir, $"{_capture.Id}_{filename}");
            await File.WriteAllBytesAsync(localCachePath, imageData);

            var list = AppState.Instance.RecentCaptures;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == _capture.Id)
                {
                    // The record is rebuilt with `with` and written back by index, so the list
                    // holds a new instance; only the first entry with a matching Id is changed.
                    list[i] = list[i] with
                    {
                        MimeType = "image/png",
                        SizeBytes = imageData.Length,
                        LocalPath = localCachePath
                    };
                    break;
                }
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // The display is rebuilt from the uploaded bytes, with OnLoad decoding the stream
            // fully during EndInit.
            bitmap.StreamSource = new MemoryStream(imageData);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            BackgroundImage.Source = bitmap;

            // The annotations are now part of the image, so the layers are emptied, and the undo
            // history is cleared because its closures point at elements that were removed.
            InkLayer.Strokes.Clear();
            ShapeLayer.Children.Clear();
            TextLayer.Children.Clear();
            _undoActions.Clear();

            AppState.Instance.StatusMessage = "Original replaced!";
        }
        catch (Exception ex)
        {
            AppState.Instance.StatusMessage = $"Replace failed: {ex.Message}";
        }
    }
}
