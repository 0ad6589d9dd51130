/*
 * Encodes content with ZXing.Net and turns the symbol's dark modules into rectangles in
 * millimetres: one rectangle per run of dark modules in a row, so a one-dimensional code gives one
 * rectangle per bar. MaxiCode and Micro QR have no encoder in the served packages and are refused.
 */
using System;
using System.Collections.Generic;
using ZXing;
using ZXing.Common;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Barcodes
{
    public static class BarcodeVectorizer
    {
        public static List<BarcodeRect> GenerateRectangles(string content, BarcodeType type, double moduleWidth)
        {
            var format = type switch
            {
                BarcodeType.Code128 => BarcodeFormat.CODE_128,
                BarcodeType.EAN13 or BarcodeType.ISBN => BarcodeFormat.EAN_13,
                BarcodeType.EAN8 => BarcodeFormat.EAN_8,
                BarcodeType.UPCA => BarcodeFormat.UPC_A,
                BarcodeType.UPCE => BarcodeFormat.UPC_E,
                BarcodeType.ITF14 => BarcodeFormat.ITF,
                BarcodeType.QRCode => BarcodeFormat.QR_CODE,
                BarcodeType.DataMatrix => BarcodeFormat.DATA_MATRIX,
                BarcodeType.PDF417 => BarcodeFormat.PDF_417,
                BarcodeType.Aztec => BarcodeFormat.AZTEC,
                _ => throw new BarcodeGenerationException($"{type} barcodes cannot be encoded."),
            };

            // Fixed-length GS1 codes one digit short get their check digit, as the printed digits do.
            var encoded = BarcodeChecksums.AppendCheckDigitIfMissing(content, type == BarcodeType.ISBN ? BarcodeType.EAN13 : type);
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.MARGIN] = 0,
                [EncodeHintType.CHARACTER_SET] = "UTF-8",
            };

            BitMatrix matrix;
            try
            {
                // Width and height 0 give the symbol at one pixel per module.
                matrix = new MultiFormatWriter().encode(encoded, format, 0, 0, hints);
            }
            catch (Exception ex) when (ex is ArgumentException or WriterException or InvalidOperationException or IndexOutOfRangeException)
            {
                throw new BarcodeGenerationException($"'{content}' cannot be encoded as {type}: {ex.Message}", ex);
            }

            var rects = new List<BarcodeRect>();
            for (var y = 0; y < matrix.Height; y++)
            {
                var x = 0;
                while (x < matrix.Width)
                {
                    if (!matrix[x, y])
                    {
                        x++;
                        continue;
                    }
                    var start = x;
                    while (x < matrix.Width && matrix[x, y]) x++;
                    rects.Add(new BarcodeRect(start * moduleWidth, y * moduleWidth, (x - start) * moduleWidth, moduleWidth));
                }
            }

            // A one-dimensional code repeats the same row; its first row is the symbol.
            if (format is not (BarcodeFormat.QR_CODE or BarcodeFormat.DATA_MATRIX or BarcodeFormat.PDF_417 or BarcodeFormat.AZTEC))
            {
                rects.RemoveAll(r => r.Y > 0);
            }
            return rects;
        }
    }
}
