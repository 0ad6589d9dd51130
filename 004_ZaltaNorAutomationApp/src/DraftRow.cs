/*
 * Shows a draft profile in the table, using the default unnamed label when the profile name is
 * null, empty or whitespace.
 */
using ZaltaNor.Automation.App.Resources;
using ZaltaNor.Automation.Core.Profiles;

namespace ZaltaNor.Automation.App;

/// <summary>Un brouillon du tableau : un profil, affiché sous un libellé par défaut s'il n'a pas de nom.</summary>
public sealed class DraftRow
{
    public required AutomationProfile Profile { get; init; }

    public string Name
        => string.IsNullOrWhiteSpace(Profile.Name) ? Strings.Draft_Unnamed : Profile.Name;
}
