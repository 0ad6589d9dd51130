/*
 * Names eight product features as a plain enum, numbered from zero.
 */
namespace ZaltaNor.Licensing.Models;

public enum Feature
{
    Designer,
    PrintStation,
    PdfExport,
    ZplExport,
    Gs1,
    DatabaseSource,
    ExcelImport,
    AdvancedBarcodes,
}
