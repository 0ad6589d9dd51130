namespace ZaltaNor.Core.Interfaces;

/// <summary>
/// A surface a label is drawn on. Coordinates and sizes are millimetres; colours are "#RRGGBB"
/// strings, null for none. SaveState/RestoreState bracket every transform.
/// </summary>
public interface IRenderTarget
{
    void DrawRectangle(double x, double y, double width, double height,
        string? fillColor, string? strokeColor, double strokeThickness);

    void DrawRoundedRectangle(double x, double y, double width, double height, double cornerRadius,
        string? fillColor, string? strokeColor, double strokeThickness);

    void DrawEllipse(double x, double y, double width, double height,
        string? fillColor, string? strokeColor, double strokeThickness);

    void DrawLine(double x1, double y1, double x2, double y2, string strokeColor, double strokeThickness);

    void DrawText(string text, double x, double y, double maxWidth, double maxHeight,
        string fontFamily, double fontSize, string fontWeight, string fontStyle,
        string color, string hAlign, string vAlign, bool wrapText);

    void DrawRichText(IEnumerable<(string Text, string FontFamily, double FontSize, string FontWeight, string FontStyle, string Color, bool Underline)> runs,
        double x, double y, double maxWidth, double maxHeight);

    /// <summary>Draws an encoded image fitted to the box by the stretch mode.</summary>
    void DrawImage(byte[] imageData, double x, double y, double width, double height, string stretch);

    /// <summary>Draws an image already at the device's dots, unscaled and unsmoothed.</summary>
    void DrawDeviceImage(byte[] imageData, double x, double y, double width, double height);

    void SaveState();
    void RestoreState();
    void Translate(double dx, double dy);
    /// <summary>Rotates about a point; the caller saves the state before and restores it after.</summary>
    void Rotate(double degrees, double centerX, double centerY);
    void ClipToEllipse(double x, double y, double width, double height);
}
