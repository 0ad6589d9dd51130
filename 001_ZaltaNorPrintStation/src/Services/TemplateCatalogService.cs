using System.IO;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.Printing.Windows;

namespace ZaltaNor.PrintStation.Services;

/// <summary>
/// Builds the template list for one folder. Every .lpx file directly in it is loaded, in
/// case-insensitive name order. Its images are copied into the shared in-memory asset provider
/// before the thumbnail is rendered at size 200, and that provider is cleared after each file that
/// succeeds. A file that fails at any step still gets an entry with only its path and names.
/// </summary>
public sealed class TemplateCatalogService
{
    private readonly ILpxFileService _lpxService;
    private readonly ThumbnailService _thumbnailService;
    private readonly InMemoryImageAssetProvider _imageAssets;

    public TemplateCatalogService(ILpxFileService lpxService, ThumbnailService thumbnailService, InMemoryImageAssetProvider imageAssets)
    {
        _lpxService = lpxService;
        _thumbnailService = thumbnailService;
        _imageAssets = imageAssets;
    }

    public async Task<List<TemplateInfo>> ScanFolderAsync(string folderPath)
    {
        var templates = new List<TemplateInfo>();
        // A blank or missing folder returns an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return templates;

        var files = Directory.GetFiles(folderPath, "*.lpx", SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            try
            {
                var doc = await _lpxService.LoadAsync(file);
                // This must come before RenderThumbnail below, which draws from the same asset
                // provider.
                await PopulateImageAssetsAsync(file, doc);
                // The template's own name wins; a blank one falls back to the file name, e.g.
                // "shelf.lpx" gives "shelf".
                var name = string.IsNullOrWhiteSpace(doc.Metadata.Name)
                    ? Path.GetFileNameWithoutExtension(file)
                    : doc.Metadata.Name;

                var info = new TemplateInfo
                {
                    FilePath = file,
                    FileName = Path.GetFileName(file),
                    DisplayName = name,
                    WidthMm = doc.Metadata.Width,
                    HeightMm = doc.Metadata.Height,
                    Thumbnail = _thumbnailService.RenderThumbnail(doc, 200),
                };
                templates.Add(info);
                _imageAssets.Clear();
            }
            catch
            {
                // Don't let one corrupt file kill the whole scan.
                templates.Add(new TemplateInfo
                {
                    FilePath = file,
                    FileName = Path.GetFileName(file),
                    DisplayName = Path.GetFileNameWithoutExtension(file),
                });
            }
        }

        return templates;
    }

    private async Task PopulateImageAssetsAsync(string filePath, LabelDocument doc)
    {
        // Each distinct asset name, compared case-insensitively, is fetched once even when several
        // image elements use it; blank names are skipped.
        var assetNames = doc.Elements.OfType<ImageElement>()
            .Select(e => e.AssetFileName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var name in assetNames)
        {
            var bytes = await _lpxService.GetAssetAsync(filePath, name!);
            // An asset the file does not return is simply not stored.
            if (bytes != null)
                _imageAssets.StoreAsset(name!, bytes);
        }
    }
}
