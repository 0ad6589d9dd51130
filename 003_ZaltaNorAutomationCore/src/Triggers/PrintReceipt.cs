using System;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>Record of one successful print-out.</summary>
/// <param name="PrinterName">Exact Windows printer name the document was printed to.</param>
/// <param name="Copies">Copies requested from the printer driver.</param>
/// <param name="TemplateFingerprint">Fingerprint of the printed template (the file's content hash, or <see cref="DelpilavFingerprint.Compute"/>).</param>
/// <param name="CompletedAtUtc">UTC instant the print completed.</param>
public sealed record PrintReceipt(
    string PrinterName,
    int Copies,
    string TemplateFingerprint,
    DateTimeOffset CompletedAtUtc);
