using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaNor.Core.GS1;

/// <summary>
/// Static database of commonly used GS1 Application Identifiers (AIs),
/// based on the GS1 General Specifications.
/// </summary>
/// <remarks>
/// <para>
/// This is not exhaustive — GS1 defines several hundred AIs across dozens of categories.
/// The most commonly encountered AIs are included here.
/// </para>
/// </remarks>
public static class Gs1Database
{
    // Possible AI code lengths in digits
    private static readonly int[] AiLengths = [2, 3, 4];

    private static readonly FrozenDictionary<string, Gs1ApplicationIdentifierDefinition> Definitions =
        BuildDefinitions().ToFrozenDictionary(d => d.AI);

    /// <summary>
    /// Looks up an AI definition by its AI code prefix (2, 3, or 4 digits).
    /// </summary>
    /// <param name="ai">The AI code to look up.</param>
    /// <param name="definition">The matching definition, or <c>null</c> if not found.</param>
    /// <returns><c>true</c> when a definition was found.</returns>
    public static bool TryGet(string ai, out Gs1ApplicationIdentifierDefinition? definition)
        => Definitions.TryGetValue(ai, out definition);

    /// <summary>
    /// Returns all AI definitions whose AI code starts with the specified prefix.
    /// </summary>
    /// <example>FindByPrefix("310") matches all net-weight variants.</example>
    /// <param name="prefix">2-digit or partial AI code to search.</param>
    /// <returns>Matching definitions.</returns>
    public static IEnumerable<Gs1ApplicationIdentifierDefinition> FindByPrefix(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        return Definitions.Values.Where(d => d.AI.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// All known AI definitions, sorted by AI code.
    /// </summary>
    public static IEnumerable<Gs1ApplicationIdentifierDefinition> All
        => Definitions.Values.OrderBy(d => d.AI, StringComparer.Ordinal);

    // -------------------------------------------------------------------------
    // Database construction
    // -------------------------------------------------------------------------

    private static IEnumerable<Gs1ApplicationIdentifierDefinition> BuildDefinitions()
    {
        // --- Identification -------------------------------------------------------

        yield return Ai("00", "Serial Shipping Container Code",   "SSCC",         18, numericOnly: true);
        yield return Ai("01", "Global Trade Item Number",          "GTIN",         14, numericOnly: true);
        yield return Ai("02", "Content (GTIN of contained trade items)", "CONTENT", 14, numericOnly: true);

        // --- Dates ----------------------------------------------------------------

        yield return Ai("10", "Batch/Lot Number",                  "LOT",          1,  maxLength: 20, numericOnly: false);
        yield return Ai("11", "Production Date (YYMMDD)",          "PROD DATE",    6,  numericOnly: true);
        yield return Ai("12", "Due Date (YYMMDD)",                 "DUE DATE",     6,  numericOnly: true);
        yield return Ai("13", "Packaging Date (YYMMDD)",           "PACK DATE",    6,  numericOnly: true);
        yield return Ai("15", "Best Before Date (YYMMDD)",         "BEST BEFORE",  6,  numericOnly: true);
        yield return Ai("16", "Sell By Date (YYMMDD)",             "SELL BY",      6,  numericOnly: true);
        yield return Ai("17", "Expiry Date (YYMMDD)",              "USE BY OR EXPIRY", 6, numericOnly: true);

        // --- Variants and serial numbers -----------------------------------------

        yield return Ai("20", "Internal Product Variant",          "VARIANT",      2,  numericOnly: true);
        yield return Ai("21", "Serial Number",                     "SERIAL",       1,  maxLength: 20, numericOnly: false);
        yield return Ai("22", "Consumer Product Variant",          "CPV",          1,  maxLength: 20, numericOnly: false);

        // --- Quantities -----------------------------------------------------------

        yield return Ai("30", "Variable Count of Items",           "VAR. COUNT",   1,  maxLength: 8, numericOnly: true);
        yield return Ai("37", "Number of Units Contained",         "COUNT",        1,  maxLength: 8, numericOnly: true);

        // --- Net weight (kg) — 10 variants based on decimal places ---------------

        for (int decimalPos = 0; decimalPos <= 9; decimalPos++)
        {
            string ai = $"310{decimalPos}";
            string decimalLabel = decimalPos == 0 ? "no decimal" : $"{decimalPos} decimal place{(decimalPos > 1 ? "s" : "")}";
            yield return Ai(ai, $"Net Weight, kg ({decimalLabel})", "NET WEIGHT (kg)", 6, numericOnly: true);
        }

        // --- Order and location numbers -------------------------------------------

        yield return Ai("400", "Customer's Purchase Order Number", "ORDER NUMBER", 1, maxLength: 30, numericOnly: false);
        yield return Ai("401", "Global Identification Number for Consignment", "GINC", 1, maxLength: 30, numericOnly: false);
        yield return Ai("410", "Ship To / Deliver To Global Location Number", "SHIP TO LOC", 13, numericOnly: true);
        yield return Ai("411", "Bill To / Invoice To GLN",         "BILL TO",      13, numericOnly: true);
        yield return Ai("412", "Purchased From GLN",               "PURCHASE FROM", 13, numericOnly: true);
        yield return Ai("413", "Ship For / Deliver For GLN",       "SHIP FOR LOC", 13, numericOnly: true);
        yield return Ai("414", "Identification of a Physical Location", "LOC No",  13, numericOnly: true);

        // --- Pricing --------------------------------------------------------------

        yield return Ai("8005", "Price Per Unit of Measure",       "PRICE PER UNIT", 6, numericOnly: true);

        // --- Web/product data -----------------------------------------------------

        yield return Ai("8200", "Extended Packaging URL",          "PRODUCT URL",  1, maxLength: 70, numericOnly: false);
    }

    // Short factory helpers for readability
    internal static Gs1ApplicationIdentifierDefinition Ai(
        string ai, string name, string dataTitle, int length, bool numericOnly = true)
        => new(ai, name, dataTitle, length, length, IsFixedLength: true, numericOnly);

    internal static Gs1ApplicationIdentifierDefinition Ai(
        string ai, string name, string dataTitle, int minLength, int maxLength, bool numericOnly = false)
        => new(ai, name, dataTitle, minLength, maxLength, IsFixedLength: false, numericOnly);
}
