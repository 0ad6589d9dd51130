/*
 * Wraps a TextElement model for designer data binding, exposing its text, font, alignment, counter
 * and date settings as properties that write straight through to the model and raise change
 * notifications. Each setter notifies its own property and also every other property that reads
 * the same model field, so paired views such as IsBold and FontWeightDisplay, or the alignment
 * flags and the alignment combo text, stay in step. PreviewContent is the computed text: a data
 * source with segments wins, otherwise Content is resolved by PlaceholderHelper using the counter
 * and date settings. Static dictionaries translate between model values and the display strings
 * shown in combo boxes. Prompt-field queries go through the main window's MainViewModel, looked up
 * on each call.
 */
using System.Collections.Generic;
using System.Linq;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Rendering;
using HorizontalAlignment = ZaltaNor.Core.Models.HorizontalAlignment;
using VerticalAlignment = ZaltaNor.Core.Models.VerticalAlignment;

namespace ZaltaNor.Designer.ViewModels;

public sealed class TextElementViewModel : ElementViewModelBase
{
    /// <summary>
    /// The constructor hands a TextElement to the base, so this cast relies on Model still
    /// returning that object; any other type would throw InvalidCastException on every property
    /// access.
    /// </summary>
    private TextElement TextModel => (TextElement)Model;

    public TextElementViewModel(TextElement model) : base(model)
    {
    }

    public override string TypeIcon => "\uE8D2";

    public string Content
    {
        get => TextModel.Content;
        // Content feeds PreviewContent and all the placeholder queries, so each of them is
        // notified here; dropping one leaves that binding showing a value computed from the old
        // text.
        set
        {
            if (TextModel.Content == value) return;
            TextModel.Content = value;
            OnPropertyChanged(nameof(Content));
            OnPropertyChanged(nameof(PreviewContent));
            OnPropertyChanged(nameof(UsesCounterPlaceholder));
            OnPropertyChanged(nameof(UsesDatePlaceholder));
            OnPropertyChanged(nameof(UsesPromptPlaceholder));
            OnPropertyChanged(nameof(ReferencedPromptFields));
        }
    }

