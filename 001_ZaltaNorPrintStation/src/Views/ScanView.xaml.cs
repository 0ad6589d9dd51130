using System;
using System.Data;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaNor.PrintStation.ViewModels;

namespace ZaltaNor.PrintStation.Views;

/// <summary>
/// Code-behind host for ScanView: thin wrappers around ViewModel logic.
/// Renders the preview label into the right pane on demand, and handles the click -> popup window.
/// </summary>
public partial class ScanView : UserControl
{
    private ScanViewModel? _vm;
    private (int w, int h) _renderedSize;
    private const string SplitKey = "scanPreviewShare";
    /// <summary>
    /// The key differs from the workflow view's key, so each view keeps its own split.
    /// </summary>
    private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => Services.LayoutMemory.SaveSplit(SplitKey, RecordsColumn, PreviewColumn);
    private readonly System.Windows.Threading.DispatcherTimer _resizeTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };

    // Guards RowsGrid.SelectionChanged while the ViewModel itself clears
    // station selection (so MultiSelector unselect doesn't form a feedback loop).
    private bool _clearingRows;

    public ScanView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as ScanViewModel);
        // Focus goes to the scan box as soon as the view shows, so a scanner can type into it
        // straight away.
        Loaded += (_, _) => { Attach(DataContext as ScanViewModel); Services.LayoutMemory.RestoreSplit(SplitKey, RecordsColumn, PreviewColumn); FocusScanBox(); RenderPreview(); };
        // Attach(null) removes the view model handlers, so an unloaded view does not keep
        // listening.
        Unloaded += (_, _) => { Attach(null); _resizeTimer.Stop(); };
        // Debounced like the workflow view, so a resize drag ends in one render once it settles.
        PreviewHost.SizeChanged += (_, _) => { _resizeTimer.Stop(); _resizeTimer.Start(); };
        _resizeTimer.Tick += (_, _) =>
        {
            _resizeTimer.Stop();
            var doc = _vm?.Document;
            if (doc is not null)
            {
                var size = LabelPreviewRenderer.TargetSize(PreviewHost, doc.Metadata.PrintWidth, doc.Metadata.PrintHeight);
                if (size != _renderedSize) RenderPreview();
            }
        };
    }

    private void Attach(ScanViewModel? vm)
    {
        // Handlers on the old view model are removed before the new one is stored, so none survive
        // a switch.
        if (_vm is not null)
        {
            _vm.FocusRequested -= OnFocusRequested;
            _vm.PreviewRequested -= OnPreviewRequested;
            _vm.AlertRequested -= OnAlertRequested;
            _vm.RowSelectionCleared -= OnRowSelectionCleared;
        }
        _vm = vm;
        if (_vm is not null)
        {
            _vm.FocusRequested += OnFocusRequested;
            _vm.PreviewRequested += OnPreviewRequested;
            _vm.AlertRequested += OnAlertRequested;
            _vm.RowSelectionCleared += OnRowSelectionCleared;
        }
    }

    private void PreviewHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_vm?.Document is null) return;
        var owner = Window.GetWindow(this);
        var win = new PreviewWindow(_vm) { Owner = owner };
        win.Show();
        e.Handled = true;
    }

    // ============== Row Selection ==============

    /// <summary>
    /// VM cleared the station selections (typing a new query, empty result):
    /// drop the MultiSelector grid state with it so checkboxes don't drift
    /// out of sync with the picked list.
    /// </summary>
    private void OnRowSelectionCleared(object? sender, EventArgs e)
    {
        // The flag makes the SelectionChanged raised by UnselectAll skip the view model, which is
        // already cleared.
        _clearingRows = true;
        try { RowsGrid.UnselectAll(); }
        finally { _clearingRows = false; }
    }

    /// <summary>
    /// async void because it is an event handler; exceptions from SelectRowsAsync are not caught
    /// here.
    /// </summary>
    private async void RowsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_clearingRows || _vm is null) return;
        // Only DataRowView items are passed on; any other selected item is skipped.
        var picks = RowsGrid.SelectedItems.OfType<DataRowView>().ToList();
        await _vm.SelectRowsAsync(picks);
    }


    private void OnFocusRequested(object? sender, ScanFocus target)
    {
        // Queued at Input priority so focus is set after the current input and layout work has
        // finished.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // A hidden copies box cannot take focus, so focus falls back to the scan box.
            if (target == ScanFocus.Copies && CopiesBox.IsVisible)
            {
                CopiesBox.Focus();
                CopiesBox.SelectAll();   // ready-to-edit when a multi-row result needs a quick qty
            }
            else
            {
                FocusScanBox(target == ScanFocus.ScanBoxSelectAll);
            }
        });
    }

    private void OnPreviewRequested(object? sender, EventArgs e) => RenderPreview();

    private void OnAlertRequested(object? sender, EventArgs e) => SystemSounds.Exclamation.Play();

    private void FocusScanBox(bool selectAll = false)
    {
        ScanBox.Focus();
        if (selectAll) ScanBox.SelectAll();
        else ScanBox.CaretIndex = ScanBox.Text.Length;
    }

    // Select-all so typing a number just overwrites the previous value.
    private void CopiesBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => CopiesBox.SelectAll();

    /// <summary>
    /// A click anywhere outside an interactive control (e.g. the results area) hands the keyboard
    /// focus back to the barcode box, so the user keeps scanning without reaching for the mouse.
    /// Skipped for text boxes / combo boxes / buttons / popups / scroll bars / the preview host
    /// (so clicking the preview still opens the preview window).
    /// </summary>
    private void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Let controls and the print preview keep their own click behavior or focus.
        for (var d = e.OriginalSource as DependencyObject; d is not null; d = ParentOf(d))
        {
            if (d is System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox
                or System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.Popup
                or System.Windows.Controls.Primitives.ScrollBar) return;
            // The preview host is excluded so its own click can open the preview window.
            if (ReferenceEquals(d, PreviewHost)) return;
        }
        // Deferred so the clicked element finishes its own focus handling before the scan box
        // takes focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => FocusScanBox());
    }

    /// <summary>VisualTreeHelper only accepts Visual / Visual3D; other elements walk the logical tree.</summary>
    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d)
            : System.Windows.LogicalTreeHelper.GetParent(d);

    // ============== Preview Rendering ==============

    /// <summary>
    /// Renders the preview "template + row" into an image for the right pane. Offscreen, nothing printed yet.
    /// </summary>
    private void RenderPreview()
    {
        if (_vm?.Document is not { } doc
            || _vm.PreviewPlaceholders is not { } placeholders)
        {
            PreviewImage.Source = null;
            // The size is reset so the next resize tick with a document renders again.
            _renderedSize = default;
            return;
        }

        var size = LabelPreviewRenderer.TargetSize(PreviewHost, doc.Metadata.PrintWidth, doc.Metadata.PrintHeight);
        var bitmap = LabelPreviewRenderer.Render(_vm.Renderer, doc, placeholders, size, this, _vm.Watermark);
        // On a failed render the old image and recorded size stay as they were.
        if (bitmap is null) return;
        _renderedSize = size;
        PreviewImage.Source = bitmap;
    }
}
