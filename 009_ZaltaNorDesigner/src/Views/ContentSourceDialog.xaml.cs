/*
 * Edits a ContentSource through a ContentSourceDialogViewModel, which is built from the existing
 * model, optional column, prompt-field and object lists, and a factory for new prompt fields. Any
 * text or selection change anywhere in the window refreshes the view model's preview. OK asks the
 * view model for a new model and stores it in Result, while Cancel only sets the dialog result. A
 * caller-supplied callback can feed fresh column names back when the view model requests a data
 * source. The file also holds the inverse-visibility and enum-to-radio converters that the dialog
 * registers as resources.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;
using ZaltaNor.Designer.Resources;

namespace ZaltaNor.Designer.Views
{
    public partial class ContentSourceDialog : Window
    {
        private readonly ContentSourceDialogViewModel _vm;
        public ContentSource Result { get; private set; } = null!;

        public ContentSourceDialog(ContentSource existing,
            IEnumerable<string>? availableColumns = null,
            IEnumerable<string>? availablePromptFields = null,
            IEnumerable<string>? availableObjects = null,
            System.Func<IEnumerable<string>?>? configureDataSource = null,
            System.Collections.Generic.IList<ViewModels.PromptFieldViewModel>? promptFieldVMs = null,
            System.Func<ViewModels.PromptFieldViewModel>? createPromptField = null)
        {
            // All converters are added before InitializeComponent so that static resource
            // references in the XAML can find them while the markup loads.
            Resources.Add("BoolToVisibility", new BooleanToVisibilityConverter());
            Resources.Add("BoolToVisibilityInverse", new InverseBooleanToVisibilityConverter());
            Resources.Add("EnumBool", new EnumToBoolConverter());
            Resources.Add("NullToCollapsed", new Converters.NullToCollapsedConverter());
            Resources.Add("StringToDate", new Converters.StringToDateConverter());
            InitializeComponent();
            _vm = new ContentSourceDialogViewModel(existing, availableColumns, availablePromptFields, availableObjects, promptFieldVMs)
            {
                CreatePromptFieldFactory = createPromptField,
            };
            DataContext = _vm;
            // Without this callback, nothing here subscribes to the data-source request, so the
            // view model's columns stay as they were passed in.
            if (configureDataSource != null)
                _vm.OpenDataSourceRequested += (_, _) =>
                {
                    var cols = configureDataSource();
                    // A null return leaves the current available columns unchanged.
                    if (cols != null) _vm.SetAvailableColumns(cols);
                };

            // Live preview: update whenever any input changes
            AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => _vm.RefreshPreview()));
            // SelectionChanged is a routed event that bubbles up from any Selector inside the
            // window, so this single handler covers every combo box and list. TextChanged works
            // the same way for every TextBox.
            AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => _vm.RefreshPreview()));
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Result keeps its null placeholder until this point, so callers should read it only
            // after a true dialog result.
            Result = _vm.BuildModel();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void PreviewSequence_Click(object sender, RoutedEventArgs e)
        {
            // If no segment is selected, or the selected segment has no counter, no preview dialog
            // opens.
            var counter = _vm.SelectedSegment?.Counter;
            if (counter == null) return;
            var dlg = new PreviewSequenceDialog(counter) { Owner = this };
            dlg.ShowDialog();
        }
    }

    /// <summary>
    /// Converts bool (true) → Visibility.Collapsed, (false) → Visibility.Visible.
    /// Used on the Constant-panel border to hide the text options when a counter is active.
    /// </summary>
    public sealed class InverseBooleanToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Only a boxed true collapses the element; false, null or any non-bool value gives
        /// Visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Returning UnsetValue means nothing is written back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Two-way binding between an enum value and a boolean for RadioButton IsChecked.
    /// Set ConverterParameter to the enum member name (e.g. "PromptField").
    /// </summary>
    public sealed class EnumToBoolConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The enum's name is compared case-sensitively, so the parameter must match the member
            // name exactly. A null value or a missing parameter yields false.
            if (value != null && parameter is string param)
                return string.Equals(value.ToString(), param, StringComparison.Ordinal);
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a button becoming checked writes its enum value back. Unchecking returns
            // DoNothing, so the newly checked sibling's value is not overwritten. A parameter that
            // does not parse also returns DoNothing.
            if (value is true && parameter is string param)
                try { return Enum.Parse(targetType, param); } catch { return System.Windows.Data.Binding.DoNothing; }
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
