/*
 * Mirrors a rich-text element's runs as an observable list of run view models and rebuilds the
 * model's run list whenever a run is added, removed, replaced or edited. The constructor
 * subscribes to each initial run and to the collection, and the collection handler keeps per-run
 * subscriptions in step with items entering and leaving the list. The preview text is re-announced
 * on every collection change, but on run edits only when Text changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// ViewModel for <see cref="RichTextElement"/>.
/// Exposes an observable collection of <see cref="RichTextRunViewModel"/> items for runtime editing.
/// Changes to the run list are synced back to the model immediately.
/// </summary>
public sealed partial class RichTextElementViewModel : ElementViewModelBase
{
    public override string TypeIcon => "\uE8D3";

    public RichTextElementViewModel(RichTextElement model) : base(model)
    {
        // Runs is filled before any handler is attached, so building it does not trigger a sync
        // back to the model.
        Runs = new ObservableCollection<RichTextRunViewModel>(
            model.Runs.Select(r => new RichTextRunViewModel(r)));

        foreach (var run in Runs)
            run.PropertyChanged += OnRunPropertyChanged;

        Runs.CollectionChanged += OnRunsCollectionChanged;
    }

    private RichTextElement RichModel => (RichTextElement)Model;

    // ─────────────────────────────────────────────
    //  Collection
    // ─────────────────────────────────────────────

    public ObservableCollection<RichTextRunViewModel> Runs { get; }

    /// <summary>Concatenation of all run texts.</summary>
    public string PreviewText => string.Concat(Runs.Select(r => r.Text));

    // ─────────────────────────────────────────────
    //  Commands
    // ─────────────────────────────────────────────

    [RelayCommand]
    public void AddRun()
    {
        // The new run starts from the default constructor; adding it fires CollectionChanged,
        // which subscribes to it and syncs the model.
        Runs.Add(new RichTextRunViewModel());
    }

    [RelayCommand]
    public void RemoveRun(RichTextRunViewModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Remove returns false for a run not in the list, and then no event is raised and no sync
        // happens.
        Runs.Remove(run);
    }

    /// <summary>
    /// Replaces a run at the given index with a new <see cref="RichTextRunViewModel"/>.
    /// </summary>
    public void ReplaceRun(int index, RichTextRunViewModel updatedRun)
    {
        ArgumentNullException.ThrowIfNull(updatedRun);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // The index must satisfy 0 <= index < Count; with 3 runs, index 3 throws.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Runs.Count);

        Runs[index].PropertyChanged -= OnRunPropertyChanged;
        Runs[index] = updatedRun;
    }

    // ─────────────────────────────────────────────
    //  Sync back to model
    // ─────────────────────────────────────────────

    private void OnRunPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change syncs the whole list so the model stays current, but only a Text
        // change alters the preview.
        SyncRunsToModel();
        if (e.PropertyName == nameof(RichTextRunViewModel.Text))
            OnPropertyChanged(nameof(PreviewText));
    }

    private void OnRunsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Attaching to incoming items and detaching from outgoing ones keeps only runs in the list
        // driving syncs.
        if (e.OldItems != null)
            foreach (RichTextRunViewModel vm in e.OldItems)
                vm.PropertyChanged -= OnRunPropertyChanged;

        if (e.NewItems != null)
            foreach (RichTextRunViewModel vm in e.NewItems)
                vm.PropertyChanged += OnRunPropertyChanged;

        SyncRunsToModel();
        OnPropertyChanged(nameof(PreviewText));
    }

    private void SyncRunsToModel()
    {
        // A fresh list is built from each run's ToModel in order, so the model's run order always
        // matches Runs.
        RichModel.Runs = Runs.Select(vm => vm.ToModel()).ToList();
    }
}
