using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>
/// Collection that can swap its whole contents while raising a single change notification.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is modifying the collection, matching the base
        // class's rule for Add and Remove.
        CheckReentrancy();
        // Writing to the inner Items list bypasses the per-item notifications of the base class.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);

        // One reset notification instead of one per item.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // Indexer change name as used by ObservableCollection, so index bindings refresh.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
