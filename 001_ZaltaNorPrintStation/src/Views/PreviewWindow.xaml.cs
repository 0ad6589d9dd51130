using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.PrintStation.ViewModels;
using SkiaSharp;

namespace ZaltaNor.PrintStation.Views;

public partial class PreviewWindow : Window
{
    private bool _userZoomed;

    public PreviewWindow(PrintWorkflowViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += (_, _) =>
        {
            if (vm.Document is null) return;
            var placeholders = vm.BuildPlaceholders();
            // Row numbers are 1-based for the label; with no selection the preview is treated as
            // row 1 of 1.
            var rowIndex = vm.SelectedRowCount > 0 ? vm.PreviewRowIndex + 1 : 1;
            var totalRows = vm.SelectedRowCount > 0 ? vm.SelectedRowCount : 1;
            var scoped = PageContext.Augment(placeholders, rowIndex, totalRows);
            Render(vm.Renderer, vm.Document, scoped, vm.Watermark);
        };
    }

    public PreviewWindow(ScanViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += (_, _) =>
        {
            var doc = vm.Document;
            var placeholders = vm.PreviewPlaceholders;
            if (doc is not null && placeholders is not null)
                Render(vm.Renderer, doc, placeholders, vm.Watermark);
        };
    }

    // High-resolution preview, re-rendered independently of the on-screen visuals.
    private void Render(ZaltaNor.Core.Interfaces.ILabelRenderer renderer, Core.Models.LabelDocument doc,
        System.Collections.Generic.IReadOnlyDictionary<string, string> placeholders, bool watermark)
    {
        var wMm = doc.Metadata.PrintWidth;
        var hMm = doc.Metadata.PrintHeight;
        // A zero or negative print size has no aspect ratio, so nothing is drawn.
        if (wMm <= 0 || hMm <= 0) return;

        const int px = 1800; // good resolution, kept a manageable size
        var ar = hMm / wMm;
        var w = px;
        // Height follows the label's aspect ratio at a fixed 1800 px width; a 100 x 50 mm label
        // gives 1800 x 900, and Math.Max keeps a very flat label at least 1 px tall.
        var h = Math.Max(1, (int)(px * ar));
        // Scale handed to the render target: a 100 mm wide label gives 1800 / 100 * 25.4 = 457.2.
        var pixelsPerInch = px / wMm * 25.4;

        try
        {
            using var surface = SKSurface.Create(new SKImageInfo(w, h));
            if (surface is null) return;
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            var target = new SkiaRenderTarget(canvas, pixelsPerInch)
            {
                DitherPreviewDpi = doc.Metadata.DPI > 0 ? doc.Metadata.DPI : 203
            };
            // Any exception during drawing or conversion is reported below, which leaves the
            // window without an image.
            renderer.RenderLabel(doc, target, placeholders, watermark, true);

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 92);
            // The PNG round trip yields a decoded SKBitmap whose pixels are read as 4 bytes each
            // into a Bgra32 buffer.
            using var bitmap = SKBitmap.Decode(data.ToArray());
            if (bitmap is null) return;
            var previewBitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                bitmap.Width, bitmap.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            previewBitmap.Lock();
            try
            {
                // Assumes tightly packed rows of 4 bytes per pixel, matching the Bgra32
                // WriteableBitmap.
                var byteCount = bitmap.Width * bitmap.Height * 4;
                var buffer = new byte[byteCount];
                Marshal.Copy(bitmap.GetPixels(), buffer, 0, byteCount);
                Marshal.Copy(buffer, 0, previewBitmap.BackBuffer, byteCount);
                previewBitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.Width, bitmap.Height));
            }
            finally
            {
                previewBitmap.Unlock();
            }
            // Frozen so it cannot be changed after it is assigned as the image source.
            previewBitmap.Freeze();
            PreviewImage.Source = previewBitmap;
            // Fits once the image exists; later fits come from SizeChanged until the user zooms.
            FitToWindow();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
            MessageWindow.Show(ex.Message, Title, MessageKind.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void PreviewScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keep the label filling the window as it opens / is resized (until the user zooms explicitly).
        if (!_userZoomed) FitToWindow();
    }

    /// <summary>Scales the label to fit the preview area.</summary>
    private void FitToWindow()
    {
        if (PreviewImage.Source is not System.Windows.Media.Imaging.BitmapSource bmp || bmp.PixelWidth == 0 || bmp.PixelHeight == 0)
            return;
        // The extra 4 device-independent pixels leave slack so the fitted image does not trigger
        // scroll bars.
        var margin = PreviewImage.Margin.Left + PreviewImage.Margin.Right + 4;
        var availW = PreviewScroll.ActualWidth - margin;
        var availH = PreviewScroll.ActualHeight - margin;
        if (availW <= 0 || availH <= 0) return;
        // The smaller axis ratio wins so the whole label stays visible without distortion.
        var fit = Math.Min(availW / bmp.Width, availH / bmp.Height);
        PreviewScale.ScaleX = fit;
        PreviewScale.ScaleY = fit;
    }
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
        // After any Ctrl+wheel zoom, resizing no longer refits, so the chosen zoom is kept.
        _userZoomed = true;
        var factor = e.Delta > 0 ? 1.15 : 0.85;
        // Each notch scales by 15 percent, clamped between 5 percent and 6x.
        var next = Math.Clamp(PreviewScale.ScaleX * factor, 0.05, 6.0);
        PreviewScale.ScaleX = next;
        PreviewScale.ScaleY = next;
        e.Handled = true;
    }
}
