/*
 * Turns text into barcode rectangles: blank text or no rectangles gives the empty result,
 * one-dimensional codes are stretched vertically to the requested height, and the extent comes
 * from the final rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Barcodes
{
    public sealed class BarcodeGenerator
    {
        /// <summary>
        /// 1D barcode'lar üçin height1D dikeliginde çekýär.
        /// </summary>
        public BarcodeGenerationResult Generate(
            string content, BarcodeType barcodeType,
            double moduleWidth, double height1D = 10)
        {
            if (string.IsNullOrWhiteSpace(content))
                return BarcodeGenerationResult.Empty;

            var is2D = TwoDimensionalTypes.Contains(barcodeType);

            var rects = BarcodeVectorizer.GenerateRectangles(content, barcodeType, moduleWidth);
            // Guards the Max calls below, which throw on an empty sequence.
            if (rects.Count == 0)
                return BarcodeGenerationResult.Empty;

            if (!is2D)
                rects = ScaleTo1DHeight(rects, height1D);

            // The extent is the farthest right and bottom edge, not a sum, so any offset from the
            // origin counts toward it.
            var totalWidth = rects.Max(r => r.X + r.Width);
            var totalHeight = rects.Max(r => r.Y + r.Height);

            return new BarcodeGenerationResult(rects, totalWidth, totalHeight, is2D);
        }

        private static List<BarcodeRect> ScaleTo1DHeight(List<BarcodeRect> rects, double targetHeight)
        {
            var currentMaxY = rects.Max(r => r.Y + r.Height);
            if (currentMaxY <= 0) return rects;

            // E.g. bars reaching 2 with a target of 10 give scale 5: Y 0, Height 2 becomes Height
            // 10; X and Width stay.
            var scale = targetHeight / currentMaxY;
            // Within this tolerance the original list is returned as is instead of being copied.
            if (Math.Abs(scale - 1.0) < 1e-9) return rects;

            var result = new List<BarcodeRect>(rects.Count);
            foreach (var r in rects)
                result.Add(r with { Y = r.Y * scale, Height = r.Height * scale });
            return result;
        }

        private static readonly HashSet<BarcodeType> TwoDimensionalTypes = new()
        {
            BarcodeType.QRCode,
            BarcodeType.DataMatrix,
            BarcodeType.PDF417,
            BarcodeType.Aztec,
            BarcodeType.MicroQR,
            BarcodeType.MaxiCode,
        };
    }
}
