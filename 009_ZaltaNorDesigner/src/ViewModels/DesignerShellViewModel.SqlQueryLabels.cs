/*
 * Pairs a label kind's stored key with its readable caption.
 */
namespace ZaltaNor.Designer.ViewModels;

public sealed record NewLabelOption(string Key, string DisplayName)
{
    /// <summary>
    /// Replaces the record's generated member listing so lists that render items through ToString
    /// show only the caption.
    /// </summary>
    public override string ToString() => DisplayName;
}
