using System;
using System.Windows;
using ZaltaNor.Designer.Resources;

namespace ZaltaNor.Designer.Views;

/// <summary>
/// Progress UI for a print job: a page counter that switches to an
/// indeterminate bar once all pages are handed over.
/// </summary>
public partial class PrintProgressWindow : Window
{
    private readonly int _total;

    public PrintProgressWindow(int totalPages)
    {
        InitializeComponent();
        // At least 1, so the bar maximum is never zero; a total of 0 then shows the spooling state
        // after the first page.
        _total = Math.Max(1, totalPages);
        Bar.Maximum = _total;
        SetCurrent(0);
    }

    /// <param name="currentPage">
    /// The last page already transferred to the spooler (1..N),
    /// or 0 = no page committed yet.
    /// </param>
    public void SetCurrent(int currentPage)
    {
        if (Dispatcher.CheckAccess())
            ApplyCurrent(currentPage);
        else
            Dispatcher.BeginInvoke((Action)(() => ApplyCurrent(currentPage)));
    }

    private void ApplyCurrent(int currentPage)
    {
        // Once the last page is reached or passed, the bar switches to indeterminate, because
        // spooling progress is not measurable.
        if (currentPage >= _total)
        {
            Bar.IsIndeterminate = true;
            TxtStatus.Text = Strings.Get("PrintProgress_Spooling");
            return;
        }

        Bar.IsIndeterminate = false;
        Bar.Value = currentPage;
        TxtStatus.Text = string.Format(Strings.Get("PrintProgress_Status"), currentPage, _total);
    }
}
