using ZaltaNor.Core;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Thrown when incoming job data cannot be turned into a print job; carries only a message.
/// </summary>
public sealed class InvalidPrintJobDataException : Exception
{
    public InvalidPrintJobDataException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Kinds of problem found while rendering a label, including a column left unused.
/// </summary>
public enum RenderIssueKind
{
    TemplateMissing,
    MissingField,
    EmptyRequiredField,
    BarcodeInvalid,
    RenderFailed,
    UnusedColumn,
}
