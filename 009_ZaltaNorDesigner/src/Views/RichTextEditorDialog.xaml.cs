/*
 * A WPF dialog that edits a sequence of styled text runs in a RichTextBox and hands the edited
 * runs back through ResultRuns. The constructor fills the font and size combos and calls
 * LoadFromRuns, which turns each run into FlowDocument Runs and LineBreaks and converts point
 * sizes to device-independent pixels. Toolbar handlers apply formatting to the editor selection,
 * and UpdateToolbarFromSelection mirrors the selection back into the controls. The
 * _updatingToolbar flag makes handlers return early during either direction. On OK, ExtractRuns
 * walks the document back into runs, merging neighbours with equal formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZaltaNor.Core.Models;
using TextElement = System.Windows.Documents.TextElement;

namespace ZaltaNor.Designer.Views;

public partial class RichTextEditorDialog : Window
{
    /// <summary>
    /// Items for FontFamilyCombo; index 0 is selected at startup.
    /// </summary>
    private static readonly string[] s_commonFonts =
    [
        "Arial", "Calibri", "Cambria", "Consolas", "Courier New",
        "Georgia", "Segoe UI", "Tahoma", "Times New Roman", "Verdana"
    ];

    /// <summary>
    /// Sizes in points; ApplyFontSize converts them to pixels for the editor.
    /// </summary>
    private static readonly double[] s_commonFontSizes =
    [
        6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 28, 32, 36, 40, 48, 56, 64, 72
    ];

    /// <summary>
    /// True while the toolbar is synced from the selection or a font change is applied, so handlers
    /// fired by those programmatic changes return early.
    /// </summary>
    private bool _updatingToolbar;
    /// <summary>
    /// Last colour read from the selection or chosen in the picker; it seeds the picker and the
    /// swatch.
    /// </summary>
    private Color _currentColor = Colors.Black;

    /// <summary>
    /// Stays empty unless OK is pressed.
    /// </summary>
    public IReadOnlyList<RichTextRun> ResultRuns { get; private set; } = Array.Empty<RichTextRun>();

    public RichTextEditorDialog(IEnumerable<RichTextRun> initialRuns)
    {
        ArgumentNullException.ThrowIfNull(initialRuns);
        InitializeComponent();

        foreach (string font in s_commonFonts)
            FontFamilyCombo.Items.Add(font);
        FontFamilyCombo.SelectedIndex = 0;

        foreach (double size in s_commonFontSizes)
            FontSizeCombo.Items.Add(size);
        // Must be the double 12.0, not the int 12, to equal the boxed double item in the list.
        FontSizeCombo.SelectedItem = 12.0;

        LoadFromRuns(initialRuns);

        // Focusing and the first toolbar sync wait for Loaded, once the window is shown.
        Loaded += (_, _) =>
        {
            Editor.Focus();
            UpdateToolbarFromSelection();
        };
    }

    /// <summary>
    /// All text goes into one paragraph. Example: "a\n\nb" splits into "a", "" and "b", giving Run
    /// a, LineBreak, LineBreak, Run b, since empty segments add no Run but still add their break.
    /// </summary>
    private void LoadFromRuns(IEnumerable<RichTextRun> runs)
    {
        // Document defaults of Arial at 16 pixels match the combo defaults of Arial 12pt.
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Arial"),
            FontSize = 16.0, // Equivalent of 12pt in WPF DIP
        };

        var para = new Paragraph { Margin = new Thickness(0) };

        foreach (var run in runs)
        {
            // Split at newlines so FlowDocument renders them.
            var parts = (run.Text ?? string.Empty).Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (!string.IsNullOrEmpty(parts[i]))
                {
                    // Points become pixels by 96/72, so 12pt gives 16; sizes below 1 are clamped
                    // to 1, a blank family falls back to Arial and an unreadable colour to black.
                    var docRun = new Run(parts[i])
                    {
                        FontFamily = new FontFamily(string.IsNullOrWhiteSpace(run.FontFamily) ? "Arial" : run.FontFamily),
                        FontSize = Math.Max(1, run.FontSize) * (96.0 / 72.0),
                        FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal,
                        FontStyle = run.Italic ? FontStyles.Italic : FontStyles.Normal,
                        Foreground = new SolidColorBrush(ParseHex(run.Color)),
                    };
                    if (run.Underline)
                        docRun.TextDecorations = TextDecorations.Underline;
                    para.Inlines.Add(docRun);
                }
                // A break follows every segment but the last, so a trailing newline leaves a final
                // LineBreak with no text after it.
                if (i < parts.Length - 1)
                    para.Inlines.Add(new LineBreak());
            }
        }

        doc.Blocks.Add(para);
        Editor.Document = doc;
    }

    /// <summary>
    /// Text accumulates in currentText under the formatting held in pending; a change of formatting
    /// flushes the finished run into result.
    /// </summary>
    private List<RichTextRun> ExtractRuns()
    {
        var result = new List<RichTextRun>();
        var currentText = new StringBuilder();
        RichTextRun? pending = null;

        void Flush()
        {
            // When pending is null, currentText is not cleared, so newlines met before any Run
            // carry into the next run's text, or are dropped if no run follows.
            if (pending is null || currentText.Length == 0) return;
            result.Add(pending with { Text = currentText.ToString() });
            currentText.Clear();
            pending = null;
        }

        // Spans are walked recursively, and BuildRun reads each Run's effective inherited values,
        // so formatting set on an enclosing Span still reaches the run. Inline types other than
        // Run, LineBreak and Span are skipped.
        void AppendInlines(InlineCollection inlines)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    var candidate = BuildRun(run);
                    // Equal formatting appends to the pending run, so "He" and "llo" both bold at
                    // 12pt come out as one run "Hello".
                    if (pending is null || !RunsMatch(pending, candidate))
                    {
                        Flush();
                        pending = candidate;
                    }
                    currentText.Append(run.Text);
                }
                else if (inline is LineBreak)
                {
                    // A break joins whichever run is pending, so it ends the text of the run
                    // before it.
                    currentText.Append('\n');
                }
                else if (inline is Span span)
                {
                    AppendInlines(span.Inlines);
                }
            }
        }

        int paragraphIndex = 0;
        foreach (Block block in Editor.Document.Blocks)
        {
            if (block is Paragraph para)
            {
                // Paragraphs are joined by a single newline; non-Paragraph blocks are skipped and
                // do not count.
                if (paragraphIndex > 0)
                    currentText.Append('\n');
                AppendInlines(para.Inlines);
                paragraphIndex++;
            }
        }

        Flush();
        return result;
    }

    /// <summary>
    /// Text is ignored; family and colour compare case-insensitively, and sizes exactly after
    /// BuildRun's rounding.
    /// </summary>
    private static bool RunsMatch(RichTextRun a, RichTextRun b) =>
        a.Bold == b.Bold && a.Italic == b.Italic && a.Underline == b.Underline &&
        a.FontSize == b.FontSize &&
        string.Equals(a.FontFamily, b.FontFamily, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Color, b.Color, StringComparison.OrdinalIgnoreCase);

    private static RichTextRun BuildRun(Run run)
    {
        // Only underline is kept; any other decoration is dropped.
        bool underline = run.TextDecorations.Any(td => td.Location == TextDecorationLocation.Underline);
        string color = "#000000";
        // A brush that is not a SolidColorBrush yields black, and alpha is never written.
        if (run.Foreground is SolidColorBrush scb)
        {
            var c = scb.Color;
            color = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        // Text stays empty because Flush fills it in. Pixels go back to points rounded to one
        // decimal: 16 gives 12, and 15 gives 11.25, which rounds to 11.2 under the default to-even
        // rounding.
        return new RichTextRun
        {
            Text = string.Empty,
            Bold = run.FontWeight == FontWeights.Bold,
            Italic = run.FontStyle == FontStyles.Italic,
            Underline = underline,
            FontFamily = run.FontFamily?.Source ?? "Arial",
            FontSize = Math.Round(run.FontSize * (72.0 / 96.0), 1),
            Color = color,
        };
    }

    private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        UpdateToolbarFromSelection();
    }

    /// <summary>
    /// For a selection with mixed values GetPropertyValue returns DependencyProperty.UnsetValue, so
    /// the type tests fail: the toggle buttons show unchecked while the combos and swatch keep
    /// their earlier values.
    /// </summary>
    private void UpdateToolbarFromSelection()
    {
        _updatingToolbar = true;
        try
        {
            var sel = Editor.Selection;

            var fw = sel.GetPropertyValue(TextElement.FontWeightProperty);
            BtnBold.IsChecked = fw is FontWeight fwt && fwt == FontWeights.Bold;

            var fs = sel.GetPropertyValue(TextElement.FontStyleProperty);
            BtnItalic.IsChecked = fs is FontStyle fst && fst == FontStyles.Italic;

            var td = sel.GetPropertyValue(Inline.TextDecorationsProperty);
            BtnUnderline.IsChecked = td is TextDecorationCollection tdc &&
                                     tdc.Any(t => t.Location == TextDecorationLocation.Underline);

            var ff = sel.GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily;
            if (ff is not null)
                FontFamilyCombo.Text = ff.Source;

            var fsize = sel.GetPropertyValue(TextElement.FontSizeProperty);
            // Shown in points, so 16 pixels displays as "12".
            if (fsize is double px && px > 0)
                FontSizeCombo.Text = Math.Round(px * 72.0 / 96.0, 1).ToString(CultureInfo.InvariantCulture);

            if (sel.GetPropertyValue(TextElement.ForegroundProperty) is SolidColorBrush scb)
            {
                _currentColor = scb.Color;
                ColorSwatch.Background = new SolidColorBrush(_currentColor);
            }
        }
        finally
        {
            _updatingToolbar = false;
        }
    }

    private void BtnBold_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingToolbar) return;
        var current = Editor.Selection.GetPropertyValue(TextElement.FontWeightProperty);
        // Only a wholly bold selection turns normal; a normal or mixed one turns bold.
        FontWeight next = current is FontWeight fw && fw == FontWeights.Bold
            ? FontWeights.Normal : FontWeights.Bold;
        Editor.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, next);
        Editor.Focus();
    }

    private void BtnItalic_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingToolbar) return;
        var current = Editor.Selection.GetPropertyValue(TextElement.FontStyleProperty);
        FontStyle next = current is FontStyle fs && fs == FontStyles.Italic
            ? FontStyles.Normal : FontStyles.Italic;
        Editor.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, next);
        Editor.Focus();
    }

    private void BtnUnderline_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingToolbar) return;
        var current = Editor.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
        bool hasUnderline = current is TextDecorationCollection tdc &&
                            tdc.Any(t => t.Location == TextDecorationLocation.Underline);
        // Removing underline sets an empty collection, which clears every decoration on the
        // selection, not only the underline.
        Editor.Selection.ApplyPropertyValue(
            Inline.TextDecorationsProperty,
            hasUnderline ? new TextDecorationCollection() : TextDecorations.Underline);
        Editor.Focus();
    }

    private void BtnColor_Click(object sender, RoutedEventArgs e)
    {
        // Seeds the picker with the current colour as #RRGGBB.
        var picker = new SimpleColorPickerWindow($"#{_currentColor.R:X2}{_currentColor.G:X2}{_currentColor.B:X2}")
        {
            Owner = this
        };
        // The colour is applied only when the picker is confirmed.
        if (picker.ShowDialog() == true)
        {
            _currentColor = ParseHex(picker.SelectedHex);
            ColorSwatch.Background = new SolidColorBrush(_currentColor);
            Editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(_currentColor));
            Editor.Focus();
        }
    }

    private void FontFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingToolbar) return;
        // SelectedItem is a string only for list entries; typed names that match none are not
        // applied.
        if (FontFamilyCombo.SelectedItem is string family)
        {
            // Held while applying so that handlers raised by the change return early.
            _updatingToolbar = true;
            try
            {
                Editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(family));
            }
            finally
            {
                _updatingToolbar = false;
            }
        }
    }

    private void FontSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingToolbar) return;
        // Typed sizes that match no list entry come through ApplyFontSizeFromText instead.
        if (FontSizeCombo.SelectedItem is double pt && pt > 0)
            ApplyFontSize(pt);
    }

    private void FontSizeCombo_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyFontSizeFromText();
    }

    private void FontSizeCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyFontSizeFromText();
            Editor.Focus();
            // Marking the key handled stops Enter from being processed further once the size is
            // applied.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Open a combo-box's dropdown the moment keyboard focus lands on it.
    /// </summary>
    private void FontCombo_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is ComboBox cb && !cb.IsDropDownOpen)
            cb.IsDropDownOpen = true;
    }

    private void ApplyFontSizeFromText()
    {
        if (_updatingToolbar) return;
        // Only invariant-culture numbers between 0 and 400 points, both excluded, are applied:
        // "10.5" works, while "10,5", "0" or "400" are ignored.
        if (double.TryParse(FontSizeCombo.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double pt)
            && pt > 0 && pt < 400)
        {
            ApplyFontSize(pt);
        }
    }

    private void ApplyFontSize(double pt)
    {
        _updatingToolbar = true;
        try
        {
            // Points to pixels, so 9pt becomes 12.
            Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, pt * 96.0 / 72.0);
        }
        finally
        {
            _updatingToolbar = false;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs are stored before DialogResult is set, since setting it closes the dialog.
        ResultRuns = ExtractRuns();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Null, blank or unparseable input gives black; any form ColorConverter accepts, such as named
    /// colours or #AARRGGBB, is read.
    /// </summary>
    private static Color ParseHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return Colors.Black;
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Black; }
    }
}
