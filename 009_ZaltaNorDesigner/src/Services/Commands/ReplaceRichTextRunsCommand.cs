using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Services.Commands;

/// <summary>
/// Bulk-replace the <see cref="RichTextElementViewModel.Runs"/> collection. We just record
/// the old and new spans as snapshots and rebuild the collection on each Execute / Undo.
/// </summary>
public sealed class ReplaceRichTextRunsCommand : IUndoableCommand
{
    private readonly RichTextElementViewModel _target;
    private readonly List<RichTextRun> _oldRuns;
    private readonly List<RichTextRun> _newRuns;
    private readonly string _targetName;

    public ReplaceRichTextRunsCommand(
        RichTextElementViewModel target,
        IEnumerable<RichTextRun> oldRuns,
        IEnumerable<RichTextRun> newRuns)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(oldRuns);
        ArgumentNullException.ThrowIfNull(newRuns);
        _target = target;
        // The runs are copied at construction, so later changes to the caller's sequences do not
        // alter what Execute or Undo restore.
        _oldRuns = [.. oldRuns];
        _newRuns = [.. newRuns];
        // Falls back to a fixed label so the undo description never shows an empty name.
        _targetName = string.IsNullOrEmpty(target.Name) ? "RichTextElement" : target.Name;
    }

    public string Description => Strings.Format("Undo_EditRichText", _targetName);

    public void Execute() => Apply(_newRuns);
    public void Undo()    => Apply(_oldRuns);

    /// <summary>
    /// Rebuilds the collection from scratch with fresh view models; existing run view models are
    /// discarded on every Execute and Undo.
    /// </summary>
    private void Apply(List<RichTextRun> runs)
    {
        _target.Runs.Clear();
        foreach (var r in runs) _target.Runs.Add(new RichTextRunViewModel(r));
    }
}
