using System.Reflection;
using System.Text;
using System.Text.Json;
using Svg.Skia;
using SkiaSharp;

namespace ZaltaNor.Engine.Pictograms;

/// <summary>
/// Loads built-in pictograms from embedded resources bundled inside
/// <c>ZaltaNor.Engine.dll</c>. Reads the manifest and provides SVG bytes
/// on demand; rasterizes to PNG via Svg.Skia.
/// </summary>
public sealed class BuiltinPictogramService
{
    private const string ResourcePrefix = "ZaltaNor.Engine.Pictograms.";

    /// <summary>
    /// Built-in pictograms are referenced with this scheme instead of a
    /// file path.
    /// </summary>
    public const string BuiltinScheme = "builtin:";

    private PictogramCatalog? _catalog;
    private readonly Assembly _assembly;

    public BuiltinPictogramService()
    {
        _assembly = typeof(BuiltinPictogramService).Assembly;
    }

    /// <summary>
    /// Parsed manifest. Lazy: first call reads the embedded JSON.
    /// </summary>
    public PictogramCatalog Catalog => _catalog ??= LoadCatalog();

    /// <summary>
    /// Returns the embedded SVG bytes for the given builtin URI
    /// (e.g. "builtin:safety/STOP_PICTO.svg"), or null if missing.
    /// </summary>
    public byte[]? GetSvgBytes(string builtinUri)
    {
        var (category, file) = ParseBuiltinUri(builtinUri);
        if (category == null || file == null) return null;

        // Resource names replace hyphens in the category folder with underscores, so
        // "hazard-signs" is looked up as "hazard_signs"; the file part is used as written.
        var resourceName = ResourcePrefix + category.Replace('-', '_') + "." + file;
        using var stream = _assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Renders the built-in SVG to PNG bytes at the requested size. Returns
    /// null on parse failure or if the URI is unknown.
    ///
    /// <para><paramref name="monochrome"/> picks the variant to render:</para>
    /// <list type="bullet">
    /// <item><description>false (default) → original colour SVG.</description></item>
    /// <item><description>true → embedded B&amp;W variant if it exists; otherwise
    /// falls back to a textual fill-swap that maps colours to black/white
    /// by luminance.</description></item>
    /// </list>
    /// </summary>
    public byte[]? RasterizeToPng(
        string builtinUri,
        int pixelWidth,
        int pixelHeight,
        bool monochrome = false)
    {
        byte[]? svgBytes = null;
        if (monochrome)
        {
            svgBytes = GetBwSvgBytes(builtinUri);
            if (svgBytes == null)
            {
                // Real B/W asset doesn't exist — derive a colour-mapped
                // version from the original SVG.
                var original = GetSvgBytes(builtinUri);
                if (original != null)
                {
                    // The category is passed through, but the conversion does not use it; an
                    // unparseable URI already returned null from GetSvgBytes, so "" is only a
                    // formal fallback.
                    var (cat, _) = ParseBuiltinUri(builtinUri);
                    svgBytes = ConvertSvgToMonochrome(original, cat ?? "");
                }
            }
        }
        else
        {
            svgBytes = GetSvgBytes(builtinUri);
        }

        // An empty resource counts as missing, so an empty asset never reaches the SVG loader.
        if (svgBytes == null || svgBytes.Length == 0) return null;

        try
        {
            using var svgStream = new MemoryStream(svgBytes);
            var svg = new SKSvg();
            svg.Load(svgStream);
            if (svg.Picture is null) return null;

            var bounds = svg.Picture.CullRect;
            // A zero-sized cull rect would make the scale factors below infinite, so such pictures
            // are rejected instead of drawn.
            if (bounds.Width <= 0 || bounds.Height <= 0) return null;

            using var surface = SKSurface.Create(new SKImageInfo(pixelWidth, pixelHeight));
            var canvas = surface.Canvas;
            // The background stays transparent so the pictogram can sit over any label background.
            canvas.Clear(SKColors.Transparent);

            // Width and height are scaled separately to fill the target exactly, so a non-square
            // request stretches the pictogram rather than keeping its aspect. Example: a 48x48
            // picture at 96x64 px scales 2.0 by 1.333.
            var sx = pixelWidth / bounds.Width;
            var sy = pixelHeight / bounds.Height;
            canvas.Scale(sx, sy);
            canvas.DrawPicture(svg.Picture);
            canvas.Flush();

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the embedded B&amp;W restyled SVG (e.g.
    /// <c>safety/STOP_PICTO_bw.svg</c>) when it exists. Returns null when
    /// the asset isn't part of the bundle — caller should fall back to
    /// the colour-mapped variant.
    /// </summary>
    private byte[]? GetBwSvgBytes(string builtinUri)
    {
        var (category, file) = ParseBuiltinUri(builtinUri);
        if (category == null || file == null) return null;

        var stem = Path.GetFileNameWithoutExtension(file);
        var ext = Path.GetExtension(file);
        // The B&W asset lives in a sibling "<category>-bw" folder with the same file name; the
        // hyphen is added before the swap so it also becomes an underscore.
        var resourceName = ResourcePrefix + (category + "-bw").Replace('-', '_') + "." + stem + ext;
        using var stream = _assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Converts the colours of an SVG to black or white before
    /// rasterisation. Two passes run:
    /// 1. Named colours (red, yellow, blue, green, lime, orange, cyan,
    ///    magenta) are replaced by their hex values.
    /// 2. Any fill/stroke hex that is not near-black or near-white gets
    ///    converted to luminance-based black or white.
    /// Strokes are replaced the same way fills are.
    /// </summary>
    private static byte[] ConvertSvgToMonochrome(byte[] svgBytes, string category)
    {
        var text = Encoding.UTF8.GetString(svgBytes);

        // Named colours resolve to their hex values so the catch-all
        // below can map them by luminance.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "#ff0000", ["yellow"] = "#ffff00", ["blue"] = "#0000ff",
            ["green"] = "#008000", ["lime"] = "#00ff00", ["orange"] = "#ffa500",
            ["cyan"] = "#00ffff", ["magenta"] = "#ff00ff"
        };
        // Named colours are only matched as whole attribute or style values; the name is inserted
        // into the pattern as-is, which works because all names are plain letters.
        foreach (var (src, hex) in map)
        {
            // fill="red" or stroke="red"
            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                $"(fill|stroke)\\s*=\\s*\"{src}\"",
                m => $"{m.Groups[1].Value}=\"{hex}\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // fill:red (style sheet style)
            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                $"(fill|stroke)\\s*:\\s*{src}",
                m => $"{m.Groups[1].Value}:{hex}",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // Generic chromatic-hex catch-all: any fill/stroke hex that is NOT
        // near-black or near-white gets luminance-mapped to black or white.
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(fill|stroke)\s*=\s*""(#[0-9a-fA-F]{3,6})""",
            m =>
            {
                var hex = NormaliseHex(m.Groups[2].Value);
                // Near-black and near-white stay unchanged so outlines and backgrounds keep their
                // exact shades.
                if (IsNearBlack(hex) || IsNearWhite(hex)) return m.Value;
                var lum = Luminance(hex);
                // Example: "#ff0000" has luminance 76, below 128, so red becomes black; "#ffff00"
                // gives 225 and becomes white.
                var replacement = lum < 128 ? "#000000" : "#ffffff";
                return $"{m.Groups[1].Value}=\"{replacement}\"";
            },
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A second pass covers CSS-style "fill:#hex" inside style attributes or sheets, which the
        // quoted-attribute pattern above misses.
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(fill|stroke)\s*:\s*(#[0-9a-fA-F]{3,6})",
            m =>
            {
                var hex = NormaliseHex(m.Groups[2].Value);
                if (IsNearBlack(hex) || IsNearWhite(hex)) return m.Value;
                var lum = Luminance(hex);
                var replacement = lum < 128 ? "#000000" : "#ffffff";
                return $"{m.Groups[1].Value}:{replacement}";
            },
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Expand a 3-digit shorthand hex (<c>#abc</c>) to its 6-digit
    /// equivalent (<c>#aabbcc</c>) so downstream luminance + near-black/white
    /// comparisons can treat shorthand colours uniformly. Anything other
    /// than 4-character <c>#RGB</c> is returned unchanged.
    /// </summary>
    private static string NormaliseHex(string hex)
    {
        if (hex.Length == 4 && hex[0] == '#')
        {
            var r = hex[1]; var g = hex[2]; var b = hex[3];
            return $"#{r}{r}{g}{g}{b}{b}";
        }
        return hex;
    }

    private static (int r, int g, int b) HexToRgb(string hex)
    {
        hex = NormaliseHex(hex);
        // The pattern accepts 3 to 6 hex digits, so 4- and 5-digit values reach here; they fall
        // back to mid-grey 128, which maps to white.
        if (hex.Length != 7 || hex[0] != '#') return (128, 128, 128);
        try
        {
            int r = Convert.ToInt32(hex.Substring(1, 2), 16);
            int g = Convert.ToInt32(hex.Substring(3, 2), 16);
            int b = Convert.ToInt32(hex.Substring(5, 2), 16);
            return (r, g, b);
        }
        catch { return (128, 128, 128); }
    }

    /// <summary>
    /// True when a B&amp;W SVG variant exists as an embedded resource.
    /// </summary>
    public bool HasBwVariant(string builtinUri)
    {
        var (category, file) = ParseBuiltinUri(builtinUri);
        if (category == null || file == null) return false;

        var stem = Path.GetFileNameWithoutExtension(file);
        var ext = Path.GetExtension(file);
        var resourceName = ResourcePrefix + (category + "-bw").Replace('-', '_') + "." + stem + ext;
        // The stream is only tested for existence and is disposed right after.
        using var stream = _assembly.GetManifestResourceStream(resourceName);
        return stream != null;
    }

    /// <summary>
    /// True if the asset filename describes a built-in pictogram.
    /// </summary>
    public static bool IsBuiltin(string? assetFileName)
        => assetFileName != null
           && assetFileName.StartsWith(BuiltinScheme, StringComparison.OrdinalIgnoreCase);

    private static (string? category, string? file) ParseBuiltinUri(string uri)
    {
        if (!IsBuiltin(uri)) return (null, null);
        var rest = uri[BuiltinScheme.Length..];
        var slash = rest.IndexOf('/');
        // A URI needs a non-empty category and a non-empty file: "builtin:/x.svg" and
        // "builtin:safety/" both yield nulls. Only the first slash splits, so further slashes stay
        // in the file part.
        if (slash <= 0 || slash == rest.Length - 1) return (null, null);
        return (rest[..slash], rest[(slash + 1)..]);
    }

    private PictogramCatalog LoadCatalog()
    {
        const string manifestName = "ZaltaNor.Engine.Pictograms.manifest.json";
        using var stream = _assembly.GetManifestResourceStream(manifestName);
        // A missing manifest gives an empty catalogue rather than an error, so search just returns
        // nothing.
        if (stream == null) return new PictogramCatalog([], []);

        var doc = JsonSerializer.Deserialize<ManifestFile>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        return new PictogramCatalog(
            doc?.Categories ?? [],
            doc?.Pictograms ?? []);
    }

    /// <summary>
    /// Perceived brightness (0–255) of a hex colour.
    /// </summary>
    internal static int Luminance(string hex)
    {
        var (r, g, b) = HexToRgb(hex);
        // Rec. 601 weights; the result is truncated, so pure white gives 255 and pure black 0.
        return (int)(0.299*r + 0.587*g + 0.114*b);
    }

    internal static bool IsNearBlack(string hex) => Luminance(hex) < 25;
    internal static bool IsNearWhite(string hex) => Luminance(hex) > 235;
}

public sealed record PictogramCatalog(
    IReadOnlyList<PictogramCategory> Categories,
    IReadOnlyList<PictogramEntry> Pictograms)
{
    /// <summary>
    /// Case-insensitive substring search across labels, keywords and file
    /// names, optionally filtered by category.
    /// </summary>
    public IEnumerable<PictogramEntry> Search(string? query, string? categoryFilter, string locale)
    {
        IEnumerable<PictogramEntry> q = Pictograms;

        // The filter is an exact category match ignoring case, not a substring match.
        if (!string.IsNullOrEmpty(categoryFilter))
            q = q.Where(p => string.Equals(p.Category, categoryFilter, StringComparison.OrdinalIgnoreCase));

        // A null or whitespace query applies no text filter, so every entry in the category is
        // returned. The locale parameter is not used.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var trimmed = query.Trim();
            q = q.Where(p =>
                (p.LabelCs?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ?? false)
                || (p.LabelEn?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ?? false)
                || (p.Keywords?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ?? false)
                || (p.File.Contains(trimmed, StringComparison.OrdinalIgnoreCase)));
        }

        return q;
    }
}

public sealed class PictogramCategory
{
    public string Id { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("label_cs")]
    public string LabelCs { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("label_en")]
    public string LabelEn { get; set; } = "";

    public string DisplayLabel(string locale)
        => string.Equals(locale, "en", StringComparison.OrdinalIgnoreCase)
            ? (string.IsNullOrWhiteSpace(LabelEn) ? LabelCs : LabelEn) ?? Id
            : (string.IsNullOrWhiteSpace(LabelCs) ? LabelEn : LabelCs) ?? Id;
}

public sealed class PictogramEntry
{
    public string Category { get; set; } = "";
    public string File { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("label_cs")]
    public string? LabelCs { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("label_en")]
    public string? LabelEn { get; set; }
    public string? Keywords { get; set; }

    /// <summary>
    /// The URI form of the pictogram: "builtin:safety/STOP_PICTO.svg".
    /// </summary>
    public string BuiltinUri => $"{BuiltinPictogramService.BuiltinScheme}{Category}/{File}";

    public string DisplayLabel(string locale)
        => string.Equals(locale, "en", StringComparison.OrdinalIgnoreCase)
            ? (string.IsNullOrWhiteSpace(LabelEn) ? LabelCs : LabelEn) ?? File
            : (string.IsNullOrWhiteSpace(LabelCs) ? LabelEn : LabelCs) ?? File;
}

internal sealed class ManifestFile
{
    public List<PictogramCategory>? Categories { get; set; }
    public List<PictogramEntry>? Pictograms { get; set; }

}
