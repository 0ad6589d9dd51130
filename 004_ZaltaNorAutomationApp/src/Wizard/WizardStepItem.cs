using CommunityToolkit.Mvvm.ComponentModel;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>Eine Zeile der Schrittliste im Einrichtungsassistenten.</summary>
public sealed partial class WizardStepItem : ObservableObject
{
    /// <summary>
    /// Generated as IsCurrent with change notification, so the step list updates as the wizard
    /// moves.
    /// </summary>
    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private bool _isReachable;

    /// <summary>
    /// Index and Title are fixed once created; only the two state flags change.
    /// </summary>
    public required int Index { get; init; }

    public required string Title { get; init; }
}
