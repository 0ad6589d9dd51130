/*
 * Switches the app between a dark and a light resource dictionary and remembers the choice in a
 * text file under local application data. Initialize reads the saved value and applies it, and
 * Toggle flips IsDark, swaps the dictionary and saves the new value. ApplyTheme removes the
 * dictionary it inserted last time before inserting the new one.
 */
using System;
using System.IO;
using System.Windows;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Spravuje barevné téma (tmavé/světlé). Mění MergedDictionary v Application.Resources.
/// </summary>
public sealed class ThemeService
{
    private static readonly Uri DarkUri  = new("pack://application:,,,/Themes/DarkTheme.xaml");
    private static readonly Uri LightUri = new("pack://application:,,,/Themes/LightTheme.xaml");

    private const string AppFolder      = "ZaltaNor";
    private const string ThemeFile      = "theme.txt"; // "dark" | "light"

    public bool IsDark { get; private set; } = true;

    private ResourceDictionary? _currentThemeDict;

    /// <summary>Načte preferenci z disku a aplikuje ji.</summary>
    public void Initialize()
    {
        var saved = LoadPreference();
        // Any saved value other than "light", ignoring case, gives the dark theme.
        IsDark = !string.Equals(saved, "light", StringComparison.OrdinalIgnoreCase);
        ApplyTheme(IsDark);
    }

    /// <summary>Přepne téma. Vrátí nový stav IsDark.</summary>
    public bool Toggle()
    {
        IsDark = !IsDark;
        ApplyTheme(IsDark);
        SavePreference(IsDark ? "dark" : "light");
        return IsDark;
    }

    public void ApplyTheme(bool dark)
    {
        var dict = new ResourceDictionary { Source = dark ? DarkUri : LightUri };
        var merged = Application.Current.Resources.MergedDictionaries;

        // On the first call nothing has been inserted yet, so nothing is removed.
        if (_currentThemeDict is not null)
            merged.Remove(_currentThemeDict);

        // At index 0, dictionaries merged after this one take precedence for keys they share with
        // it.
        merged.Insert(0, dict);
        _currentThemeDict = dict;
        IsDark = dark;
    }

    private static string GetPreferencePath()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolder);
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        return Path.Combine(folder, ThemeFile);
    }

    private static string LoadPreference()
    {
        try
        {
            var path = GetPreferencePath();
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "dark";
        }
        catch { return "dark"; }
    }

    private static void SavePreference(string value)
    {
        // Write failures are ignored, so the theme still changes now but is not remembered.
        try { File.WriteAllText(GetPreferencePath(), value); } catch { }
    }
}
