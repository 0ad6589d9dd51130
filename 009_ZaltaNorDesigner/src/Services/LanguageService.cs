using System;
using System.Globalization;
using System.IO;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Manages the UI language of the Designer. Supported languages: cs, en, de, sk. Czech (cs) is the default.
/// PrintStation and the automation console compile this same file; <c>Strings</c> is each program's own
/// resource facade (a global using in its project).
/// </summary>
public sealed class LanguageService
{
    /// <summary>Languages available in the picker: code to display name (each shown in its own language).</summary>
    public static readonly (string Code, string Name)[] AvailableLanguages =
    {
        ("cs", "Čeština"),
        ("en", "English"),
        ("de", "Deutsch"),
        ("sk", "Slovenčina"),
    };

    private const string AppFolder = "ZaltaNor";
    private const string LanguageFile = "language.txt";

    public string CurrentLanguage { get; private set; } = "cs";

    /// <summary>A language file another program reads (the automation service); null when none.</summary>
    public static string? SharedPreferencePath { get; set; }

    /// <summary>Writes the current language where <see cref="SharedPreferencePath"/> points.</summary>
    public void PublishForService()
    {
        if (SharedPreferencePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SharedPreferencePath)!);
            File.WriteAllText(SharedPreferencePath, CurrentLanguage);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Loads the persisted language (or Czech) and applies it to the resources and UI culture.</summary>
    public void Initialize()
    {
        CurrentLanguage = LoadPreference();
        Apply(CurrentLanguage);
    }

    /// <summary>
    /// Switches the UI language live, saves the choice and notifies listeners through Strings.NotifyLanguageChanged.
    /// </summary>
    public bool SetLanguage(string code)
    {
        CurrentLanguage = code;
        Apply(code);
        SavePreference(code);
        PublishForService();
        Strings.NotifyLanguageChanged();
        return true;
    }

    private static void Apply(string code)
    {
        var culture = new CultureInfo(code);
        Strings.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    private static string GetPreferencePath()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolder);
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);
        return Path.Combine(folder, LanguageFile);
    }

    private static string LoadPreference()
    {
        try
        {
            var path = GetPreferencePath();
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "cs";
        }
        catch
        {
            return "cs";
        }
    }

    private static void SavePreference(string value)
    {
        try { File.WriteAllText(GetPreferencePath(), value); } catch { }
    }
}
