namespace ZaltaNor.PrintStation.Models;

/// <summary>One template of the gallery.</summary>
public sealed class TemplateInfo
{
    public string FilePath { get; init; } = "";
    public string FileName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }

    /// <summary>PNG bytes (an Image binds them directly); null when the template could not be drawn.</summary>
    public byte[]? Thumbnail { get; init; }
}
