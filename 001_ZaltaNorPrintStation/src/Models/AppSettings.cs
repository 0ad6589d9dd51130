using System.Text.Json.Serialization;
using ZaltaNor.Core.Models;

namespace ZaltaNor.PrintStation.Models;

/// <summary>The station's settings, stored by <see cref="Services.SettingsService"/>.</summary>
public sealed class AppSettings
{
    public string TemplateFolderPath { get; set; } = "";

    /// <summary>The station's data source, used by the print workflow and the scan station.</summary>
    public DataSourceDefinition DataSource { get; set; } = new();

    public ScanSettings Scan { get; set; } = new();

    /// <summary>Null: each template prints to the printer it was saved against.</summary>
    public string? Printer { get; set; }

    public string? LastUsedPrinter { get; set; }

    public bool LockPrinter { get; set; }

    /// <summary>Kept only inside the protected part of the file, never in plain JSON.</summary>
    [JsonIgnore]
    public SettingsLock? Lock { get; set; }

    /// <summary>The file could not be read or verified: settings stay closed and are never saved.</summary>
    [JsonIgnore]
    public bool IsLockUnverifiable { get; set; }
}
