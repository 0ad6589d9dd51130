using System;
using System.IO;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Licensing;

namespace ZaltaNor.PrintStation.Services;

/// <summary>The print station's one watermark decision, from the current licence and the label's own stamp.</summary>
public class LabelOutputPolicy
{
    /// <summary>Refuses every watermark request. Stations built without the licensing collaborators resolve
    /// this, so service-locator callers need not weigh whether one is registered.</summary>
    public static LabelOutputPolicy Never { get; } = new();

    private readonly ILicenseService? _license;
    private readonly TrialLicenseService? _trial;

    /// <summary>Needs both licensing collaborators, or neither — <see cref="Never"/> covers the absence.</summary>
    public LabelOutputPolicy(ILicenseService license, TrialLicenseService trial)
    {
        _license = license;
        _trial = trial;
    }

    private LabelOutputPolicy() { }

    /// <summary>A label file that cannot be read counts as being of unknown origin.</summary>
    public virtual async System.Threading.Tasks.Task<bool> ShouldWatermarkAsync(string labelPath)
    {
        // Only the Never instance reaches this with null collaborators, and it always answers no
        // watermark.
        if (_license is null || _trial is null) return false;
        var origin = await ReadOriginAsync(labelPath);
        return LicenseMode.ShouldWatermark(_license, _trial, origin);
    }

    private static async System.Threading.Tasks.Task<LabelOrigin> ReadOriginAsync(string labelPath)
    {
        try
        {
            var integrity = await LpxIntegrityFile.ReadAsync(labelPath).ConfigureAwait(false);
            return LabelStamp.Resolve(integrity.ContentHash, integrity.Stamp, integrity.LegacyTag, integrity.LabelJson);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only read, access and format failures are caught; any other exception still
            // propagates to the caller.
            return LabelOrigin.None;
        }
    }
}
