/*
 * A template saved through LpxFileService into a temp folder feeds the render check, the template
 * resolver, the archive and the reprint service, with images served from an in-memory provider.
 * The licence test changes process-wide state in AutomationLicense and EngineLicense and puts it
 * back in finally, so the gate stays as the other tests expect.
 */
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Windows;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Licensing.Models;
using ZaltaNor.Printing.Windows;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.AutomationWindows;

/// <summary>
/// The automation's Windows side as far as it runs without WPF: licence gate, render check,
/// template resolver and archive, reprint refusals. Printing to a spooler is not run here.
/// </summary>
public class AutomationWindowsTests
{
    /// <summary>
    /// One LpxFileService serves every test, both for saving and for loading templates.
    /// </summary>
    private static readonly LpxFileService Lpx = new();

    /// <summary>
    /// Each call builds a renderer on its own in-memory image store.
    /// </summary>
    private static LabelRenderer NewRenderer() => new(ElementRenderers.CreateProvider(new InMemoryImageAssetProvider()));

    /// <summary>A 50 x 30 mm label with a field token, a barcode from a column and a required prompt.</summary>
    private static async Task<string> SaveTemplateAsync(string folder, string name = "box", string title = "Box")
    {
        var document = new LabelDocument();
        document.Metadata.Name = title;
        document.Metadata.Width = 50;
        document.Metadata.Height = 30;
        // The text needs SKU and Batch, the barcode needs EAN as a valid EAN-13, and Batch is also
        // a required prompt. So one template can raise several kinds of render issue.
        document.Elements.Add(new TextElement { Content = "{SKU} / {Batch}", X = 1, Y = 1, Width = 40, Height = 8 });
        document.Elements.Add(new BarcodeElement { Content = "{EAN}", BarcodeType = BarcodeType.EAN13, X = 1, Y = 10, Width = 40, Height = 15 });
        document.PromptFields.Add(new PromptField { Name = "Batch", PromptText = "Batch", IsRequired = true });
        var path = Path.Combine(folder, name + ".lpx");
        await Lpx.SaveAsync(document, path);
        return path;
    }

    [Fact]
    public void Licence_trial_allows_the_service_and_without_trial_or_licence_refuses_as_not_activated()
    {
        AutomationLicense.Configure();
        try
        {
            // On this machine no licence token is valid, so the open trial is what lets the run go.
            var status = EngineLicense.Current.Status;
            Assert.False(AutomationLicense.Grants(status));
            Assert.True(AutomationLicense.IsAllowed(status));
            Assert.Null(AutomationLicense.Refusal(status));
            Assert.True(AutomationLicense.IsRunningOnTrial(status));
            // The remaining trial days lie between 1 and 14, and the badge text contains that
            // number.
            Assert.InRange(AutomationLicense.TrialDaysRemaining, 1, 14);
            Assert.Contains(AutomationLicense.TrialDaysRemaining.ToString(), AutomationLicense.TrialBadge(status));

            // Once the trial check returns false, the gate refuses runs and no status counts as a
            // trial run.
            AutomationLicense.ConfigureForTesting(() => false);
            // A not-activated status carries its own message; the refusal still names activation.
            Assert.Equal(CoreText.Get("License_NotActivated"), AutomationLicense.Refusal(LicenseStatus.NotActivated()));
            // A missing status gets the same refusal as a not-activated one.
            Assert.Equal(CoreText.Get("License_NotActivated"), AutomationLicense.Refusal(null));
            var expired = new LicenseStatus(LicenseState.Expired, null, "expired on 1 May", 0);
            // For other refused states, the status's own message is placed into the
            // License_Invalid text.
            Assert.Equal(CoreText.Format("License_Invalid", "expired on 1 May"), AutomationLicense.Refusal(expired));
            // The status from before is unchanged, so this flips only because the trial check now
            // answers false.
            Assert.False(AutomationLicense.IsRunningOnTrial(status));
        }
        finally
        {
            // The trial-open state the programs run in; the engine's gate back to its default.
            AutomationLicense.Configure();
            EngineLicense.Reset();
        }
    }

    [Fact]
    public async Task Render_check_flags_missing_field_empty_prompt_unused_column_bad_barcode_and_missing_template()
    {
        var root = TestEnvironment.NewTempFolder("render");
        await SaveTemplateAsync(root);
        var check = new ProfileRenderCheck(Lpx, NewRenderer(), new InMemoryImageAssetProvider());

        // Both _file and Colour go unused by the template, yet only Colour is reported. So
        // underscore-prefixed columns are left out of that check.
        var data = new Dictionary<string, string> { ["EAN"] = "not-a-number", ["Colour"] = "red", ["_file"] = "a.csv" };
        // Row 2 is Skipped and draws no issue, though its data matches row 1. Row 3 names a
        // template that is not under root and gets TemplateMissing alone.
        var rows = new[]
        {
            new ProfileTestRunRow { RowKey = "1", Outcome = ProfileTestRunOutcome.Mapped, Template = "box", Data = data },
            new ProfileTestRunRow { RowKey = "2", Outcome = ProfileTestRunOutcome.Skipped, Template = "box", Data = data },
            new ProfileTestRunRow { RowKey = "3", Outcome = ProfileTestRunOutcome.Mapped, Template = "gone", Data = data },
        };

        var issues = await check.CheckAsync(rows, root);

        // Row 1's issues come in this order: missing fields, the empty required prompt, the unused
        // column, then the barcode that "not-a-number" cannot fill. The first missing field named
        // is SKU.
        Assert.Equal(
            new[]
            {
                ("1", RenderIssueKind.MissingField), ("1", RenderIssueKind.MissingField), ("1", RenderIssueKind.EmptyRequiredField),
                ("1", RenderIssueKind.UnusedColumn), ("1", RenderIssueKind.BarcodeInvalid),
                ("3", RenderIssueKind.TemplateMissing),
            },
            issues.Select(i => (i.RowKey, i.Kind)));
        Assert.Equal(CoreText.Format("Render_MissingField", "SKU"), issues[0].Message);
        Assert.Equal(CoreText.Format("Render_UnusedColumn", "Colour"), issues[3].Message);

        // A complete row with a valid EAN-13 renders without an issue.
        var good = new Dictionary<string, string> { ["SKU"] = "A-1", ["EAN"] = "5901234123457", ["Batch"] = "7" };
        Assert.Empty(await check.CheckAsync(
            [new ProfileTestRunRow { RowKey = "4", Outcome = ProfileTestRunOutcome.Mapped, Template = "box", Data = good }], root));
    }

