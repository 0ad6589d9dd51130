/*
 * Holds barcode rectangles with their overall width, height and 2D flag; Empty stands for
 * zero-size output with no rectangles.
 */
using System.Collections.Generic;

namespace ZaltaNor.Engine.Barcodes
{
    public sealed record BarcodeGenerationResult(
        List<BarcodeRect> Rectangles,
        double TotalWidth,
        double TotalHeight,
        bool Is2D)
    {
        public static BarcodeGenerationResult Empty { get; } =
            new([], 0, 0, false);
    }
}
