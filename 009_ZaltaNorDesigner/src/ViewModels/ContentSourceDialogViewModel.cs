/*
 * Backs the content-chain editor with a list of segment view models, the column, prompt-field and
 * object names they pick from, and a live preview string. Each Add command builds a ContentSegment
 * model, wraps it with this dialog as owner and selects it. Delete and move commands edit Segments
 * in place. Any change to Segments triggers RefreshPreview. That method snapshots every segment
 * into a ContentSource, evaluates it against name placeholders and re-checks which commands are
 * enabled. BuildModel hands the same kind of snapshot to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// Zweispaltiger Editor für eine Feldkette: links die Segment-Editoren, rechts
/// die Live-Vorschau. Eingebettet im Steuerungselement-Inspektor-Tab „Inhalt".
/// </summary>
public sealed partial class ContentSourceDialogViewModel : ObservableObject
{
    public ObservableCollection<ContentSegmentViewModel> Segments { get; } = new();
    public ObservableCollection<string> AvailableColumns { get; }
    public ObservableCollection<string> AvailablePromptFields { get; }
    /// <summary>
    /// These are the document's prompt fields, looked up by name. When the caller passes a list, it
    /// is shared by reference; otherwise an empty private list is used. Renames done here therefore
    /// change the caller's objects.
    /// </summary>
    public IList<PromptFieldViewModel> PromptFieldVMs { get; }

    /// <summary>
    /// Changing the selection also raises notifications for HasSelection, every SelectedIs flag and
    /// SelectedPromptFieldVM, so the kind-specific editors switch together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(SelectedIsCounter), nameof(SelectedIsStatic), nameof(SelectedIsDataField), nameof(SelectedIsPromptField), nameof(SelectedIsSystemVariable), nameof(SelectedIsObjectValue), nameof(SelectedPromptFieldVM))]
    private ContentSegmentViewModel? _selectedSegment;

    [ObservableProperty] private string _livePreview = string.Empty;

    /// <summary>Callback, der ein neues Prompt-Feld anlegen lässt; gibt null bei Abbruch.</summary>
    public Func<PromptFieldViewModel?>? CreatePromptFieldFactory { get; set; }
    public IReadOnlyList<string> PromptFieldTypeValues => PromptFieldViewModel.TypeValues;

    /// <summary>Vorlagen des Datumsformat-Feldes, siehe <see cref="ContentSegmentViewModel.DateFormatPresets"/>.</summary>
    public IReadOnlyList<string> DateFormatPresets => ContentSegmentViewModel.DateFormatPresets;

    public event EventHandler? OpenDataSourceRequested;
    /// <summary>Verfügbare Objekte für Objektvariable/Parameter-Segmente: Renveza-Objekte + Schablonenparameter des aktuellen Dokuments.</summary>
    public ObservableCollection<string> AvailableObjects { get; }

    public bool HasSelection => SelectedSegment is not null;
    public bool SelectedIsCounter => SelectedSegment?.Kind == ContentSegmentKind.Counter;
    public bool SelectedIsStatic => SelectedSegment?.Kind == ContentSegmentKind.Static;
    public bool SelectedIsDataField => SelectedSegment?.Kind == ContentSegmentKind.DataField;
    public bool SelectedIsPromptField => SelectedSegment?.Kind == ContentSegmentKind.PromptField;
    public bool SelectedIsSystemVariable => SelectedSegment?.Kind == ContentSegmentKind.SystemVariable;
    public bool SelectedIsObjectValue => SelectedSegment?.Kind == ContentSegmentKind.ObjectValue;

    /// <summary>Aktuelles Dokument-Prompt-Feld des gewählten Segments für den Listen-Editor. Bei Dubletten (mehrere Felder mit demselben Namen) gewinnt das erste.</summary>
    public PromptFieldViewModel? SelectedPromptFieldVM
    {
        // Uses an ordinal, case-sensitive match on the segment's FieldName. It yields null when
        // nothing is selected, the name is blank or no field matches.
        get
        {
            var name = SelectedSegment?.FieldName;
            return string.IsNullOrWhiteSpace(name)
                ? null
                : PromptFieldVMs.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));
        }
    }

    public ContentSourceDialogViewModel(ContentSource? existing, IEnumerable<string> availableColumns, IEnumerable<string> availablePromptFields, IEnumerable<string>? availableObjects = null, IList<PromptFieldViewModel>? promptFieldVMs = null)
    {
        // Null arguments fall back to empty lists, so these collections always exist.
        AvailableColumns = new ObservableCollection<string>(availableColumns ?? Array.Empty<string>());
        AvailablePromptFields = new ObservableCollection<string>(availablePromptFields ?? Array.Empty<string>());
        AvailableObjects = new ObservableCollection<string>(availableObjects ?? Array.Empty<string>());
        PromptFieldVMs = promptFieldVMs ?? new List<PromptFieldViewModel>();
        if (existing is not null)
        {
            foreach (var s in existing.Segments)
                Segments.Add(new ContentSegmentViewModel(s, this));
        }
        // This handler is subscribed only after the existing segments are added, so loading does
        // not refresh the preview once per segment. The single RefreshPreview call at the end
        // covers loading. Later adds, removes and moves each refresh the preview.
        Segments.CollectionChanged += (_, _) => RefreshPreview();
        if (Segments.Count > 0)
            SelectedSegment = Segments[0];
        RefreshPreview();
    }

    /// <summary>
    /// This only covers selection changes. A move keeps the same selection, so after a move the
    /// same notifications come from RefreshPreview via CollectionChanged.
    /// </summary>
    partial void OnSelectedSegmentChanged(ContentSegmentViewModel? value)
    {
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand] private void AddStatic() => AddSegment(new ContentSegment { Kind = ContentSegmentKind.Static, Label = Strings.Get("DsChain_Static") });

    [RelayCommand]
    private void AddDataField()
    {
        // Event handlers run synchronously. If one fills AvailableColumns, for instance through
        // SetAvailableColumns, the second check sees the new columns and the segment is added;
        // otherwise nothing is added.
        if (AvailableColumns.Count == 0)
        {
            // Keine Spalten vorhanden → Datenquelle öffnen lassen; bleibt die Liste danach leer, abbrechen.
            OpenDataSourceRequested?.Invoke(this, EventArgs.Empty);
            if (AvailableColumns.Count == 0)
                return;
        }
        // A new data field segment points at the first column and is labelled with its name.
        var col = AvailableColumns.FirstOrDefault() ?? string.Empty;
        AddSegment(new ContentSegment { Kind = ContentSegmentKind.DataField, FieldName = col, Label = string.IsNullOrEmpty(col) ? Strings.Get("DsChain_DataField") : col });
    }

    [RelayCommand]
    private void AddObjectValue()
    {
        // With no objects available, the segment gets an empty FieldName and the generic localized
        // label.
        var obj = AvailableObjects.FirstOrDefault() ?? string.Empty;
        AddSegment(new ContentSegment { Kind = ContentSegmentKind.ObjectValue, FieldName = obj, Label = string.IsNullOrEmpty(obj) ? Strings.Get("DsChain_ObjectValue") : obj });
    }

    /// <summary>Ersetzt die verfügbare Spaltenliste im Nachhinein, z.B. nachdem die Datenquelle neu geladen wurde (der Dialog kann geöffnet sein, bevor strukturierte Daten verfügbar sind).</summary>
    public void SetAvailableColumns(IEnumerable<string> columns)
    {
        // Existing segments keep their FieldName even if it is missing from the new list. The
        // refresh re-evaluates the preview with placeholders built from the new columns.
        AvailableColumns.Clear();
        foreach (var name in columns)
            AvailableColumns.Add(name);
        RefreshPreview();
    }


    [RelayCommand] private void AddCounter() => AddSegment(new ContentSegment { Kind = ContentSegmentKind.Counter, Counter = new CounterSerialization(), Label = Strings.Get("DsChain_Counter") });

    [RelayCommand] private void AddDateTime() => AddSegment(new ContentSegment { Kind = ContentSegmentKind.SystemVariable, FieldName = "_DateTime", DateTime = new DateTimeOverride(), Label = Strings.Get("DsChain_DateTime") });

    [RelayCommand]
    private void AddPromptField()
    {
        // Neues Prompt-Feld über die Factory anlegen lassen; sonst auf das erste vorhandene Feld zurückfallen.
        var name = string.Empty;
        // The factory returns null on cancel, and a blank name is treated the same way. A new name
        // is added to AvailablePromptFields so it also gets a preview placeholder.
        if (CreatePromptFieldFactory is not null)
        {
            var newField = CreatePromptFieldFactory();
            if (newField is not null && !string.IsNullOrWhiteSpace(newField.Name))
            {
                name = newField.Name;
                if (!AvailablePromptFields.Contains(name))
                    AvailablePromptFields.Add(name);
            }
        }
        // Falls back to the first existing prompt field. If there are none, the name stays empty
        // and the segment gets the generic label.
        if (string.IsNullOrEmpty(name))
            name = AvailablePromptFields.FirstOrDefault() ?? string.Empty;

        AddSegment(new ContentSegment { Kind = ContentSegmentKind.PromptField, FieldName = name, Label = string.IsNullOrEmpty(name) ? Strings.Get("DsChain_PromptField") : name });
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void DeleteSelected()
    {
        if (SelectedSegment is null) return;
        // Keeps the selection at the same position. Deleting index 2 of [A, B, C] leaves two items
        // and selects Segments[Min(2, 1)] = B; deleting A at index 0 also selects B.
        var idx = Segments.IndexOf(SelectedSegment);
        Segments.Remove(SelectedSegment);
        SelectedSegment = Segments.Count == 0 ? null : Segments[Math.Min(idx, Segments.Count - 1)];
    }

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveUp()
    {
        if (SelectedSegment is null) return;
        var idx = Segments.IndexOf(SelectedSegment);
        // This repeats the CanMoveUp check, so a direct call on the first segment does nothing.
        if (idx <= 0) return;
        Segments.Move(idx, idx - 1);
    }

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveDown()
    {
        if (SelectedSegment is null) return;
        var idx = Segments.IndexOf(SelectedSegment);
        // idx is -1 when the selected segment is not in the list. The check also stops at the last
        // item.
        if (idx < 0 || idx >= Segments.Count - 1) return;
        Segments.Move(idx, idx + 1);
    }

    private bool CanMoveUp() => SelectedSegment is not null && Segments.IndexOf(SelectedSegment) > 0;
    private bool CanMoveDown() => SelectedSegment is not null && Segments.IndexOf(SelectedSegment) < Segments.Count - 1;

    private void AddSegment(ContentSegment model)
    {
        // Adding raises CollectionChanged, and with it the preview refresh, before the new segment
        // becomes selected.
        var vm = new ContentSegmentViewModel(model, this);
        Segments.Add(vm);
        SelectedSegment = vm;
    }

    internal void NotifyPromptFieldRefresh()
    {
        // Lets callers make the prompt-field editor re-read SelectedPromptFieldVM while the
        // selection itself stays the same.
        OnPropertyChanged(nameof(SelectedPromptFieldVM));
    }

    /// <summary>
    /// Hält die verfügbare Prompt-Feldliste beim Umbenennen mit dem Dokument im Gleichschritt, ohne die Reihenfolge der Liste zu ändern.
    /// </summary>
    internal void HandlePromptFieldRename(string oldName, string newName)
    {
        // Blank new names are ignored entirely.
        if (string.IsNullOrWhiteSpace(newName))
            return;

        // Ein Feld trägt den neuen Namen bereits: ihn nur in die Liste aufnehmen.
        if (PromptFieldVMs.Any(p => string.Equals(p.Name, newName, StringComparison.Ordinal)))
        {
            // Nothing is renamed in this case, so this method never gives a second field a name
            // that is already taken.
            if (!AvailablePromptFields.Contains(newName))
                AvailablePromptFields.Add(newName);
            return;
        }

        // Feld mit dem alten Namen umbenennen und den Listeneintrag an seiner Position ersetzen statt entfernen + ans Ende zu hängen.
        if (string.IsNullOrWhiteSpace(oldName))
            return;
        var prompt = PromptFieldVMs.FirstOrDefault(p => string.Equals(p.Name, oldName, StringComparison.Ordinal));
        if (prompt is null)
            return;
        prompt.Name = newName;
        // Example: renaming B to X in the list [A, B, C] gives [A, X, C]. If oldName was not
        // listed, X is appended instead.
        var index = AvailablePromptFields.IndexOf(oldName);
        if (index >= 0)
            AvailablePromptFields[index] = newName;
        else if (!AvailablePromptFields.Contains(newName))
            AvailablePromptFields.Add(newName);
    }

    internal void RefreshPreview()
    {
        // Evaluation uses a fresh snapshot of every segment, so the preview reflects the current
        // edits.
        var model = BuildModel();
        LivePreview = ContentSourceEvaluator.Evaluate(model, BuildDesignPlaceholders());
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Macht Daten- und Prompt-Felder in der Designvorschau sichtbar, obwohl während des Entwurfs keine echten Datenzeilen vorliegen — jedes verfügbare Feld wird als „&lt;Name&gt;" eingesetzt.
    /// </summary>
    private IReadOnlyDictionary<string, string> BuildDesignPlaceholders()
    {
        // Keys compare case-insensitively, and prompt names are written after columns. So a column
        // "Name" and a prompt "name" share one entry, with key "Name" and value "<name>".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in AvailableColumns)
            result[column] = $"<{column}>";
        foreach (var prompt in AvailablePromptFields)
            result[prompt] = $"<{prompt}>";
        return result;
    }

    public ContentSource BuildModel()
    {
        var model = new ContentSource();
        // Snapshots are taken in list order, so the built model keeps the segment order shown in
        // the editor.
        foreach (var vm in Segments)
            model.Segments.Add(vm.Snapshot());
        return model;
    }
}
