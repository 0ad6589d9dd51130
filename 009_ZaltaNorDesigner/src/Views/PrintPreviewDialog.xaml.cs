/*
 * Shows a rendered preview of a label document, either one label per data record or a whole sheet
 * of labels placed by the document's sheet layout. When the window loads, records from the
 * optional data source are read into a list of case-insensitive string dictionaries; the canvas is
 * then sized and repainted. Painting hands off to the renderer, but first shifts counter-enabled
 * text elements by the record index and restores them afterwards, so the shared document is left
 * unchanged. _currentRow is a record index in single-label mode and a sheet index in sheet mode,
 * so switching modes resets it to zero. Zoom changes only resize and repaint the canvas.
 */
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Rendering;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaNor.Designer.Views
{
    public partial class PrintPreviewDialog : Window
    {
        private const double DefaultDpi = 96.0;
        private const double ZoomStep = 0.25;
        private const double ZoomMin = 0.25;
        private const double ZoomMax = 4.0;
        /// <summary>
        /// Together with DefaultDpi this turns millimetres into WPF device-independent units: 100
        /// mm becomes 100 / 25.4 * 96 ≈ 377.95 at zoom 1.
        /// </summary>
        private const double MmToInch = 1.0 / 25.4;

        private readonly ILabelRenderer _renderer;
        private readonly LabelDocument _document;
        private readonly DataSourceDefinition _dataSource;
        /// <summary>
        /// Filled once on window load. It stays empty when there is no data source or loading
        /// fails, and the preview then renders a single label with an empty row.
        /// </summary>
        private readonly List<IReadOnlyDictionary<string, string>> _rows = new();
        /// <summary>
        /// Points into _rows in single-label mode but counts sheets in sheet view. Every navigation
        /// path keeps it within the bounds computed from _rows and the sheet size.
        /// </summary>
        private int _currentRow;
        private readonly bool _addWatermark;
        private double _zoom = 1.0;

        // Sheet layout fields
        private readonly SheetLayout? _sheetLayout;
        private bool _sheetView = false; // default: single-label

        public PrintPreviewDialog(
            ILabelRenderer renderer,
            LabelDocument document,
            DataSourceDefinition? dataSource,
            bool addWatermark = false)
        {
            ArgumentNullException.ThrowIfNull(renderer);
            ArgumentNullException.ThrowIfNull(document);

            _renderer = renderer;
            _document = document;
            // The null-forgiving operator only silences the compiler; LoadDataRowsAsync checks for
            // null before using it.
            _dataSource = dataSource!;
            _addWatermark = addWatermark;
            _sheetLayout = document.SheetLayout;

            InitializeComponent();

            // Sizing and navigation run after the await because page totals depend on how many
            // rows were loaded.
            Loaded += async (_, _) =>
            {
                await LoadDataRowsAsync();

                // Show sheet view toggle if layout exists
                if (_sheetLayout != null)
                {
                    BtnSheetView.Visibility = Visibility.Visible;
                    // Documents that carry a sheet layout open in sheet view by default.
                    _sheetView = true;
                    BtnSheetView.IsChecked = true;
                }

                UpdateCanvasSize();
                UpdateNavigationControls();
                SkiaCanvas.InvalidateVisual();
            };
        }

        private void UpdateCanvasSize()
        {
            double widthMm, heightMm;

            if (_sheetView && _sheetLayout != null)
            {
                widthMm = _sheetLayout.SheetWidthMm;
                heightMm = _sheetLayout.SheetHeightMm;
            }
            else
            {
                widthMm = _document.Metadata.Width;
                heightMm = _document.Metadata.Height;
            }

            // The size is mm → inch → 96 DPI → zoom, so a 50 mm wide label at zoom 2 gives a
            // canvas about 377.95 wide.
            SkiaCanvas.Width = widthMm * MmToInch * DefaultDpi * _zoom;
            SkiaCanvas.Height = heightMm * MmToInch * DefaultDpi * _zoom;
        }

        private void SkiaCanvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.White);

            // Rendering at a zoom-scaled DPI makes the renderer's mm coordinates come out at the
            // same scale as the canvas size set in UpdateCanvasSize.
            var zoomedDpi = DefaultDpi * _zoom;
            var target = new SkiaRenderTarget(canvas, zoomedDpi);

            if (_sheetView && _sheetLayout != null)
            {
                PaintSheetView(target);
                return;
            }

            // If there are no records, or the index is out of range, the renderer still gets an
            // empty non-null dictionary. A present row is copied with a case-insensitive comparer.
            var row = _rows.Count > 0 && _currentRow < _rows.Count
                ? new Dictionary<string, string>(_rows[_currentRow], StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Counters are changed on the shared document elements, so their starting values are
            // saved and restored in finally even if rendering throws. For example, a start of 100
            // with step 5 prints 115 on record index 3.
            var savedCounters = new List<(TextElement te, long val)>();
            foreach (var element in _document.Elements)
            {
                if (element is TextElement te && te.CounterEnabled)
                {
                    savedCounters.Add((te, te.CounterCurrentValue));
                    te.CounterCurrentValue += (long)_currentRow * te.CounterStep;
                }
            }

            try
            {
                _renderer.RenderLabel(_document, target, row, _addWatermark);
            }
            finally
            {
                foreach (var (te, val) in savedCounters)
                    te.CounterCurrentValue = val;
            }
        }

        private void UpdateNavigationControls()
        {
            if (_sheetView && _sheetLayout != null)
            {
                var perSheet = _sheetLayout.LabelsPerSheet;
                // The sheet count is ceil(records / labels per sheet), with zero records counted
                // as one; 25 records at 12 per sheet gives 3 sheets.
                var total = (int)Math.Ceiling((double)Math.Max(1, _rows.Count > 0 ? _rows.Count : 1) / perSheet);
                var current = _currentRow + 1;
                TxtPage.Text = $"Arch {current} / {total}";
                BtnPrev.IsEnabled = _currentRow > 0;
                BtnNext.IsEnabled = _currentRow < total - 1;
                return;
            }

            // With no records the label reads 1 / 1 and both navigation buttons are disabled.
            var rowTotal = _rows.Count > 0 ? _rows.Count : 1;
            var rowCurrent = _rows.Count > 0 ? _currentRow + 1 : 1;
            TxtPage.Text = $"{rowCurrent} / {rowTotal}";
            BtnPrev.IsEnabled = _rows.Count > 0 && _currentRow > 0;
            BtnNext.IsEnabled = _rows.Count > 0 && _currentRow < _rows.Count - 1;
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRow <= 0) return;
            _currentRow--;
            UpdateNavigationControls();
            SkiaCanvas.InvalidateVisual();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // This upper bound matches UpdateNavigationControls: the last sheet index in sheet
            // view, otherwise the last record index (0 when there are none).
            var maxRow = _sheetView && _sheetLayout != null
                ? (int)Math.Ceiling((double)Math.Max(1, _rows.Count > 0 ? _rows.Count : 1) / _sheetLayout.LabelsPerSheet) - 1
                : Math.Max(0, _rows.Count - 1);
            if (_currentRow >= maxRow) return;
            _currentRow++;
            UpdateNavigationControls();
            SkiaCanvas.InvalidateVisual();
        }

        private void BtnSheetView_Click(object sender, RoutedEventArgs e)
        {
            _sheetView = BtnSheetView.IsChecked == true;
            TxtSheetViewIcon.Text = _sheetView ? "Arch" : "Etiketa";
            // Resetting is needed because the same index means a record in one mode and a sheet in
            // the other.
            _currentRow = 0;
            UpdateCanvasSize();
            UpdateNavigationControls();
            SkiaCanvas.InvalidateVisual();
        }

        private void PaintSheetView(SkiaRenderTarget target)
        {
            if (_sheetLayout == null) return;

            // Clamping to at least one keeps a zero column or row count from producing an empty
            // grid.
            var labelsPerRow = Math.Max(1, _sheetLayout.Columns);
            var rowsPerSheet = Math.Max(1, _sheetLayout.Rows);
            var labelsPerSheet = labelsPerRow * rowsPerSheet;
            var labelW = _document.Metadata.Width;
            var labelH = _document.Metadata.Height;

            // Sheet background: white inside the sheet boundary
            target.DrawRectangle(0, 0, _sheetLayout.SheetWidthMm, _sheetLayout.SheetHeightMm, "#FFFFFF", null, 0);

            // Start row offset for this sheet
            var rowOffset = _currentRow * labelsPerSheet;

            // Save counter values so they can be restored after rendering
            var savedCounters = new List<(TextElement te, long val)>();
            foreach (var element in _document.Elements)
                if (element is TextElement te && te.CounterEnabled)
                    savedCounters.Add((te, te.CounterCurrentValue));

            try
            {
                var cellIndex = 0;
                for (var r = 0; r < rowsPerSheet; r++)
                {
                    for (var c = 0; c < labelsPerRow; c++)
                    {
                        // Example: on sheet index 1 of a 3×4 grid the offset is 12, and cell r=1,
                        // c=2 has cellIndex 5, so it shows record 17.
                        var dataRowIndex = rowOffset + cellIndex;
                        var (ox, oy) = _sheetLayout.GetCellOrigin(c, r, labelW, labelH);
                        // Draw label cell border for visibility
                        target.DrawRectangle(ox, oy, labelW, labelH, null, "#E0E0E0", 0.15);

                        var hasRow = _rows.Count > 0 && dataRowIndex < _rows.Count;

                        // With records, only cells that have a record render a label. With none,
                        // only the first cell renders, with a null row. Every other cell shows
                        // just its border.
                        if (_rows.Count > 0 ? dataRowIndex < _rows.Count : dataRowIndex == 0)
                        {
                            // Data elements consume their row only when one exists.
                            var row = hasRow
                                ? new Dictionary<string, string>(_rows[dataRowIndex], StringComparer.OrdinalIgnoreCase)
                                : null;

                            // Advance counters for this cell so every counter-enabled text prints
                            // its own per-label value.
                            foreach (var (te, val) in savedCounters)
                                te.CounterCurrentValue = val + (long)dataRowIndex * te.CounterStep;

                            // Each cell is translated to its origin inside a saved state, so
                            // offsets from earlier cells do not pile up.
                            target.SaveState();
                            target.Translate(ox, oy);
                            _renderer.RenderLabel(_document, target, row, _addWatermark);
                            target.RestoreState();
                        }

                        cellIndex++;
                    }
                }
            }
            finally
            {
                // Puts back the starting values so the per-cell offsets never stay on the
                // document.
                foreach (var (te, val) in savedCounters)
                    te.CounterCurrentValue = val;
            }
        }


        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Rounding to two decimals keeps repeated steps on multiples of 0.25 before clamping
            // to the minimum.
            _zoom = Math.Max(ZoomMin, Math.Round(_zoom - ZoomStep, 2));
            ApplyZoom();
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            _zoom = Math.Min(ZoomMax, Math.Round(_zoom + ZoomStep, 2));
            ApplyZoom();
        }

        private void BtnZoomFit_Click(object sender, RoutedEventArgs e)
        {
            // Fit needs the canvas to sit in a container placed directly in a ScrollViewer;
            // otherwise zoom falls back to 1.
            if (SkiaCanvas.Parent is FrameworkElement parent && parent.Parent is ScrollViewer scrollViewer)
            {
                // 48 units are kept free around the content, with at least 10 units always left
                // available.
                var availW = Math.Max(10, scrollViewer.ViewportWidth - 48);
                var availH = Math.Max(10, scrollViewer.ViewportHeight - 48);

                var sheet = _sheetView && _sheetLayout != null;
                var baseW = (sheet ? _sheetLayout!.SheetWidthMm : _document.Metadata.Width) * MmToInch * DefaultDpi;
                var baseH = (sheet ? _sheetLayout!.SheetHeightMm : _document.Metadata.Height) * MmToInch * DefaultDpi;

                if (baseW > 0 && baseH > 0)
                {
                    // Taking the smaller ratio makes both dimensions fit: a 752×552 area and a
                    // 378×283 base give min(1.99, 1.95) = 1.95.
                    _zoom = Math.Min(availW / baseW, availH / baseH);
                    _zoom = Math.Clamp(_zoom, ZoomMin, ZoomMax);
                }
                else
                {
                    _zoom = 1.0;
                }
            }
            else
            {
                _zoom = 1.0;
            }
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            // The percentage is truncated, not rounded.
            TxtZoom.Text = $"{(int)(_zoom * 100)}%";
            UpdateCanvasSize();
            SkiaCanvas.InvalidateVisual();
        }

        private async Task LoadDataRowsAsync()
        {
            if (_dataSource == null || _dataSource.Type == DataSourceType.None) return;

            // Builds a description of the source that is shown in both the loading message and the
            // result message.
            var sourceDesc = _dataSource.Type switch
            {
                DataSourceType.Csv => "CSV: " + (_dataSource.FilePath ?? "(žádná cesta)"),
                DataSourceType.Excel => "Excel: " + (_dataSource.FilePath ?? "(žádná cesta)") + (_dataSource.SheetName != null ? $" [{_dataSource.SheetName}]" : string.Empty),
                DataSourceType.Sql => "SQL: " + (_dataSource.Query ?? "(žádný dotaz)"),
                _ => _dataSource.Type.ToString()
            };

            TxtDataStatus.Text = "Načítám data... (" + sourceDesc + ")";
            TxtDataStatus.Visibility = Visibility.Visible;

            try
            {
                // Passes SqlClient's factory so SQL sources can open connections through the
                // provider.
                var factory = new DataProviderFactory(Microsoft.Data.SqlClient.SqlClientFactory.Instance);
                var provider = factory.CreateProvider(_dataSource.Type);

                // ConfigureAwait(true) continues on the UI thread, which the following writes to
                // _rows and the status text require.
                var table = await provider.GetDataAsync(_dataSource).ConfigureAwait(true);

                foreach (DataRow row in table.Rows)
                {
                    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataColumn col in table.Columns)
                        dict[col.ColumnName.Trim()] = row[col]?.ToString() ?? string.Empty;
                    _rows.Add(dict);
                }

                var columnNames = string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                TxtDataStatus.Text = _rows.Count > 0
                    ? $"Načteno {_rows.Count} záznamů | Sloupce: {columnNames}"
                    : "Zdroj dat neobsahuje záznamy (" + sourceDesc + ")";
            }
            catch (Exception ex)
            {
                // Failures are shown in the status line instead of being thrown, and the preview
                // goes on with any rows added before the failure.
                TxtDataStatus.Text = "Chyba načítání dat [" + sourceDesc + "]: " + ex.Message;
                TxtDataStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
            }
        }
    }
}
