namespace ZaltaNor.Core.Models;

/// <summary>QR Code error-correction level (ISO/IEC 18004).</summary>
public enum QrErrorCorrection
{
    /// <summary>Low — ~7% damage recoverable.</summary>
    L,
    /// <summary>Medium — ~15%.</summary>
    M,
    /// <summary>Quartile — ~25%.</summary>
    Q,
    /// <summary>High — ~30% damage recoverable.</summary>
    H
}
