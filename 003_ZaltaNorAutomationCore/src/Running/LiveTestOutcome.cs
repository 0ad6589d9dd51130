namespace ZaltaNor.Automation.Core.Running;

/// <summary>How a live test run of a profile ended.</summary>
public enum LiveTestOutcome
{
    /// <summary>The run finished its work.</summary>
    Completed,

    /// <summary>The source had nothing to print.</summary>
    NoWork,

    /// <summary>The run was stopped before it finished.</summary>
    Cancelled,
}
