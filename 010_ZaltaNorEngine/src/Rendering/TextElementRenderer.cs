/*
 * Draws a text element with wrapping turned off, using its font, colour and alignments, and skips
 * it when it is hidden. The text comes from a segmented data source when there is one. Otherwise
 * it comes from Content, with placeholder, counter and date settings passed to
 * PlaceholderHelper.Resolve. A nonzero rotation is applied around the box centre between SaveState
 * and RestoreState.
 */
using System;
using System.Collections.Generic;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Engine.Rendering;

public sealed class TextElementRenderer : IElementRenderer<TextElement>
{
    public void Render(TextElement element,
        IRenderTarget target,
        IReadOnlyDictionary<string, string> placeholders)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(target);

        if (!element.IsVisible) return;

        // A DataSource with segments takes precedence, and then Content, counter and date settings
        // are ignored. A null DataSource, or one whose HasSegments is false, falls back to
        // Content, and the counter value goes in only when CounterEnabled is set, otherwise null.
        string resolved = element.DataSource is { HasSegments: true } ds
            ? ContentSourceEvaluator.Evaluate(ds, placeholders)
            : PlaceholderHelper.Resolve(
                element.Content,
                placeholders,
                counterValue: element.CounterEnabled ? element.CounterCurrentValue : null,
                counterPrefix: element.CounterPrefix,
                counterSuffix: element.CounterSuffix,
                counterPadding: element.CounterPadding,
                dateEnabled: element.DateEnabled,
                dateOffsetDays: element.DateOffsetDays,
                dateOffsetMonths: element.DateOffsetMonths,
                dateOffsetYears: element.DateOffsetYears,
                dateFormat: element.DateFormat);

        // Y 20 and Height 10 put the pivot y at 25.
        if (element.Rotation != 0)
        {
            target.SaveState();
            target.Rotate(element.Rotation,
                element.X + element.Width / 2,
                element.Y + element.Height / 2);
        }

        // Alignments are passed as their enum member names.
        target.DrawText(
            resolved,
            element.X, element.Y,
            element.Width, element.Height,
            element.FontFamily, element.FontSize,
            element.FontWeight, element.FontStyle,
            element.Color,
            element.HorizontalAlignment.ToString(),
            element.VerticalAlignment.ToString(),
            wrapText: false);

        // Only undo the state saved above.
        if (element.Rotation != 0)
            target.RestoreState();
    }
}
