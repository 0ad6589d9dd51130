using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Designer.Views;

namespace ZaltaNor.Designer.Services;

public static class PurchaseLink
{
    private const string Czech = "https://vendor.example/pricing";
    private const string English = "https://vendor.example/en/pricing";

    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <see langword="null"/>.</exception>
    public static string For(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        string code = culture.TwoLetterISOLanguageName;
        // Slovak shares the Czech page with the manual; every other culture gets the English one.
        return code is "cs" or "sk" ? Czech : English;
    }

    /// <summary>
    /// Read on each access, so a UI language change applies on the next Open.
    /// </summary>
    public static string Current => For(Strings.CurrentCulture);

    /// <summary>When the URL cannot be opened (e.g. no default browser registered), it is
    /// shown to the user so it can be opened manually.</summary>
    public static void Open()
    {
        string uri = Current;
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ThemedMessageBox.Show(string.Format(Strings.Get("Purchase_OpenFailed"), uri),
                Strings.Get("Purchase_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
