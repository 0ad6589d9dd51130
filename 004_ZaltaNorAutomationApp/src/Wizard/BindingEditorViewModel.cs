using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Automation.App.Resources;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// <b>Data wiring editor</b> for ONE <see cref="Binding"/>: which CSV column,
/// fixed text, expression or ordered rules become one input or a template text slot.
/// The rules mode edits a cascade of (When, Then) pairs plus an Otherwise.
/// </summary>
public sealed partial class BindingEditorViewModel : ObservableObject
{
    private const string DefaultNewExtension = ".lpx";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeHint))]
    private BindingSourceMode _mode;

    [ObservableProperty]
    private string? _selectedColumn;

    [ObservableProperty]
    private bool _trimSpaces;

    [ObservableProperty]
    private bool _fileNameOnly;

    [ObservableProperty]
    private bool _replaceExtension;

    [ObservableProperty]
    private bool _upperCase;

    [ObservableProperty]
    private bool _lowerCase;

    [ObservableProperty]
    private bool _adjustmentsExpanded;

    [ObservableProperty]
    private TriggerRow? _sampleRow;

    [ObservableProperty]
    private string _constValue = string.Empty;

    [ObservableProperty]
    private string _exprValue = string.Empty;

    [ObservableProperty]
    private string _otherwise = string.Empty;

    [ObservableProperty]
    private string _newExtension = DefaultNewExtension;

    [ObservableProperty]
    private string _defaultValue = string.Empty;

    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>Transform entries this editor has no checkbox for; kept so they round-trip.</summary>
    private readonly List<string> _unrecognisedTransforms = new();

    public BindingEditorViewModel(
        string slotName,
        ObservableCollection<string> availableColumns,
        ObservableCollection<string>? suggestedValues = null,
        bool isOptional = false)
    {
        SlotName = slotName;
        IsOptional = isOptional;
        AvailableColumns = availableColumns;
        SuggestedValues = suggestedValues;

        Rules.CollectionChanged += OnRulesCollectionChanged;

        // Every other property change, including the checkboxes, columns and text fields,
        // re-previews and raises Changed, so the host rebuilds on each keystroke.
        PropertyChanged += (_, e) =>
        {
            // PreviewText/PreviewIsProblem are derived from the model, so letting
            // them re-enter OnContentChanged would only recompute them (and raise
            // Changed) with nothing new to say. ModeHint and AdjustmentsExpanded
            // are view-facing only, and HasChanged never changes.
            if (e.PropertyName is nameof(PreviewText) or nameof(PreviewIsProblem) or nameof(ModeHint)
                or nameof(AdjustmentsExpanded) or nameof(HasChanged) or nameof(Summary))
            {
                return;
            }

            OnContentChanged();
        };

        // Runs before any sample row is set, so the preview starts as the no-sample message rather
        // than empty text.
        RefreshPreview();
    }

    /// <summary>
    /// The slot being edited ("Value" for a label input, the register key for a
    /// template slot). Used in the validation messages so the operator knows
    /// WHICH slot a message is about.
    /// </summary>
    public string SlotName { get; }

    /// <summary>True when the slot may be left unset; an empty binding then disables the editor.</summary>
    public bool IsOptional { get; }

    public bool HostsTemplateFolder { get; init; }

    /// <summary>The columns enumerated from the operator's CSV.</summary>
    public ObservableCollection<string> AvailableColumns { get; }

    public ObservableCollection<string>? SuggestedValues { get; }

    /// <summary>The rule rows used in <see cref="BindingSourceMode.Rules"/> mode.</summary>
    public ObservableCollection<BindingRuleEditorViewModel> Rules { get; } = new();

    /// <summary>The explanatory sentence for the current <see cref="Mode"/>.</summary>
    public string ModeHint => Strings.Get("BindingEditor_Hint_" + Mode);

    public string PreviewText { get; private set; } = string.Empty;

    public bool PreviewIsProblem { get; private set; }

    /// <summary>
    /// Raised every time the editor's binding changes — a cheap "something to
    /// re-preview / re-persist" signal wired to the engine's rebuild by the page
    /// that hosts this editor.
    /// </summary>
    public event Action? Changed;

    public bool HasChanged => false;

    [RelayCommand]
    private void AddRule()
    {
        Rules.Add(new BindingRuleEditorViewModel(AvailableColumns));
    }

    [RelayCommand]
    private void RemoveRule(BindingRuleEditorViewModel? rule)
    {
        if (rule is not null)
        {
            Rules.Remove(rule);
        }
    }

    [RelayCommand]
    private void InsertColumn(string? column)
    {
        if (!string.IsNullOrEmpty(column))
        {
            ExprValue = ExprValue + "{" + column + "}";
        }
    }

    /// <summary>
    /// Upper and lower are mutually exclusive; setting one clears the other, and clearing one
    /// leaves the other untouched, so both can be off but never both on.
    /// </summary>
    partial void OnUpperCaseChanged(bool value)
    {
        if (value)
        {
            LowerCase = false;
        }
    }

    partial void OnLowerCaseChanged(bool value)
    {
        if (value)
        {
            UpperCase = false;
        }
    }

    /// <summary>Builds the binding the editor currently describes, or null when the slot is disabled.</summary>
    public Binding? ToBinding()
    {
        if (!IsEnabled)
        {
            return null;
        }

        var binding = new Binding();
        switch (Mode)
        {
            case BindingSourceMode.Column:
                // Whitespace-only column names become null so the binding carries no column at
                // all.
                binding.Column = string.IsNullOrWhiteSpace(SelectedColumn) ? null : SelectedColumn;
                break;
            case BindingSourceMode.Const:
                binding.Const = ConstValue;
                break;
            case BindingSourceMode.Expr:
                binding.Expr = ExprValue;
                break;
            case BindingSourceMode.Rules:
                binding.Rules = Rules
                    .Select(r => new BindingRule { When = r.When.ToText(), Then = r.Then })
                    .ToList();
                binding.Otherwise = Otherwise;
                break;
        }

        var transforms = BuildTransforms();
        if (transforms.Count > 0)
        {
            binding.Transform = transforms;
        }

        // A blank or whitespace default is left off the binding entirely, so "  " is never saved
        // as a default.
        if (!string.IsNullOrWhiteSpace(DefaultValue))
        {
            binding.Default = DefaultValue;
        }

        return binding;
    }

    /// <summary>Loads an existing binding into the editor.</summary>
    public void LoadFrom(Binding? binding)
    {
        // An empty binding disables only an optional slot; a required slot stays enabled with
        // whatever the editor held before.
        if (binding is null || binding.IsEmpty)
        {
            if (IsOptional)
            {
                IsEnabled = false;
            }

            return;
        }

        IsEnabled = true;

        // Source precedence when loading is Column, then Rules, then Expr, then Const; a binding
        // carrying several sources loads only the first, and ToBinding then writes back just that
        // one.
        if (binding.Column != null)
        {
            Mode = BindingSourceMode.Column;
            SelectedColumn = binding.Column;
        }
        else if (binding.Rules is { Count: > 0 })
        {
            Mode = BindingSourceMode.Rules;
            // Clearing raises a Reset with no OldItems, so old rows keep their Changed handler;
            // they are no longer in Rules, and their edits only re-preview this editor.
            Rules.Clear();
            foreach (var rule in binding.Rules)
            {
                var row = new BindingRuleEditorViewModel(AvailableColumns) { Then = rule.Then ?? string.Empty };
                row.When.LoadFrom(rule.When);
                Rules.Add(row);
            }

            Otherwise = binding.Otherwise ?? string.Empty;
        }
        else if (binding.Expr != null)
        {
            Mode = BindingSourceMode.Expr;
            ExprValue = binding.Expr;
        }
        else
        {
            Mode = BindingSourceMode.Const;
            ConstValue = binding.Const ?? string.Empty;
        }

        LoadTransforms(binding.Transform);
        DefaultValue = binding.Default ?? string.Empty;
        // Adjustments open only when the loaded binding already has a transform or a default,
        // including unrecognised transforms.
        AdjustmentsExpanded = BuildTransforms().Count > 0 || DefaultValue.Length > 0;
        // Property setters above already re-preview, but an unchanged value raises nothing, so
        // this call guarantees one preview and one Changed per load.
        OnContentChanged();
    }

    /// <summary>Returns an operator-facing error message, or null when the binding is valid.</summary>
    public string? Validate()
    {
        if (!IsEnabled)
        {
            return null;
        }

        switch (Mode)
        {
            // These checks catch blank input before the binding's own Validate runs, so the
            // operator sees a message naming SlotName rather than a generic one.
            case BindingSourceMode.Column when string.IsNullOrWhiteSpace(SelectedColumn):
                return string.Format(Strings.BindingEditor_NeedColumnFormat, SlotName);
            case BindingSourceMode.Const when string.IsNullOrWhiteSpace(ConstValue):
                return string.Format(Strings.BindingEditor_NeedConstFormat, SlotName);
            case BindingSourceMode.Expr when string.IsNullOrWhiteSpace(ExprValue):
                return string.Format(Strings.BindingEditor_NeedExprFormat, SlotName);
            case BindingSourceMode.Rules when Rules.Count == 0:
                return string.Format(Strings.BindingEditor_NeedRuleFormat, SlotName);
        }

        if (Mode == BindingSourceMode.Rules)
        {
            foreach (var rule in Rules)
            {
                var whenError = rule.When.Validate(SlotName);
                if (whenError != null)
                {
                    return whenError;
                }

                if (string.IsNullOrWhiteSpace(rule.Then))
                {
                    return string.Format(Strings.Rule_NeedThenFormat, SlotName);
                }
            }
        }

        // Only InvalidOperationException is turned into a message; any other exception from the
        // binding's Validate propagates to the caller.
        try
        {
            ToBinding()?.Validate(SlotName);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
    }

    private List<string> BuildTransforms()
    {
        var transforms = new List<string>();
        if (TrimSpaces)
        {
            transforms.Add("trim");
        }

        if (FileNameOnly)
        {
            transforms.Add("fileName");
        }

        if (ReplaceExtension)
        {
            // The extension is trimmed here and again in the summary, so " .pdf " is saved as
            // "extension:.pdf" whatever spacing the operator typed.
            transforms.Add("extension:" + NewExtension.Trim());
        }

        if (UpperCase)
        {
            transforms.Add("upper");
        }

        if (LowerCase)
        {
            transforms.Add("lower");
        }

        // Unrecognised entries always go last, after the checkbox-driven ones, and survive a save
        // even though the editor cannot show them.
        transforms.AddRange(_unrecognisedTransforms);
        return transforms;
    }

    private void LoadTransforms(IList<string>? transforms)
    {
        TrimSpaces = false;
        FileNameOnly = false;
        ReplaceExtension = false;
        NewExtension = DefaultNewExtension;
        UpperCase = false;
        LowerCase = false;
        _unrecognisedTransforms.Clear();

        // Both cases are reset above, so an entry with no recognised name never leaves a stale
        // checkbox set from a previous load; a null list clears everything.
        foreach (var transform in transforms ?? new List<string>())
        {
            int colon = transform.IndexOf(':');
            // Only the name part is matched case-insensitively, so "Trim" and "FILENAME" both tick
            // their boxes; the original spelling is what round-trips if the name is not
            // recognised.
            string name = (colon >= 0 ? transform[..colon] : transform).Trim().ToLowerInvariant();
            string argument = colon >= 0 ? transform[(colon + 1)..].Trim() : string.Empty;

            switch (name)
            {
                case "trim":
                    TrimSpaces = true;
                    continue;
                case "filename":
                    FileNameOnly = true;
                    continue;
                // An "extension" entry with an empty argument, e.g. "extension:" or "extension",
                // falls through and is kept verbatim as unrecognised rather than ticking the box
                // with a blank extension.
                case "extension" when argument.Length > 0:
                    ReplaceExtension = true;
                    NewExtension = argument;
                    continue;
                case "upper":
                    UpperCase = true;
                    continue;
                case "lower":
                    LowerCase = true;
                    continue;
            }

            // Reached only when no case above matched; the entry is appended after the known ones
            // by BuildTransforms, so a loaded list may come back in a different order than it was
            // stored.
            _unrecognisedTransforms.Add(transform);
        }
    }

    private void OnContentChanged()
    {
        RefreshPreview();
        Changed?.Invoke();
    }

    private void RefreshPreview()
    {
        string text;
        bool isProblem;

        if (SampleRow is null)
        {
            text = Strings.Preview_NoSample;
            isProblem = false;
        }
        else
        {
            // Validation runs first so a half-filled editor shows the reason instead of attempting
            // Resolve on an incomplete binding.
            var error = Validate();
            if (error != null)
            {
                text = error;
                isProblem = true;
            }
            else
            {
                try
                {
                    var resolved = ToBinding()?.Resolve(SampleRow) ?? string.Empty;
                    text = resolved.Length == 0 ? Strings.Preview_Empty : resolved;
                    // An empty resolved value is shown as a problem, e.g. a column that is blank
                    // in the sample row.
                    isProblem = resolved.Length == 0;
                }
                catch (InvalidOperationException ex)
                {
                    text = ex.Message;
                    isProblem = true;
                }
            }
        }

        // Notifications are raised only when the value really changes, which keeps view bindings
        // from redrawing on each keystroke.
        if (text != PreviewText)
        {
            PreviewText = text;
            OnPropertyChanged(nameof(PreviewText));
        }

        if (isProblem != PreviewIsProblem)
        {
            PreviewIsProblem = isProblem;
            OnPropertyChanged(nameof(PreviewIsProblem));
        }
    }

    private void OnRulesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Handlers move with the rows so a removed rule's edits stop reaching this editor and a
        // newly added rule's edits reach it.
        foreach (var rule in e.OldItems?.OfType<BindingRuleEditorViewModel>()
                             ?? Array.Empty<BindingRuleEditorViewModel>())
        {
            rule.Changed -= OnContentChanged;
        }

        foreach (var rule in e.NewItems?.OfType<BindingRuleEditorViewModel>()
                             ?? Array.Empty<BindingRuleEditorViewModel>())
        {
            rule.Changed += OnContentChanged;
        }

        // Adding, removing or reordering a rule is itself a content change even when no row text
        // changed.
        OnContentChanged();
    }

    /// <summary>The card's one-line description of the whole binding, or null when disabled.</summary>
    public string? Summary
    {
        get
        {
            if (!IsEnabled)
            {
                return null;
            }

            var parts = new List<string>
            {
                Mode switch
                {
                    BindingSourceMode.Column => NotSetOr(SelectedColumn, Strings.Summary_ColumnFormat),
                    BindingSourceMode.Const => NotSetOr(ConstValue, Strings.Summary_ConstFormat),
                    BindingSourceMode.Expr => NotSetOr(ExprValue, Strings.Summary_ExprFormat),
                    _ => RulesSummary(),
                },
            };

            var adjustments = AdjustmentWords();
            if (adjustments.Count > 0)
            {
                parts.Add(string.Format(Strings.Summary_AdjustmentsFormat, string.Join(", ", adjustments)));
            }

            if (!string.IsNullOrWhiteSpace(DefaultValue))
            {
                parts.Add(string.Format(Strings.Summary_DefaultFormat, DefaultValue));
            }

            return string.Join("; ", parts);
        }
    }

    /// <summary>
    /// Summary is computed on demand and never notified by property changes, so the host must call
    /// this to refresh the card.
    /// </summary>
    public void RefreshSummary()
    {
        OnPropertyChanged(nameof(Summary));
    }

    private static string NotSetOr(string? value, string format)
    {
        return string.IsNullOrWhiteSpace(value)
            ? Strings.Summary_NotSet
            : string.Format(format, value);
    }

    private string RulesSummary()
    {
        if (Rules.Count == 0)
        {
            return Strings.Summary_NotSet;
        }

        var rules = string.Join("; ", Rules.Select(r =>
            string.Format(Strings.Summary_RuleFormat, r.When.Summary ?? Strings.Summary_NotSet, r.Then)));

        // With no otherwise text the fallback is left out of the summary rather than shown as "not
        // set".
        return string.IsNullOrWhiteSpace(Otherwise)
            ? rules
            : rules + "; " + string.Format(Strings.Summary_OtherwiseFormat, Otherwise);
    }

    private List<string> AdjustmentWords()
    {
        var words = new List<string>();
        if (TrimSpaces)
        {
            words.Add(Strings.Summary_AdjustTrim);
        }

        if (FileNameOnly)
        {
            words.Add(Strings.Summary_AdjustFileName);
        }

        if (ReplaceExtension)
        {
            words.Add(string.Format(Strings.Summary_AdjustExtensionFormat, NewExtension.Trim()));
        }

        if (UpperCase)
        {
            words.Add(Strings.Summary_AdjustUpper);
        }

        if (LowerCase)
        {
            words.Add(Strings.Summary_AdjustLower);
        }

        words.AddRange(_unrecognisedTransforms);
        return words;
    }
}
