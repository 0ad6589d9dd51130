/*
 * Wraps a ShapeElement for editing and writes every change straight to the model, so nothing needs
 * copying back. Each setter returns early on an unchanged value and otherwise notifies the
 * property and those derived from it. The kind can be set as the enum or as its Czech display
 * name, which two tables translate both ways.
 */
using ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// Obdélník / Čára / Elipsa – plný paleta jako ostatní prvky + persistence do `ShapeElement`.
/// </summary>
public sealed class ShapeElementViewModel : ElementViewModelBase
{
    /// <summary>
    /// The cast assumes Model is the ShapeElement passed to the constructor; any other element type
    /// would throw here.
    /// </summary>
    private ShapeElement ShapeModel => (ShapeElement)Model;

    public ShapeElementViewModel(ShapeElement model) : base(model)
    {
    }

    public override string TypeIcon => "\uF156";

    public ShapeType ShapeType
    {
        get => ShapeModel.ShapeType;
        set
        {
            if (ShapeModel.ShapeType == value) return;
            ShapeModel.ShapeType = value;
            // ShapeTypeDisplay and IsFillSupported are computed from the kind, so bindings to them
            // must be refreshed too.
            OnPropertyChanged(nameof(ShapeType));
            OnPropertyChanged(nameof(ShapeTypeDisplay));
            OnPropertyChanged(nameof(IsFillSupported));
        }
    }

    /// <summary>
    /// False only for Line.
    /// </summary>
    public bool IsFillSupported => ShapeModel.ShapeType != ShapeType.Line;

    /// <summary>
    /// These strings must match the keys of ShapeTypeFromDisplay, or choosing one is ignored by the
    /// ShapeTypeDisplay setter.
    /// </summary>
    public static IReadOnlyList<string> ShapeTypeValues { get; } =
    [
        "Obdélník",
        "Čára",
        "Elipsa"
    ];

    private static readonly IReadOnlyDictionary<ShapeType, string> ShapeTypeToDisplay = new Dictionary<ShapeType, string>
    {
        [ShapeType.Rectangle] = "Obdélník",
        [ShapeType.Line] = "Čára",
        [ShapeType.Ellipse] = "Elipsa"
    };

    private static readonly IReadOnlyDictionary<string, ShapeType> ShapeTypeFromDisplay =
        new Dictionary<string, ShapeType>(StringComparer.OrdinalIgnoreCase)
        {
            ["Obdélník"] = ShapeType.Rectangle,
            ["Čára"] = ShapeType.Line,
            ["Elipsa"] = ShapeType.Ellipse
        };

    public string ShapeTypeDisplay
    {
        // A kind with no display entry falls back to its enum name, which the setter will not
        // accept back.
        get => ShapeTypeToDisplay.TryGetValue(ShapeModel.ShapeType, out var s)
            ? s
            : ShapeModel.ShapeType.ToString();
        set
        {
            // The lookup ignores case, so "elipsa" gives Ellipse; unknown text leaves the kind
            // unchanged and raises nothing.
            if (!ShapeTypeFromDisplay.TryGetValue(value, out var enumValue)) return;
            if (ShapeModel.ShapeType == enumValue) return;
            ShapeModel.ShapeType = enumValue;
            OnPropertyChanged(nameof(ShapeTypeDisplay));
            OnPropertyChanged(nameof(ShapeType));
            OnPropertyChanged(nameof(IsFillSupported));
        }
    }

    public string StrokeColor
    {
        get => ShapeModel.StrokeColor;
        set
        {
            if (ShapeModel.StrokeColor == value) return;
            ShapeModel.StrokeColor = value;
            OnPropertyChanged(nameof(StrokeColor));
        }
    }

    public double StrokeThickness
    {
        get => ShapeModel.StrokeThickness;
        set
        {
            if (ShapeModel.StrokeThickness == value) return;
            ShapeModel.StrokeThickness = value;
            OnPropertyChanged(nameof(StrokeThickness));
        }
    }

    public string? FillColor
    {
        get => ShapeModel.FillColor;
        set
        {
            if (ShapeModel.FillColor == value) return;
            // Empty or whitespace input is stored as null, so the model never keeps a blank fill
            // colour.
            ShapeModel.FillColor = string.IsNullOrWhiteSpace(value) ? null : value;
            OnPropertyChanged(nameof(FillColor));
        }
    }
}
