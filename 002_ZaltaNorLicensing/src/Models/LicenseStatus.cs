using System;

namespace ZaltaNor.Licensing.Models;

public sealed record LicenseStatus(
    LicenseState State,
    LicenseToken? Token,
    string? Message,
    int DaysRemaining)
{
    public const int DefaultMaintenanceYears = 1;

    /// <summary>
    /// True pouze když je State.Valid.
    /// </summary>
    public bool IsValid => State == LicenseState.Valid;

    /// <summary>
    /// Konec období updatů. Bez hodnoty v tokenu IssuedAt + DefaultMaintenanceYears, bez tokenu null.
    /// </summary>
    public DateTime? MaintenanceExpiresAt
        => Token is null ? null : Token.MaintenanceExpiresAt ?? Token.IssuedAt.AddYears(DefaultMaintenanceYears);

    public bool IsMaintenanceActive
        => MaintenanceExpiresAt is DateTime expires && DateTime.UtcNow < expires;

    public int MaintenanceDaysRemaining
        => MaintenanceExpiresAt is DateTime expires
            ? Math.Max(0, (int)Math.Ceiling((expires - DateTime.UtcNow).TotalDays))
            : 0;

    public static LicenseStatus NotActivated(string? message = null)
        => new(LicenseState.NotActivated, null,
              message ?? "Aplikace není aktivována.", 0);
}
