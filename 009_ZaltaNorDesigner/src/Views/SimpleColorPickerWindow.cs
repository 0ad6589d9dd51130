/*
 * Lets the user choose a colour in a dialog, by clicking a palette tile, by clicking or dragging
 * on a hue/saturation bitmap with a separate brightness bar, or by typing a hex code. The three
 * current HSV fields are the shared state. Mouse picks write those fields, then push a generated
 * hex into the text box with its change handling suppressed. Tile clicks and typed text go through
 * the text box's change handler, which parses the colour back into HSV and moves both indicators.
 * OK normalises and checks the box text before storing it in SelectedHex and setting DialogResult
 * to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinColor = System.Windows.Media.Color;

namespace ZaltaNor.Designer.Views;

/// <summary>
/// A self-contained colour picker with two panels:
///   1. A 36-colour palette of greys, primaries, pastels and darker tones.
///   2. A 192×120 HSV spectrum canvas (click or drag to pick a colour) with a brightness bar.
/// A hex text box and a preview swatch keep both panels in sync; the user can
/// also type a hex code directly. Returns the chosen hex string via
/// <see cref="SelectedHex"/>.
/// </summary>
internal sealed class SimpleColorPickerWindow : Window
{
	/// <summary>
	/// Both bitmaps and both canvases share this width, so the spectrum's hue axis and the
	/// brightness axis map the same pixel range: 0 to 191.
	/// </summary>
	private const int SpectrumWidth  = 192;
	private const int SpectrumHeight = 120;
	/// <summary>
	/// Height of the brightness strip in pixels. The strip's indicator is drawn 4 px taller so it
	/// overhangs the strip by 2 px above and below.
	/// </summary>
	private const int ValueBarHeight = 14;

	private readonly TextBox  _hexBox;
	private readonly Border   _previewSwatch;
	private readonly Canvas   _spectrumCanvas;
	private readonly Ellipse  _spectrumIndicator;
	private readonly Canvas   _valueBarCanvas;
	private readonly Ellipse  _valueBarIndicator;
	/// <summary>
	/// Set on left-button-down and cleared on button-up or mouse-leave, so MouseMove only picks
	/// colours during a drag.
	/// </summary>
	private bool  _isDraggingSpectrum;
	private bool  _isDraggingValueBar;
	/// <summary>
	/// Together with saturation and value below, this is the single source of truth for both
	/// indicator positions and for the hex written by mouse picks. It is kept as doubles so that
	/// dragging keeps hue even where the RGB result cannot carry it.
	/// </summary>
	private double _currentHue = 0.0;        // 0–360
	private double _currentSaturation = 1.0; // 0–1
	private double _currentValue = 1.0;      // 0–1
	/// <summary>
	/// True only while CommitHsvToHex writes the box. Without it, the text change would parse the
	/// hex back to HSV and overwrite the fields. For example, dragging brightness to the left edge
	/// gives #000000, which parses to hue 0 and saturation 0, and the spectrum indicator would jump
	/// to the bottom-left corner.
	/// </summary>
	private bool  _suppressHexUpdate;

	/// <summary>
	/// Starts as the normalised initial hex and is replaced only when OK accepts the box text, so
	/// Cancel leaves it at the normalised input.
	/// </summary>
	public string SelectedHex { get; private set; }

	public SimpleColorPickerWindow(string initialHex)
	{
		// NormaliseHex turns null or blank input into "#000000", and " ff8800 " into "#FF8800".
		// HexToColor then falls back to black for anything the converter rejects.
		SelectedHex = NormaliseHex(initialHex);

		// Parse initial colour into HSV so the pointers start in the right place
		RgbToHsv(HexToColor(SelectedHex), out _currentHue, out _currentSaturation, out _currentValue);

		Title               = ZaltaNor.Designer.Resources.Strings.Get("ColorPicker_Title");
		SizeToContent       = SizeToContent.WidthAndHeight;
		ResizeMode          = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar       = false;
		// SetResourceReference behaves like a dynamic resource lookup, so these brushes follow any
		// later change to the named resources.
		SetResourceReference(BackgroundProperty, "Brush.Window.Background");
		SetResourceReference(ForegroundProperty, "Brush.Text.Primary");

		var panel = new StackPanel { Margin = new Thickness(12) };

		// ── Palette tiles ──────────────────────────────────────────────────────
		var palette = new WrapPanel { Width = SpectrumWidth, Margin = new Thickness(0, 0, 0, 8) };
		// Each tile keeps its own hex in Tag, which Tile_Click reads back. The tooltip shows the
		// same string.
		foreach (var hex in PaletteColors)
		{
			var tile = new Border
			{
				Width = 24, Height = 24,
				Margin = new Thickness(2),
				Background = HexToBrush(hex),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(2),
				Cursor = System.Windows.Input.Cursors.Hand,
				Tag = hex,
				ToolTip = hex,
			};
			tile.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
			tile.MouseLeftButtonDown += Tile_Click;
			palette.Children.Add(tile);
		}
		panel.Children.Add(palette);

		// ── Spectrum label ─────────────────────────────────────────────────────
		var spectrumLabel = new TextBlock
		{
			Text = ZaltaNor.Designer.Resources.Strings.Get("ColorPicker_CustomColor"),
			Margin = new Thickness(0, 0, 0, 4),
		};
		spectrumLabel.SetResourceReference(ForegroundProperty, "Brush.Text.Secondary");
		panel.Children.Add(spectrumLabel);

		// ── HSV spectrum canvas ────────────────────────────────────────────────
		var spectrumBitmap = BuildSpectrumBitmap();
		var spectrumImage = new Image
		{
			Width = SpectrumWidth, Height = SpectrumHeight,
			Source = spectrumBitmap,
			Stretch = System.Windows.Media.Stretch.None,
			SnapsToDevicePixels = true,
		};
		// The transparent background makes the whole canvas hit-testable. A null background would
		// let clicks fall through everywhere except on the indicators.
		_spectrumCanvas = new Canvas
		{
			Width = SpectrumWidth, Height = SpectrumHeight,
			Cursor = System.Windows.Input.Cursors.Cross,
			Background = Brushes.Transparent,
		};

		// The indicators are not hit-testable, so a click on top of one still reaches the canvas
		// handlers and picks the colour underneath.
		_spectrumIndicator = new Ellipse
		{
			Width = 10, Height = 10,
			Stroke = Brushes.White,
			StrokeThickness = 1.5,
			Fill = Brushes.Transparent,
			IsHitTestVisible = false,
		};
		// Black outer ring so the circle is visible against both light and dark hues
		var spectrumIndicatorOuter = new Ellipse
		{
			Width = 12, Height = 12,
			Stroke = Brushes.Black,
			StrokeThickness = 1,
			Fill = Brushes.Transparent,
			IsHitTestVisible = false,
		};
		// The outer ring is added first so the white inner ring draws on top of it.
		_spectrumCanvas.Children.Add(spectrumIndicatorOuter);
		_spectrumCanvas.Children.Add(_spectrumIndicator);

		// Down starts a drag and picks at once, move picks only while dragging, and up ends the
		// drag and releases the mouse capture.
		_spectrumCanvas.MouseLeftButtonDown  += SpectrumCanvas_MouseLeftButtonDown;
		_spectrumCanvas.MouseMove            += SpectrumCanvas_MouseMove;
		_spectrumCanvas.MouseLeftButtonUp    += SpectrumCanvas_MouseLeftButtonUp;
		_spectrumCanvas.MouseLeave           += (_, _) => _isDraggingSpectrum = false;

		var spectrumWrapper = new Grid
		{
			Width  = SpectrumWidth,
			Height = SpectrumHeight,
		};
		var spectrumBorder = new Border
		{
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(2),
			Child = spectrumWrapper,
			Margin = new Thickness(0, 0, 0, 2),
		};
		spectrumBorder.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
		// The image and the canvas share one Grid cell, so the transparent canvas lies exactly
		// over the bitmap and canvas coordinates equal bitmap pixels.
		spectrumWrapper.Children.Add(spectrumImage);
		spectrumWrapper.Children.Add(_spectrumCanvas);
		panel.Children.Add(spectrumBorder);

		// ── Value (brightness) slider ──────────────────────────────────────
		var valueBitmap = BuildValueBarBitmap(_currentHue, _currentSaturation);
		var valueBarImage = new Image
		{
			Width = SpectrumWidth, Height = ValueBarHeight,
			Source = valueBitmap,
			Stretch = System.Windows.Media.Stretch.None,
			SnapsToDevicePixels = true,
		};
		_valueBarCanvas = new Canvas
		{
			Width = SpectrumWidth, Height = ValueBarHeight,
			Cursor = System.Windows.Input.Cursors.SizeWE,
			Background = Brushes.Transparent,
		};
		// The height is 18 against a 14 px bar. UpdateValueBarIndicator sets Top to -2 so the
		// ellipse overhangs the bar evenly.
		_valueBarIndicator = new Ellipse
		{
			Width = 6, Height = ValueBarHeight + 4,
			Stroke = Brushes.White,
			StrokeThickness = 1.5,
			Fill = Brushes.Transparent,
			IsHitTestVisible = false,
		};
		// Black outer ring so the circle is visible against both light and dark hues
		var valueBarIndicatorOuter = new Ellipse
		{
			Width = 8, Height = ValueBarHeight + 6,
			Stroke = Brushes.Black,
			StrokeThickness = 1,
			Fill = Brushes.Transparent,
			IsHitTestVisible = false,
		};
		_valueBarCanvas.Children.Add(valueBarIndicatorOuter);
		_valueBarCanvas.Children.Add(_valueBarIndicator);
		// RefreshValueBar finds the image through this Tag. Without it, hue and saturation changes
		// would never redraw the brightness gradient.
		_valueBarCanvas.Tag = valueBarImage; // retain reference to Image for bitmap refresh

		_valueBarCanvas.MouseLeftButtonDown  += ValueBarCanvas_MouseLeftButtonDown;
		_valueBarCanvas.MouseMove           += ValueBarCanvas_MouseMove;
		_valueBarCanvas.MouseLeftButtonUp   += ValueBarCanvas_MouseLeftButtonUp;
		_valueBarCanvas.MouseLeave          += (_, _) => _isDraggingValueBar = false;

		var valueBarWrapper = new Grid { Width = SpectrumWidth, Height = ValueBarHeight };
		var valueBarBorder = new Border
		{
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(2),
			Child = valueBarWrapper,
			Margin = new Thickness(0, 0, 0, 8),
		};
		valueBarBorder.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
		valueBarWrapper.Children.Add(valueBarImage);
		valueBarWrapper.Children.Add(_valueBarCanvas);
		panel.Children.Add(valueBarBorder);

		// ── Hex entry + preview row ───────────────────────────────────────────────
		var hexRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
		// The columns are the label sized to content, the text box taking the remaining width, and
		// a fixed 28 px slot for the 22 px swatch with its 4 px left margin.
		hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

		var hexLabel = new TextBlock
		{
			Text = "Hex:",
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 6, 0),
		};
		hexLabel.SetResourceReference(ForegroundProperty, "Brush.Text.Secondary");
		Grid.SetColumn(hexLabel, 0);

		// MaxLength 9 allows the "#AARRGGBB" form as well as "#RRGGBB".
		_hexBox = new TextBox
		{
			Text        = SelectedHex,
			BorderThickness = new Thickness(1),
			Padding     = new Thickness(4, 3, 4, 3),
			FontSize    = 12,
			MaxLength   = 9,
			VerticalContentAlignment = VerticalAlignment.Center
		};
		_hexBox.SetResourceReference(BackgroundProperty, "Brush.Input.Background");
		_hexBox.SetResourceReference(ForegroundProperty, "Brush.Text.Primary");
		_hexBox.SetResourceReference(BorderBrushProperty, "Brush.Border");
		_hexBox.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "Brush.Text.Primary");
		// Typing here, and tile clicks, reach the HSV state through this handler. Mouse picks
		// bypass it by way of _suppressHexUpdate.
		_hexBox.TextChanged += HexBox_TextChanged;
		Grid.SetColumn(_hexBox, 1);

		_previewSwatch = new Border
		{
			Width           = 22, Height          = 22,
			Margin          = new Thickness(4, 0, 0, 0),
			BorderThickness = new Thickness(1),
			CornerRadius    = new CornerRadius(2),
			Background      = HexToBrush(SelectedHex),
		};
		_previewSwatch.SetResourceReference(BorderBrushProperty, "Brush.Border");
		Grid.SetColumn(_previewSwatch, 2);

		hexRow.Children.Add(hexLabel);
		hexRow.Children.Add(_hexBox);
		hexRow.Children.Add(_previewSwatch);
		panel.Children.Add(hexRow);

		// ── OK / Cancel ───────────────────────────────────────────────────────
		var buttonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };

		var okButton = CreateButton("OK", isAccent: true);
		okButton.Click += (_, _) =>
		{
			// The box text is normalised again, so a typed "ff0000" is accepted as "#FF0000".
			var hex = NormaliseHex(_hexBox.Text);
			try
			{
				// Text the converter rejects throws and lands in the catch, which refocuses the
				// box. A result that is not a Color returns silently. In both cases the dialog
				// stays open.
				if (ColorConverter.ConvertFromString(hex) is not WinColor) return;
			}
			catch
			{
				_hexBox.Focus();
				return;
			}
			SelectedHex = hex;
			// Setting DialogResult on a window shown with ShowDialog closes it and makes
			// ShowDialog return this value.
			DialogResult = true;
		};
		buttonRow.Children.Add(okButton);

		var cancelButton = CreateButton(ZaltaNor.Designer.Resources.Strings.Get("Dialog_Cancel"), isAccent: false);
		cancelButton.Margin = new Thickness(6, 0, 0, 0);
		cancelButton.Click += (_, _) => DialogResult = false;
		buttonRow.Children.Add(cancelButton);

		panel.Children.Add(buttonRow);

		// The indicators need the canvases above in place before they can be positioned, so this
		// setup comes after the content is built.
		Content = panel;

		// Position the indicators correctly on open
		UpdateSpectrumIndicator();
		UpdateValueBarIndicator();

		// Re-sync outer indicator positions when the inner indicator's layout changes
		// (fires after UpdateSpectrumIndicator/UpdateValueBarIndicator update Canvas.Left/Top)
		Canvas.SetLeft(spectrumIndicatorOuter, Canvas.GetLeft(_spectrumIndicator) - 1);
		Canvas.SetTop(spectrumIndicatorOuter,  Canvas.GetTop(_spectrumIndicator) - 1);
		Canvas.SetLeft(valueBarIndicatorOuter, Canvas.GetLeft(_valueBarIndicator) - 1);
		Canvas.SetTop(valueBarIndicatorOuter,  Canvas.GetTop(_valueBarIndicator) - 1);

		// Later moves only update the inner indicator's Canvas.Left and Top. This handler copies
		// the offset position to the ring after each layout pass.
		_spectrumIndicator.LayoutUpdated += (_, _) =>
		{
			Canvas.SetLeft(spectrumIndicatorOuter, Canvas.GetLeft(_spectrumIndicator) - 1);
			Canvas.SetTop(spectrumIndicatorOuter,  Canvas.GetTop(_spectrumIndicator) - 1);
		};
		_valueBarIndicator.LayoutUpdated += (_, _) =>
		{
			Canvas.SetLeft(valueBarIndicatorOuter, Canvas.GetLeft(_valueBarIndicator) - 1);
			Canvas.SetTop(valueBarIndicatorOuter,  Canvas.GetTop(_valueBarIndicator) - 1);
		};
	}

	// ── Spectrum bitmap builder ────────────────────────────────────────────────

	/// <summary>
	/// Builds a bitmap showing the full HSV spectrum.
	///   - X-axis (width)  : hue 0° (left/red) → 360° (right/red)
	///   - Y-axis (height) : saturation 1.0 (top) → 0.0 (bottom)
	///   - Brightness       : 100 %
	/// </summary>
	private static WriteableBitmap BuildSpectrumBitmap()
	{
		// Bgr32 stores each pixel as bytes B, G, R followed by an unused byte, so the stride is
		// 192 × 4 = 768 bytes per row.
		var bitmap = new WriteableBitmap(SpectrumWidth, SpectrumHeight, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
		var stride = SpectrumWidth * 4;
		var pixels = new byte[SpectrumHeight * stride];

		for (var y = 0; y < SpectrumHeight; y++)
		{
			// Top = 1.0 (full saturation, e.g. pure red), Bottom = 0.0 (grey)
			var saturation = 1.0 - (double)y / (SpectrumHeight - 1);

			for (var x = 0; x < SpectrumWidth; x++)
			{
				// Column 0 gives hue 0 and column 191 gives hue 360. HsvToRgb wraps 360 to 0, so
				// both edges are red. Column 96 gives about 180.9°.
				HsvToRgb((double)x / (SpectrumWidth - 1) * 360.0, saturation, 1.0,
					out var r, out var g, out var b);

				var idx = y * stride + x * 4;
				pixels[idx]     = b;
				pixels[idx + 1] = g;
				pixels[idx + 2] = r;
				pixels[idx + 3] = 255;
			}
		}

		bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, SpectrumWidth, SpectrumHeight), pixels, stride, 0);
		// Freezing makes the bitmap read-only, so WPF can share it without tracking changes.
		bitmap.Freeze();
		return bitmap;
	}

	/// <summary>
	/// Builds a horizontal bar for the brightness (value) slider at a fixed hue/saturation.
	/// </summary>
	private static WriteableBitmap BuildValueBarBitmap(double hue, double saturation)
	{
		var bitmap = new WriteableBitmap(SpectrumWidth, ValueBarHeight, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
		var stride = SpectrumWidth * 4;
		var pixels = new byte[ValueBarHeight * stride];

		// The value depends only on the column, so the colour is computed once per column and then
		// copied into all 14 rows.
		for (var x = 0; x < SpectrumWidth; x++)
		{
			// Left = 0 (black), Right = 1.0 (bright)
			var value = (double)x / (SpectrumWidth - 1);
			HsvToRgb(hue, saturation, value, out var r, out var g, out var b);
			for (var y = 0; y < ValueBarHeight; y++)
			{
				var idx = y * stride + x * 4;
				pixels[idx]     = b;
				pixels[idx + 1] = g;
				pixels[idx + 2] = r;
				pixels[idx + 3] = 255;
			}
		}

		bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, SpectrumWidth, ValueBarHeight), pixels, stride, 0);
		bitmap.Freeze();
		return bitmap;
	}

	// ── Spectrum mouse handling ─────────────────────────────────────────────

	private void SpectrumCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		_isDraggingSpectrum = true;
		// Capturing the mouse keeps MouseMove arriving while the pointer is outside the canvas
		// during a drag. PickFromSpectrum clamps those out-of-range positions to the edge.
		_spectrumCanvas.CaptureMouse();
		PickFromSpectrum(e.GetPosition(_spectrumCanvas));
	}

	private void SpectrumCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
	{
		if (!_isDraggingSpectrum) return;
		PickFromSpectrum(e.GetPosition(_spectrumCanvas));
	}

	private void SpectrumCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		_isDraggingSpectrum = false;
		_spectrumCanvas.ReleaseMouseCapture();
	}

	/// <summary>
	/// Maps a pointer position to hue and saturation, leaving value unchanged. With x = 96 and y =
	/// 60 this gives hue 96/191 × 360 ≈ 180.9 and saturation 1 − 60/119 ≈ 0.496.
	/// </summary>
	private void PickFromSpectrum(Point pos)
	{
		// X controls hue (0–360) — full circle left to right
		var clampedX = Math.Max(0, Math.Min(SpectrumWidth - 1, pos.X));
		var clampedY = Math.Max(0, Math.Min(SpectrumHeight - 1, pos.Y));

		_currentHue        = (clampedX / (SpectrumWidth - 1)) * 360.0;
		_currentSaturation = 1.0 - clampedY / (SpectrumHeight - 1.0); // top=sat 1.0, bottom=sat 0.0

		// The order matters. The indicator moves first, then the brightness gradient is rebuilt
		// for the new hue and saturation, then the hex and preview are written from all three
		// fields.
		UpdateSpectrumIndicator();
		RefreshValueBar();
		CommitHsvToHex();
	}

	// ── Value bar mouse handling ───────────────────────────────────────────

	private void ValueBarCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		_isDraggingValueBar = true;
		_valueBarCanvas.CaptureMouse();
		PickFromValueBar(e.GetPosition(_valueBarCanvas));
	}

	private void ValueBarCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
	{
		if (!_isDraggingValueBar) return;
		PickFromValueBar(e.GetPosition(_valueBarCanvas));
	}

	private void ValueBarCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		_isDraggingValueBar = false;
		_valueBarCanvas.ReleaseMouseCapture();
	}

	/// <summary>
	/// Only value changes here. The brightness gradient depends on hue and saturation alone, so it
	/// is not rebuilt. For example, x = 191 gives value 1.0 and x = 0 gives black.
	/// </summary>
	private void PickFromValueBar(Point pos)
	{
		var clampedX = Math.Max(0, Math.Min(SpectrumWidth - 1, pos.X));
		_currentValue = clampedX / (SpectrumWidth - 1.0);
		UpdateValueBarIndicator();
		CommitHsvToHex();
	}

	// ── Indicator management ────────────────────────────────────────────────

	private void UpdateSpectrumIndicator()
	{
		// This is the inverse of PickFromSpectrum's mapping. Subtracting half the ellipse size
		// centres the 10 px circle on the point, so at the corner (0, 0) it sits at (−5, −5).
		var px = (_currentHue / 360.0) * (SpectrumWidth - 1);
		// Top (y=0) = sat 1.0 (most colourful), bottom (y=119) = sat 0.0 (grey)
		var py = (1.0 - _currentSaturation) * (SpectrumHeight - 1);
		Canvas.SetLeft(_spectrumIndicator, px - _spectrumIndicator.Width / 2);
		Canvas.SetTop(_spectrumIndicator,  py - _spectrumIndicator.Height / 2);
	}

	private void UpdateValueBarIndicator()
	{
		// The horizontal position is value × 191, less 3 so the 6 px ellipse is centred. Top is
		// −(18 − 14)/2 = −2.
		var px = _currentValue * (SpectrumWidth - 1);
		Canvas.SetLeft(_valueBarIndicator, px - _valueBarIndicator.Width / 2);
		Canvas.SetTop(_valueBarIndicator,  -(_valueBarIndicator.Height - ValueBarHeight) / 2);
	}

	private void RefreshValueBar()
	{
		// A new frozen bitmap is built and assigned on each call, rather than rewriting the old
		// one in place.
		if (_valueBarCanvas.Tag is Image valueBarImage)
			valueBarImage.Source = BuildValueBarBitmap(_currentHue, _currentSaturation);
	}

	// ── HSV ↔ Hex helpers ─────────────────────────────────────────────────

	private void CommitHsvToHex()
	{
		// Hex is generated as "#RRGGBB" in upper case from the rounded bytes. For example, hue
		// 210, saturation 1, value 1 gives #0080FF.
		HsvToRgb(_currentHue, _currentSaturation, _currentValue, out var r, out var g, out var b);
		var hex = $"#{r:X2}{g:X2}{b:X2}";
		_suppressHexUpdate = true;
		_hexBox.Text = hex;
		_suppressHexUpdate = false;
		// The text change above was suppressed, so the preview has to be updated here instead.
		UpdatePreview(hex);
	}

	private void Tile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		if (sender is not Border tile) return;
		// Tiles always carry a string Tag. The black fallback only applies if Tag is not a string.
		var hex = tile.Tag as string ?? "#000000";
		ApplyHexToAll(hex);
	}

	private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (_suppressHexUpdate) return;
		var hex = _hexBox.Text;
		// The preview is updated before parsing, so incomplete text such as "#12" shows black
		// through HexToBrush's fallback.
		UpdatePreview(hex);

		// Try to parse and update HSV so indicators don't desync
		try
		{
			// ColorConverter throws on text it cannot parse, which leaves HSV and the indicators
			// at their last valid state until the text parses again. Named colours and the alpha
			// form are parsed as well.
			RgbToHsv((WinColor)ColorConverter.ConvertFromString(hex)!, out _currentHue, out _currentSaturation, out _currentValue);
			UpdateSpectrumIndicator();
			UpdateValueBarIndicator();
			RefreshValueBar();
		}
		catch { /* invalid partial input — ignore */ }
	}

	/// <summary>
	/// Writing the box without suppression raises HexBox_TextChanged. That handler updates the
	/// preview, the indicators and the brightness bar, so this method does not call them itself.
	/// </summary>
	private void ApplyHexToAll(string hex)
	{
		hex = NormaliseHex(hex);
		try
		{
			RgbToHsv((WinColor)ColorConverter.ConvertFromString(hex)!, out _currentHue, out _currentSaturation, out _currentValue);
		}
		catch { /* palette hex strings are guaranteed valid */ }
		_hexBox.Text = hex;
	}

	private void UpdatePreview(string hex)
	{
		_previewSwatch.Background = HexToBrush(hex);
	}

	private static SolidColorBrush HexToBrush(string hex)
	{
		try
		{
			return new SolidColorBrush((WinColor)ColorConverter.ConvertFromString(hex)!);
		}
		catch
		{
			return new SolidColorBrush(System.Windows.Media.Colors.Black);
		}
	}

	/// <summary>
	/// Unlike HexToBrush, this also checks that the converter's result is a Color before using it,
	/// and falls back to black otherwise.
	/// </summary>
	private static WinColor HexToColor(string hex)
	{
		try
		{
			var result = ColorConverter.ConvertFromString(hex);
			return result is WinColor c ? c : System.Windows.Media.Colors.Black;
		}
		catch
		{
			return System.Windows.Media.Colors.Black;
		}
	}

	/// <summary>
	/// This only trims, adds a leading '#' and upper-cases the text. It does not check that the
	/// rest is valid hex; callers leave that to ColorConverter.
	/// </summary>
	private static string NormaliseHex(string hex)
	{
		if (string.IsNullOrWhiteSpace(hex)) return "#000000";
		hex = hex.Trim();
		if (!hex.StartsWith('#')) hex = "#" + hex;
		return hex.ToUpperInvariant();
	}

	private Button CreateButton(string content, bool isAccent)
	{
		var button = new Button
		{
			Content         = content,
			Padding         = new Thickness(14, 6, 14, 6),
			FontSize        = 12,
			Cursor          = System.Windows.Input.Cursors.Hand,
			MinWidth        = 72,
			BorderThickness = new Thickness(1),
		};
		button.SetResourceReference(ForegroundProperty, "Brush.Text.Primary");
		button.SetResourceReference(BackgroundProperty, isAccent ? "Brush.Button.Accent" : "Brush.Button.Normal");
		button.SetResourceReference(BorderBrushProperty, isAccent ? "Brush.Button.Accent" : "Brush.Border");
		return button;
	}

	/// <summary>
	/// Converts HSV to RGB. h is in degrees (0–360), s and v are in [0,1].
	/// Output: r, g, b each in [0, 255].
	/// </summary>
	private static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
	{
		// Zero saturation is grey: all three channels equal value × 255, and hue is ignored.
		if (s <= 0.0)
		{
			var gray = (byte)Math.Round(v * 255);
			r = g = b = gray;
			return;
		}

		// Hue is wrapped into [0, 360) before being split into six 60° sectors, so i ranges from 0
		// to 5 and the default case is sector 5. For example, h = 210 gives 3.5, so i = 3 and f =
		// 0.5.
		h = h % 360.0;
		if (h < 0) h += 360.0;
		h /= 60.0;

		var i  = (int)h;
		var f  = h - i;
		// In the h = 210, s = 1, v = 1 example, p = 0 and q = t = 0.5. Case 3 then gives r = 0, g
		// = 128 (Math.Round of 127.5 goes to the even 128) and b = 255.
		var p  = v * (1.0 - s);
		var q  = v * (1.0 - s * f);
		var t  = v * (1.0 - s * (1.0 - f));

		double rd, gd, bd;
		switch (i)
		{
			case 0: rd = v; gd = t; bd = p; break;
			case 1: rd = q; gd = v; bd = p; break;
			case 2: rd = p; gd = v; bd = t; break;
			case 3: rd = p; gd = q; bd = v; break;
			case 4: rd = t; gd = p; bd = v; break;
			default: rd = v; gd = p; bd = q; break;
		}

		r = (byte)Math.Round(rd * 255);
		g = (byte)Math.Round(gd * 255);
		b = (byte)Math.Round(bd * 255);
	}

	/// <summary>
	/// Converts RGB color to HSV. Returns h in degrees (0–360), s and v in [0,1].
	/// </summary>
	private static void RgbToHsv(WinColor color, out double h, out double s, out double v)
	{
		var r  = color.R / 255.0;
		var g  = color.G / 255.0;
		var b  = color.B / 255.0;
		var mx = Math.Max(r, Math.Max(g, b));
		var mn = Math.Min(r, Math.Min(g, b));
		var d  = mx - mn;

		v = mx;
		// A zero maximum means black, and saturation is set to 0 there to avoid dividing by zero.
		s = mx < 1e-10 ? 0.0 : d / mx;

		// When all three channels are equal, hue is undefined and is reported as 0, which places
		// greys at the spectrum's left edge.
		if (d < 1e-10)
		{
			h = 0.0;
			return;
		}

		// Each branch measures the angle from the sector of the largest channel. For #FF8000, r is
		// the largest and g ≈ 0.502, so h ≈ 30.1°. For #FF0080 the result is −30.1°, which becomes
		// 329.9°.
		if (mx == r)
			h = 60.0 * (((g - b) / d) % 6.0);
		else if (mx == g)
			h = 60.0 * ((b - r) / d + 2.0);
		else
			h = 60.0 * ((r - g) / d + 4.0);

		if (h < 0.0) h += 360.0;
	}

	// ── Palette ───────────────────────────────────────────────────────────────
	private static readonly string[] PaletteColors =
	{
		// greys
		"#000000", "#333333", "#666666", "#999999", "#CCCCCC", "#FFFFFF",
		// bright primaries
		"#FF0000", "#FF6600", "#FFCC00", "#FFFF00", "#99FF00", "#00FF00",
		"#00FF99", "#00FFFF", "#0099FF", "#0000FF", "#6600FF", "#FF00FF",
		// pastels
		"#FF9999", "#FFCC99", "#FFFF99", "#CCFF99", "#99FFCC", "#99CCFF",
		// darker tones
		"#CC0000", "#CC6600", "#CCAA00", "#CCCC00", "#66CC00", "#00CC00",
		"#00CC66", "#00CCCC", "#0066CC", "#0000CC", "#4400CC", "#CC00CC"
	};
}
