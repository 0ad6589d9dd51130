using ZaltaNor.Core.Models;

namespace ZaltaNor.PrintStation.Models;

/// <summary>How the scan station finds the record, its template, copies and printer.</summary>
public sealed class ScanSettings
{
    public bool Enabled { get; set; }
    public bool OpenOnStart { get; set; }
    public bool PrintImmediately { get; set; }

    /// <summary>Older files kept the data source here; it moves to <see cref="AppSettings.DataSource"/> on load.</summary>
    public DataSourceDefinition? DataSource { get; set; }

    public string? CodeColumn { get; set; }

    public ScanTemplateMode TemplateMode { get; set; }
    public string? TemplateFile { get; set; }
    public string? TemplateColumn { get; set; }

    public ScanCopiesMode CopiesMode { get; set; }
    public string? CopiesColumn { get; set; }
    public int DefaultCopies { get; set; } = 1;
    public int MaxCopies { get; set; } = 100;

    public ScanPrinterMode PrinterMode { get; set; }
    public string? PrinterColumn { get; set; }
}

public enum ScanTemplateMode { Fixed, FromColumn }

public enum ScanCopiesMode { Manual, FromColumn }

public enum ScanPrinterMode { Station, FromColumn }
