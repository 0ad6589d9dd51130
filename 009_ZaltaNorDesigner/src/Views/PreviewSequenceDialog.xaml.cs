/*
 * Shows upcoming counter values by running CounterSerializer.Preview on a copy of the counter
 * passed in. The list starts with 20 values and is rebuilt whenever the count box holds a number
 * the handler accepts. A preview failure clears the list and shows an error box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Designer.Views
{
    public partial class PreviewSequenceDialog : Window
    {
        private readonly CounterSerialization _snapshot;

        public PreviewSequenceDialog(CounterSerialization counter)
        {
            if (counter == null) throw new ArgumentNullException(nameof(counter));

            // Property-by-property copy taken before InitializeComponent, so Preview is given this
            // snapshot and not the caller's instance.
            _snapshot = new CounterSerialization
            {
                InitialValue = counter.InitialValue,
                CurrentValue = counter.CurrentValue,
                Direction = counter.Direction,
                Method = counter.Method,
                Letters = counter.Letters,
                IncrementBy = counter.IncrementBy,
                PreserveLength = counter.PreserveLength,
                ResetLimit = counter.ResetLimit,
                Prefix = counter.Prefix,
                Suffix = counter.Suffix
            };

            InitializeComponent();
            Populate(20);
        }

        private void Count_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_snapshot == null) return;

            // Only 1 to 500 inclusive is accepted. For example "0", "501" or "abc" leave the
            // previous list on screen rather than clearing it.
            if (int.TryParse(((TextBox)sender).Text, out int n) && n > 0 && n <= 500)
            {
                Populate(n);
            }
        }

        private void Populate(int count)
        {
            // ValueList is a XAML-named element, so it is null until InitializeComponent connects
            // it. The guard covers any call made before then.
            if (ValueList == null) return;

            try
            {
                ValueList.ItemsSource = CounterSerializer.Preview(_snapshot, count);
            }
            catch (Exception ex)
            {
                // Clearing the source stops values from the previous count from staying visible
                // next to the error.
                ValueList.ItemsSource = null;
                ThemedMessageBox.ShowError(Strings.Get("Ctr_PreviewError"), ex);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
