using System;
using ZaltaNor.Core.Interfaces;

namespace ZaltaNor.Engine.Rendering;

public static class PrintOrientation
{
    public static int Normalize(int degrees)
    {
        // Maps any integer, including negatives, into 0 to 359; -90 becomes 270.
        int normalized = (degrees % 360 + 360) % 360;
        // Angles that are not right angles are treated as no rotation.
        return normalized is 90 or 180 or 270 ? normalized : 0;
    }

    public static (double, double) PageSize(int degrees, double w, double h)
    {
        int normalized = Normalize(degrees);
        // Quarter turns swap the page dimensions.
        return normalized is 90 or 270 ? (h, w) : (w, h);
    }

    public static bool Push(IRenderTarget target, int degrees, double w, double h)
    {
        ArgumentNullException.ThrowIfNull(target);
        int normalized = Normalize(degrees);
        // A false result means no state was saved, so the caller must not call Pop.
        if (normalized == 0 || w <= 0 || h <= 0)
        {
            return false;
        }

        // Must be matched by Pop after drawing.
        target.SaveState();
        switch (normalized)
        {
            case 90:
                // Rotating about (h/2, h/2) maps the w by h sheet into an h by w page whose origin
                // stays at the top left.
                target.Rotate(90, h / 2, h / 2);
                break;
            case 180:
                target.Rotate(180, w / 2, h / 2);
                break;
            case 270:
                target.Rotate(270, w / 2, w / 2);
                break;
        }
        return true;
    }

    public static void Pop(IRenderTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.RestoreState();
    }
}
