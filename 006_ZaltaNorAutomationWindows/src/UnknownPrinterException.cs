using ZaltaNor.Core;
using ZaltaNor.Printing.Windows;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Thrown when a job names a printer that cannot be resolved.
/// </summary>
public sealed class UnknownPrinterException : Exception
{
    public UnknownPrinterException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as the inner exception when a printer lookup fails.
    /// </summary>
    public UnknownPrinterException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
