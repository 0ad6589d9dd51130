using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZaltaNor.PrintStation.Views;

/// <summary>
/// Liefert <see cref="Visibility.Visible"/> für jeden Wert ungleich null, sonst
/// <see cref="Visibility.Collapsed"/>.
/// </summary>
public sealed class NotNullToVisibleConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for XAML {x:Static} use; the converter holds no state, so sharing it is
    /// harmless.
    /// </summary>
    public static readonly NotNullToVisibleConverter Instance = new NotNullToVisibleConverter();

    public object Convert(object? value, Type t, object? p, CultureInfo c)
        => value != null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c)
        => throw new NotSupportedException();
}
