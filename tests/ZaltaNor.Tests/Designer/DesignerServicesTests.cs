/*
 * Checks four Designer services against real state. The culture switch reaches both resource
 * tables, and the licence dialog refuses a bad token file. View settings survive a save and load
 * through a file. A second start hands a file path to the first instance's listener.
 */
extern alias designer;

using System.Globalization;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Designer.Services;
using ZaltaNor.Designer.ViewModels;
using ZaltaNor.Licensing;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.Designer;

/// <summary>The Designer's language, licence dialog, what it keeps across launches and hands between its instances.</summary>
public class DesignerServicesTests
{
    [Fact]
    public void Switching_to_czech_switches_the_programs_and_the_automation_cores_texts()
    {
        // SetLanguage changes the process-wide UI culture, so the test saves it here and restores
        // it in finally, so later tests in the same process don't run in Czech.
        var uiCulture = CultureInfo.CurrentUICulture;
        var language = new designer::ZaltaNor.Designer.Services.LanguageService();
        try
        {
            language.SetLanguage("en");
            // One SetLanguage call must switch the Designer's Strings and the automation core's
            // CoreText together.
            Assert.Equal(("Properties", "The profile has no id."), (Strings.Panel_Properties, CoreText.Get("Profile_IdRequired")));
            language.SetLanguage("cs");
            Assert.Equal(("Vlastnosti", "Profil nemá ID."), (Strings.Panel_Properties, CoreText.Get("Profile_IdRequired")));
        }
        finally
        {
            Strings.CurrentCulture = CultureInfo.CurrentUICulture = uiCulture;
        }
    }

    [Fact]
    public void The_licence_dialog_refuses_a_token_that_is_not_a_licence_with_the_services_message()
    {
        string folder = TestEnvironment.NewTempFolder("licence");
        string tokenPath = Path.Combine(folder, "activation.lic");
        // The stored token file is written first so the test can show that a refused import leaves
        // it unchanged.
        File.WriteAllText(tokenPath, "stored");
        var license = new LicenseService(tokenPath);
        var before = license.Status;
        string file = Path.Combine(folder, "token.lic");
        File.WriteAllText(file, "not a licence");
        // The service's own refusal message for the same text is captured to compare with what the
        // dialog shows.
        string refusal = Assert.ThrowsAny<Exception>(() => license.ImportToken("not a licence")).Message;

        var dialog = new LicenseDialogViewModel(license, null);
        // The dialog reads a file with the same bad content and reports the refusal as its status
        // text instead of throwing.
        dialog.ImportTokenFile(file);

        Assert.Equal(refusal, dialog.StatusText);
        // State and validity match those read before the import, so the refused token changed
        // nothing.
        Assert.Equal((before.State, before.IsValid), (license.Status.State, license.Status.IsValid));
        Assert.Equal("stored", File.ReadAllText(tokenPath));
    }

    [Fact]
    public void View_toggles_are_saved_and_loaded_back_and_a_missing_file_gives_the_defaults()
    {
        var settings = new ViewSettingsService(Path.Combine(TestEnvironment.NewTempFolder("view"), "view.txt"));
        // The file does not exist yet, so Load returns the defaults.
        Assert.Equal(ViewSettingsService.Defaults, settings.Load());

        var changed = ViewSettingsService.Defaults with { ShowGrid = false, ShowRulers = false, SnapToGridLines = true, SnapToObjects = true };
        settings.Save(changed);

        // The loaded settings equal the saved ones except SnapToGrid, which comes back true.
        Assert.Equal(changed with { SnapToGrid = true }, settings.Load());
    }

    [Fact]
    public void A_second_start_hands_its_file_to_the_first_ones_listener()
    {
        // The first call takes the single-instance role and returns the object that listens for
        // handed-over paths.
        Assert.True(SingleInstance.TryBecomeFirst(out var first));
        using (first)
        {
            var received = new TaskCompletionSource<string>();
            first!.StartListening(path => received.TrySetResult(path));
            bool secondIsFirst = true, sent = false;
            // The second start runs on its own thread, and the thread is joined before the
            // asserts.
            var second = new Thread(() =>
            {
                secondIsFirst = SingleInstance.TryBecomeFirst(out _);
                sent = SingleInstance.Send("/labels/box.lpx");
            });
            second.Start();
            second.Join();

            Assert.False(secondIsFirst);
            Assert.True(sent);
            // The listener's callback may come later than Send returns, so the wait is bounded at
            // 10 seconds before Result is read.
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("/labels/box.lpx", received.Task.Result);
        }
    }
}
