/*
 * Exposes one content segment's settings for editing in the content source dialog, and writes
 * every change straight into the wrapped model. Each setter skips unchanged values, writes the
 * model, and raises change notifications for itself and for dependent properties such as
 * DisplayLabel. It then calls back into the owning dialog view-model to refresh its preview, and
 * the field name setter also reports renames. Counter and date settings are reached through
 * sub-objects that the constructor creates when missing. Changing the counter method or letter set
 * can reset the counter's start and current values, and transformations are handed to a separate
 * view-model that shares the same owner.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Services;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// View-model wrapper over a single <see cref="ContentSegment"/>. Mutates the
/// underlying model in place (no clone) so the parent dialog can hand back the
/// original object when the user clicks OK — element bindings on the label
/// canvas keep working because the model reference is unchanged.
/// </summary>
public sealed class ContentSegmentViewModel : ObservableObject
{
    /// <summary>
    /// These are the choices for the date format combo box, and the first entry also stands in for
    /// an empty format in DateFormatPresetDisplay.
    /// </summary>
    public static IReadOnlyList<string> DateFormatPresets { get; } = new[]
    {
        "dd.MM.yyyy",
        "dd/MM/yyyy",
        "yyyy-MM-dd",
        "dd.MM.yyyy HH:mm",
        "dd.MM.yyyy HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss",
        "dd. MMMM yyyy",
        "HH:mm",
        "HH:mm:ss",
    };

    private readonly ContentSegment _model;
    /// <summary>
    /// Dialog view-model that every setter calls back into for preview refresh and prompt field
    /// bookkeeping.
    /// </summary>
    private readonly ContentSourceDialogViewModel _owner;
    private readonly TransformationsViewModel _transformations;

    public ContentSegmentViewModel(ContentSegment model, ContentSourceDialogViewModel owner)
    {
        _model = model;
        _owner = owner;
        // Filling in a missing Counter and DateTime here lets the Counter and DateTime properties
        // below use the null-forgiving operator. It runs for every kind, so a static text segment
        // also gets both objects.
        _model.Counter ??= new CounterSerialization();
        _model.DateTime ??= new DateTimeOverride();
        // Built once over the model's transformation collection and the same owner, so
        // transformation edits also reach the dialog.
        _transformations = new TransformationsViewModel(_model.Transformations, owner);
    }

    public ContentSegmentKind Kind
    {
        get => _model.Kind;
        set
        {
            if (_model.Kind == value) return;
            _model.Kind = value;
            OnPropertyChanged(nameof(Kind));
            // DisplayLabel depends on Kind, so it is raised too; every setter that feeds the label
            // does the same.
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    /// <summary>
    /// Builds the short list caption by kind: static text in quotes, dynamic fields in brackets,
    /// prompt fields with ?, fuzzy prompts with →, dates as their rendered preview and counters as
    /// # plus the current value. Any other kind falls back to the model's Label.
    /// </summary>
    public string DisplayLabel => Kind switch
    {
        ContentSegmentKind.StaticText    => "\"" + Truncate(_model.StaticText) + "\"",
        ContentSegmentKind.DynamicField  => "[" + _model.FieldName + "]",
        ContentSegmentKind.PromptField   => "?" + _model.FieldName,
        ContentSegmentKind.FuzzyPrompt   => "→" + _model.FieldName,
        ContentSegmentKind.Date          => Truncate(RenderDatePreview()),
        ContentSegmentKind.Counter       => "# " + _model.Counter?.CurrentValue,
        _ => _model.Label,
    };

    /// <summary>
    /// Evaluates a throwaway ContentSource that holds only this segment's model, with no field
    /// values, so the label shows the date as the evaluator produces it from the current offsets
    /// and format.
    /// </summary>
    private string RenderDatePreview() =>
        ContentSourceEvaluator.Evaluate(
            new ContentSource { Segments = { _model } },
            fieldValues: null);

    /// <summary>
    /// Null or empty input gives an empty string, and anything longer than 20 characters keeps the
    /// first 20 and appends an ellipsis, so the 26-letter alphabet becomes its first 20 letters
    /// plus ….
    /// </summary>
    private static string Truncate(string s) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= 20 ? s : s[..20] + "…");

    public string StaticText
    {
        get => _model.StaticText;
        set
        {
            if (_model.StaticText == value) return;
            // Null is stored as an empty string, so the model text is never null.
            _model.StaticText = value ?? string.Empty;
            OnPropertyChanged(nameof(StaticText));
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    public string FieldName
    {
        get => _model.FieldName;
        set
        {
            if (_model.FieldName == value) return;
            // Capture the pre-rename value so the owner can migrate map keys —
            // PromptField values are stored in FieldValues[FieldName] and would
            // otherwise be orphaned.
            var oldValue = _model.FieldName;
            _model.FieldName = value;
            OnPropertyChanged(nameof(FieldName));
            OnPropertyChanged(nameof(DisplayLabel));
            // Only prompt fields key stored values by name, so other kinds skip the migration, but
            // the owner still gets the refresh notice below.
            if (Kind == ContentSegmentKind.PromptField)
            {
                _owner.HandlePromptFieldRename(oldValue, value);
            }
            _owner.NotifyPromptFieldRefresh();
            _owner.RefreshPreview();
        }
    }

    // ──────────────── Counter ────────────────

    /// <summary>Direct passthrough for the XAML bindings — same instance throughout
    /// the segment's life, so binding doesn't need to track a swap.</summary>
    public CounterSerialization Counter => _model.Counter!;

    public string CounterInitialValue
    {
        get => Counter.InitialValue;
        set
        {
            if (Counter.InitialValue == value) return;
            // Null becomes "1", and the current value is reset to the new initial value so the
            // counter restarts from it and the label shows it.
            Counter.InitialValue = value ?? "1";
            Counter.CurrentValue = Counter.InitialValue;
            OnPropertyChanged(nameof(CounterInitialValue));
            OnPropertyChanged(nameof(CounterCurrentValue));
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    public string CounterCurrentValue
    {
        get => Counter.CurrentValue;
        set
        {
            if (Counter.CurrentValue == value) return;
            // Edits only the running value and leaves InitialValue as it is.
            Counter.CurrentValue = value ?? "1";
            OnPropertyChanged(nameof(CounterCurrentValue));
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    public SerializationDirection CounterDirection
    {
        get => Counter.Direction;
        set
        {
            if (Counter.Direction == value) return;
            Counter.Direction = value;
            OnPropertyChanged(nameof(CounterDirection));
            _owner.RefreshPreview();
        }
    }

    public SerializationMethod CounterMethod
    {
        get => Counter.Method;
        set
        {
            if (Counter.Method == value) return;
            Counter.Method = value;
            OnPropertyChanged(nameof(CounterMethod));
            // Runs after the model change so that validity is checked against the new method; it
            // may reset both start and current values and raise their notifications.
            ReconcileStartValue();
            _owner.RefreshPreview();
        }
    }

    public SerializationLetterSet CounterLetters
    {
        get => Counter.Letters;
        set
        {
            if (Counter.Letters == value) return;
            Counter.Letters = value;
            OnPropertyChanged(nameof(CounterLetters));
            // Same check as for the method, since the letter set also decides which start values
            // are valid.
            ReconcileStartValue();
            _owner.RefreshPreview();
        }
    }

    /// <summary>
    /// Switching the counter mode or letter set while the start value already
    /// parses cleanly in the new mode is fine — we keep it. If the existing
    /// value would be invalid we replace it with the mode's natural start so
    /// the user never ends up with a value their own counter silently rejects.
    /// </summary>
    private void ReconcileStartValue()
    {
        // Validity is judged against the whole counter settings, so both the method and the letter
        // set count.
        if (CounterSerializer.IsValueValidForMethod(Counter.InitialValue, Counter))
        {
            return;
        }
        string fallback = CounterSerializer.GetDefaultStartValue(Counter);
        // The fallback goes into both values so the current value never stays at one that is no
        // longer valid.
        Counter.InitialValue = fallback;
        Counter.CurrentValue = fallback;
        OnPropertyChanged(nameof(CounterInitialValue));
        OnPropertyChanged(nameof(CounterCurrentValue));
        OnPropertyChanged(nameof(DisplayLabel));
    }

    public int CounterIncrementBy
    {
        get => Counter.IncrementBy;
        set
        {
            if (Counter.IncrementBy == value) return;
            Counter.IncrementBy = value;
            OnPropertyChanged(nameof(CounterIncrementBy));
            _owner.RefreshPreview();
        }
    }

    public bool CounterPreserveLength
    {
        get => Counter.PreserveLength;
        set
        {
            if (Counter.PreserveLength == value) return;
            Counter.PreserveLength = value;
            OnPropertyChanged(nameof(CounterPreserveLength));
            _owner.RefreshPreview();
        }
    }

    public string? CounterResetLimit
    {
        get => Counter.ResetLimit;
        set
        {
            if (Counter.ResetLimit == value) return;
            Counter.ResetLimit = value;
            OnPropertyChanged(nameof(CounterResetLimit));
            _owner.RefreshPreview();
        }
    }

    public string CounterPrefix
    {
        get => Counter.Prefix;
        set
        {
            if (Counter.Prefix == value) return;
            // Null is stored as an empty string, and the suffix below does the same.
            Counter.Prefix = value ?? string.Empty;
            OnPropertyChanged(nameof(CounterPrefix));
            _owner.RefreshPreview();
        }
    }

    public string CounterSuffix
    {
        get => Counter.Suffix;
        set
        {
            if (Counter.Suffix == value) return;
            Counter.Suffix = value ?? string.Empty;
            OnPropertyChanged(nameof(CounterSuffix));
            _owner.RefreshPreview();
        }
    }

    // ──────────────── DateTime ────────────────

    public DateTimeOverride DateTime => _model.DateTime!;

    public int DateOffsetDays
    {
        get => DateTime.OffsetDays;
        set
        {
            if (DateTime.OffsetDays == value) return;
            DateTime.OffsetDays = value;
            OnPropertyChanged(nameof(DateOffsetDays));
            // Offsets change the rendered date, so a date segment's label is refreshed too; the
            // months and years setters do the same.
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    public int DateOffsetMonths
    {
        get => DateTime.OffsetMonths;
        set
        {
            if (DateTime.OffsetMonths == value) return;
            DateTime.OffsetMonths = value;
            OnPropertyChanged(nameof(DateOffsetMonths));
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    public int DateOffsetYears
    {
        get => DateTime.OffsetYears;
        set
        {
            if (DateTime.OffsetYears == value) return;
            DateTime.OffsetYears = value;
            OnPropertyChanged(nameof(DateOffsetYears));
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    public string DateFormat
    {
        get => DateTime.Format;
        set
        {
            if (DateTime.Format == value) return;
            // DateFormatPresetDisplay reads the same Format field, so both are notified whichever
            // one the view edits.
            DateTime.Format = value ?? string.Empty;
            OnPropertyChanged(nameof(DateFormat));
            OnPropertyChanged(nameof(DateFormatPresetDisplay));
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    /// <summary>
    /// Tracks the format string for the ComboBox binding so the editable TextBox
    /// shows the current custom format. An empty format is shown as the first
    /// preset entry.
    /// </summary>
    public string DateFormatPresetDisplay
    {
        // An empty format displays as the first preset, "dd.MM.yyyy", while the model keeps the
        // empty string until the user picks or types something.
        get => string.IsNullOrEmpty(DateTime.Format) ? DateFormatPresets[0] : DateTime.Format;
        set
        {
            // Empty input is ignored, so clearing the editable combo text does not wipe the stored
            // format; only DateFormat can store an empty one.
            if (string.IsNullOrEmpty(value)) return;
            if (DateTime.Format == value) return;
            DateTime.Format = value;
            OnPropertyChanged(nameof(DateFormatPresetDisplay));
            OnPropertyChanged(nameof(DateFormat));
            OnPropertyChanged(nameof(DisplayLabel));
            _owner.RefreshPreview();
        }
    }

    // ──────────────── Transformations ────────────────

    public TransformationsViewModel Transformations => _transformations;

    /// <summary>
    /// Returns the wrapped instance itself, not a copy, with all edits already applied.
    /// </summary>
    public ContentSegment Snapshot() => _model;
}
