using ZaltaNor.Automation.Core;
using System.Printing;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Lists and cancels the queued jobs of one printer, identified by name.
/// </summary>
public interface ISpoolMonitor
{
    IReadOnlyList<SpoolJob> GetJobs(string printerName);
    void Cancel(string printerName, int jobId);
}
