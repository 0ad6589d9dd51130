using System;
using System.Collections.Generic;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Printing;

public static class SheetComposer
{
    /// <summary>
    /// Page size after the document's print rotation, with width and height swapped for quarter
    /// turns.
    /// </summary>
    public static (double Width, double Height) PageSize(LabelDocument document, SheetLayout layout) =>
        Rendering.PrintOrientation.PageSize(document.Metadata.PrintRotation, layout.SheetWidthMm, layout.SheetHeightMm);

    public static void PaintPage(
        ILabelRenderer renderer,
        IRenderTarget target,
        LabelDocument document,
        SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        ref int labelIndex,
        int slotStart,
        bool addWatermark,
        SheetCounterMode counterMode,
        Action<int>? onBeforeLabel = null,
        int copiesPerPage = 1)
    {
        // Pop is called only when Push reported a rotation, keeping the save and restore calls
        // balanced.
        bool rotated = Rendering.PrintOrientation.Push(target, document.Metadata.PrintRotation, layout.SheetWidthMm, layout.SheetHeightMm);
        PaintSheet(renderer, target, document, layout, labelData, ref labelIndex, slotStart, addWatermark, counterMode, onBeforeLabel, copiesPerPage);
        if (rotated)
        {
            Rendering.PrintOrientation.Pop(target);
        }
    }

    /// <summary>
    /// Fills grid cells row by row, skipping the first slotStart slots, and advances labelIndex
    /// through the caller's reference so the next sheet resumes where this one stopped.
    /// </summary>
    public static void PaintSheet(
        ILabelRenderer renderer,
        IRenderTarget target,
        LabelDocument document,
        SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        ref int labelIndex,
        int slotStart,
        bool addWatermark,
        SheetCounterMode counterMode,
        Action<int>? onBeforeLabel = null,
        int copiesPerPage = 1)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(labelData);

        double labelWidth = document.Metadata.Width;
        double labelHeight = document.Metadata.Height;
        int columns = Math.Max(1, layout.Columns);
        int rows = Math.Max(1, layout.Rows);

        // Clears the whole sheet to white before any label is drawn.
        target.DrawRectangle(0, 0, layout.SheetWidthMm, layout.SheetHeightMm, "#FFFFFF", null, 0);

        int slot = 0;
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                if (slot < slotStart)
                {
                    slot++;
                    continue;
                }
                // Stops as soon as the data runs out, leaving the remaining cells blank.
                if (labelIndex >= labelData.Count)
                {
                    return;
                }
                if (counterMode == SheetCounterMode.PerLabelCallback && onBeforeLabel is not null)
                {
                    // Invoked before drawing so the callback can change document state for this
                    // label.
                    onBeforeLabel(labelIndex);
                }

                (double x, double y) = layout.GetCellOrigin(column, row, labelWidth, labelHeight);
                target.SaveState();
                target.Translate(x, y);
                // The page context receives the 1-based label number and the total label count.
                IReadOnlyDictionary<string, string> data = Data.PageContext.Augment(labelData[labelIndex], labelIndex + 1, labelData.Count, copiesPerPage);
                renderer.RenderLabel(document, target, data, addWatermark, false);
                target.RestoreState();

                if (counterMode == SheetCounterMode.AdvanceAfterEachLabel)
                {
                    AdvanceCounters(document);
                }

                labelIndex++;
                slot++;
            }
        }
    }

    /// <summary>
    /// Advances each enabled text counter by its step, then the counters in the data sources of
    /// text, barcode and RFID elements.
    /// </summary>
    public static void AdvanceCounters(LabelDocument document)
    {
        foreach (ElementBase element in document.Elements)
        {
            if (element is TextElement text && text.CounterEnabled)
            {
                text.CounterCurrentValue += text.CounterStep;
            }

            switch (element)
            {
                case TextElement t:
                    Data.ContentSourceEvaluator.AdvanceCounters(t.DataSource);
                    break;
                case BarcodeElement bc:
                    Data.ContentSourceEvaluator.AdvanceCounters(bc.DataSource);
                    break;
                case RfidElement r:
                    Data.ContentSourceEvaluator.AdvanceCounters(r.DataSource);
                    break;
            }
        }
    }
}
