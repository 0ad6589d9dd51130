namespace ZaltaNor.Automation.App.Wizard;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Triggers;

/// <summary>One filter condition being edited — a column, an operator and the constant it is tested against.</summary>
/// <remarks>
/// The storage format is the expression text; this wraps it rather than replacing it, so the column
/// list can come live from whatever database the operator just tested.
/// </remarks>
public sealed partial class ConditionEditorViewModel : ObservableObject
{
    /// <summary>The operators, in the order the operator combo offers them — the same order the expression reads.</summary>
    public IReadOnlyList<ConditionOperator> OperatorChoices { get; } = Enum.GetValues<ConditionOperator>();

    /// <summary>The column names the filter can be written against — the same list every other condition's menu binds.</summary>
    public ObservableCollection<string> AvailableColumns { get; }

    public ConditionEditorViewModel(ObservableCollection<string> availableColumns)
    {
        AvailableColumns = availableColumns;

        // Every other property change, including Column, Operator, Value and UnreadableText, fans
        // out to Changed once.
        PropertyChanged += (_, e) =>
        {
            // These only follow `Operator` and `UnreadableText`, whose own change has already been reported.
            if (e.PropertyName is nameof(NeedsValue) or nameof(UnreadableMessage))
            {
                return;
            }

            Changed?.Invoke();
        };
    }

    /// <summary>Fires whenever the editor's text could have changed — feeds the page's Save gate and error banner.</summary>
    public event Action? Changed;

    /// <summary>
    /// The expression text this editor stands for. While the column is empty this is the original text
    /// of an unreadable profile, or <c>null</c> when there is none — an empty condition is "not configured yet".
    /// </summary>
    public string? ToText()
    {
        if (string.IsNullOrWhiteSpace(Column))
        {
            return UnreadableText;
        }

        // Doubling each single quote keeps a value like O'Neil inside one literal: 'O''Neil'.
        string quoted = "'" + Value.Replace("'", "''") + "'";
        // Any operator not listed, IsNotEmpty included, falls to the last arm, so a new enum
        // member would read as "is not empty" until it gets its own arm.
        return Operator switch
        {
            ConditionOperator.Equals => Column + " == " + quoted,
            ConditionOperator.NotEquals => Column + " != " + quoted,
            ConditionOperator.Contains => Column + " contains " + quoted,
            ConditionOperator.StartsWith => Column + " starts " + quoted,
            ConditionOperator.EndsWith => Column + " ends " + quoted,
            ConditionOperator.IsEmpty => Column + " is empty",
            _ => Column + " is not empty",
        };
    }

    /// <summary>
    /// Rebuilds the editor from expression text. Text that does not parse leaves the editor on an empty
    /// column while <see cref="UnreadableText"/> still holds the original, which keeps its Save gate
    /// closed until the user picks a column; see <see cref="ToText"/>.
    /// </summary>
    public void LoadFrom(string? text)
    {
        // Reset first so a failed parse never leaves parts of the previous condition behind; each
        // assignment raises Changed.
        Column = null;
        Operator = ConditionOperator.Equals;
        Value = string.Empty;
        UnreadableText = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            Condition condition = Condition.Parse(text);
            Column = condition.Column;
            Operator = condition.Operator;
            Value = condition.Operand;
        }
        catch (FormatException)
        {
            // Set after the reset, so the editor shows an empty column with the original text kept
            // for ToText and the banner.
            UnreadableText = text;
        }
    }

    /// <summary>The Save gate — the reason the condition cannot be saved, or <c>null</c> when it can.</summary>
    public string? Validate(string slot)
    {
        if (string.IsNullOrWhiteSpace(Column))
        {
            // An unreadable profile with no column still falls through and is parsed below, so its
            // own parse error becomes the message.
            if (UnreadableText is null)
            {
                return string.Format(Resources.Strings.Condition_NeedColumnFormat, slot);
            }
        }
        // Reject whitespace and ! ' < = > in a column name up front, so Save can't store an expression
        // the reader would split differently.
        else if (Column.Any(static c => char.IsWhiteSpace(c) || c is '!' or '\'' or '<' or '=' or '>'))
        {
            return string.Format(Resources.Strings.Condition_ColumnUnsupportedFormat, slot, Column);
        }

        try
        {
            // ToText is not null here: either Column is set, or UnreadableText was checked above.
            // A round trip through the reader catches text the writer produces but the reader
            // refuses.
            Condition.Parse(ToText()!);
            return null;
        }
        catch (FormatException ex)
        {
            return slot + ": " + ex.Message;
        }
    }

    /// <summary>Whether the row satisfies the condition — <c>null</c> when it is not configured, so the caller can say so.</summary>
    public bool? Matches(TriggerRow? row)
    {
        // A missing row gives null, like an unconfigured condition, rather than a false match.
        string? text = row is null ? null : ToText();
        if (text is null)
        {
            return null;
        }

        try
        {
            return Condition.Parse(text).Matches(row);
        }
        catch (FormatException)
        {
            // Unparseable text reads as "not configured" rather than as a failed match.
            return null;
        }
    }

    /// <summary>A one-line reading of the condition.</summary>
    public string? Summary
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Column))
            {
                return UnreadableText;
            }

            // The same localized label the operator combo offers — "is empty" as a readout, not as `IsEmpty`.
            string operatorName = Resources.Strings.Get("Enum_ConditionOperator_" + Operator);
            return NeedsValue
                ? string.Format(Resources.Strings.Summary_ConditionFormat, Column, operatorName, Value)
                : string.Format(Resources.Strings.Summary_UnaryConditionFormat, Column, operatorName);
        }
    }

    /// <summary>The column the condition is tested against.</summary>
    [ObservableProperty]
    private string? _column;

    partial void OnColumnChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            // A picked column heals an unreadable profile.
            UnreadableText = null;
        }
    }

    /// <summary>The comparison the condition applies.</summary>
    [NotifyPropertyChangedFor(nameof(NeedsValue))]
    [ObservablePropertyAttribute]
    private ConditionOperator _operator;

    /// <summary>Whether the selected operator tests a literal — the empty-check operators stand alone.</summary>
    public bool NeedsValue => Operator is not ConditionOperator.IsEmpty and not ConditionOperator.IsNotEmpty;

    /// <summary>The constant the condition tests the column against.</summary>
    [ObservableProperty]
    private string _value = string.Empty;

    /// <summary>
    /// The original text of a profile that could not be read. Assigning a column clears it
    /// (<see cref="OnColumnChanged"/>).
    /// </summary>
    [NotifyPropertyChangedFor(nameof(UnreadableMessage))]
    [ObservablePropertyAttribute]
    private string? _unreadableText;

    /// <summary>The banner over the whole editor — the original text of a profile that could not be read — or <c>null</c> when it could.</summary>
    public string? UnreadableMessage => UnreadableText is null
        ? null
        : string.Format(Resources.Strings.Condition_UnreadableFormat, UnreadableText);
}
