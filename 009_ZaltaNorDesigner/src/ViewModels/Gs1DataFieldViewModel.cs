/*
 * Edits one GS1 application identifier and value pair, re-running validation whenever either
 * changes and keeping the display string for the AI picker in step. Validation goes through
 * Gs1Parser, and its English messages are mapped to fixed localized texts. ToModel builds a fresh
 * data field from the current values.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.GS1;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Services;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>View model for a single GS1 data field (AI and value) with validation.</summary>
public sealed class Gs1DataFieldViewModel : ObservableObject
{
    private string _ai = string.Empty;
    private string _value = string.Empty;
    private string _validationError = string.Empty;

    public Gs1DataFieldViewModel(Gs1DataField field)
    {
        // Copies the field's values into the backing fields and validates once, so an invalid
        // loaded value shows its error immediately.
        ArgumentNullException.ThrowIfNull(field);
        _ai = field.AI;
        _value = field.Value;
        ValidateField();
    }

    public string AI
    {
        get => _ai;
        set
        {
            if (SetProperty(ref _ai, value))
            {
                // The picker text is derived from the AI, so it is raised along with AI.
                OnPropertyChanged(nameof(SelectedAiDisplay));
                ValidateField();
            }
        }
    }

    public string Value
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
            {
                ValidateField();
            }
        }
    }

    public string ValidationError
    {
        get => _validationError;
        private set => SetProperty(ref _validationError, value);
    }

    public bool HasValidationError => !string.IsNullOrEmpty(_validationError);

    public string SelectedAiDisplay
    {
        // Picks the first common option that starts with the code followed by a space or hyphen,
        // so code 01 matches an entry beginning "01 " but not one beginning "010". With no match,
        // the bare code is shown.
        get => BarcodeElementViewModel.CommonAiOptions.FirstOrDefault(s =>
            s.StartsWith(_ai + " ", StringComparison.Ordinal) ||
            s.StartsWith(_ai + "-", StringComparison.Ordinal)) ?? _ai;
        set
        {
            // Assigning through AI runs validation and the change notifications, and a selection
            // that yields the current code does nothing.
            var code = BarcodeElementViewModel.ExtractAiCode(value ?? string.Empty);
            if (code != _ai)
            {
                AI = code;
                OnPropertyChanged(nameof(SelectedAiDisplay));
            }
        }
    }

    public Gs1DataField ToModel() => new() { AI = AI, Value = Value };

    private void ValidateField()
    {
        // An incomplete pair is not reported as an error. HasValidationError is computed, so it
        // has to be raised by hand on every path.
        if (string.IsNullOrEmpty(_ai) || string.IsNullOrEmpty(_value))
        {
            ValidationError = string.Empty;
            OnPropertyChanged(nameof(HasValidationError));
            return;
        }

        var result = Gs1Parser.Validate(_ai, _value);
        ValidationError = result.IsValid ? string.Empty : LocalizeValidationMessage(result.ErrorMessage ?? string.Empty);
        OnPropertyChanged(nameof(HasValidationError));
    }

    private static string LocalizeValidationMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message;
        }

        // Checks run in order and the first substring match wins, so a message that mentions both
        // "too long" and "numeric" gets the length text. Messages that match nothing are returned
        // unchanged.
        if (message.Contains("Unknown Application Identifier", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Unknown AI", StringComparison.OrdinalIgnoreCase))
        {
            return "Neznámý AI kód.";
        }

        if (message.Contains("too short", StringComparison.OrdinalIgnoreCase))
        {
            return "Hodnota je příliš krátká.";
        }

        if (message.Contains("too long", StringComparison.OrdinalIgnoreCase))
        {
            return "Hodnota je příliš dlouhá.";
        }

        if (message.Contains("only digit", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("numeric", StringComparison.OrdinalIgnoreCase))
        {
            return "Hodnota musí obsahovat pouze číslice.";
        }

        if (message.Contains("check digit", StringComparison.OrdinalIgnoreCase))
        {
            return "Neplatná kontrolní číslice.";
        }

        return message;
    }
}
