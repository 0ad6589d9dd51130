using System.Globalization;
using System.IO;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Persists the Bekijken view options (grid + rulers + snap toggles) across
/// designer launches. Single file at
/// <c>%LocalAppData%\ZaltaNor\view.txt</c>, line-oriented <c>key=value</c>.
/// </summary>
public sealed class ViewSettingsService
{
    public sealed record ViewSettings(
        bool ShowGrid,
        bool ShowRulers,
        bool SnapToGrid,
        bool SnapToGridLines,
        bool SnapToObjects,
        double GridSpacingMm,
        bool GridAsDots);

    /// <summary>Defaults applied when the settings file does not yet exist.</summary>
    public static ViewSettings Defaults { get; } = new(
        ShowGrid: true,
        ShowRulers: true,
        SnapToGrid: false,
        SnapToGridLines: false,
        SnapToObjects: false,
        GridSpacingMm: 5.0,
        GridAsDots: false);

    private const string AppFolder = "ZaltaNor";
    private const string FileName = "view.txt";

    private readonly string? _pathOverride;

    public ViewSettingsService() { }

    /// <summary>Pins the settings to a specific file instead of %LocalAppData%.</summary>
    public ViewSettingsService(string path) => _pathOverride = path;

    public ViewSettings Load()
    {
        try
        {
            var path = GetPath();
            if (!File.Exists(path)) return Defaults;

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(path))
            {
                var idx = raw.IndexOf('=');
                // Lines with no '=' or starting with '=' are skipped; a repeated key keeps its
                // last value.
                if (idx <= 0) continue;
                map[raw[..idx].Trim()] = raw[(idx + 1)..].Trim();
            }

            // Preserve the legacy "snap to grid" toggle: if either child flag is missing,
            // inherit the legacy umbrella value so existing user preferences carry over.
            var legacySnap = ReadBool(map, "snapToGrid", Defaults.SnapToGrid);

            // Old files hold only snapToGrid, so both snap flags fall back to it; a file with
            // snapToGrid=True and no child keys loads both as true.
            return new ViewSettings(
                ShowGrid:        ReadBool(map,   "showGrid",        Defaults.ShowGrid),
                ShowRulers:      ReadBool(map,   "showRulers",      Defaults.ShowRulers),
                SnapToGrid:      legacySnap,
                SnapToGridLines: ReadBool(map,   "snapToGridLines", legacySnap),
                SnapToObjects:   ReadBool(map,   "snapToObjects",   legacySnap),
                GridSpacingMm:   ReadDouble(map, "gridSpacingMm",   Defaults.GridSpacingMm),
                GridAsDots:      ReadBool(map,   "gridAsDots",      Defaults.GridAsDots));
        }
        catch
        {
            // Any I/O or parse failure yields defaults, so a damaged file never blocks startup.
            return Defaults;
        }
    }

    public void Save(ViewSettings settings)
    {
        try
        {
            var lines = new[]
            {
                $"showGrid={settings.ShowGrid}",
                $"showRulers={settings.ShowRulers}",
                $"snapToGrid={settings.SnapToGridLines || settings.SnapToObjects}",
                $"snapToGridLines={settings.SnapToGridLines}",
                $"snapToObjects={settings.SnapToObjects}",
                "gridSpacingMm=" + settings.GridSpacingMm.ToString(CultureInfo.InvariantCulture),
                $"gridAsDots={settings.GridAsDots}",
            };
            // Write failures are swallowed; the preference is simply not persisted.
            File.WriteAllLines(GetPath(), lines);
        }
        catch { }
    }

    private static bool ReadBool(IReadOnlyDictionary<string, string> map, string key, bool fallback)
    {
        if (!map.TryGetValue(key, out var raw)) return fallback;
        return bool.TryParse(raw, out var v) ? v : fallback;
    }

    private static double ReadDouble(IReadOnlyDictionary<string, string> map, string key, double fallback)
    {
        if (!map.TryGetValue(key, out var raw)) return fallback;
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return fallback;
        // Spacing must be in (0, 100] mm; 0, negatives, NaN or 250 all fall back to the default
        // 5.0.
        return v is > 0 and <= 100 ? v : fallback;
    }

    private string GetPath()
    {
        // An override path is used as given, with no folder creation.
        if (_pathOverride is not null) return _pathOverride;

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppFolder);
        // The folder is created on first access, so Load and Save can both run before it exists.
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        return Path.Combine(folder, FileName);
    }
}