    /// <summary>
    /// Optional multi-segment data source. Takes precedence over the plain <see cref="Content"/>.
    /// </summary>
    public ContentSource? DataSource
    {
        get => TextModel.DataSource;
        // There is no equality check, so assigning the same instance still raises all three
        // notifications and forces the summary and preview to be evaluated again.
        set
        {
            TextModel.DataSource = value;
            OnPropertyChanged(nameof(DataSource));
            OnPropertyChanged(nameof(DataSourceSummary));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    /// <summary>
    /// Short summary shown in the designer properties panel.
    /// </summary>
    public string DataSourceSummary
    {
        get
        {
            var ds = TextModel.DataSource;
            // A null source and a source without segments both show the "none" text. Otherwise
            // Segments.Count is the first format argument, so three segments give the resource
            // string with 3 inserted.
            if (ds is null || !ds.HasSegments) return Strings.Get("Prop_DataSourceNone");
            return string.Format(Strings.Get("Prop_DataSourceSegments"), ds.Segments.Count);
        }
    }

    public bool UsesCounterPlaceholder
    {
        // This getter has a side effect: when the text holds a counter token and the counter is
        // off, it switches the counter on in the model and notifies CounterEnabled. It only ever
        // turns the counter on, never off, and it runs whenever a binding reads it, for example
        // after the Content setter notifies this property.
        get
        {
            var text = TextModel.Content ?? string.Empty;
            // Both spellings match case-insensitively and must include the closing brace, so
            // "{_counter}" matches but "{_Counter:5}" does not.
            var uses = text.Contains("{_Counter}", System.StringComparison.OrdinalIgnoreCase)
                || text.Contains("{_Čítač}", System.StringComparison.OrdinalIgnoreCase);
            if (uses && !TextModel.CounterEnabled)
            {
                TextModel.CounterEnabled = true;
                OnPropertyChanged(nameof(CounterEnabled));
            }
            return uses;
        }
    }

    public bool UsesDatePlaceholder
    {
        // Works like UsesCounterPlaceholder: finding a date or time token turns DateEnabled on in
        // the model and notifies it, but never turns it off.
        get
        {
            var text = TextModel.Content ?? string.Empty;
            // These are prefixes with no closing brace, so any text continuing after the name
            // still counts. For example, "{_DateXYZ}" matches through "{_Date".
            var uses = text.Contains("{_Date", System.StringComparison.OrdinalIgnoreCase)
                || text.Contains("{_Datum", System.StringComparison.OrdinalIgnoreCase)
                || text.Contains("{_Time", System.StringComparison.OrdinalIgnoreCase)
                || text.Contains("{_Cas", System.StringComparison.OrdinalIgnoreCase)
                || text.Contains("{_Čas", System.StringComparison.OrdinalIgnoreCase)
                || text.Contains("{_DateTime", System.StringComparison.OrdinalIgnoreCase)
                || text.Contains("{_DatumCas", System.StringComparison.OrdinalIgnoreCase);
            if (uses && !TextModel.DateEnabled)
            {
                TextModel.DateEnabled = true;
                OnPropertyChanged(nameof(DateEnabled));
            }
            return uses;
        }
    }

    public bool UsesPromptPlaceholder
    {
        get
        {
            // Returns false when there is no current application, no main window, or its
            // DataContext is not a MainViewModel. In those cases the element reports no prompt
            // usage instead of failing.
            var main = GetMainViewModel();
            if (main is null) return false;
            return main.GetReferencedPromptFields(TextModel.Content).Count > 0;
        }
    }

    public IReadOnlyList<PromptFieldViewModel> ReferencedPromptFields
    {
        get
        {
            var main = GetMainViewModel();
            // An empty list, rather than null, lets bindings enumerate the result without a null
            // check.
            if (main is null) return [];
            return main.GetReferencedPromptFields(TextModel.Content);
        }
    }

    /// <summary>
    /// Nothing is cached. Each call walks Application.Current to MainWindow to DataContext, and the
    /// null-conditional operators turn any missing link into null.
    /// </summary>
    private static MainViewModel? GetMainViewModel()
        => System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;

    public string PreviewContent
    {
        get
        {
            // Multi-segment data source takes precedence
            var ds = TextModel.DataSource;
            // A data source wins only when it has segments. A source with no segments falls
            // through to the plain Content path below.
            if (ds is not null && ds.HasSegments)
            {
                return ContentSourceEvaluator.Evaluate(ds, DesignTimePlaceholders);
            }

            // The counter value is passed only while the counter is enabled, so the helper
            // receives null otherwise. The date arguments are always passed, together with the
            // DateEnabled flag.
            return PlaceholderHelper.Resolve(
                TextModel.Content,
                DesignTimePlaceholders,
                TextModel.CounterEnabled ? TextModel.CounterCurrentValue : null,
                TextModel.CounterPrefix,
                TextModel.CounterSuffix,
                TextModel.CounterPadding,
                TextModel.DateEnabled,
                TextModel.DateOffsetDays,
                TextModel.DateOffsetMonths,
                TextModel.DateOffsetYears,
                TextModel.DateFormat);
        }
    }

    /// <summary>
    /// Forces recalculation of PreviewContent (e.g. when design-time placeholders change).
    /// </summary>
    public void RefreshPreview()
    {
        // Raises notifications without changing the model, so bindings re-read Content and
        // re-evaluate PreviewContent against the current design-time placeholder values.
        OnPropertyChanged(nameof(Content));
        OnPropertyChanged(nameof(PreviewContent));
    }

    public string FontFamily
    {
        get => TextModel.FontFamily;
        set
        {
            if (TextModel.FontFamily == value) return;
            TextModel.FontFamily = value;
            OnPropertyChanged(nameof(FontFamily));
        }
    }

    public double FontSize
    {
        get => TextModel.FontSize;
        set
        {
            if (TextModel.FontSize == value) return;
            TextModel.FontSize = value;
            OnPropertyChanged(nameof(FontSize));
        }
    }

    /// <summary>
    /// These four are read-only mirrors of the model. They refresh only through the notifications
    /// raised by the setters of the display, flag and alignment properties below.
    /// </summary>
    public string FontWeight => TextModel.FontWeight;
    public string FontStyle => TextModel.FontStyle;
    public HorizontalAlignment HorizontalAlignmentValue => TextModel.HorizontalAlignment;
    public VerticalAlignment VerticalAlignmentValue => TextModel.VerticalAlignment;

    public string FontWeightDisplay
    {
        // Weights missing from the map are shown unchanged, so a model value of "SemiBold" appears
        // as "SemiBold".
        get => FontWeightToDisplay.TryGetValue(TextModel.FontWeight, out var d) ? d : TextModel.FontWeight;
        set
        {
            // The lookup ignores case. Text that is not a known display name is stored as-is, so
            // typing "Bold" stores "Bold" and typing "Heavy" stores "Heavy".
            var resolved = FontWeightFromDisplay.TryGetValue(value, out var m) ? m : value;
            if (TextModel.FontWeight == resolved) return;
            TextModel.FontWeight = resolved;
            OnPropertyChanged(nameof(FontWeightDisplay));
            OnPropertyChanged(nameof(FontWeight));
            OnPropertyChanged(nameof(IsBold));
        }
    }

    public string FontStyleDisplay
    {
        get => FontStyleToDisplay.TryGetValue(TextModel.FontStyle, out var d) ? d : TextModel.FontStyle;
        set
        {
            var resolved = FontStyleFromDisplay.TryGetValue(value, out var m) ? m : value;
            if (TextModel.FontStyle == resolved) return;
            TextModel.FontStyle = resolved;
            OnPropertyChanged(nameof(FontStyleDisplay));
            OnPropertyChanged(nameof(FontStyle));
            OnPropertyChanged(nameof(IsItalic));
        }
    }

    public bool IsBold
    {
        // Uses ordinal, case-sensitive equality with "Bold", unlike the case-insensitive display
        // dictionaries.
        get => TextModel.FontWeight == "Bold";
        set
        {
            // Unchecking always writes "Normal", whatever weight was set before. There is no
            // equality check, so every assignment notifies.
            TextModel.FontWeight = value ? "Bold" : "Normal";
            OnPropertyChanged(nameof(IsBold));
            OnPropertyChanged(nameof(FontWeight));
            OnPropertyChanged(nameof(FontWeightDisplay));
        }
    }

    public bool IsItalic
    {
        get => TextModel.FontStyle == "Italic";
        set
        {
            TextModel.FontStyle = value ? "Italic" : "Normal";
            OnPropertyChanged(nameof(IsItalic));
            OnPropertyChanged(nameof(FontStyle));
            OnPropertyChanged(nameof(FontStyleDisplay));
        }
    }

    public bool IsAlignLeft
    {
        get => TextModel.HorizontalAlignment == HorizontalAlignment.Left;
        // False is ignored, radio-button style: unchecking one option does nothing. The newly
        // checked option sets the alignment, and SetHAlign then notifies all three flags so the
        // old one clears.
        set { if (value) SetHAlign(HorizontalAlignment.Left); }
    }

    public bool IsAlignCenter
    {
        get => TextModel.HorizontalAlignment == HorizontalAlignment.Center;
        set { if (value) SetHAlign(HorizontalAlignment.Center); }
    }

    public bool IsAlignRight
    {
        get => TextModel.HorizontalAlignment == HorizontalAlignment.Right;
        set { if (value) SetHAlign(HorizontalAlignment.Right); }
    }

    /// <summary>
    /// Writes without an equality check and notifies every property derived from
    /// HorizontalAlignment, so flags, enum value and combo text all refresh together.
    /// </summary>
    private void SetHAlign(HorizontalAlignment align)
    {
        TextModel.HorizontalAlignment = align;
        OnPropertyChanged(nameof(IsAlignLeft));
        OnPropertyChanged(nameof(IsAlignCenter));
        OnPropertyChanged(nameof(IsAlignRight));
        OnPropertyChanged(nameof(HorizontalAlignmentValue));
        OnPropertyChanged(nameof(HorizontalAlignmentDisplay));
    }

    public bool IsVAlignTop
    {
        get => TextModel.VerticalAlignment == VerticalAlignment.Top;
        set { if (value) SetVAlign(VerticalAlignment.Top); }
    }

    public bool IsVAlignCenter
    {
        get => TextModel.VerticalAlignment == VerticalAlignment.Center;
        set { if (value) SetVAlign(VerticalAlignment.Center); }
    }

    public bool IsVAlignBottom
    {
        get => TextModel.VerticalAlignment == VerticalAlignment.Bottom;
        set { if (value) SetVAlign(VerticalAlignment.Bottom); }
    }

    /// <summary>
    /// The vertical counterpart of SetHAlign, keeping the three vertical flags, the enum value and
    /// the combo text in step.
    /// </summary>
    private void SetVAlign(VerticalAlignment align)
    {
        TextModel.VerticalAlignment = align;
        OnPropertyChanged(nameof(IsVAlignTop));
        OnPropertyChanged(nameof(IsVAlignCenter));
        OnPropertyChanged(nameof(IsVAlignBottom));
        OnPropertyChanged(nameof(VerticalAlignmentValue));
        OnPropertyChanged(nameof(VerticalAlignmentDisplay));
    }

    public string Color
    {
        get => TextModel.Color;
        set
        {
            if (TextModel.Color == value) return;
            TextModel.Color = value;
            OnPropertyChanged(nameof(Color));
        }
    }

    public string HorizontalAlignmentDisplay
    {
        // An enum value without a display entry falls back to its name from ToString.
        get => HorizontalAlignmentToDisplay.TryGetValue(TextModel.HorizontalAlignment, out var d) ? d : TextModel.HorizontalAlignment.ToString();
        set
        {
            // Unknown display strings are ignored, leaving the model unchanged. "Na střed" exists
            // in both the horizontal and vertical reverse maps, and each resolves to its own
            // Center.
            if (!HorizontalAlignmentFromDisplay.TryGetValue(value, out var val)) return;
            if (TextModel.HorizontalAlignment == val) return;
            TextModel.HorizontalAlignment = val;
            OnPropertyChanged(nameof(HorizontalAlignmentDisplay));
            OnPropertyChanged(nameof(HorizontalAlignmentValue));
            OnPropertyChanged(nameof(IsAlignLeft));
            OnPropertyChanged(nameof(IsAlignCenter));
            OnPropertyChanged(nameof(IsAlignRight));
        }
    }

    public string VerticalAlignmentDisplay
    {
        // Mirrors HorizontalAlignmentDisplay, showing the enum name when no display entry exists.
        get => VerticalAlignmentToDisplay.TryGetValue(TextModel.VerticalAlignment, out var d) ? d : TextModel.VerticalAlignment.ToString();
        set
        {
            // Text not found in the map leaves the vertical alignment unchanged.
            if (!VerticalAlignmentFromDisplay.TryGetValue(value, out var val)) return;
            if (TextModel.VerticalAlignment == val) return;
            TextModel.VerticalAlignment = val;
            OnPropertyChanged(nameof(VerticalAlignmentDisplay));
            OnPropertyChanged(nameof(VerticalAlignmentValue));
            OnPropertyChanged(nameof(IsVAlignTop));
            OnPropertyChanged(nameof(IsVAlignCenter));
            OnPropertyChanged(nameof(IsVAlignBottom));
        }
    }

    /// <summary>
    /// Turning the counter off makes PreviewContent pass null as the counter value, which is why
    /// the preview is notified.
    /// </summary>
    public bool CounterEnabled
    {
        get => TextModel.CounterEnabled;
        set
        {
            if (TextModel.CounterEnabled == value) return;
            TextModel.CounterEnabled = value;
            OnPropertyChanged(nameof(CounterEnabled));
            OnPropertyChanged(nameof(PreviewContent)); // ensure UI refreshes
        }
    }

    /// <summary>
    /// This value reaches the preview only while CounterEnabled is true, but the notification is
    /// raised either way.
    /// </summary>
    public long CounterCurrentValue
    {
        get => TextModel.CounterCurrentValue;
        set
        {
            if (TextModel.CounterCurrentValue == value) return;
            TextModel.CounterCurrentValue = value;
            OnPropertyChanged(nameof(CounterCurrentValue));
            OnPropertyChanged(nameof(PreviewContent)); // ensure UI refreshes
        }
    }

    /// <summary>
    /// The step is not passed to PlaceholderHelper, so unlike the other counter settings it does
    /// not notify PreviewContent.
    /// </summary>
    public int CounterStep
    {
        get => TextModel.CounterStep;
        set
        {
            if (TextModel.CounterStep == value) return;
            TextModel.CounterStep = value;
            OnPropertyChanged(nameof(CounterStep));
        }
    }

    public string CounterPrefix
    {
        get => TextModel.CounterPrefix;
        set
        {
            if (TextModel.CounterPrefix == value) return;
            TextModel.CounterPrefix = value;
            OnPropertyChanged(nameof(CounterPrefix));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    public string CounterSuffix
    {
        get => TextModel.CounterSuffix;
        set
        {
            if (TextModel.CounterSuffix == value) return;
            TextModel.CounterSuffix = value;
            OnPropertyChanged(nameof(CounterSuffix));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    /// <summary>
    /// The padding is passed straight to PlaceholderHelper. It is not range-checked here, so zero
    /// or negative values reach the helper unchanged.
    /// </summary>
    public int CounterPadding
    {
        get => TextModel.CounterPadding;
        set
        {
            if (TextModel.CounterPadding == value) return;
            TextModel.CounterPadding = value;
            OnPropertyChanged(nameof(CounterPadding));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    // ---- Date / Time ----

    public bool DateEnabled
    {
        get => TextModel.DateEnabled;
        set
        {
            if (TextModel.DateEnabled == value) return;
            TextModel.DateEnabled = value;
            OnPropertyChanged(nameof(DateEnabled));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    /// <summary>
    /// The three offsets are independent integers handed to PlaceholderHelper; any sign or size is
    /// accepted here.
    /// </summary>
    public int DateOffsetDays
    {
        get => TextModel.DateOffsetDays;
        set
        {
            if (TextModel.DateOffsetDays == value) return;
            TextModel.DateOffsetDays = value;
            OnPropertyChanged(nameof(DateOffsetDays));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    public int DateOffsetMonths
    {
        get => TextModel.DateOffsetMonths;
        set
        {
            if (TextModel.DateOffsetMonths == value) return;
            TextModel.DateOffsetMonths = value;
            OnPropertyChanged(nameof(DateOffsetMonths));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    public int DateOffsetYears
    {
        get => TextModel.DateOffsetYears;
        set
        {
            if (TextModel.DateOffsetYears == value) return;
            TextModel.DateOffsetYears = value;
            OnPropertyChanged(nameof(DateOffsetYears));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    /// <summary>
    /// Changing the format also changes which preset DateFormatDisplay reports, so both are
    /// notified along with the preview.
    /// </summary>
    public string DateFormat
    {
        get => TextModel.DateFormat;
        set
        {
            if (TextModel.DateFormat == value) return;
            TextModel.DateFormat = value;
            OnPropertyChanged(nameof(DateFormat));
            OnPropertyChanged(nameof(DateFormatDisplay));
            OnPropertyChanged(nameof(PreviewContent));
        }
    }

    public string DateFormatDisplay
    {
        // A null or empty format shows the first preset. Otherwise the map is searched by format
        // value. "yyyy-MM-dd" returns "yyyy-MM-dd", while "MM/yyyy" finds nothing: FirstOrDefault
        // yields a default tuple whose Key is null, so "Vlastní" is shown.
        get => string.IsNullOrEmpty(TextModel.DateFormat) ? DateFormatPresets[0] : DateFormatMap.FirstOrDefault(m => m.Val == TextModel.DateFormat).Key ?? "Vlastní";
        set
        {
            // Picking "Vlastní" leaves DateFormat untouched, so whatever custom format string is
            // already stored is kept.
            if (value == "Vlastní") return;
            // This is a linear search by key. Setting DateFormat through its property raises its
            // own notifications, and the extra DateFormatDisplay raise refreshes the combo even
            // when the DateFormat setter returned early because the value was unchanged. A value
            // not in the map changes nothing.
            foreach (var (key, fmtVal) in DateFormatMap) { if (key == value) { DateFormat = fmtVal; OnPropertyChanged(nameof(DateFormatDisplay)); return; } }
        }
    }

    /// <summary>
    /// The order matches the keys of DateFormatMap. Index 0 is the entry DateFormatDisplay shows
    /// for an empty format, so it must stay first.
    /// </summary>
    public static IReadOnlyList<string> DateFormatPresets { get; } = [
        "Výchozí (dd.MM.yyyy)", "dd/MM/yyyy", "yyyy-MM-dd", "dd.MM.yyyy HH:mm",
        "dd.MM.yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd. MMMM yyyy", "HH:mm", "HH:mm:ss", "Vlastní"];
    /// <summary>
    /// Maps each combo label to the stored format string. The first entry stores an empty string,
    /// which DateFormatDisplay reads back as the first preset.
    /// </summary>
    static readonly (string Key, string Val)[] DateFormatMap = [
        ("Výchozí (dd.MM.yyyy)", ""), ("dd/MM/yyyy", "dd/MM/yyyy"), ("yyyy-MM-dd", "yyyy-MM-dd"), ("dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm"),
        ("dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm:ss"), ("yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss"), ("dd. MMMM yyyy", "dd. MMMM yyyy"),
        ("HH:mm", "HH:mm"), ("HH:mm:ss", "HH:mm:ss"), ("Vlastní", "__custom__")];

    /// <summary>
    /// View-only state kept in this view model and never written to the TextElement.
    /// </summary>
    private bool _isMultiLine;
    public bool IsMultiLine
    {
        get => _isMultiLine;
        set { if (_isMultiLine == value) return; _isMultiLine = value; OnPropertyChanged(nameof(IsMultiLine)); }
    }

    /// <summary>
    /// Also view-only. Leaving edit mode re-raises PreviewContent so the preview reflects the text
    /// typed during editing. Entering edit mode does not.
    /// </summary>
    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (_isEditing == value) return;
            _isEditing = value;
            OnPropertyChanged(nameof(IsEditing));
            if (!value)
                OnPropertyChanged(nameof(PreviewContent));
        }
    }
    // ---- Value lists for ComboBoxes ----
    // Only WPF-supported weights:
    private static readonly IReadOnlyDictionary<string, string> FontWeightToDisplay = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Normal"] = "Normální",
        ["Bold"] = "Tučné",
    };
    /// <summary>
    /// This must stay the exact inverse of FontWeightToDisplay. A display name missing here is
    /// stored in the model as raw text by FontWeightDisplay.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FontWeightFromDisplay = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Normální"] = "Normal",
        ["Tučné"] = "Bold",
    };

    private static readonly IReadOnlyDictionary<string, string> FontStyleToDisplay = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Normal"] = "Normální",
        ["Italic"] = "Kurzíva",
    };
    /// <summary>
    /// This must stay the exact inverse of FontStyleToDisplay for the same reason, since
    /// FontStyleDisplay stores unknown text unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FontStyleFromDisplay = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Normální"] = "Normal",
        ["Kurzíva"] = "Italic",
    };

    /// <summary>
    /// The keys use the enum's default equality. Any enum value left out here is shown by its
    /// ToString name.
    /// </summary>
    private static readonly IReadOnlyDictionary<ZaltaNor.Core.Models.HorizontalAlignment, string> HorizontalAlignmentToDisplay =
        new Dictionary<ZaltaNor.Core.Models.HorizontalAlignment, string>
        {
            [ZaltaNor.Core.Models.HorizontalAlignment.Left] = "Vlevo",
            [ZaltaNor.Core.Models.HorizontalAlignment.Center] = "Na střed",
            [ZaltaNor.Core.Models.HorizontalAlignment.Right] = "Vpravo",
        };
    /// <summary>
    /// Comparison ignores case, so "vlevo" also selects Left.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ZaltaNor.Core.Models.HorizontalAlignment> HorizontalAlignmentFromDisplay =
        new Dictionary<string, ZaltaNor.Core.Models.HorizontalAlignment>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Vlevo"] = ZaltaNor.Core.Models.HorizontalAlignment.Left,
            ["Na střed"] = ZaltaNor.Core.Models.HorizontalAlignment.Center,
            ["Vpravo"] = ZaltaNor.Core.Models.HorizontalAlignment.Right,
        };

    private static readonly IReadOnlyDictionary<ZaltaNor.Core.Models.VerticalAlignment, string> VerticalAlignmentToDisplay =
        new Dictionary<ZaltaNor.Core.Models.VerticalAlignment, string>
        {
            [ZaltaNor.Core.Models.VerticalAlignment.Top] = "Nahoře",
            [ZaltaNor.Core.Models.VerticalAlignment.Center] = "Na střed",
            [ZaltaNor.Core.Models.VerticalAlignment.Bottom] = "Dole",
        };
    /// <summary>
    /// This must stay the inverse of VerticalAlignmentToDisplay, since VerticalAlignmentDisplay
    /// ignores any text that is missing here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ZaltaNor.Core.Models.VerticalAlignment> VerticalAlignmentFromDisplay =
        new Dictionary<string, ZaltaNor.Core.Models.VerticalAlignment>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Nahoře"] = ZaltaNor.Core.Models.VerticalAlignment.Top,
            ["Na střed"] = ZaltaNor.Core.Models.VerticalAlignment.Center,
            ["Dole"] = ZaltaNor.Core.Models.VerticalAlignment.Bottom,
        };

    /// <summary>Only WPF-supported font weights and styles.</summary>
    public static IReadOnlyList<string> FontWeightValues { get; } = ["Normální", "Tučné"];
    /// <summary>
    /// Every entry in these lists must be a key of the matching FromDisplay map, or selecting it
    /// stores the display text itself. SystemFontFamilies, below, is built once when the type is
    /// initialized and sorted ignoring case.
    /// </summary>
    public static IReadOnlyList<string> FontStyleValues { get; } = ["Normální", "Kurzíva"];

    /// <summary>Fonts available on the system (from installed system fonts).</summary>
    public static IReadOnlyList<string> SystemFontFamilies { get; } =
        System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source)
              .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
              .ToList().AsReadOnly();

    /// <summary>
    /// The entries must match the keys of the FromDisplay maps, because the display setters
    /// silently ignore any text that is not found there.
    /// </summary>
    public static IReadOnlyList<string> HorizontalAlignmentValues { get; } = ["Vlevo", "Na střed", "Vpravo"];
    public static IReadOnlyList<string> VerticalAlignmentValues { get; } = ["Nahoře", "Na střed", "Dole"];
}
