namespace ZaltaNor.Core.Models;

public enum BarcodeType
{
    Code128, EAN13, EAN8, UPCA, UPCE, ITF14, ISBN, QRCode, DataMatrix, PDF417, Aztec, MaxiCode, MicroQR,
}

public enum ShapeType { Rectangle, Ellipse, Line }

public enum HorizontalAlignment { Left, Center, Right }

public enum VerticalAlignment { Top, Center, Bottom }

/// <summary>How a photo is reduced to the printer's black and white dots.</summary>
public enum ImageDitherPattern { Diffusion, Halftone }

public enum UnitSystem { Millimeter, Inch }

public enum PromptFieldType { Text, Number, Date, Time, Currency }

public enum DataSourceType { None, Csv, Excel, Sql }

/// <summary>What a content segment contributes; where two names mean one kind they share a value.</summary>
public enum ContentSegmentKind
{
    Static = 0,
    StaticText = 0,
    DataField = 1,
    DynamicField = 1,
    Field = 1,
    PromptField = 2,
    FuzzyPrompt = 3,
    Counter = 4,
    Date = 5,
    SystemVariable = 5,
    ObjectValue = 6,
    TableCell = 7,
    DictionaryValue = 8,
}
