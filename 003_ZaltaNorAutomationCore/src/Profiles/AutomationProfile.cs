using ZaltaNor.Automation.Core.Mapping;

namespace ZaltaNor.Automation.Core.Profiles;

/// <summary>
/// Perzistovaný tvar automatizačného profilu: trigger, mapovanie na tlačové príkazy a spracovanie chýb.
/// </summary>
public sealed class AutomationProfile
{
    /// <summary>Najkratší povolený čas čakania na potvrdenie tlače.</summary>
    public const int MinimumPrintWaitSeconds = 5;

    /// <summary>Najdlhší povolený čas čakania na potvrdenie tlače.</summary>
    public const int MaximumPrintWaitSeconds = 3600;

    /// <summary>
    /// Defaults to 1 for profiles built in code.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// A new profile gets a random 32-character hex Id with no dashes; Validate still rejects one
    /// set to blank.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public TriggerSettings Trigger { get; set; } = new();

    public JobMapping Mapping { get; set; } = new();

    public ErrorHandling OnError { get; set; } = new();

    /// <summary>Či sa archivuje PDF.</summary>
    public bool ArchivePdf { get; set; }

    /// <summary>Režim potvrdenia tlače.</summary>
    public PrintConfirmation PrintConfirmation { get; set; } = PrintConfirmation.Handover;

    /// <summary>Koľko sekúnd čakať na potvrdenie tlače; overuje sa len pri zapnutom <see cref="PrintConfirmation"/>.</summary>
    public int PrintWaitSeconds { get; set; } = 600;

    /// <summary>Kultúra, podľa ktorej sa interpretujú dáta zdroja. Prázdna = <see cref="System.Globalization.CultureInfo.InvariantCulture"/>.</summary>
    public string? DataCulture { get; set; } = "cs-CZ";

    /// <summary>Vyžaduje komentár pri opätovnej tlači.</summary>
    public bool RequireReprintComment { get; set; } = true;

    /// <summary>
    /// Checks run in this order and the first failure throws, so an error shows one problem at a
    /// time: name, id, trigger, mapping, error handling, print wait, culture.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new InvalidOperationException(Localization.CoreText.Get("Profile_NameRequired"));
        }

        if (string.IsNullOrWhiteSpace(Id))
        {
            throw new InvalidOperationException(Localization.CoreText.Get("Profile_IdRequired"));
        }

        Trigger.Validate();
        Mapping.Validate();
        OnError.Validate();

        // The wait range, 5 to 3600 seconds, is enforced only when confirmation is on; with
        // Handover any value, even negative, passes.
        if (PrintConfirmation != PrintConfirmation.Handover)
        {
            if (PrintWaitSeconds < MinimumPrintWaitSeconds || PrintWaitSeconds > MaximumPrintWaitSeconds)
            {
                throw new InvalidOperationException(Localization.CoreText.Format(
                    "Profile_PrintWaitOutOfRange", MinimumPrintWaitSeconds, MaximumPrintWaitSeconds));
            }
        }

        // Resolves the culture name here so an unknown one fails at validation instead of later,
        // when TriggerFactory builds a database source. Blank skips the check and means invariant
        // culture.
        if (!string.IsNullOrWhiteSpace(DataCulture))
        {
            try
            {
                _ = System.Globalization.CultureInfo.GetCultureInfo(DataCulture);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                throw new InvalidOperationException(Localization.CoreText.Format("Profile_DataCultureUnknown", DataCulture));
            }
        }
    }
}
