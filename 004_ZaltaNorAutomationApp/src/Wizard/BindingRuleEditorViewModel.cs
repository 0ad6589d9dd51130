using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>One (When, Then) pair of a rules binding: the value <see cref="Then"/> applies when the row meets <see cref="When"/>.</summary>
public sealed partial class BindingRuleEditorViewModel : ObservableObject
{
    public BindingRuleEditorViewModel(ObservableCollection<string> availableColumns)
    {
        When = new ConditionEditorViewModel(availableColumns);
        When.Changed += () => Changed?.Invoke();
        PropertyChanged += (_, _) => Changed?.Invoke();
    }

    /// <summary>Fires whenever the condition or the value changes.</summary>
    public event Action? Changed;

    public ConditionEditorViewModel When { get; }

    [ObservableProperty]
    private string _then = string.Empty;
}
