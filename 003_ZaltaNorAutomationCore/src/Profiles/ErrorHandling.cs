namespace ZaltaNor.Automation.Core.Profiles;

/// <summary>
/// Spracovanie chýb pri tlači riadkov: opakovania a zastavenie dávky.
/// </summary>
public sealed class ErrorHandling
{
    /// <summary>Počet opakovaní; 0 = bez opakovania.</summary>
    public int Retries { get; set; } = 3;

    /// <summary>Medzera medzi opakovaniami v sekundách.</summary>
    public int RetryDelaySeconds { get; set; } = 15;

    /// <summary><c>true</c> = pri chybe riadka pokračovať v zostávajúcich riadkoch dávky.</summary>
    public bool ContinueBatchOnRowFailure { get; set; } = true;

    /// <summary>Po koľkých chybách za sebou sa spracovanie zastaví.</summary>
    public int StopAfterConsecutiveFailures { get; set; } = 5;

    /// <summary>
    /// Retries and StopAfterConsecutiveFailures may be 0, but RetryDelaySeconds must be at least 1
    /// even when Retries is 0.
    /// </summary>
    public void Validate()
    {
        if (Retries < 0)
        {
            throw new InvalidOperationException(Localization.CoreText.Get("Profile_RetriesNegative"));
        }

        if (RetryDelaySeconds < 1)
        {
            throw new InvalidOperationException(Localization.CoreText.Get("Profile_RetryDelayTooSmall"));
        }

        if (StopAfterConsecutiveFailures < 0)
        {
            throw new InvalidOperationException(Localization.CoreText.Get("Profile_StopAfterFailuresNegative"));
        }
    }
}
