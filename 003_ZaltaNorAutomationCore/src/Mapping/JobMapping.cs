using ZaltaNor.Automation.Core.Localization;

namespace ZaltaNor.Automation.Core.Mapping;

/// <summary>
/// How a profile turns one trigger row into a print job: template, printer and copies, an optional
/// counter range, the data handed to the template, and a filter that lets rows through.
/// </summary>
public sealed class JobMapping
{
    public Binding Template { get; set; } = new();

    public Binding Printer { get; set; } = new();

    public Binding Copies { get; set; } = new();

    public Binding? CounterFrom { get; set; }

    public Binding? CounterTo { get; set; }

    /// <summary>The folder a relative template reference is found in.</summary>
    public string? TemplateRoot { get; set; }

    /// <summary>
    /// <see cref="DataMode.Remaining"/>: every column no binding takes goes to the template;
    /// <see cref="DataMode.Listed"/>: only <see cref="DataColumns"/>.
    /// </summary>
    public DataMode Data { get; set; }

    /// <summary>Template placeholder to source column, for <see cref="DataMode.Listed"/>.</summary>
    public Dictionary<string, string>? DataColumns { get; set; }

    /// <summary>A <see cref="Condition"/> a row must meet to print; blank lets every row through.</summary>
    public string? Filter { get; set; }

    /// <summary>The most labels one row may ask for.</summary>
    public int MaxCopies { get; set; } = 1000;

    /// <summary>Throws <see cref="InvalidOperationException"/> with the first problem found.</summary>
    public void Validate()
    {
        Template.Validate(nameof(Template));
        Printer.Validate(nameof(Printer));
        Copies.Validate(nameof(Copies));

        if ((CounterFrom is null || CounterFrom.IsEmpty) != (CounterTo is null || CounterTo.IsEmpty))
        {
            throw new InvalidOperationException(CoreText.Get("Mapping_CounterRangeIncomplete"));
        }

        CounterFrom?.Validate(nameof(CounterFrom));
        CounterTo?.Validate(nameof(CounterTo));

        if (MaxCopies < 1)
        {
            throw new InvalidOperationException(CoreText.Get("Mapping_MaxCopiesTooSmall"));
        }

        if (Data == DataMode.Listed && DataColumns is not { Count: > 0 })
        {
            throw new InvalidOperationException(CoreText.Get("Mapping_NoDataColumns"));
        }

        if (!string.IsNullOrWhiteSpace(Filter))
        {
            try
            {
                Condition.Parse(Filter);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException(ex.Message, ex);
            }
        }
    }
}
