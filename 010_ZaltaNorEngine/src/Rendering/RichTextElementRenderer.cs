/*
 * Draws a rich-text element as a list of styled runs, skipping it when it is hidden. Each run's
 * text has its placeholders filled in, and its Bold and Italic flags become "Bold", "Italic" or
 * "Normal" strings before a single DrawRichText call. A nonzero rotation is applied around the
 * element's centre between SaveState and RestoreState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Rendering;

public sealed class RichTextElementRenderer : IElementRenderer<RichTextElement>
{
    public void Render(RichTextElement element,
        IRenderTarget target,
        IReadOnlyDictionary<string, string> placeholders)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(target);

        if (!element.IsVisible) return;

        // The pivot is the box centre: X 10 and Width 40 give a pivot x of 30.
        if (element.Rotation != 0)
        {
            target.SaveState();
            target.Rotate(element.Rotation,
                element.X + element.Width / 2,
                element.Y + element.Height / 2);
        }

        // ToList resolves every run's placeholders once, before drawing starts.
        var resolvedRuns = element.Runs.Select(run => (
            Text: PlaceholderHelper.Resolve(run.Text, placeholders),
            run.FontFamily,
            run.FontSize,
            FontWeight: run.Bold ? "Bold" : "Normal",
            FontStyle: run.Italic ? "Italic" : "Normal",
            run.Color,
            run.Underline)).ToList();

        target.DrawRichText(resolvedRuns, element.X, element.Y, element.Width, element.Height);

        // Restoring only when state was saved keeps SaveState and RestoreState paired.
        if (element.Rotation != 0)
            target.RestoreState();
    }
}
