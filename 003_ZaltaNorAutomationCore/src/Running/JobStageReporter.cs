using ZaltaNor.Automation.Core.Ledger;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// Reports that printing one row has reached <paramref name="stage"/>, with a
/// short readable <paramref name="detail"/>.
/// </summary>
public delegate Task JobStageReporter(JobStage stage, string detail);
