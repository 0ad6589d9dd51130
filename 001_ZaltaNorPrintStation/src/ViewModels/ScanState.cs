namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>Where the scan station stands in its flow.</summary>
public enum ScanState
{
    Ready,
    Found,
    Printing,
    Printed,
    Error,
}

/// <summary>Which box the scan view puts the keyboard focus in.</summary>
public enum ScanFocus
{
    ScanBox,
    ScanBoxSelectAll,
    Copies,
}
