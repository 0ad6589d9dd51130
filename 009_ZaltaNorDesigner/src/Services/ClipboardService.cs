using System.Text.Json;
using System.Windows;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Clipboard service implementing cut/copy/paste for designer elements.
/// Uses WPF <see cref="Clipboard"/> with a custom format for element serialization.
/// </summary>
public sealed class ClipboardService
{
    private const string ClipboardFormat = "ZaltaNor.Elements";

    /// <summary>Offset applied to pasted element positions (in mm) so they don't overlap.</summary>
    public const double PasteOffsetMm = 5.0;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Whether the clipboard contains pasteable element data.</summary>
    public bool CanPaste => Clipboard.ContainsData(ClipboardFormat);

    /// <summary>
    /// Copies the specified elements to the WPF clipboard as serialized JSON.
    /// </summary>
    public void Copy(IEnumerable<ElementViewModelBase> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var models = elements.Select(vm => vm.Model).ToList();
        if (models.Count == 0)
        {
            return;
        }

        var json = JsonSerializer.Serialize(models, SerializerOptions);
        var dataObject = new DataObject();
        dataObject.SetData(ClipboardFormat, json);
        Clipboard.SetDataObject(dataObject, copy: true);
    }

    /// <summary>
    /// Pastes elements from the clipboard, assigning new IDs and applying a small offset.
    /// Returns the list of newly created element models, or null if clipboard is empty.
    /// </summary>
    public List<ElementBase>? Paste()
    {
        if (!CanPaste)
        {
            return null;
        }

        var data = Clipboard.GetData(ClipboardFormat) as string;
        if (string.IsNullOrWhiteSpace(data))
        {
            return null;
        }

        List<ElementBase>? models;
        try
        {
            models = JsonSerializer.Deserialize<List<ElementBase>>(data, SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        if (models is null || models.Count == 0)
        {
            return null;
        }

        foreach (var model in models)
        {
            model.Id = Guid.NewGuid();
            model.X += PasteOffsetMm;
            model.Y += PasteOffsetMm;
            if (!model.Name.EndsWith(" (copy)", StringComparison.OrdinalIgnoreCase))
            {
                model.Name = $"{model.Name} (copy)";
            }
        }

        return models;
    }

    /// <summary>
    /// Copies elements to the clipboard (cut = copy; caller removes elements separately).
    /// </summary>
    public void Cut(IEnumerable<ElementViewModelBase> elements) => Copy(elements);
}
