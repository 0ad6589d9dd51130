using System.Text.RegularExpressions;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Barcodes;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Printing.Windows;
using SkiaSharp;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Issues are gathered in row order, and one row may produce several issues of different kinds.
/// </summary>
public sealed class ProfileRenderCheck
{
    private static readonly Regex TokenPattern = new(@"\{([^{}]+)\}", RegexOptions.Compiled);
    private const int PreviewWidthPx = 400;

    private readonly ILpxFileService _lpxFileService;
    private readonly ILabelRenderer _renderer;
    private readonly InMemoryImageAssetProvider? _imageAssets;
    private readonly TemplateResolver _resolver;

    public ProfileRenderCheck(ILpxFileService lpxFileService, ILabelRenderer renderer, InMemoryImageAssetProvider? imageAssets = null)
    {
        ArgumentNullException.ThrowIfNull(lpxFileService);
        ArgumentNullException.ThrowIfNull(renderer);
        _lpxFileService = lpxFileService;
        _renderer = renderer;
        _imageAssets = imageAssets;
        _resolver = new TemplateResolver(lpxFileService);
    }

        public async Task<IReadOnlyList<RenderIssue>> CheckAsync(
            IReadOnlyList<ProfileTestRunRow> rows,
            string templateRoot,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(rows);
            List<RenderIssue> issues = [];

            foreach (var row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Rows that were not mapped, or that name no template, are skipped without any
                // issue.
                if (row.Outcome != ProfileTestRunOutcome.Mapped || string.IsNullOrWhiteSpace(row.Template)) continue;

                ResolvedTemplate template;
                try
                {
                    template = await _resolver.ResolveAsync(row.Template!, templateRoot, cancellationToken).ConfigureAwait(false);
                }
                catch (TemplateNotFoundException ex)
                {
                    // A missing template ends the checks for this row only.
                    issues.Add(new RenderIssue(row.RowKey, RenderIssueKind.TemplateMissing, ex.Message));
                    continue;
                }

                var data = row.Data ?? new Dictionary<string, string>();
                // The scope is disposed at the end of each iteration, so one row's image assets do
                // not carry into the next row.
                using var assetScope = _imageAssets?.BeginScope();
                await LoadImagesAsync(template, cancellationToken).ConfigureAwait(false);
                issues.AddRange(CheckFields(row.RowKey, template.Document, data));
                issues.AddRange(Render(row.RowKey, template.Document, data));
            }

            return issues;
        }

    /// <summary>
    /// Wczytuje zasoby obrazów szablonu z jego archiwum do dostawcy obrazów w pamięci,
    /// aby render widział je tak jak przy druku.
    /// </summary>
    private async Task LoadImagesAsync(ResolvedTemplate template, CancellationToken cancellationToken)
    {
        if (_imageAssets == null)
            return;
        // Clear drops the previous template's assets. Names are deduplicated case-insensitively,
        // so each asset is fetched once. Assets returned as null are not stored.
        _imageAssets.Clear();
        foreach (var name in template.Document.Elements.OfType<ImageElement>()
            .Select(e => e.AssetFileName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bytes = await _lpxFileService.GetAssetAsync(template.FilePath, name!).ConfigureAwait(false);
            if (bytes != null) _imageAssets.StoreAsset(name!, bytes);
        }
    }

    // Pola rzeczywiście używane przez szablon: tekstowe tokeny oraz pola danych (ContentSource)
    // tekstu i kodu kreskowego. Wartości literalne nie odwołują się do wiersza.
    private static IEnumerable<RenderIssue> CheckFields(string rowKey, LabelDocument document, IReadOnlyDictionary<string, string> data)
    {
        var merged = PlaceholderHelper.MergePlaceholders(document, data);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var field in FieldsUsedBy(document))
        {
            // Names are recorded before the underscore skip, so underscore fields still count as
            // used.
            used.Add(field);
            // Names starting with an underscore are never reported as missing.
            if (field.StartsWith('_')) continue;

            data.TryGetValue(field, out var cell);
            // A merged value equal to the field name itself counts as unresolved. If "SKU" merges
            // to "SKU", it is still missing when the row cell is blank.
            merged.TryGetValue(field, out var value);
            // Pole jest brakujące, gdy nie ma go w wierszu ani nie daje go scalona wartość
            // różna od samej nazwy pola.
            if (string.IsNullOrWhiteSpace(cell) && !(!string.IsNullOrWhiteSpace(value) && !string.Equals(value, field, StringComparison.Ordinal)))
                yield return new RenderIssue(rowKey, RenderIssueKind.MissingField, CoreText.Format("Render_MissingField", field));
        }

        // Wymagane pole promptowe bez DefaultValue i bez wartości w wierszu.
        foreach (var prompt in document.PromptFields)
        {
            if (!prompt.IsRequired || string.IsNullOrWhiteSpace(prompt.Name)) continue;
            // A whitespace-only cell counts as empty. A non-blank DefaultValue satisfies the
            // prompt.
            if (!(data.TryGetValue(prompt.Name, out var cell) && !string.IsNullOrWhiteSpace(cell))
                && string.IsNullOrWhiteSpace(prompt.DefaultValue))
                yield return new RenderIssue(rowKey, RenderIssueKind.EmptyRequiredField, CoreText.Format("Render_EmptyRequiredField", prompt.Name));
        }

        // Every column not matched case-insensitively by a used field, and not starting with an
        // underscore, is reported once.
        foreach (var column in data.Keys)
        {
            if (!column.StartsWith('_') && !used.Contains(column))
                yield return new RenderIssue(rowKey, RenderIssueKind.UnusedColumn, CoreText.Format("Render_UnusedColumn", column));
        }
    }

