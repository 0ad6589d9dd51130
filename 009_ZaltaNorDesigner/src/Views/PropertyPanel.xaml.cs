/*
 * Handles the property panel's interactions: Enter commits single-line text boxes, and click
 * handlers open the rich-text, colour and data-source dialogs and write their results back to the
 * MainViewModel's selected element. Each handler takes the MainViewModel from DataContext, or a
 * row's view model from the sender's DataContext, and returns quietly when the type does not
 * match. Prompt fields are kept in two lists at once: the document model's PromptFields and the
 * view-model collection. Two visual-tree helpers let the placeholder button find its sibling
 * column picker.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Views;

public partial class PropertyPanel
{
    public PropertyPanel()
    {
        InitializeComponent();
        // The handler is attached to the tunnelling PreviewKeyDown event, so the panel sees Enter
        // before the focused TextBox handles it.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Enter pro ukončení editace bez odřádkování. Při editaci textu (TextBox s
    /// AcceptsReturn="False") se binding uloží, focus se přesune dál a Enter se
    /// polkne.
    ///
    /// Víceřádková pole (AcceptsReturn="True") Enter zpracují sama.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // The sender here is the panel itself, so the editor is taken from keyboard focus instead,
        // and controls other than TextBox keep their normal Enter behaviour.
        if (Keyboard.FocusedElement is not TextBox tb) return;
        if (tb.AcceptsReturn) return;

        // 1) Force-update binding ze vlastnosti TextBoxu (TextProperty) do source.
        var textBinding = tb.GetBindingExpression(TextBox.TextProperty);
        textBinding?.UpdateSource();

        // 2) Přesuň keyboard focus na další tabbable element.
        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

        // 3) Pohlcení klávesy.
        e.Handled = true;
    }

    private void EditRichText_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: RichTextElementViewModel rtvm }) return;
        // The dialog gets the runs converted with ToModel. On OK the Runs collection is rebuilt
        // from ResultRuns, so a cancelled dialog leaves the runs untouched.
        var dialog = new RichTextEditorDialog(rtvm.Runs.Select(v => v.ToModel()))
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true) return;
        rtvm.Runs.Clear();
        foreach (var run in dialog.ResultRuns)
            rtvm.Runs.Add(new RichTextRunViewModel(run));
    }

    private void ColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not FrameworkElement fe) return;
        // The swatch's Tag names the colour property. If the selected element is not of the
        // matching type, the lookup yields null and the picker starts at #000000.
        var current = (fe.Tag as string) switch
        {
            "TextColor" => (vm.SelectedElement as TextElementViewModel)?.Color,
            "StrokeColor" => (vm.SelectedElement as ShapeElementViewModel)?.StrokeColor,
            "FillColor" => (vm.SelectedElement as ShapeElementViewModel)?.FillColor,
            _ => null
        };
        var dlg = new SimpleColorPickerWindow(current ?? "#000000")
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true) return;
        var hex = dlg.SelectedHex;
        // The element type is checked again before writing, so an unknown Tag or a mismatched
        // element leaves everything unchanged.
        switch (fe.Tag as string)
        {
            case "TextColor":
                if (vm.SelectedElement is TextElementViewModel tvm) tvm.Color = hex;
                break;
            case "StrokeColor":
                if (vm.SelectedElement is ShapeElementViewModel svm1) svm1.StrokeColor = hex;
                break;
            case "FillColor":
                if (vm.SelectedElement is ShapeElementViewModel svm2) svm2.FillColor = hex;
                break;
        }
        // The event is marked handled only after a colour was applied; a cancelled dialog returns
        // early and leaves it unhandled.
        e.Handled = true;
    }

    private void RunColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        // The run comes from the swatch's own DataContext rather than the panel's, because each
        // swatch belongs to a single run.
        if (sender is not FrameworkElement { DataContext: RichTextRunViewModel rvm }) return;
        var dlg = new SimpleColorPickerWindow(rvm.Color) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        rvm.Color = dlg.SelectedHex;
        e.Handled = true;
    }

    private void ConfigureDataSource_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel mainVm) return;
        var element = mainVm.SelectedElement;

        var existing = element switch
        {
            TextElementViewModel t => t.DataSource,
            BarcodeElementViewModel b => b.DataSource,
            RfidElementViewModel r => r.DataSource,
            _ => null
        };
        // When no segments are configured, the current literal content is wrapped in one Static
        // segment so the dialog opens showing it; for example, Content "ABC" becomes a source with
        // a single Static "ABC" segment. Empty content leaves existing as it was, which may be
        // null.
        if (existing is null || !existing.HasSegments)
        {
            var fallback = element switch
            {
                TextElementViewModel t => t.Content,
                BarcodeElementViewModel b => b.Content,
                RfidElementViewModel r => r.Content,
                _ => null
            };
            if (!string.IsNullOrEmpty(fallback))
            {
                existing = new ContentSource();
                existing.Segments.Add(new ContentSegment { Kind = ContentSegmentKind.Static, StaticText = fallback! });
            }
        }

        var columns = mainVm.GetDatabaseColumnNames().ToList();
        var prompts = mainVm.PromptFields
            .Select(p => p.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();
        // The selected element's own name is excluded, compared ordinally, so it is not offered as
        // a reference to itself.
        var elementNames = mainVm.GetNamedElementNames()
            .Where(n => !string.Equals(n, element?.Model.Name, StringComparison.Ordinal))
            .ToList();

        // Starts the data-source command without awaiting it, then pushes a nested dispatcher
        // frame that ends once the dispatcher reaches ApplicationIdle priority. This lets queued
        // higher-priority work run before the column list is read again.
        Func<IEnumerable<string>> refreshColumns = () =>
        {
            mainVm.ConfigureDataSourceCommand.ExecuteAsync(null);
            // Nech Dispatcher zpracovat čekající operace, než se vrátí aktuální seznam sloupců.
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            return mainVm.GetDatabaseColumnNames();
        };

        // Zajisti, že segmenty v aktuálních datech už mají odpovídající prompt
        // pole v manažeru (před otevřením dialogu, aby se v PromptFields objevila).
        mainVm.EnsurePromptFieldsForReferencedSegments();

        // The dialog calls this to add a prompt field. CreatePromptField returns the new name, and
        // the matching view model is then looked up by ordinal name in PromptFields.
        Func<PromptFieldViewModel> createPromptField = () =>
        {
            var newName = mainVm.CreatePromptField();
            // Najdi novou VM podle jména (CreatePromptField už ji přidal do PromptFields).
            return mainVm.PromptFields.First(p => string.Equals(p.Name, newName, StringComparison.Ordinal));
        };

        var dlg = new ContentSourceDialog(
            existing,
            columns,
            prompts,
            elementNames,
            refreshColumns,
            mainVm.PromptFields,
            createPromptField)
        {
            Owner = Window.GetWindow(this)
        };

        // Nothing is written unless the dialog returns true with a non-null Result, and only text,
        // barcode and RFID elements accept it.
        if (dlg.ShowDialog() != true) return;
        if (dlg.Result is null) return;

        switch (element)
        {
            case TextElementViewModel tvm:
                tvm.DataSource = dlg.Result;
                break;
            case BarcodeElementViewModel bvm:
                bvm.DataSource = dlg.Result;
                break;
            case RfidElementViewModel rvm:
                rvm.DataSource = dlg.Result;
                break;
        }
    }

    private void InsertPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Najdi nejbližší StackPanel s výběrem sloupce
        var container = FindAncestorOfType<StackPanel>(btn);
        if (container is null) return;
        var picker = FindDescendantByTag<ComboBox>(container, "ColumnPicker");
        if (picker?.SelectedItem is not string column) return;
        if (string.IsNullOrWhiteSpace(column)) return;

        if (DataContext is not MainViewModel vm) return;

        // Rozpoznej: prompt pole, systémová proměnná, nebo jméno sloupce v DB
        string placeholderKey;
        if (column == MainViewModel.PromptFieldPickerLabel)
        {
            // Vlož jako nové prompt pole.
            placeholderKey = vm.CreatePromptField();
        }
        else if (MainViewModel.GetSystemVariableTokens().TryGetValue(column, out var builtInToken))
        {
            placeholderKey = builtInToken; // systémová proměnná
        }
        else
        {
            // sloupec z DB nebo existující promptfield — token se nemění
            placeholderKey = column;
        }

        // The token is appended to the end of Content; for example, "Lot " with column Batch
        // becomes "Lot {Batch}", and a null Content yields just "{Batch}".
        switch (vm.SelectedElement)
        {
            case TextElementViewModel t:
                t.Content = t.Content + "{" + placeholderKey + "}";
                break;
            case BarcodeElementViewModel b:
                b.Content = b.Content + "{" + placeholderKey + "}";
                break;
            case RfidElementViewModel r:
                r.Content = r.Content + "{" + placeholderKey + "}";
                break;
        }
    }

    private void IncreaseModule_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (vm.SelectedElement is BarcodeElementViewModel bvm)
            bvm.IncreaseModuleWidth();
    }

    private void DecreaseModule_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (vm.SelectedElement is BarcodeElementViewModel bvm)
            bvm.DecreaseModuleWidth();
    }

    private void AddPromptField_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Picks the first free name of the form Pole_N, starting at count + 1. With fields Pole_1
        // and Pole_3 the counter starts at 3, which is taken, so Pole_4 is used.
        var counter = vm.PromptFields.Count + 1;
        while (vm.PromptFields.Any(p => string.Equals(p.Name, $"Pole_{counter}", StringComparison.Ordinal)))
            counter++;
        var newField = new PromptField
        {
            Name = $"Pole_{counter}",
            FieldType = PromptFieldType.Text,
            IsRequired = true
        };
        // The field goes into both the document model and the view-model collection, and its name
        // is added to DataSourceColumns only if it is not there yet.
        vm.CurrentDocument.PromptFields.Add(newField);
        vm.PromptFields.Add(new PromptFieldViewModel(newField));
        if (!vm.DataSourceColumns.Contains(newField.Name))
            vm.DataSourceColumns.Add(newField.Name);
    }

    private void RemovePromptField_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not PromptFieldViewModel pf) return;
        vm.CurrentDocument.PromptFields.Remove(pf.Model);
        vm.PromptFields.Remove(pf);
    }

    /// <summary>
    /// Walks upward from the start's visual parent and returns the nearest T. The start element
    /// itself is never tested, and null means no match up to the root.
    /// </summary>
    private static T? FindAncestorOfType<T>(DependencyObject start) where T : DependencyObject
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(start);
        while (parent is not null)
        {
            if (parent is T t) return t;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    /// <summary>
    /// Searches the visual tree depth-first, testing each child before its own children, and the
    /// first match in child order wins. Tags are compared with object.Equals, so string tags match
    /// by value.
    /// </summary>
    private static T? FindDescendantByTag<T>(DependencyObject parent, object tag) where T : FrameworkElement
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t && Equals(t.Tag, tag)) return t;
            var found = FindDescendantByTag<T>(child, tag);
            if (found is not null) return found;
        }
        return null;
    }
}
