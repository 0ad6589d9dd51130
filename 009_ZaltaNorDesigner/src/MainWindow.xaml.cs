/*
 * Code-behind for the label designer's main window. It draws the grid, rulers, ruler markers and
 * snap guides on canvases beside the design surface, and turns mouse and keyboard input into
 * changes to element X, Y, Width and Height on the view models. Element geometry is kept in
 * millimetres on the view models and converted to WPF pixels (1/96 inch) wherever it meets the
 * visual tree. Each drag, rubber-band and adorner gesture keeps its state in private fields: the
 * mouse-down handler sets them, and the matching move and up handlers read and clear them, so the
 * code depends on that down, move, up order. Rulers are cleared and rebuilt when the view model
 * reports a relevant property change, when the view scrolls or resizes, and after every move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZaltaNor.Designer.Controls;
using ZaltaNor.Designer.Services;
using ZaltaNor.Designer.ViewModels;
using ZaltaNor.Designer.Views;

namespace ZaltaNor.Designer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Multiplying a pixel position read from the design surface by this gives millimetres; for
    /// example, 378 px becomes about 100 mm.
    /// </summary>
    private const double WpfPxToMm = 25.4 / 96.0; // 1 mm = 3.7795275590551185 WPF px (1/96 inch = 0.2645833... mm)
    /// <summary>
    /// Inverse of WpfPxToMm, used when drawing; 5 mm becomes about 18.9 px before any zoom factor
    /// is applied.
    /// </summary>
    private const double MmToWpfPx = 3.7795275590551185;
    /// <summary>
    /// Arrow-key nudge in millimetres; holding Shift uses the large step below instead.
    /// </summary>
    private const double NudgeStepMm = 0.5;
    private const double NudgeLargeStepMm = 5.0;
    /// <summary>
    /// During a drag, a left, centre or right (or top, middle or bottom) line of the dragged
    /// element that comes within less than this distance of the same kind of line on another
    /// element jumps onto it.
    /// </summary>
    private const double SnapThresholdMm = 1.0;

    /// <summary>
    /// Element whose position follows the mouse. It is null when no drag is running, is set
    /// together with _dragCapture in Element_MouseLeftButtonDown, and is cleared in
    /// Element_MouseLeftButtonUp.
    /// </summary>
    private ElementViewModelBase? _dragElement;
    /// <summary>
    /// Distance in mm from the element's top-left corner to the point where it was grabbed. It
    /// keeps the grab point under the cursor instead of snapping the corner to the pointer.
    /// </summary>
    private Point _dragOffsetMm;
    /// <summary>
    /// UI element that holds mouse capture during a drag; move events are ignored once it no longer
    /// has capture.
    /// </summary>
    private UIElement? _dragCapture;
    /// <summary>
    /// True from a left-button down on the empty surface with the Select tool until the following
    /// button-up.
    /// </summary>
    private bool _isRubberBand;
    /// <summary>
    /// Band start in design-surface pixels; it is converted to millimetres only on button-up.
    /// </summary>
    private Point _rubberBandStart;
    /// <summary>
    /// Created on the first mouse move of a band and removed on button-up.
    /// </summary>
    private Rectangle? _rubberBandRect;
    /// <summary>
    /// At most one selection adorner is kept, because AttachAdorner removes the previous one first.
    /// </summary>
    private SelectionAdorner? _activeAdorner;
    /// <summary>
    /// Looked up from the first element that gets adorned and then reused.
    /// </summary>
    private AdornerLayer? _adornerLayer;
    private UIElement? _adornedElement;

    public MainWindow()
    {
        InitializeComponent();

        // The window's preview event sees arrow and Delete keys before child controls do, so the
        // handler has to filter out text inputs and the property panel itself.
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        Closing += MainWindow_Closing;

        // The first drawing of the grid and rulers waits for Loaded, because the ruler canvases
        // need real sizes and a position relative to the design surface.
        Loaded += (_, _) =>
        {
            // Include version in the title bar.
            Title = $"{Title} — v{AppInfo.Version}";

            DrawGrid();
            DrawRulers();
            if (DataContext is MainViewModel vm)
            {
                // Redraws the grid and rulers when zoom, canvas size, visibility, selection or
                // theme change; see OnViewModelPropertyChanged.
                vm.PropertyChanged += OnViewModelPropertyChanged;
                // Defer so the startup dialog opens after the first layout/paint.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, vm.ShowStartupNewLabelDialog);
            }

            // Ensure design surface has keyboard focus for arrow key nudging.
            DesignSurface.Focus();
            // Keyboard.Focus moves keyboard focus as well as logical focus, so arrow keys are read
            // as nudges from the start.
            Keyboard.Focus(DesignSurface);
        };

        // Moves the property-change subscription from the old view model to the new one, then
        // redraws for the new view model's canvas size and settings.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainViewModel oldVm) oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            if (e.NewValue is MainViewModel newVm) newVm.PropertyChanged += OnViewModelPropertyChanged;
            DrawGrid();
            DrawRulers();
        };
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // If ConfirmCloseAll returns false, closing is cancelled; otherwise the whole application
        // shuts down, not only this window.
        if (DataContext is MainViewModel vm && !vm.ConfirmCloseAll()) e.Cancel = true;
        else Application.Current?.Shutdown();
    }

    /// <summary>
    /// The element's runs are handed to the dialog as model objects. After OK, the run list is
    /// rebuilt from the dialog's result; after Cancel or closing the dialog, it stays as it was.
    /// </summary>
    private void OpenRichTextEditor(RichTextElementViewModel richVm)
    {
        var input = richVm.Runs.Select(v => v.ToModel());
        var dialog = new RichTextEditorDialog(input) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Clearing first makes the dialog result replace the old runs instead of being appended to
        // them.
        richVm.Runs.Clear();
        foreach (var newRun in dialog.ResultRuns)
            richVm.Runs.Add(new RichTextRunViewModel(newRun));
    }

    // ---- Keyboard ---------------------------------------------------------

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Do not intercept arrow keys when a text input control has keyboard focus.
        var focused = Keyboard.FocusedElement as DependencyObject;
        // If the focused object is not a DependencyObject, focused is null and both checks let the
        // key through.
        if (focused is TextBox or PasswordBox) return;
        // Also skip arrow keys when focus is within the property panel
        // so slider arrow keys are not resolved as X/Y nudges.
        if (focused != null && IsDescendantOfPropertyPanel(focused)) return;

        if (DataContext is not MainViewModel vm) return;

        switch (e.Key)
        {
            case Key.Left:
            case Key.Right:
            case Key.Up:
            case Key.Down:
                // Without a selected element, arrow keys are left unhandled and reach other
                // controls.
                if (vm.SelectedElement is not null)
                {
                    // The key is marked handled before the lock check, so it is not passed on to
                    // other controls even when nothing moves.
                    e.Handled = true;
                    // A single locked element does not move. With several selected, only the
                    // unlocked ones move.
                    if (vm.SelectedElement.IsLocked && vm.SelectedElements.Count <= 1)
                        break;

                    // Shift moves in large steps.
                    var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? NudgeLargeStepMm : NudgeStepMm;
                    // With at most one selection, the selected element moves alone; it has already
                    // passed the lock check. With several, locked ones are filtered out, so three
                    // selected with one locked moves two.
                    var targets = vm.SelectedElements.Count <= 1
                        ? new List<ElementViewModelBase> { vm.SelectedElement }
                        : vm.SelectedElements.Where(el => !el.IsLocked).ToList();

                    foreach (var el in targets)
                    {
                        switch (e.Key)
                        {
                            case Key.Left:
                                el.X -= step;
                                break;
                            case Key.Right:
                                el.X += step;
                                break;
                            case Key.Up:
                                el.Y -= step;
                                break;
                            case Key.Down:
                                el.Y += step;
                                break;
                        }
                    }

                    // The rulers show markers at the selected element's edges, so they are rebuilt
                    // after each nudge.
                    DrawRulers();
                }
                break;
            // Delete runs the view model's delete command only when CanExecute allows it;
            // otherwise the key stays unhandled.
            case Key.Delete:
                if (vm.DeleteCommand.CanExecute(null))
                {
                    vm.DeleteCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>True if <paramref name="element"/> is a descendant of a PropertyPanel.</summary>
    private static bool IsDescendantOfPropertyPanel(DependencyObject element)
    {
        // Walks up the visual tree from the focused element; the loop ends once the root's null
        // parent is reached.
        for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is PropertyPanel) return true;
        }
        return false;
    }

    // ---- Grid -------------------------------------------------------------

    private void DrawGrid()
    {
        // The canvas is cleared first, so turning the grid off or having no view model leaves it
        // empty.
        GridCanvas.Children.Clear();
        if (DataContext is not MainViewModel vm) return;
        if (!vm.ShowGrid) return;

        // CanvasWidth and CanvasHeight are compared with pixel positions here and in DrawRulers,
        // so they are used as WPF pixels.
        var w = vm.CanvasWidth;
        var h = vm.CanvasHeight;
        const double gridMm = 5.0;
        // 5 mm is about 18.9 px; zoom is not applied to the grid spacing.
        var gridPx = gridMm / WpfPxToMm;

        // Slightly darker gray lines.
        var gridBrush = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0));
        // A frozen brush can be shared by every grid line.
        gridBrush.Freeze();

        // Starting one spacing in means no line is drawn on the edge itself. For a 200 px wide
        // canvas, lines fall at 18.9, 37.8 and so on up to 189.0 px, which is 10 lines.
        for (var x = gridPx; x < w; x += gridPx)
        {
            GridCanvas.Children.Add(new Line
            {
                X1 = x,
                Y1 = 0,
                X2 = x,
                Y2 = h,
                Stroke = gridBrush,
                StrokeThickness = 0.5,
                IsHitTestVisible = false
            });
        }

        // Horizontal lines follow the same rule down the canvas height.
        for (var y = gridPx; y < h; y += gridPx)
        {
            GridCanvas.Children.Add(new Line
            {
                X1 = 0,
                Y1 = y,
                X2 = w,
                Y2 = y,
                Stroke = gridBrush,
                StrokeThickness = 0.5,
                IsHitTestVisible = false
            });
        }
    }

    // ---- Rulers -----------------------------------------------------------

    private void DrawRulers()
    {
        // Both rulers are emptied before any early return, so a hidden ruler or a missing view
        // model leaves them blank.
        HRulerCanvas.Children.Clear();
        VRulerCanvas.Children.Clear();

        if (DataContext is not MainViewModel vm) return;
        if (!vm.ShowRulers) return;

        // Zoom scales where the ticks are drawn, but the canvas size limits below are compared
        // without zoom.
        var zoom = vm.ZoomScale;
        var canvasWidth = vm.CanvasWidth;
        var canvasHeight = vm.CanvasHeight;

        // Align ruler with the design surface via visual-tree transform.
        double hOffset = 0, vOffset = 0;
        // TranslatePoint gives the surface origin's position in each ruler's coordinates, so ruler
        // zero lines up with the surface's left and top edges after scrolling or layout changes.
        try
        {
            // TranslatePoint needs both elements in the live visual tree, so it is only called
            // once they are loaded; before that, the offsets stay 0.
            if (DesignSurface.IsLoaded && HRulerCanvas.IsLoaded)
                hOffset = DesignSurface.TranslatePoint(new Point(0, 0), HRulerCanvas).X;
            if (DesignSurface.IsLoaded && VRulerCanvas.IsLoaded)
                vOffset = DesignSurface.TranslatePoint(new Point(0, 0), VRulerCanvas).Y;
        }
        catch
        {
            // If the transform fails, the rulers stay empty until the next redraw.
            return;
        }

        // 20 px ruler height.

        var rulerTextBrush = vm.IsDarkTheme ? new SolidColorBrush(Color.FromArgb(192, 236, 236, 236)) : new SolidColorBrush(Color.FromArgb(192, 64, 64, 64));
        // Dark theme uses light text and light theme uses dark text, both semi-transparent.
        rulerTextBrush.Freeze();

        // Ruler marker brush (elevated blue).
        var markerBrush = new SolidColorBrush(Color.FromRgb(0, 122, 204));
        markerBrush.Freeze();

        // Before layout, ActualWidth is 0, so 2000 px is used as the drawing limit.
        var hRulerWidth = HRulerCanvas.ActualWidth > 0 ? HRulerCanvas.ActualWidth : 2000;

        // -------- Horizontal ruler --------
        for (double mm = 0; ; mm += 5)
        {
            // For example, at zoom 1.5 with an offset of 30 px, the 10 mm tick lands at 30 + 10 ×
            // 3.78 × 1.5 ≈ 86.7 px.
            var px = hOffset + mm * MmToWpfPx * zoom;

            // Drawing stops at whichever comes first: 4 px past the visible ruler, or past the
            // canvas width in unzoomed pixels.
            if (px > hRulerWidth + 4 || mm * MmToWpfPx > canvasWidth) break;
            // Ticks scrolled off to the left are skipped, but the loop keeps going because later
            // ticks may be visible.
            if (px < -4) continue;

            // A tick is drawn every 5 mm. Multiples of 10 mm are major ticks with the full 20 px
            // length and a number; the others are 9 px long and have no number.
            var isMajor = mm % 10 == 0;
            var tickLength = isMajor ? 20.0 : 9.0;

            // Ticks hang from the bottom edge of the 20 px ruler, because Y1 is 20 minus the tick
            // length.
            var tick = new Line
            {
                X1 = px,
                Y1 = 20 - tickLength,
                X2 = px,
                Y2 = 20,
                Stroke = rulerTextBrush,
                StrokeThickness = isMajor ? 1.0 : 0.5,
                IsHitTestVisible = false
            };
            HRulerCanvas.Children.Add(tick);

            if (!isMajor)
                continue;

            var label = new TextBlock
            {
                Text = $"{(int)mm}",
                FontSize = 8,
                Foreground = rulerTextBrush,
                IsHitTestVisible = false
            };
            // The number is placed 2 px to the right of its major tick.
            Canvas.SetLeft(label, px + 2);
            Canvas.SetTop(label, 1);
            HRulerCanvas.Children.Add(label);
        }

        // -------- Vertical ruler --------
        var vRulerHeight = VRulerCanvas.ActualHeight > 0 ? VRulerCanvas.ActualHeight : 2000;

        // The vertical ruler mirrors the horizontal one, using the vertical offset, the ruler's
        // height and the canvas height.
        for (double mm = 0; ; mm += 5)
        {
            var py = vOffset + mm * MmToWpfPx * zoom;

            if (py > vRulerHeight + 4 || mm * MmToWpfPx > canvasHeight) break;
            if (py < -4) continue;

            var isMajor = mm % 10 == 0;
            var tickLength = isMajor ? 20.0 : 9.0;

            // Ticks stick out from the right edge of the 20 px wide vertical ruler.
            var tick = new Line
            {
                X1 = 20 - tickLength,
                Y1 = py,
                X2 = 20,
                Y2 = py,
                Stroke = rulerTextBrush,
                StrokeThickness = isMajor ? 1.0 : 0.5,
                IsHitTestVisible = false
            };
            VRulerCanvas.Children.Add(tick);

            if (!isMajor)
                continue;

            // Vertical ruler numbers are rotated.
            var label = new TextBlock
            {
                Text = $"{(int)mm}",
                FontSize = 8,
                Foreground = rulerTextBrush,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-90)
            };
            // The label is rotated about its own centre and placed 6 px above the tick position,
            // so the rotated number sits beside the tick.
            Canvas.SetLeft(label, 1);
            Canvas.SetTop(label, py - 6);
            VRulerCanvas.Children.Add(label);
        }

        // -------- Selected element markers --------
        var selected = vm.SelectedElement;
        // Four markers are drawn, at the selected element's left, right, top and bottom edges,
        // using millimetre values from the view model.
        if (selected is not null)
        {
            DrawRulerMarker(HRulerCanvas, hOffset, selected.X, zoom, MmToWpfPx, 20, isHorizontal: true, markerBrush);
            DrawRulerMarker(HRulerCanvas, hOffset, selected.X + selected.Width, zoom, MmToWpfPx, 20, isHorizontal: true,
                 markerBrush);
            DrawRulerMarker(VRulerCanvas, vOffset, selected.Y, zoom, MmToWpfPx, 20, isHorizontal: false, markerBrush);
            DrawRulerMarker(VRulerCanvas, vOffset, selected.Y + selected.Height, zoom, MmToWpfPx, 20, isHorizontal: false,
                 markerBrush);
        }
    }

    /// <summary>
    /// Converts a millimetre value to a ruler position with the same formula as the ticks, then
    /// draws a 2 px line across the ruler plus a badge with the value to one decimal place in the
    /// current culture; for example, X = 12.34 shows as 12.3.
    /// </summary>
    private static void DrawRulerMarker(Canvas ruler, double origin, double mm, double zoom, double pxPerMm,
         double rulerSize, bool isHorizontal, Brush brush)
    {
        var px = origin + mm * pxPerMm * zoom;
        if (isHorizontal)
        {
            ruler.Children.Add(new Line
            {
                X1 = px,
                Y1 = 0,
                X2 = px,
                Y2 = rulerSize,
                Stroke = brush,
                StrokeThickness = 2.0,
                IsHitTestVisible = false
            });

            var text = new Border
            {
                Background = brush,
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(2, 0, 2, 0),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = mm.ToString("F1"),
                    FontSize = 8,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White
                }
            };
            // On the horizontal ruler, the badge sits just to the right of its line.
            Canvas.SetLeft(text, px + 2);
            Canvas.SetTop(text, 1);
            ruler.Children.Add(text);
        }
        else
        {
            ruler.Children.Add(new Line
            {
                X1 = 0,
                Y1 = px,
                X2 = rulerSize,
                Y2 = px,
                Stroke = brush,
                StrokeThickness = 2.0,
                IsHitTestVisible = false
            });

            var text = new Border
            {
                Background = brush,
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(2, 0, 2, 0),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = mm.ToString("F1"),
                    FontSize = 8,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White
                }
            };
            // On the vertical ruler, the badge sits at the left edge, just below its line.
            Canvas.SetLeft(text, 0);
            Canvas.SetTop(text, px + 2);
            ruler.Children.Add(text);
        }
    }

    // ---- ViewModel property changes ---------------------------------------

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The grid depends on visibility, zoom and canvas size, so those changes redraw both grid
        // and rulers. Selection and theme affect only the ruler markers and text colour, so they
        // redraw the rulers alone.
        if (e.PropertyName is nameof(MainViewModel.ShowGrid)
            or nameof(MainViewModel.ShowRulers)
            or nameof(MainViewModel.ZoomLevel)
            or nameof(MainViewModel.CanvasWidth)
            or nameof(MainViewModel.CanvasHeight))
        {
            DrawGrid();
            DrawRulers();
        }
        else if (e.PropertyName is nameof(MainViewModel.SelectedElement) or nameof(MainViewModel.IsDarkTheme))
            DrawRulers();
    }

    // ---- Canvas events ----------------------------------------------------

    private void CanvasScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scrolling moves the surface relative to the rulers and changes the offsets taken from
        // TranslatePoint.
        DrawRulers();
    }

    private void CanvasScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms; a plain wheel turn is left to the ScrollViewer to scroll.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
        if (DataContext is not MainViewModel vm) return;

        // Integer division by the per-line wheel delta drops partial steps. A delta of 240 gives 2
        // notches and a 20 percent zoom change, while a small touchpad delta gives 0 and returns
        // early.
        var notches = e.Delta / Mouse.MouseWheelDeltaForOneLine;
        if (notches == 0) return;
        vm.ZoomPercent += notches * 10;
        // Marking the event handled stops the ScrollViewer from also scrolling on a zoom gesture.
        e.Handled = true;
    }

    /// <summary>
    /// With the Select tool, a press on the empty surface starts a rubber band. With any other
    /// tool, it places a new element at the press point converted to millimetres.
    /// </summary>
    private void DesignSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // Focus is taken from any input control and given to the surface, so later arrow keys act
        // as nudges.
        Keyboard.ClearFocus();
        DesignSurface.Focus();

        // The current tool is identified by its string name.
        if (vm.CurrentTool == "Select")
        {
            ExitAnyInlineEdit(vm);
            // Rubber band start.
            _rubberBandStart = e.GetPosition(DesignSurface);
            _isRubberBand = true;
            // Capture keeps move and up events coming to the surface while the pointer is outside
            // it.
            DesignSurface.CaptureMouse();

            // Clear selection only when Ctrl is not held.
            var multiSelect = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            // Holding Ctrl keeps the existing selection, so the band adds to it.
            if (!multiSelect)
            {
                vm.SelectSingle(null);
                DetachAdorner();
            }

            e.Handled = true;
        }
        else
        {
            // Place a new element.
            var pos = e.GetPosition(DesignSurface);
            // Converts the press point to millimetres; for example, 189 px becomes about 50 mm.
            var xMm = pos.X * WpfPxToMm;
            var yMm = pos.Y * WpfPxToMm;
            vm.AddElementAtPosition(xMm, yMm);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Active only during a band. It builds the rectangle from the start point and the current
    /// point, so dragging up or to the left also works: start (100, 80) and current (40, 120) give
    /// x 40, y 80, width 60 and height 40.
    /// </summary>
    private void DesignSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isRubberBand) return;

        var current = e.GetPosition(DesignSurface);
        var x = Math.Min(_rubberBandStart.X, current.X);
        var y = Math.Min(_rubberBandStart.Y, current.Y);
        var w = Math.Abs(current.X - _rubberBandStart.X);
        var h = Math.Abs(current.Y - _rubberBandStart.Y);

        if (_rubberBandRect == null)
        {
            _rubberBandRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0, 122, 204)),
                StrokeThickness = 1,
                StrokeDashArray = [4, 2],
                Fill = new SolidColorBrush(Color.FromArgb(32, 0, 122, 204)),
                IsHitTestVisible = false
            };
            // The rectangle is added only if the surface's child is a Grid; otherwise it is
            // created but never shown.
            if (DesignSurface.Child is Grid g)
                g.Children.Add(_rubberBandRect);
        }

        _rubberBandRect.Width = w;
        _rubberBandRect.Height = h;
        // Inside a Grid, the rectangle is positioned with a top-left margin and left/top alignment
        // instead of Canvas coordinates.
        _rubberBandRect.Margin = new Thickness(x, y, 0, 0);
        _rubberBandRect.HorizontalAlignment = HorizontalAlignment.Left;
        _rubberBandRect.VerticalAlignment = VerticalAlignment.Top;
    }

    private void DesignSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Runs only if a band was started, so a button-up after an element drag or tool placement
        // does nothing here.
        if (!_isRubberBand) return;
        _isRubberBand = false;
        DesignSurface.ReleaseMouseCapture();

        if (DataContext is not MainViewModel vm) return;

        // The visual band is removed before the selection is computed.
        if (_rubberBandRect is not null)
        {
            if (DesignSurface.Child is Grid g)
                g.Children.Remove(_rubberBandRect);
            _rubberBandRect = null;
        }

        // Select all elements that intersect the rubber band.
        var current = e.GetPosition(DesignSurface);
        // The band is converted from surface pixels to millimetres so it can be compared with
        // element geometry.
        var bandRect = new Rect(
            Math.Min(_rubberBandStart.X, current.X) * WpfPxToMm,
            Math.Min(_rubberBandStart.Y, current.Y) * WpfPxToMm,
            Math.Max(_rubberBandStart.X, current.X) * WpfPxToMm - Math.Min(_rubberBandStart.X, current.X) * WpfPxToMm,
            Math.Max(_rubberBandStart.Y, current.Y) * WpfPxToMm - Math.Min(_rubberBandStart.Y, current.Y) * WpfPxToMm);

        // A band smaller than 0.5 mm is treated as a click.
        if (bandRect.Width < 0.5 && bandRect.Height < 0.5) return;

        // Any overlap selects an element, even partial. Elements that are already selected are
        // skipped, because toggling them would deselect them. A band under 0.5 mm in both
        // directions has already returned above as a plain click.
        foreach (var element in vm.Elements)
        {
            var elemRect = new Rect(element.X, element.Y, element.Width, element.Height);
            if (bandRect.IntersectsWith(elemRect) && !vm.SelectedElements.Contains(element))
            {
                // Multi-select: add with ToggleElementSelection.
                vm.ToggleElementSelection(element);
            }
        }
    }

    /// <summary>Leaves inline edit mode on all text elements.</summary>
    private static void ExitAnyInlineEdit(MainViewModel vm)
    {
        // Every text element still in inline edit mode leaves it; focus is cleared afterwards so
        // the inline TextBox lets go of the keyboard.
        foreach (var el in vm.Elements)
        {
            if (el is TextElementViewModel t && t.IsEditing)
                t.IsEditing = false;
        }

        Keyboard.ClearFocus();
    }

    private void InlineEditor_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.IsVisible)
        {
            // Focus is requested later at Input priority, because the box may not yet accept focus
            // while its visibility is still changing. SelectAll makes typing replace the whole
            // text.
            tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                tb.Focus();
                tb.SelectAll();
            });
        }
    }

    private void InlineEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        // Clicking elsewhere ends inline editing of that text element.
        if (sender is TextBox { DataContext: TextElementViewModel vm })
            vm.IsEditing = false;
    }

    private void InlineEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not TextElementViewModel vm) return;

        // Escape ends editing, clears focus, and stops the key from reaching the window handler.
        if (e.Key == Key.Escape)
        {
            vm.IsEditing = false;
            Keyboard.ClearFocus();
            e.Handled = true;
            return;
        }

        // Enter without Shift ends editing. Shift+Enter is left unhandled for the TextBox to
        // process.
        if (e.Key == Key.Enter)
        {
            // Shift+Enter stays in the editor.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                vm.IsEditing = false;
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
    }

    // ---- Element item events ----------------------------------------------

    private void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not UIElement uiElement) return;
        // Prefers the view model of the inner element actually clicked (OriginalSource), and falls
        // back to the sender's DataContext.
        var elementVm = FindElementViewModel(e.OriginalSource as DependencyObject) ?? (uiElement as FrameworkElement)?.DataContext as ElementViewModelBase;
        if (elementVm == null) return;

        // Double-click text to inline edit.
        if (e.ClickCount == 2 && elementVm is TextElementViewModel textVm)
        {
            // A double-click on a text element selects it and enters inline edit mode. Handling
            // the event here means no drag or adorner starts.
            vm.SelectedElement = textVm;
            textVm.IsEditing = true;
            e.Handled = true;
            return;
        }

        // Double-click rich text to open rich text editor.
        if (e.ClickCount == 2 && elementVm is RichTextElementViewModel richVm)
        {
            // A double-click on a rich text element opens the modal editor after selecting the
            // element.
            vm.SelectedElement = richVm;
            OpenRichTextEditor(richVm);
            e.Handled = true;
            return;
        }

        // Clear edit mode on other elements when selecting another.
        ExitAnyInlineEdit(vm);

        var multiSelect = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

        // Ctrl toggles the element in the selection. If the toggle removed it, it gets no adorner
        // and no drag.
        if (multiSelect)
        {
            vm.ToggleElementSelection(elementVm);
            if (!vm.SelectedElements.Contains(elementVm))
            {
                DetachAdorner();
                DesignSurface.Focus();
                e.Handled = true;
                return;
            }
        }
        else
        {
            // If the element is already selected, do not deselect others — move all selected.
            if (!vm.SelectedElements.Contains(elementVm))
                vm.SelectSingle(elementVm);
            else
                vm.SelectedElement = elementVm;
        }

        // Keyboard focus returns to the surface so arrow nudges work after the click.
        Keyboard.ClearFocus();
        DesignSurface.Focus();

        // Attach handles to the selected element.
        AttachAdorner(uiElement, elementVm);

        // Start move only if not locked (multi-element drag).
        if (!elementVm.IsLocked)
        {
            // The grab offset is measured in millimetres. For example, a press at 189 px (about 50
            // mm) on an element at X = 40 gives an X offset of 10 mm.
            var mousePos = e.GetPosition(DesignSurface);
            var mouseMmX = mousePos.X * WpfPxToMm;
            var mouseMmY = mousePos.Y * WpfPxToMm;

            _dragOffsetMm = new Point(mouseMmX - elementVm.X, mouseMmY - elementVm.Y);
            _dragElement = elementVm;
            _dragCapture = uiElement;
            // Capture sends every later move and the button-up to this element, even while the
            // pointer is off it.
            uiElement.CaptureMouse();
        }

        e.Handled = true;
    }

    private void Element_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored unless a drag is running, the element is unlocked, and capture is
        // still held.
        if (_dragElement == null || _dragCapture == null) return;
        if (_dragElement.IsLocked) return;
        if (!_dragCapture.IsMouseCaptured) return;
        if (DataContext is not MainViewModel vm) return;

        var mousePos = e.GetPosition(DesignSurface);
        var mouseMmX = mousePos.X * WpfPxToMm;
        var mouseMmY = mousePos.Y * WpfPxToMm;

        // The new top-left corner is the pointer position minus the grab offset.
        var newXMm = mouseMmX - _dragOffsetMm.X;
        var newYMm = mouseMmY - _dragOffsetMm.Y;

        // Rounds to the nearest 5 mm: 12.4 becomes 10 and 12.6 becomes 15. Math.Round rounds
        // halves to even, so 12.5 becomes 10.
        if (vm.SnapToGrid)
        {
            const double gridSize = 5.0;
            newXMm = Math.Round(newXMm / gridSize) * gridSize;
            newYMm = Math.Round(newYMm / gridSize) * gridSize;
        }

        // Positions are clamped at 0 on the left and top only.
        newXMm = Math.Max(0, newXMm);
        newYMm = Math.Max(0, newYMm);

        // —— Smart alignment (1 mm snap threshold) ——
        var snapGuidesList = new List<(double mm, bool isHorizontal)>();
        var eW = _dragElement.Width;
        var eH = _dragElement.Height;
        // The candidates are the dragged element's left, centre and right (and top, middle and
        // bottom), taken after grid snapping and clamping.
        var xCandidates = new[] { newXMm, newXMm + eW / 2, newXMm + eW };
        var yCandidates = new[] { newYMm, newYMm + eH / 2, newYMm + eH };
        var snappedX = false;
        var snappedY = false;

        foreach (var other in vm.Elements)
        {
            // Other selected elements move with the dragged one, so they are not used as alignment
            // targets.
            if (other == _dragElement || vm.SelectedElements.Contains(other)) continue;

            var oL = other.X;
            var oCx = other.X + other.Width / 2;
            var oR = other.X + other.Width;
            var oT = other.Y;
            var oCy = other.Y + other.Height / 2;
            var oB = other.Y + other.Height;

            double[] otherXs = [oL, oCx, oR];
            double[] otherYs = [oT, oCy, oB];

            // Only the first match per axis is applied.
            foreach (var ox in otherXs)
            {
                for (var i = 0; i < xCandidates.Length; i++)
                {
                    // Example: a dragged left of 29.4 mm with width 20 gives candidates 29.4, 39.4
                    // and 49.4. Another element's left at 50 is within 1 mm of 49.4, so newX
                    // becomes 50 − 20 = 30 and a vertical guide is drawn at 50.
                    if (snappedX || Math.Abs(xCandidates[i] - ox) >= SnapThresholdMm) continue;
                    newXMm = i == 0 ? ox : (i == 1 ? ox - eW / 2 : ox - eW);
                    snapGuidesList.Add((ox, false));
                    snappedX = true;
                    break;
                }

                // After the first match, snappedX stays true for the rest of the move, so later
                // elements cannot change X and at most one guide is drawn per axis.
                if (snappedX) break;
            }

            foreach (var oy in otherYs)
            {
                for (var i = 0; i < yCandidates.Length; i++)
                {
                    if (snappedY || Math.Abs(yCandidates[i] - oy) >= SnapThresholdMm) continue;
                    newYMm = i == 0 ? oy : (i == 1 ? oy - eH / 2 : oy - eH);
                    snapGuidesList.Add((oy, true));
                    snappedY = true;
                    break;
                }

                if (snappedY) break;
            }
        }

        // Called even with an empty list, so guides from the previous move are removed.
        DrawSnapGuides(snapGuidesList, vm);
        // Movement from the current position to the snapped position.
        var snapDX = newXMm - _dragElement.X;
        var snapDY = newYMm - _dragElement.Y;

        // When dragging multiple selected elements together.
        if (vm.SelectedElements.Count > 1)
        {
            foreach (var el in vm.SelectedElements)
            {
                if (el.IsLocked) continue;
                el.X = Math.Max(0, el.X + snapDX);
                el.Y = Math.Max(0, el.Y + snapDY);
            }
        }
        else
        {
            _dragElement.X = newXMm;
            _dragElement.Y = newYMm;
        }

        // Rulers are redrawn so the selection markers follow the moved element.
        DrawRulers();
        e.Handled = true;
    }

    /// <summary>
    /// Ends a drag by releasing capture, clearing the drag fields and removing snap guides. The
    /// selection adorner stays.
    /// </summary>
    private void Element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragCapture == null) return;
        _dragCapture.ReleaseMouseCapture();
        _dragCapture = null;
        _dragElement = null;
        SnapGuideCanvas.Children.Clear();
        e.Handled = true;
    }

    /// <summary>
    /// Guide positions are converted from millimetres without zoom, and each guide spans the whole
    /// canvas. A flag of true means a Y value, drawn as a horizontal line.
    /// </summary>
    private void DrawSnapGuides(List<(double mm, bool isHorizontal)> guides, MainViewModel vm)
    {
        SnapGuideCanvas.Children.Clear();
        if (guides.Count == 0) return;

        var cw = vm.CanvasWidth;
        var ch = vm.CanvasHeight;
        foreach (var (mm, isHorizontal) in guides)
        {
            var line = new Line
            {
                Stroke = new SolidColorBrush(Color.FromRgb(255, 68, 68)),
                StrokeThickness = 1,
                StrokeDashArray = [4, 2],
                SnapsToDevicePixels = true
            };
            // For example, a guide at 50 mm is drawn at about 189 px.
            var px = mm * MmToWpfPx;
            if (isHorizontal)
            {
                line.X1 = 0;
                line.Y1 = px;
                line.X2 = cw;
                line.Y2 = px;
            }
            else
            {
                line.X1 = px;
                line.Y1 = 0;
                line.X2 = px;
                line.Y2 = ch;
            }

            SnapGuideCanvas.Children.Add(line);
        }
    }

    private void AttachAdorner(UIElement element, ElementViewModelBase vm)
    {
        // Any previous adorner is removed first, so only the latest clicked element shows handles.
        DetachAdorner();
        if (_adornerLayer == null)
            _adornerLayer = AdornerLayer.GetAdornerLayer(element);
        // If the element has no adorner layer, no handles are shown.
        if (_adornerLayer == null) return;

        var adorner = new SelectionAdorner(element);

        // 2D codes hide the four edge-centre handles, so only the corner handles can resize them.
        if (RequiresSquareAspect(vm))
        {
            adorner.HiddenHandles.Add(ResizeHandleKind.TopCenter);
            adorner.HiddenHandles.Add(ResizeHandleKind.MiddleRight);
            adorner.HiddenHandles.Add(ResizeHandleKind.BottomCenter);
            adorner.HiddenHandles.Add(ResizeHandleKind.MiddleLeft);
        }

        // Zoom is read again on every resize event, so a zoom change after attaching still
        // applies. The element view model is captured when the adorner is attached.
        adorner.ResizeDelta += (_, args) =>
        {
            var zoom = (DataContext as MainViewModel)?.ZoomScale ?? 1.0;
            OnAdornerResizeDelta(args, vm, zoom);
        };

        _adornerLayer.Add(adorner);
        _activeAdorner = adorner;
        _adornedElement = element;
    }

    private void DetachAdorner()
    {
        // Does nothing when no adorner is active.
        if (_activeAdorner == null || _adornerLayer == null) return;
        _adornerLayer.Remove(_activeAdorner);
        _activeAdorner = null;
        _adornedElement = null;
    }

    /// <summary>
    /// QR, DataMatrix, Aztec and MicroQR barcodes are kept square.
    /// </summary>
    private static bool RequiresSquareAspect(ElementViewModelBase vm) =>
        vm is BarcodeElementViewModel
        {
            BarcodeType: Core.Models.BarcodeType.QRCode or Core.Models.BarcodeType.DataMatrix
                or Core.Models.BarcodeType.Aztec or Core.Models.BarcodeType.MicroQR
        };

    /// <summary>
    /// Turns a handle's pixel delta into millimetre changes of position and size, keeps each
    /// dimension at 1 mm or more, then adjusts barcode modules and keeps 2D codes square.
    /// </summary>
    private static void OnAdornerResizeDelta(ResizeDeltaEventArgs args, ElementViewModelBase vm, double zoom)
    {
        if (vm.IsLocked) return;

        var enforceSquare = RequiresSquareAspect(vm);
        if (enforceSquare)
        {
            // Edge-centre handles are hidden for square codes; a delta that still arrives from one
            // of them is dropped.
            switch (args.Handle)
            {
                case ResizeHandleKind.TopCenter:
                case ResizeHandleKind.MiddleRight:
                case ResizeHandleKind.BottomCenter:
                case ResizeHandleKind.MiddleLeft:
                    // Hidden handles: ignore.
                    return;
            }
        }

        // Zoom values of 0 or below are treated as 1.
        var z = zoom <= 0 ? 1.0 : zoom;
        // The delta is divided by zoom before converting to millimetres. For example, 20 px at
        // zoom 2 becomes 10 px, or about 2.65 mm.
        var dX = args.Delta.X / z * WpfPxToMm;
        var dY = args.Delta.Y / z * WpfPxToMm;

        // The starting geometry is kept for the barcode width check and the square adjustment
        // below.
        var startX = vm.X;
        var startY = vm.Y;
        var startW = vm.Width;
        var startH = vm.Height;


        // Left and top handles move the origin and shrink the size by the same amount, so the
        // opposite edge stays put. Each axis is applied only if its new size is at least 1 mm, so
        // a too-small width is rejected while the height can still change.
        switch (args.Handle)
        {
            case ResizeHandleKind.TopLeft:
                double newTLX = vm.X + dX, newTLW = vm.Width - dX, newTLY = vm.Y + dY, newTLH = vm.Height - dY;
                if (newTLW >= 1.0) { vm.X = newTLX; vm.Width = newTLW; }
                if (newTLH >= 1.0) { vm.Y = newTLY; vm.Height = newTLH; }
                break;
            case ResizeHandleKind.TopCenter:
                double newTCY = vm.Y + dY, newTCH = vm.Height - dY;
                if (newTCH >= 1.0) { vm.Y = newTCY; vm.Height = newTCH; }
                break;
            case ResizeHandleKind.TopRight:
                double newTRY = vm.Y + dY, newTRH = vm.Height - dY, newTRW = vm.Width + dX;
                if (newTRH >= 1.0) { vm.Y = newTRY; vm.Height = newTRH; }
                if (newTRW >= 1.0) vm.Width = newTRW;
                break;
            case ResizeHandleKind.MiddleRight:
                double newMRW = vm.Width + dX;
                if (newMRW >= 1.0) vm.Width = newMRW;
                break;
            case ResizeHandleKind.BottomRight:
                double newBRW = vm.Width + dX, newBRH = vm.Height + dY;
                if (newBRW >= 1.0) vm.Width = newBRW;
                if (newBRH >= 1.0) vm.Height = newBRH;
                break;
            case ResizeHandleKind.BottomCenter:
                double newBCH = vm.Height + dY;
                if (newBCH >= 1.0) vm.Height = newBCH;
                break;
            case ResizeHandleKind.BottomLeft:
                double newBLX = vm.X + dX, newBLW = vm.Width - dX, newBLH = vm.Height + dY;
                if (newBLW >= 1.0) { vm.X = newBLX; vm.Width = newBLW; }
                if (newBLH >= 1.0) vm.Height = newBLH;
                break;
            case ResizeHandleKind.MiddleLeft:
                double newMLX = vm.X + dX, newMLW = vm.Width - dX;
                if (newMLW >= 1.0) { vm.X = newMLX; vm.Width = newMLW; }
                break;
        }

        // If width changed for barcodes, adjust module to match target width and keep ratio.
        if (vm is BarcodeElementViewModel barcodeVm && Math.Abs(vm.Width - startW) > 0.1)
        {
            // After a width change of more than 0.1 mm, the width is raised to at least the
            // barcode's minimum, and the module size is fitted to that width.
            var minWidth = barcodeVm.GetMinimumWidth();
            if (vm.Width < minWidth)
                vm.Width = minWidth;
            barcodeVm.AdjustModuleToFitWidth(vm.Width);
        }

        // 2D barcodes: keep the element square, driven by the dimension that changed more.
        if (RequiresSquareAspect(vm))
        {
            // Example: the top-left handle moving from X 10, Y 10, 20 × 20 by −3 and −1 gives a
            // width of 23 and a height of 21. Width changed more, so the size is 23, and X and Y
            // both become 10 + 20 − 23 = 7, keeping the bottom-right corner fixed.
            var changeW = vm.Width - startW;
            var changeH = vm.Height - startH;

            var driven = Math.Abs(changeW) > Math.Abs(changeH) ? vm.Width : vm.Height;
            driven = Math.Max(driven, 1.0);

            // Left-side and top-side handles move the origin so the opposite edges stay where they
            // started.
            var shiftLeft = args.Handle is ResizeHandleKind.TopLeft or ResizeHandleKind.MiddleLeft or ResizeHandleKind.BottomLeft;
            var shiftTop = args.Handle is ResizeHandleKind.TopLeft or ResizeHandleKind.TopCenter or ResizeHandleKind.TopRight;

            if (shiftLeft) vm.X = startX + startW - driven;
            if (shiftTop) vm.Y = startY + startH - driven;

            vm.Width = driven;
            vm.Height = driven;
        }
    }

    private void CanvasScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Passes the scroll viewer's new size to the view model, then redraws the rulers,
            // whose length depends on the layout.
            vm.AvailableCanvasWidth = e.NewSize.Width;
            vm.AvailableCanvasHeight = e.NewSize.Height;
        }

        DrawRulers();
    }

    /// <summary>
    /// Walks up from the clicked object and returns the first DataContext that is an element view
    /// model, or null if none is found. Content elements such as text runs are not Visuals, so they
    /// are followed through the logical tree instead.
    /// </summary>
    private static ElementViewModelBase? FindElementViewModel(DependencyObject? source)
    {
        for (var current = source; current != null;
             current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement fe && fe.DataContext is ElementViewModelBase vm) return vm;
            if (current is FrameworkContentElement contentElement && contentElement.DataContext is ElementViewModelBase contentVm) return contentVm;
        }

        return null;
    }
}
