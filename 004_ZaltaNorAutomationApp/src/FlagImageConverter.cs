using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ZaltaNor.Automation.App;

/// <summary>Flag glyph for a language card, built once from the Noto artwork in resources.</summary>
public sealed class FlagImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The artwork lives as DrawingImage resources (x:Shared) — the parse
        // once at app startup — and a card only needs the lookup. Deriving
        // it per card, and re-deriving the whole collection on every
        // "managed this session" tick, was the hot path.
        return value is string code
                   && Application.Current?.TryFindResource("Flag." + code) is ImageSource flag
                   ? flag
                   : DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