    [Fact]
    public async Task Template_resolver_finds_the_file_under_the_root_and_reloads_it_when_it_changes()
    {
        var root = TestEnvironment.NewTempFolder("resolve");
        Directory.CreateDirectory(Path.Combine(root, "Shipping"));
        var path = await SaveTemplateAsync(Path.Combine(root, "Shipping"), "box", "First");
        var resolver = new TemplateResolver(Lpx);

        // A relative name without an extension is looked up under root and finds Shipping/box.lpx.
        var first = await resolver.ResolveAsync(Path.Combine("Shipping", "box"), root);
        Assert.Equal(path, first.FilePath);
        Assert.Equal("First", first.Document.Metadata.Name);
        // Unchanged file: the cached load comes back.
        Assert.Same(first, await resolver.ResolveAsync(Path.Combine("Shipping", "box.lpx"), root));

        // Saving again rewrites the same file under a new title.
        await SaveTemplateAsync(Path.Combine(root, "Shipping"), "box", "Second");
        // The write time is pushed a minute past the cached one, so it surely differs from what
        // the resolver stored.
        File.SetLastWriteTimeUtc(path, first.LastWriteUtc.AddMinutes(1));
        // An absolute path resolves with no root given.
        Assert.Equal("Second", (await resolver.ResolveAsync(path, null)).Document.Metadata.Name);

        var missing = await Assert.ThrowsAsync<TemplateNotFoundException>(() => resolver.ResolveAsync("nope", root));
        Assert.Contains("nope", missing.Message);
        // A blank name is refused with the same exception.
        await Assert.ThrowsAsync<TemplateNotFoundException>(() => resolver.ResolveAsync(" ", root));
    }

    [Fact]
    public async Task Template_archive_stores_a_template_once_by_its_hash_and_loads_it_back()
    {
        var source = await SaveTemplateAsync(TestEnvironment.NewTempFolder("src"));
        var folder = TestEnvironment.NewTempFolder("archive");
        var archive = new TemplateArchive(folder);

        // The fingerprint follows the file's content, so storing the same source again returns the
        // same value and adds no second file.
        var fingerprint = await archive.StoreAsync(source);
        Assert.Equal(fingerprint, await archive.StoreAsync(source));
        Assert.Equal(TemplateArchive.FileNameFor(fingerprint), Path.GetFileName(Assert.Single(Directory.GetFiles(folder))));
        Assert.True(archive.Exists(fingerprint));
        Assert.Equal(await File.ReadAllBytesAsync(source), await archive.LoadAsync(fingerprint));
        // A fingerprint that was never stored loads as null rather than throwing.
        Assert.Null(await archive.LoadAsync("sha256:00"));
        // A fingerprint that would put path characters into the file name is refused.
        Assert.Throws<ArgumentException>(() => TemplateArchive.FileNameFor("sha256:..\\x"));
    }

    [Fact]
    public async Task Reprint_refuses_a_row_whose_template_is_no_longer_archived_or_whose_input_was_pruned()
    {
        var work = TestEnvironment.NewTempFolder("reprint");
        var archive = new TemplateArchive(Path.Combine(work, "archive"));
        var fingerprint = await archive.StoreAsync(await SaveTemplateAsync(work));
        using var ledger = new SqliteJobLedger(Path.Combine(work, "ledger.db"));
        // The printer and the archive point at the same archive folder.
        var printer = new WindowsJobPrinter(new WindowsPrintService(NewRenderer()), Lpx, Path.Combine(work, "archive"));
        var reprint = new ReprintService(printer, ledger, archive, Path.Combine(work, "unpacked"));

        var row = new LedgerRow
        {
            ProfileId = "p", BatchId = "b", RowKey = "r", State = RowState.Printed,
            TemplateFingerprint = fingerprint, PrinterName = "Labels", Copies = 1, InputJson = "{\"SKU\":\"1\"}",
        };
        // A printed row with an archived fingerprint and stored input counts as reprintable.
        Assert.True(reprint.CanReprint(row));

        var gone = await Assert.ThrowsAsync<ReprintNotPossibleException>(
            () => reprint.ReprintAsync(row with { TemplateFingerprint = "sha256:beef" }, "operator", null));
        Assert.Equal(CoreText.Format("Reprint_TemplateMissing", "sha256:beef"), gone.Message);

        var pruned = await Assert.ThrowsAsync<ReprintNotPossibleException>(
            () => reprint.ReprintAsync(row with { InputJson = null }, "operator", null));
        Assert.Equal(CoreText.Get("Reprint_InputPruned"), pruned.Message);

        // A refused reprint prints nothing and records nothing.
        Assert.Empty(await ledger.RecentAsync());
        // The unpacked folder is never created, so both refusals happen before any template is
        // taken out of the archive.
        Assert.False(Directory.Exists(Path.Combine(work, "unpacked")));
    }
}
