namespace ZaltaNor.Printing.Windows;

/// <summary>
/// Splits a print queue name into its server and share parts.
/// </summary>
public static class PrinterPath {
    /// <summary>
    /// Splits <paramref name="printerName"/> into its server and share components.
    /// </summary>
    /// <returns>
    /// The server (e.g. <c>\\PRINTSRV</c>) and the bare share name. For a non-UNC name the server
    /// is <see langword="null"/> and the name is returned unchanged as the share.
    /// </returns>
    public static (string? Server, string ShareName) Split(string printerName) {
        ArgumentNullException.ThrowIfNull(printerName);

        if (!printerName.StartsWith("\\\\", StringComparison.Ordinal))
            return (null, printerName);

        // The separator after the server name is the first backslash past the leading pair.
        var separator = printerName.IndexOf('\\', 2);

        // A separator at index 2 means an empty server ("\\\x"); one at the end means an empty
        // share. Both fall back to the whole name.
        if (separator <= 2 || separator == printerName.Length - 1)
            return (null, printerName);

        // For "\\PRINTSRV\Labels" this gives ("\\PRINTSRV", "Labels"); any further backslashes
        // stay in the share.
        return (printerName[..separator], printerName[(separator + 1)..]);
    }
}
