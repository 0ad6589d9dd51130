using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaNor.Core.Interfaces;
using SkiaSharp;

namespace ZaltaNor.Engine.Rendering;

public sealed partial class SkiaRenderTarget : IRenderTarget
{
    private readonly SKCanvas _canvas;

    public double DPI { get; }

    /// <summary>
    /// When set, images are drawn the way a printer of this resolution dithers them
    /// (<see cref="ImageDithering"/>), so previews show what the print will look like.
    /// </summary>
    public double? DitherPreviewDpi { get; set; }
}
