namespace ZaltaNor.Automation.Core.Mapping;

using ZaltaNor.Automation.Core.Profiles;

/// <summary>
/// One concrete print order — trigger data resolved into what ZaltaNor.Engine
/// needs.
/// </summary>
public sealed record PrintJob(
    string TemplateReference,
    string? TemplateRoot,
    string PrinterName,
    int Copies,
    int? CounterFrom,
    int? CounterTo,
    IReadOnlyDictionary<string, string> Data,
    bool ArchivePdf = false,
    PrintConfirmation Confirmation = PrintConfirmation.Handover,
    int? WaitSeconds = null,
    JobOrigin? Origin = null);
