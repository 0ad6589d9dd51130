/*
 * Collects one value per prompt field before printing. The constructor builds a form with a
 * caption and a date picker or filtered text box for each field. _inputs matches _fields by index,
 * and the OK handler relies on that to read each value back. On OK, values are trimmed, checked
 * for being required and for their type, and stored in Values by field name. The first failing
 * field shows a warning, takes focus and keeps the dialog open; DialogResult becomes true only
 * after every field passes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Controls;
using ZaltaNor.Designer.Resources;

namespace ZaltaNor.Designer.Views;

public partial class PrintPromptDialog : Window
{
    private readonly List<PromptField> _fields;
    /// <summary>
    /// Filled in the same order as _fields, so index i of each list refers to the same field.
    /// </summary>
    private readonly List<FrameworkElement> _inputs = [];

    /// <summary>
    /// Keys ignore case, so a later field whose name differs only in case overwrites the earlier
    /// one.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public PrintPromptDialog(IEnumerable<PromptField> fields)
    {
        InitializeComponent();
        _fields = fields.ToList();
        BuildForm();
    }

    private void BuildForm()
    {
        var panel = new StackPanel();

        foreach (var field in _fields)
        {
            // Falls back to the field name when the prompt text is blank; the asterisk marks
            // required fields.
            var label = !string.IsNullOrWhiteSpace(field.PromptText) ? field.PromptText : field.Name;
            var labelBlock = new TextBlock
            {
                Text = label + (field.IsRequired ? " *" : ""),
                FontSize = 12,
                Foreground = FindResource("Brush.Text.Secondary") as System.Windows.Media.Brush,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var input = BuildInput(field);
            input.Margin = new Thickness(0, 0, 0, 12);
            _inputs.Add(input);

            panel.Children.Add(labelBlock);
            panel.Children.Add(input);
        }

        // The generated panel takes FieldsPanel's place at the same position in its parent. The
        // cast throws if that parent is not a StackPanel.
        FieldsPanel.ItemsSource = null;
        var host = (StackPanel)FieldsPanel.Parent;
        var index = host.Children.IndexOf(FieldsPanel);
        host.Children.RemoveAt(index);
        host.Children.Insert(index, panel);
    }

    private FrameworkElement BuildInput(PromptField field)
    {
        if (field.FieldType == PromptFieldType.Date)
        {
            var picker = new DatePicker
            {
                Tag = field,
                FontSize = 13,
                Padding = new Thickness(6, 5, 6, 5),
                FirstDayOfWeek = DayOfWeek.Monday
            };
            // The default is parsed with three fixed invariant formats; a null or unmatched value
            // leaves the picker empty.
            if (DateTime.TryParseExact(field.DefaultValue, ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                picker.SelectedDate = d;
            return picker;
        }

        // This hint is used as the tooltip only when the field has no Hint of its own. The
        // currency hint follows the current culture's separator, for example 0,00 with a comma.
        var formatHint = field.FieldType switch
        {
            PromptFieldType.Number => Strings.Get("Data_Number"),
            PromptFieldType.Time => "HH:mm",
            PromptFieldType.Currency => "0" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "00",
            _ => "Text"
        };

        var textBox = new TextBox
        {
            Text = field.DefaultValue,
            Tag = field,
            ToolTip = field.Hint.Length > 0 ? field.Hint : formatHint,
            FontSize = 13,
            Padding = new Thickness(6, 5, 6, 5)
        };

        // Number, currency and time boxes get input filters; text boxes get none.
        switch (field.FieldType)
        {
            case PromptFieldType.Number:
            case PromptFieldType.Currency:
                TextBoxInputFilters.SetIsNumeric(textBox, true);
                break;
            case PromptFieldType.Time:
                TextBoxInputFilters.SetIsTime(textBox, true);
                break;
        }

        return textBox;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Values.Clear();

        for (var i = 0; i < _fields.Count; i++)
        {
            var field = _fields[i];
            var input = _inputs[i];

            string value;
            // Dates are always stored as dd.MM.yyyy with the invariant culture, whatever the
            // picker displays.
            if (input is DatePicker dp)
                value = dp.SelectedDate?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
            else if (input is TextBox tb)
                value = tb.Text?.Trim() ?? string.Empty;
            else
                value = string.Empty;

            // The required check comes before type validation. Optional empty values skip
            // validation and are stored as empty strings.
            if (field.IsRequired && string.IsNullOrEmpty(value))
            {
                ThemedMessageBox.Show(
                    string.Format(Strings.Get("Validation_RequiredField"), field.Name),
                    Strings.Get("Validation_InvalidValue"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                input.Focus();
                return;
            }

            if (!string.IsNullOrEmpty(value) && !ValidateValue(field, value, input))
                return;

            Values[field.Name] = value;
        }

        // Setting DialogResult closes the dialog and reports success to ShowDialog.
        DialogResult = true;
    }

    private bool ValidateValue(PromptField field, string value, FrameworkElement input)
    {
        switch (field.FieldType)
        {
            case PromptFieldType.Number:
            case PromptFieldType.Currency:
                // Accepts numbers in either the current or the invariant culture; NumberStyles.Any
                // also allows currency symbols and group separators.
                if (!double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out _) &&
                    !double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                {
                    ThemedMessageBox.Show(
                        string.Format(Strings.Get("Validation_MustBeNumber"), field.Name),
                        Strings.Get("Validation_InvalidValue"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    input.Focus();
                    return false;
                }
                break;
            case PromptFieldType.Date:
                // DatePicker already validates
                break;
            case PromptFieldType.Time:
                // Accepts h:mm or h:mm:ss, with or without a leading zero: 7:30 passes, 7.30
                // fails.
                if (!TimeSpan.TryParseExact(value, ["h\\:mm", "hh\\:mm", "h\\:mm\\:ss", "hh\\:mm\\:ss"],
                    CultureInfo.InvariantCulture, out _))
                {
                    ThemedMessageBox.Show(
                        string.Format(Strings.Get("Validation_MustBeTime"), field.Name),
                        Strings.Get("Validation_InvalidValue"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    input.Focus();
                    return false;
                }
                break;
        }

        return true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
