using ZaltaNor.Automation.Core.Mapping;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// How one single-row test-print ended, mirroring the mapping pipeline's
/// own three-way outcome — a genuine engine <c>Skipped</c>, deliberately
/// distinct from "printed successfully".
/// </summary>
public enum ProfileTestRunOutcome
{
    /// <summary>Mapping produced a row and the engine printed it.</summary>
    Mapped,

    /// <summary>Mapping produced <see cref="MappingOutcome.Skipped"/> — nothing to send was produced; a normal outcome, not an error.</summary>
    Skipped,

    /// <summary>Mapping or printing failed.</summary>
    Failed,
}
