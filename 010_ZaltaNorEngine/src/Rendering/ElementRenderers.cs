using System;
using System.Collections.Generic;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Barcodes;

namespace ZaltaNor.Engine.Rendering;

/// <summary>
/// Builds the per-element renderers used by the engine, keyed by the closed generic renderer
/// interface for each element model.
/// </summary>
public static class ElementRenderers
{
    public static IServiceProvider CreateProvider(IImageAssetProvider imageAssets)
    {
        ArgumentNullException.ThrowIfNull(imageAssets);
        // One barcode generator instance is shared by the barcode renderer and the provider's own
        // entry.
        BarcodeGenerator barcodeGenerator = new();

        return new FixedServiceProvider(new Dictionary<Type, object>
        {
            [typeof(IElementRenderer<TextElement>)] = new TextElementRenderer(),
            [typeof(IElementRenderer<RichTextElement>)] = new RichTextElementRenderer(),
            [typeof(IElementRenderer<BarcodeElement>)] = new BarcodeElementRenderer(barcodeGenerator),
            [typeof(IElementRenderer<ShapeElement>)] = new ShapeElementRenderer(),
            [typeof(IElementRenderer<ImageElement>)] = new ImageElementRenderer(imageAssets),
            [typeof(IImageAssetProvider)] = imageAssets,
            [typeof(BarcodeGenerator)] = barcodeGenerator
        });
    }

    private sealed class FixedServiceProvider(IReadOnlyDictionary<Type, object> services) : IServiceProvider
    {
        /// <summary>
        /// Unregistered types yield null rather than throwing, matching the IServiceProvider
        /// contract.
        /// </summary>
        public object? GetService(Type serviceType) => services.TryGetValue(serviceType, out object? service) ? service : null;
    }
}
