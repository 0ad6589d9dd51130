namespace ZaltaNor.PrintStation.Services;

/// <summary>What looking up a scanned code came to.</summary>
public enum ScanLookupStatus
{
    Found,
    NotFound,
    Ambiguous,
    ColumnMissing,
}
