using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Models;
using ZaltaNor.PrintStation.Resources;

namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>
/// Runtime state for a single prompt field whose value is entered before printing.
/// </summary>
public partial class PromptFieldEntry : ObservableObject
{
    /// <summary>
    /// Plain auto-properties that raise no change notifications, so they are meant to be set once
    /// when the entry is built.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Any type other than Number or Date, including ones added later, falls back to the text
    /// label.
    /// </summary>
    public PromptFieldType FieldType { get; set; }
    public string DefaultValue { get; set; } = "";
    public bool IsRequired { get; set; }

    /// <summary>
    /// Starts empty rather than at DefaultValue; nothing here copies the default in.
    /// </summary>
    [ObservableProperty] private string _value = "";

    /// <summary>Localised label for the prompt type, displayed next to the field name.</summary>
    public string TypeLabel => FieldType switch
    {
        PromptFieldType.Number => Strings.Get("Prompt_Number"),
        PromptFieldType.Date   => Strings.Get("Prompt_Date"),
        _                       => Strings.Get("Prompt_Text"),
    };
}
