/*
 * Wraps a barcode element for the canvas and the property panel, writing through to the model.
 * The module width buttons and the resize handles keep the element's width equal to the symbol's
 * width (modules × module width), measured by the engine's barcode generator. Turning GS1 on or
 * off swaps the model for a Gs1BarcodeElement (content built from its AI fields) or a plain
 * BarcodeElement and reports the swap through ModelReplaced, so the document holds the new model.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.GS1;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Engine.Barcodes;

namespace ZaltaNor.Designer.ViewModels;

public sealed partial class BarcodeElementViewModel : ElementViewModelBase
{
    /// <summary>
    /// One printer dot at the default 203 dpi: the narrowest module a label printer draws, and the
    /// step of the module width buttons.
    /// </summary>
    private const double ModuleStepMm = 25.4 / 203;

    private static readonly BarcodeGenerator Generator = new();

    private BarcodeElement BarcodeModel => (BarcodeElement)Model;

    public BarcodeElementViewModel(BarcodeElement model) : base(model)
    {
        Gs1Fields.CollectionChanged += OnGs1FieldsChanged;
        LoadGs1Fields();
    }

    /// <summary>Raised after the model was swapped; the argument is the model it replaced.</summary>
    public event EventHandler<ElementBase>? ModelReplaced;

    public override string TypeIcon => "\uE8B3";

    public BarcodeType BarcodeType
    {
        get => BarcodeModel.BarcodeType;
        set
        {
            if (BarcodeModel.BarcodeType == value) return;
            BarcodeModel.BarcodeType = value;
            OnPropertyChanged(nameof(BarcodeType));
        }
    }

    public static IReadOnlyList<BarcodeType> BarcodeTypeValues { get; } = Enum.GetValues<BarcodeType>();

    /// <summary>For a GS1 element the content is built from its fields, and a value set here is ignored.</summary>
    public string Content
    {
        get => BarcodeModel.Content;
        set
        {
            if (BarcodeModel.Content == value) return;
            BarcodeModel.Content = value;
            OnPropertyChanged(nameof(Content));
        }
    }

    public ContentSource? DataSource
    {
        get => BarcodeModel.DataSource;
        set
        {
            BarcodeModel.DataSource = value!;
            OnPropertyChanged(nameof(DataSource));
            OnPropertyChanged(nameof(DataSourceSummary));
        }
    }

    public string DataSourceSummary
    {
        get
        {
            var ds = BarcodeModel.DataSource;
            return ds is null || !ds.HasSegments
                ? Strings.Get("Prop_DataSourceNone")
                : string.Format(Strings.Get("Prop_DataSourceSegments"), ds.Segments.Count);
        }
    }

    public double ModuleWidth
    {
        get => BarcodeModel.ModuleWidth;
        set
        {
            if (BarcodeModel.ModuleWidth == value) return;
            BarcodeModel.ModuleWidth = value;
            OnPropertyChanged(nameof(ModuleWidth));
        }
    }

    public bool ShowHumanReadable
    {
        get => BarcodeModel.ShowHumanReadable;
        set
        {
            if (BarcodeModel.ShowHumanReadable == value) return;
            BarcodeModel.ShowHumanReadable = value;
            OnPropertyChanged(nameof(ShowHumanReadable));
        }
    }

    // ---- Module width ----

    public void IncreaseModuleWidth() => ApplyModuleWidth(ModuleWidth + ModuleStepMm);

    public void DecreaseModuleWidth() => ApplyModuleWidth(Math.Max(ModuleStepMm, ModuleWidth - ModuleStepMm));

    /// <summary>The symbol's width at the narrowest module; 1 mm when the content cannot be encoded.</summary>
    public double GetMinimumWidth() => MeasureModules() is { } size ? size.Width * ModuleStepMm : 1.0;

    /// <summary>Picks the module width that makes the symbol as wide as <paramref name="width"/>.</summary>
    public void AdjustModuleToFitWidth(double width)
    {
        if (MeasureModules() is not { } size || size.Width <= 0) return;
        ModuleWidth = Math.Max(ModuleStepMm, width / size.Width);
    }

    private void ApplyModuleWidth(double moduleWidth)
    {
        ModuleWidth = moduleWidth;
        if (MeasureModules() is not { } size) return;
        Width = size.Width * moduleWidth;
        if (size.Is2D) Height = size.Height * moduleWidth;
    }

    /// <summary>The symbol's size in modules, or null when the content cannot be encoded.</summary>
    private (double Width, double Height, bool Is2D)? MeasureModules()
    {
        try
        {
            var result = Generator.Generate(Content, BarcodeType, 1.0);
            return result.Rectangles.Count == 0 ? null : (result.TotalWidth, result.TotalHeight, result.Is2D);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---- GS1 ----

    public ObservableCollection<Gs1DataFieldViewModel> Gs1Fields { get; } = new();

    /// <summary>The AIs of the GS1 database, shown as "01 - GTIN".</summary>
    public static IReadOnlyList<string> CommonAiOptions { get; } =
        Gs1Database.All.Select(d => $"{d.AI} - {d.Name}").ToList();

    /// <summary>The AI code at the start of a picker entry or typed text: "01 - GTIN" and "(01)" give "01".</summary>
    public static string ExtractAiCode(string display) =>
        new(display.TrimStart().TrimStart('(').TakeWhile(char.IsDigit).ToArray());

    public bool IsGs1
    {
        get => Model is Gs1BarcodeElement;
        set
        {
            if (IsGs1 == value) return;
            var old = BarcodeModel;
            if (value)
            {
                var gs1 = CopyOf<Gs1BarcodeElement>(old);
                // Content already written as "(AI)value" seeds the fields.
                if (old.Content.TrimStart().StartsWith('('))
                {
                    try { gs1.Fields = Gs1Parser.Parse(old.Content).Select(f => new Gs1DataField { AI = f.AI, Value = f.Value }).ToList(); }
                    catch (FormatException) { }
                }
                ReplaceModel(gs1, old);
            }
            else
            {
                var plain = CopyOf<BarcodeElement>(old);
                plain.Content = Gs1Parser.FormatHumanReadable(((Gs1BarcodeElement)old).Fields.Select(f => (f.AI, f.Value)));
                ReplaceModel(plain, old);
            }
        }
    }

    [RelayCommand]
    private void AddGs1Field() => Gs1Fields.Add(new Gs1DataFieldViewModel(new Gs1DataField()));

    [RelayCommand]
    private void RemoveGs1Field(Gs1DataFieldViewModel? field)
    {
        if (field is not null) Gs1Fields.Remove(field);
    }

    private void ReplaceModel(BarcodeElement replacement, BarcodeElement old)
    {
        Model = replacement;
        LoadGs1Fields();
        ModelReplaced?.Invoke(this, old);
        OnPropertyChanged(string.Empty);
    }

    private void LoadGs1Fields()
    {
        // Taken first: clearing the editors writes an empty list back into the model.
        var fields = (Model as Gs1BarcodeElement)?.Fields.ToList();
        Gs1Fields.Clear();
        if (fields is null) return;
        foreach (var field in fields)
            Gs1Fields.Add(new Gs1DataFieldViewModel(field));
    }

    private void OnGs1FieldsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
            foreach (Gs1DataFieldViewModel field in e.NewItems) field.PropertyChanged += OnGs1FieldChanged;
        if (e.OldItems is not null)
            foreach (Gs1DataFieldViewModel field in e.OldItems) field.PropertyChanged -= OnGs1FieldChanged;
        WriteGs1Fields();
    }

    private void OnGs1FieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Gs1DataFieldViewModel.AI) or nameof(Gs1DataFieldViewModel.Value))
            WriteGs1Fields();
    }

    /// <summary>Copies the field editors back into the model, whose content follows from them.</summary>
    private void WriteGs1Fields()
    {
        if (Model is not Gs1BarcodeElement gs1) return;
        gs1.Fields = Gs1Fields.Select(f => f.ToModel()).ToList();
        OnPropertyChanged(nameof(Content));
    }

    private static T CopyOf<T>(BarcodeElement source) where T : BarcodeElement, new() => new()
    {
        Id = source.Id,
        Name = source.Name,
        X = source.X,
        Y = source.Y,
        Width = source.Width,
        Height = source.Height,
        Rotation = source.Rotation,
        IsLocked = source.IsLocked,
        IsVisible = source.IsVisible,
        ExcludeFromPrint = source.ExcludeFromPrint,
        ZIndex = source.ZIndex,
        BarcodeType = source.BarcodeType,
        DataSource = source.DataSource,
        ShowHumanReadable = source.ShowHumanReadable,
        ModuleWidth = source.ModuleWidth,
        QuietZone = source.QuietZone
    };
}
