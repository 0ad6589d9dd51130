/*
 * Wraps a PromptField for data binding, reading and writing straight through to the model and
 * raising a change notification only when a value differs. Null strings are stored as empty
 * strings. FieldTypeDisplay converts between the field-type enum and the display labels listed in
 * TypeValues.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.ViewModels;

public sealed class PromptFieldViewModel : ObservableObject
{
    private readonly PromptField _model;

    public PromptFieldViewModel(PromptField model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
    }

    public PromptField Model => _model;

    public string Name
    {
        get => _model.Name;
        // The comparison runs before null becomes empty, so assigning null to an already empty
        // name still raises a notification.
        set { if (_model.Name == value) return; _model.Name = value ?? string.Empty; OnPropertyChanged(); }
    }

    public string PromptText
    {
        get => _model.PromptText;
        set { if (_model.PromptText == value) return; _model.PromptText = value ?? string.Empty; OnPropertyChanged(); }
    }

    public string DefaultValue
    {
        get => _model.DefaultValue;
        set { if (_model.DefaultValue == value) return; _model.DefaultValue = value ?? string.Empty; OnPropertyChanged(); }
    }

    public bool IsRequired
    {
        get => _model.IsRequired;
        set { if (_model.IsRequired == value) return; _model.IsRequired = value; OnPropertyChanged(); }
    }

    public string FieldTypeDisplay
    {
        get => _model.FieldType switch
        {
            PromptFieldType.Number   => "Číslo",
            PromptFieldType.Date     => "Datum",
            PromptFieldType.Time     => "Čas",
            PromptFieldType.Currency => "Měna",
            _                        => "Text",
        };
        // Any label not matched below, including null, sets the type to Text.
        set
        {
            var t = value switch
            {
                "Číslo"  => PromptFieldType.Number,
                "Datum"  => PromptFieldType.Date,
                "Čas"    => PromptFieldType.Time,
                "Měna"   => PromptFieldType.Currency,
                _        => PromptFieldType.Text,
            };
            if (_model.FieldType == t) return;
            _model.FieldType = t;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These labels match the getter's outputs one to one, so a bound list always contains the
    /// current value.
    /// </summary>
    public static IReadOnlyList<string> TypeValues { get; } = ["Text", "Číslo", "Datum", "Čas", "Měna"];
}
