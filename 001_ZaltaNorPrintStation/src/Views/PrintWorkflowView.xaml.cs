using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.PrintStation.ViewModels;

namespace ZaltaNor.PrintStation.Views;

public partial class PrintWorkflowView : UserControl
{
    private bool _renderInProgress;
    private PrintWorkflowViewModel? _subscribedVm;
    private (int w, int h) _renderedSize;
    private const string SplitKey = "workflowPreviewShare";
    /// <summary>
    /// Saves the splitter share under a key of its own, so the workflow and scan views keep
    /// separate layouts.
    /// </summary>
    private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => Services.LayoutMemory.SaveSplit(SplitKey, DataColumn, PreviewColumn);
    private readonly System.Windows.Threading.DispatcherTimer _resizeTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };

    public PrintWorkflowView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Restores the split before rendering, so the first render already uses the final preview
        // size; the view model dropped on Unloaded is attached again.
        Loaded += (_, _) => { Services.LayoutMemory.RestoreSplit(SplitKey, DataColumn, PreviewColumn); OnDataContextChanged(this, default); };
        Unloaded += (_, _) =>
        {
            // Source-window events (ColumnFilters, PreviewRequested) must not stay
            // subscribed past the tab going away — the leak grows every visit.
            UnsubscribeFromCurrentVm();
            _resizeTimer.Stop();
        };
        // Restarting the timer on every SizeChanged debounces a resize drag into a single render
        // 150 ms after it stops.
        PreviewHost.SizeChanged += (_, _) => { _resizeTimer.Stop(); _resizeTimer.Start(); };
        _resizeTimer.Tick += (_, _) =>
        {
            _resizeTimer.Stop();
            if (DataContext is PrintWorkflowViewModel vm && vm.Document is not null)
            {
                // Only re-render on an actual size change — header filter typing also
                // fires SizeChanged and must not re-build the preview (move lag).
                var size = TargetSize(vm.Document.Metadata.PrintWidth, vm.Document.Metadata.PrintHeight);
                if (size != _renderedSize) RenderPreview();
            }
        };
    }

    private (int w, int h) TargetSize(double widthMm, double heightMm)
        => LabelPreviewRenderer.TargetSize(PreviewHost, widthMm, heightMm);

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Drops handlers on the old view model first, so a switch never leaves two view models
        // driving this view.
        UnsubscribeFromCurrentVm();
        if (DataContext is PrintWorkflowViewModel vm)
        {
            vm.PreviewRequested += OnPreviewRequested;
            vm.OpenPreviewWindowRequested += OnOpenPreviewWindow;
            vm.ColumnFilters.CollectionChanged += OnColumnFiltersChanged;
            _subscribedVm = vm;
            RebuildDataGridColumns(vm);
        }
        // Runs even when the new context is not a workflow view model; RenderPreview then returns
        // early.
        RenderPreview();
    }

    private void OnColumnFiltersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is PrintWorkflowViewModel vm) RebuildDataGridColumns(vm);
    }

    /// <summary>
    /// Rebuilds the DataGrid columns from ColumnFilters - one header cell per column, each hosting its
    /// own text-box filter (the template is defined in the grid's Resources). Columns start at a fixed
    /// default width and can be resized.
    /// </summary>
    private void RebuildDataGridColumns(PrintWorkflowViewModel vm)
    {
        if (DataRowsGrid is null) return;
        // Column 0 is kept; only the per-filter columns after it are rebuilt.
        while (DataRowsGrid.Columns.Count > 1)
            DataRowsGrid.Columns.RemoveAt(1);

        var filterTemplate = (DataTemplate)DataRowsGrid.Resources["FilterHeaderTemplate"];

        foreach (var filter in vm.ColumnFilters)
        {
            var textColumn = new DataGridTextColumn
            {
                Header = filter,
                HeaderTemplate = filterTemplate,
                Binding = new Binding($"Values[{filter.ColumnName}]") { Mode = BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(150),
                MinWidth = 50,
                CanUserResize = true
            };
            DataRowsGrid.Columns.Add(textColumn);
        }
    }

    private void PreviewHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not PrintWorkflowViewModel vm || vm.Document is null) return;
        OnOpenPreviewWindow(this, EventArgs.Empty);
        e.Handled = true;
    }
    private void OnOpenPreviewWindow(object? sender, EventArgs e)
    {
        if (DataContext is not PrintWorkflowViewModel vm) return;
        var owner = Window.GetWindow(this);
        var win = new PreviewWindow(vm) { Owner = owner };
        win.Show();
    }
    private void OnPreviewRequested(object? sender, EventArgs e)
    {
        // PreviewRequested may be raised off the UI thread, so the render is marshalled onto the
        // dispatcher.
        if (Dispatcher.CheckAccess())
            RenderPreview();
        else
            Dispatcher.BeginInvoke(RenderPreview);
    }

    private void UnsubscribeFromCurrentVm()
    {
        if (_subscribedVm is null) return;
        _subscribedVm.PreviewRequested -= OnPreviewRequested;
        _subscribedVm.OpenPreviewWindowRequested -= OnOpenPreviewWindow;
        _subscribedVm.ColumnFilters.CollectionChanged -= OnColumnFiltersChanged;
        _subscribedVm = null;
    }

    /// <summary>
    /// Rebuilds the WYSIWYG preview for the workflow split panel.
    /// Owns cross-component orchestration (ViewModel + view host + renderer);
    /// the actual rasterisation lives in <see cref="LabelPreviewRenderer"/>.
    /// Guarded against re-entrancy.
    /// </summary>
    private void RenderPreview()
    {
        // A render that raises another render request, for instance through a size change, is
        // dropped instead of nested.
        if (_renderInProgress) return;
        if (PreviewImage is null) return;
        if (DataContext is not PrintWorkflowViewModel vm) return;
        if (vm.Document is null)
        {
            // Without a document the previous label would stay on screen, so the image is cleared.
            PreviewImage.Source = null;
            return;
        }

        _renderInProgress = true;
        try
        {
            RenderPreviewCore(vm);
        }
        finally
        {
            _renderInProgress = false;
        }
    }

    private void RenderPreviewCore(PrintWorkflowViewModel vm)
    {
        var doc = vm.Document!;
        var wMm = doc.Metadata.PrintWidth;
        var hMm = doc.Metadata.PrintHeight;
        // A zero or negative print size cannot be scaled, so the last image is left in place.
        if (wMm <= 0 || hMm <= 0) return;
        var size = TargetSize(wMm, hMm);

        var placeholders = vm.BuildPlaceholders();
        var rowIdx = vm.SelectedRowCount > 0 ? vm.PreviewRowIndex + 1 : 1;
        var totalRows = vm.SelectedRowCount > 0 ? vm.SelectedRowCount : 1;
        var scoped = PageContext.Augment(placeholders, rowIdx, totalRows);

        var bitmap = LabelPreviewRenderer.Render(vm.Renderer, doc, scoped, size, this, vm.Watermark);
        if (bitmap is null) return;
        // The size is recorded only after a successful render, so a failed one is retried on the
        // next resize tick.
        _renderedSize = size;
        PreviewImage.Source = bitmap;
    }
}
