/*
 * Edits a TextElement's counter settings: the current value, step, prefix, suffix and zero
 * padding. The text boxes start from the element's values, and every edit re-renders a sample of
 * the formatted number. The preview quietly falls back to defaults for bad input. OK, by contrast,
 * rejects invalid fields with a warning, moves focus to the first bad one, and only then publishes
 * the tuple in Result.
 */
using System;
using System.Windows;

namespace ZaltaNor.Designer.Views
{
    public partial class CounterDialog : Window
    {
        /// <summary>
        /// Result keeps its default tuple unless OK passes every validation check.
        /// </summary>
        public (long CurrentValue, int Step, string Prefix, string Suffix, int Padding) Result { get; private set; }

        public CounterDialog(Core.Models.TextElement element)
        {
            // A null element throws before any controls are created or filled.
            ArgumentNullException.ThrowIfNull(element);
            InitializeComponent();

            // Load existing settings
            TxtCurrentValue.Text = element.CounterCurrentValue.ToString();
            TxtStep.Text         = element.CounterStep.ToString();
            TxtPrefix.Text       = element.CounterPrefix;
            TxtSuffix.Text       = element.CounterSuffix;
            TxtPadding.Text      = element.CounterPadding.ToString();

            // Attach preview events
            TxtCurrentValue.TextChanged += (_, _) => UpdatePreview();
            TxtStep.TextChanged         += (_, _) => UpdatePreview();
            TxtPrefix.TextChanged       += (_, _) => UpdatePreview();
            TxtSuffix.TextChanged       += (_, _) => UpdatePreview();
            TxtPadding.TextChanged      += (_, _) => UpdatePreview();

            // Called once here so the preview is shown before the user edits anything.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // If the value does not parse, the preview shows 1, and unparsable or negative padding
            // counts as 0. The step plays no part in the preview. For example, value 42, padding
            // 5, prefix "A-" and suffix "/X" give "A-00042/X".
            if (!long.TryParse(TxtCurrentValue.Text, out long cur)) cur = 1;
            if (!int.TryParse(TxtPadding.Text, out int pad) || pad < 0) pad = 0;
            string pfx  = TxtPrefix.Text  ?? string.Empty;
            string sfx  = TxtSuffix.Text  ?? string.Empty;
            // PadLeft never truncates, so 123456 with padding 3 stays "123456".
            string numStr = cur.ToString().PadLeft(pad, '0');
            string preview = pfx + numStr + sfx;
            // The combined text is placed into the localized format string as its {0} argument.
            TxtPreview.Text = string.Format(ZaltaNor.Designer.Resources.Strings.Get("Counter_Preview"), preview);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in the order value, step, padding, and the first failure stops the rest.
            // The current value must be zero or greater.
            if (!long.TryParse(TxtCurrentValue.Text, out long curVal) || curVal < 0)
            {
                ThemedMessageBox.Show(ZaltaNor.Designer.Resources.Strings.Get("Validation_CounterValue"), ZaltaNor.Designer.Resources.Strings.Get("Validation_InvalidValue"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtCurrentValue.Focus();
                return;
            }
            // Zero is rejected because the counter would never change. Negative steps are
            // accepted.
            if (!int.TryParse(TxtStep.Text, out int step) || step == 0)
            {
                ThemedMessageBox.Show(ZaltaNor.Designer.Resources.Strings.Get("Validation_CounterStep"), ZaltaNor.Designer.Resources.Strings.Get("Validation_InvalidValue"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtStep.Focus();
                return;
            }
            if (!int.TryParse(TxtPadding.Text, out int pad) || pad < 0)
            {
                ThemedMessageBox.Show(ZaltaNor.Designer.Resources.Strings.Get("Validation_CounterPadding"), ZaltaNor.Designer.Resources.Strings.Get("Validation_InvalidValue"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtPadding.Focus();
                return;
            }
            // Null prefix or suffix text is stored as an empty string.
            Result = (curVal, step, TxtPrefix.Text ?? string.Empty, TxtSuffix.Text ?? string.Empty, pad);
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
