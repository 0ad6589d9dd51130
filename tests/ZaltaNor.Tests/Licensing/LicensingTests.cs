/*
 * Exercises the licensing layer: the trial created on first use, refusal of a token whose
 * signature fails, the rules for watermarking and for the origin a saved label gets, and stamps
 * that tie an origin to a label's content hash.
 */
using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Cryptography;
using ZaltaNor.Licensing.Models;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.Licensing;

public class LicensingTests
{
    [Fact]
    public void The_trial_starts_on_first_use_with_fourteen_days()
    {
        // The environment variable is process-wide, so the old value is kept and put back in
        // finally; pointing it at a fresh temp folder leaves the service no earlier trial file.
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string data = TestEnvironment.NewTempFolder("data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            var trial = new TrialLicenseService();

            Assert.Equal(14, trial.DaysRemaining);
            Assert.True(trial.IsActive);
            Assert.False(trial.IsExpired);
            Assert.True(File.Exists(Path.Combine(data, "ZaltaNor", "trial.dat")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Fact]
    public void A_token_whose_signature_does_not_verify_is_refused_and_the_stored_one_stays()
    {
        string tokenPath = Path.Combine(TestEnvironment.NewTempFolder(), "activation.lic");
        File.WriteAllText(tokenPath, "stored");
        var service = new LicenseService(tokenPath);
        // The payload names the product but the signature passed is a blank 256-byte block, so the
        // token decodes yet cannot verify.
        string forged = TokenCodec.Encode(1, "{\"ProductId\":\"ZaltaNor\"}"u8.ToArray(), new byte[256]);

        var refused = Assert.Throws<LicenseException>(() => service.ImportToken(forged));

        Assert.Equal(LicenseState.InvalidSignature, refused.State);
        // The refusal comes before anything is written: the existing file keeps its text, and
        // because that text is no token the status stays invalid.
        Assert.Equal("stored", File.ReadAllText(tokenPath));
        Assert.False(service.Status.IsValid);
        Assert.Throws<LicenseException>(() => service.RequireFeature(Feature.Designer));
    }

    [Fact]
    public void Watermark_and_save_origin_follow_trial_expiry_and_print_only()
    {
        // An open trial: never print-only, never watermarked, saves as Trial.
        Assert.False(LicenseMode.IsPrintOnly(licenseValid: false, hasDesigner: false, trialActive: true));
        Assert.False(LicenseMode.ShouldWatermark(trialExpired: false, printOnly: false, LabelOrigin.None));
        Assert.Equal(LabelOrigin.Trial, LicenseMode.SaveOrigin(false, false, trialActive: true));

        // An expired trial watermarks everything and gives no origin.
        Assert.True(LicenseMode.ShouldWatermark(trialExpired: true, printOnly: false, LabelOrigin.Paid));
        Assert.Equal(LabelOrigin.None, LicenseMode.SaveOrigin(false, false, trialActive: false));

        // Print-only: a valid licence without the Designer watermarks labels without origin only.
        Assert.True(LicenseMode.IsPrintOnly(licenseValid: true, hasDesigner: false, trialActive: false));
        Assert.True(LicenseMode.ShouldWatermark(false, printOnly: true, LabelOrigin.None));
        // Under print-only the origin decides: a label saved during the trial prints without a
        // watermark, one with no origin gets it.
        Assert.False(LicenseMode.ShouldWatermark(false, printOnly: true, LabelOrigin.Trial));
        Assert.Equal(LabelOrigin.Paid, LicenseMode.SaveOrigin(licenseValid: true, hasDesigner: true, trialActive: false));
    }

    [Fact]
    public void A_label_stamp_verifies_only_against_its_own_content()
    {
        byte[] hash = [1, 2, 3, 4];
        string stamp = LabelStamp.Create(LabelOrigin.Paid, hash);

        Assert.Equal(LabelOrigin.Paid, LabelStamp.Resolve(hash, stamp, null, []));
        Assert.Equal(LabelOrigin.None, LabelStamp.Resolve([9, 9], stamp, null, []));
        // Swapping the origin word inside the stamp breaks verification just as a different hash
        // does, so the origin can't be edited by hand.
        Assert.Equal(LabelOrigin.None, LabelStamp.Resolve(hash, stamp.Replace("paid", "trial"), null, []));
        Assert.Throws<ArgumentException>(() => LabelStamp.Create(LabelOrigin.None, hash));
    }
}
