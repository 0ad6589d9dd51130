using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ZaltaNor.PrintStation.Resources;

/// <summary>
/// Facade over <c>Strings.resx</c>. A missing key yields the key itself in square brackets. XAML binds
/// through <see cref="Instance"/>'s indexer, which refreshes when the language changes.
/// </summary>
public sealed class Strings : INotifyPropertyChanged
{
    private static readonly ResourceManager _resourceManager =
        new("ZaltaNor.PrintStation.Resources.Strings", typeof(Strings).Assembly);

    private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

    public static readonly Strings Instance = new();

    private Strings() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Makes every <c>Path=[Key]</c> binding read its text again.</summary>
    public static void NotifyLanguageChanged() =>
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));

    public static CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set => _currentCulture = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static string Get(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return _resourceManager.GetString(key, _currentCulture) ?? $"[{key}]";
    }

    public static string Format(string key, params object?[] args) =>
        string.Format(_currentCulture, Get(key), args);

    public string this[string key] => Get(key);
}