    /// <summary>
    /// Tekstowe tokeny <c>{NAME}</c> oraz pola danych ( <see cref="ContentSource"/> ) tekstu
    /// i kodu kreskowego. Wartość literalna nie jest polem.
    /// </summary>
    private static IEnumerable<string> FieldsUsedBy(LabelDocument document)
    {
        foreach (var element in document.Elements)
        {
            var (content, source) = element switch
            {
                TextElement text => (text.Content, text.DataSource),
                BarcodeElement barcode => (barcode.Content, barcode.DataSource),
                _ => ((string?)null, null),
            };
            // The captured token is trimmed, so "{ SKU }" yields "SKU". The pattern excludes
            // braces inside the token, so "{{A}}" yields "A".
            if (!string.IsNullOrEmpty(content))
                foreach (Match match in TokenPattern.Matches(content))
                    yield return match.Groups[1].Value.Trim();

            if (source != null)
                foreach (var segment in source.Segments)
                    if (segment.Kind is ContentSegmentKind.Field or ContentSegmentKind.TableCell or ContentSegmentKind.DictionaryValue
                        && !string.IsNullOrWhiteSpace(segment.FieldName))
                        yield return segment.FieldName!;
        }
    }

    private IEnumerable<RenderIssue> Render(
        string rowKey,
        LabelDocument document,
        IReadOnlyDictionary<string, string> data)
    {
        // A label with a zero or negative size is not rendered and produces no issue.
        double widthMm = document.Metadata.Width, heightMm = document.Metadata.Height;
        if (widthMm <= 0 || heightMm <= 0) yield break;

        // The height keeps the label's aspect at 400 px wide. For example, 100 × 50 mm gives 200
        // px. The minimum is 1 px.
        var height = Math.Max(1, (int)(PreviewWidthPx * (heightMm / widthMm)));
        using var surface = SKSurface.Create(new SKImageInfo(PreviewWidthPx, height));
        if (surface is null) yield break;

        // Pixels per inch for the preview: 400 px over 100 mm is 400 / 100 × 25.4 = 101.6.
        var target = new SkiaRenderTarget(surface.Canvas, PreviewWidthPx / widthMm * 25.4);
        var merged = PlaceholderHelper.MergePlaceholders(document, data);
        RenderIssue? problem = null;
        try
        {
            // Cancellation propagates. Any other failure becomes a single issue, and barcode
            // errors are reported separately from general render failures.
            _renderer.RenderLabel(document, target, merged, false, true);
        }
        catch (BarcodeGenerationException ex)
        {
            problem = new RenderIssue(rowKey, RenderIssueKind.BarcodeInvalid, CoreText.Format("Render_BarcodeInvalid", ex.Message));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            problem = new RenderIssue(rowKey, RenderIssueKind.RenderFailed, CoreText.Format("Render_Failed", ex.Message));
        }
        // Yields at most one issue per row. The yield sits after the try because C# forbids yield
        // return inside a try that has a catch.
        if (problem is not null) yield return problem;
    }
}

public sealed record RenderIssue(string RowKey, RenderIssueKind Kind, string Message);
