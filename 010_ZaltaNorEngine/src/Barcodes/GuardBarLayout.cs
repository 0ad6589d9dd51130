using System.Collections.Generic;
using System.Linq;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Barcodes
{
    /// <summary>
    /// The geometry of the long guard bars on GS1-standard barcodes, and the digit groups
    /// printed between and beside them.
    /// </summary>
    public static class GuardBarLayout
    {
        /// <summary>
        /// The width in modules of the space for a digit printed outside the guard bars.
        /// </summary>
        public const double OutsideDigitModules = 7.0;

        /// <summary>
        /// The extension of the guard bars below the bar height, as a fraction of it.
        /// </summary>
        public const double GuardExtensionRatio = 0.5;

        /// <summary>
        /// Whether a symbology has guard bars at all. Code 128 and the other alphanumeric
        /// symbologies don't.
        /// </summary>
        public static bool Applies(BarcodeType type)
        {
            return type == BarcodeType.EAN13
                || type == BarcodeType.UPCA
                || type == BarcodeType.EAN8
                || type == BarcodeType.UPCE
                || type == BarcodeType.ISBN;
        }

        /// <summary>
        /// The length of the symbol in modules: 67 for EAN-8, 51 for UPC-E, 95 for the others.
        /// </summary>
        public static int Modules(BarcodeType type)
        {
            return type switch
            {
                BarcodeType.EAN8 => 67,
                BarcodeType.UPCE => 51,
                _ => 95,
            };
        }

        /// <summary>
        /// Whether the module (in the 0 to Modules range) is part of a long guard bar.
        /// The EAN-13 guards are the outer edges, 0 to 2 and 92 to 94, and the middle 45 to 49;
        /// on UPC-A the bars of the first and last digit are long as well.
        /// </summary>
        public static bool IsGuardModule(BarcodeType type, int module)
        {
            // Modules 3 to 44 are the left digits and 50 to 91 the right ones, so the middle guard
            // is 45 to 49 on both EAN-13 and UPC-A; UPC-A also lengthens 3 to 9 and 85 to 91.
            return type switch
            {
                BarcodeType.EAN8 => module < 36
                    ? module < 3 || module >= 31
                    : module >= 64,
                BarcodeType.UPCE => module < 3 || module >= 45,
                BarcodeType.UPCA => module < 50
                    ? module < 10 || module >= 45
                    : module >= 85,
                _ => module < 50
                    ? module < 3 || module >= 45
                    : module >= 92,
            };
        }

        /// <summary>
        /// The space for digits printed outside the guard bars, in modules off the barcode:
        /// none for EAN-8, both sides for UPC-A and UPC-E, the left side only for the others.
        /// </summary>
        public static (double Left, double Right) OutsideModules(BarcodeType type)
        {
            return type switch
            {
                BarcodeType.EAN8 => (0.0, 0.0),
                BarcodeType.UPCA or BarcodeType.UPCE => (OutsideDigitModules, OutsideDigitModules),
                _ => (OutsideDigitModules, 0.0),
            };
        }

        /// <summary>
        /// The full GTIN the symbol encodes: the number and, where it has one, the check digit
        /// (a six-digit UPC-E gets its number system digit and check digit added; an
        /// absent check digit is recomputed). Null when the content isn't a valid GTIN.
        /// </summary>
        public static string? FullDigits(BarcodeType type, string content)
        {
            if (string.IsNullOrEmpty(content) || !content.All(char.IsAsciiDigit))
            {
                return null;
            }

            if (type == BarcodeType.UPCE)
            {
                if (content.Length == 6)
                {
                    // A bare six-digit UPC-E gets number system 0, so "123456" becomes "0123456".
                    content = "0" + content;
                }

                // Only number systems 0 and 1 are valid for UPC-E; anything else falls through and
                // returns null unless it is eight digits long.
                if (content.Length == 7 && (content[0] == '0' || content[0] == '1'))
                {
                    // The check digit is computed on the expanded UPC-A form, not on the seven
                    // UPC-E digits.
                    return content + (char)('0' + BarcodeChecksums.ComputeGtinCheckDigit(ExpandUpcE(content)));
                }

                // Eight digits are taken as they stand, with the check digit left unverified.
                return content.Length == 8 ? content : null;
            }

            // An ISBN is encoded as an EAN-13, so it follows the EAN-13 length and check digit
            // rules.
            var gtinType = type == BarcodeType.ISBN ? BarcodeType.EAN13 : type;
            var normalized = BarcodeChecksums.AppendCheckDigitIfMissing(content, gtinType);
            // Content that is too short or too long for the type, even after the check digit is
            // added, is rejected.
            return normalized.Length == BarcodeChecksums.GetGtinFullLength(gtinType) ? normalized : null;
        }

        /// <summary>
        /// A run of digits printed between two module positions of the symbol.
        /// </summary>
        public readonly record struct DigitGroup(string Text, double FromModule, double ToModule);

        /// <summary>
        /// The digit groups of the symbol with the module range each one is printed in
        /// (see <see cref="DigitGroup"/>).
        /// </summary>
        public static IReadOnlyList<DigitGroup> Groups(BarcodeType type, string digits)
        {
            // Digits must be the full GTIN from FullDigits; a shorter string makes the slices
            // below throw.
            switch (type)
            {
                case BarcodeType.EAN8:
                    return new[]
                    {
                        new DigitGroup(digits[..4], 3, 31), new DigitGroup(digits[4..], 36, 64),
                    };
                case BarcodeType.UPCA:
                    return new[]
                    {
                        new DigitGroup(digits[..1], -OutsideDigitModules, -0.5),
                        new DigitGroup(digits.Substring(1, 5), 10, 45),
                        new DigitGroup(digits.Substring(6, 5), 50, 85),
                        new DigitGroup(digits[11..], 95.5, 102),
                    };
                case BarcodeType.UPCE:
                    return new[]
                    {
                        new DigitGroup(digits[..1], -OutsideDigitModules, -0.5),
                        new DigitGroup(digits[1..7], 3, 45),
                        new DigitGroup(digits[7..], 51.5, 58),
                    };
                default:
                    return new[]
                    {
                        new DigitGroup(digits[..1], -OutsideDigitModules, -0.5),
                        new DigitGroup(digits[1..7], 3, 45),
                        new DigitGroup(digits[7..], 50, 92),
                    };
            }
        }

        /// <summary>
        /// Expands a UPC-E number (number system digit + six digits) to its UPC-A form
        /// without the check digit.
        /// </summary>
        public static string ExpandUpcE(string numberSystemAndSix)
        {
            var numberSystem = numberSystemAndSix[0];
            var six = numberSystemAndSix.Substring(1, 6);
            // The last of the six digits decides where the zeros go; for example "0123453" expands
            // to "01230000045".
            var expanded = six[5] switch
            {
                '0' or '1' or '2' => $"{six[0]}{six[1]}{six[5]}0000{six[2]}{six[3]}{six[4]}",
                '3' => $"{six[0]}{six[1]}{six[2]}00000{six[3]}{six[4]}",
                '4' => $"{six[0]}{six[1]}{six[2]}{six[3]}00000{six[4]}",
                _ => $"{six[0]}{six[1]}{six[2]}{six[3]}{six[4]}0000{six[5]}",
            };
            return numberSystem + expanded;
        }
    }
}
