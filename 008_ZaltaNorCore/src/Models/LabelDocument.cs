/*
 * A label: its metadata, elements, prompt fields, data source and optional sheet layout.
 */
namespace ZaltaNor.Core.Models;

public class LabelDocument
{
    public LabelMetadata Metadata { get; set; } = new();
    public List<ElementBase> Elements { get; set; } = new();
    public List<PromptField> PromptFields { get; set; } = new();
    public DataSourceDefinition DataSource { get; set; } = new();
    /// <summary>Null for a label printed one per page.</summary>
    public SheetLayout? SheetLayout { get; set; }

    public void AddElement(ElementBase element)
    {
        ArgumentNullException.ThrowIfNull(element);
        Elements.Add(element);
    }

    public bool RemoveElement(ElementBase element) => Elements.Remove(element);
}

/// <summary>Size and print settings of a label; sizes in millimetres.</summary>
public class LabelMetadata
{
    public string Name { get; set; } = string.Empty;
    public double Width { get; set; } = 100;
    public double Height { get; set; } = 50;
    public int DPI { get; set; } = 203;
    public string? PrinterName { get; set; }
    public UnitSystem UnitSystem { get; set; } = UnitSystem.Millimeter;
    public bool PrintBorder { get; set; }
    public double BorderThickness { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public double MarginTop { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public double MarginBottom { get; set; }
    /// <summary>Degrees the printed page is turned: 0, 90, 180 or 270.</summary>
    public int PrintRotation { get; set; }

    /// <summary>Width of the printed page, after the print rotation.</summary>
    public double PrintWidth => PrintRotation is 90 or 270 ? Height : Width;
    /// <summary>Height of the printed page, after the print rotation.</summary>
    public double PrintHeight => PrintRotation is 90 or 270 ? Width : Height;
}

/// <summary>Several labels on one sheet, laid out in a grid; sizes in millimetres.</summary>
public class SheetLayout
{
    public double SheetWidthMm { get; set; } = 210;
    public double SheetHeightMm { get; set; } = 297;
    public int Columns { get; set; } = 1;
    public int Rows { get; set; } = 1;
    public double GapHorizontalMm { get; set; }
    public double GapVerticalMm { get; set; }
    public double MarginLeftMm { get; set; } = 5;
    public double MarginTopMm { get; set; } = 5;

    public int LabelsPerSheet => Math.Max(1, Columns) * Math.Max(1, Rows);

    /// <summary>Top-left corner of the cell in a column and row.</summary>
    public (double X, double Y) GetCellOrigin(int column, int row, double labelWidth, double labelHeight) =>
        (MarginLeftMm + column * (labelWidth + GapHorizontalMm),
         MarginTopMm + row * (labelHeight + GapVerticalMm));

    /// <summary>Label width that fills the sheet between equal side margins.</summary>
    public double ComputeLabelWidthMm()
    {
        int columns = Math.Max(1, Columns);
        return (SheetWidthMm - 2 * MarginLeftMm - (columns - 1) * GapHorizontalMm) / columns;
    }

    /// <summary>Label height that fills the sheet between equal top and bottom margins.</summary>
    public double ComputeLabelHeightMm()
    {
        int rows = Math.Max(1, Rows);
        return (SheetHeightMm - 2 * MarginTopMm - (rows - 1) * GapVerticalMm) / rows;
    }
}

/// <summary>A value the operator is asked for at print time.</summary>
public class PromptField
{
    public string Name { get; set; } = string.Empty;
    public string PromptText { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public PromptFieldType FieldType { get; set; } = PromptFieldType.Text;
    public string? Hint { get; set; }
}

/// <summary>Where the rows printed with a label come from.</summary>
public class DataSourceDefinition
{
    public DataSourceType Type { get; set; } = DataSourceType.None;
    public string FilePath { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
    /// <summary>Null detects the delimiter from the file.</summary>
    public string? CsvDelimiter { get; set; }
    /// <summary>Encoding name; null reads UTF-8.</summary>
    public string? Encoding { get; set; }
    public bool HasHeaderRow { get; set; } = true;
}
