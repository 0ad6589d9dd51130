/*
 * Tests the settings editor and the settings file: a round trip through the view model and
 * SettingsService, the refusal to overwrite a file that can't be parsed, password locking, and
 * validation that steers the editor to the section holding the bad field. Each test instance gets
 * its own temp settings file.
 */
using ZaltaNor.Core.Models;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.PrintStation.ViewModels;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.PrintStation;

public class SettingsTests
{
    private readonly string _file = Path.Combine(TestEnvironment.NewTempFolder("settings"), "settings.json");

    private static SettingsViewModel Editor(AppSettings settings)
    {
        // The language service is compiled into each program, so its type is reached through the view model's
        // constructor rather than by a name two referenced assemblies share.
        var languageType = typeof(SettingsViewModel).GetConstructors()[0].GetParameters()[0].ParameterType;
        // The language service is created with its parameterless constructor, and the print
        // service offers only P1.
        var vm = (SettingsViewModel)Activator.CreateInstance(typeof(SettingsViewModel),
            Activator.CreateInstance(languageType), new RecordingPrintService("P1"))!;
        vm.LoadFrom(settings);
        return vm;
    }

    [Fact]
    public void Settings_edited_and_saved_load_back_the_same()
    {
        var settings = new AppSettings();
        var vm = Editor(settings);
        vm.TemplateFolderPath = "labels";
        vm.DataSourceTypeKey = "CSV";
        vm.DataSourceFilePath = "data.csv";
        vm.PrinterKey = "P1";
        vm.LockPrinter = true;
        vm.ScanEnabled = true;
        // The padded column name is stored trimmed, a template file name puts scan into the
        // fixed-template mode and the copies flag into from-column mode, as the asserts on the
        // loaded values show.
        vm.ScanCodeColumn = " Code ";
        vm.ScanTemplateFile = "box";
        vm.ScanCopiesFromColumn = true;
        vm.ScanCopiesColumn = "Qty";
        Assert.True(vm.Validate());
        vm.SaveTo(settings);
        new SettingsService(_file).Save(settings);

        var loaded = new SettingsService(_file).Load();

        Assert.Equal(("labels", DataSourceType.Csv, "data.csv", "P1", true),
            (loaded.TemplateFolderPath, loaded.DataSource.Type, loaded.DataSource.FilePath, loaded.Printer, loaded.LockPrinter));
        Assert.Equal((true, "Code", ScanTemplateMode.Fixed, "box", ScanCopiesMode.FromColumn, "Qty"),
            (loaded.Scan.Enabled, loaded.Scan.CodeColumn, loaded.Scan.TemplateMode, loaded.Scan.TemplateFile,
             loaded.Scan.CopiesMode, loaded.Scan.CopiesColumn));
        Assert.False(loaded.IsLockUnverifiable);
    }

    [Fact]
    public void An_unreadable_settings_file_stays_locked_and_is_never_written_back()
    {
        File.WriteAllText(_file, "{ not json");
        var service = new SettingsService(_file);

        var settings = service.Load();

        // A file that can't be parsed may have held a lock, so the loaded settings are marked
        // unverifiable and Save throws instead of replacing the file.
        Assert.True(settings.IsLockUnverifiable);
        Assert.Throws<InvalidOperationException>(() => service.Save(settings));
        Assert.Equal("{ not json", File.ReadAllText(_file));
    }

    [Fact]
    public void A_new_password_locks_the_settings_with_a_salted_hash_that_only_the_right_password_opens()
    {
        var settings = new AppSettings();
        var vm = Editor(settings);
        vm.NewPassword = "abcd";
        vm.ConfirmPassword = "abce";
        Assert.False(vm.Validate());
        // A mismatch fails validation and switches the editor to the security section to show the
        // error.
        Assert.Equal((Strings.Get("Settings_PasswordMismatch"), SettingsViewModel.SectionSecurity), (vm.ValidationError, vm.Section));

        vm.ConfirmPassword = "abcd";
        Assert.True(vm.Validate());
        vm.SaveTo(settings);

        Assert.True(settings.Lock!.Verify("abcd"));
        Assert.False(settings.Lock.Verify("abce"));
        // A second Create of the same password gives a different hash, so each lock carries its
        // own salt, and Verify still accepts only the right password.
        Assert.NotEqual(settings.Lock.Hash, SettingsLock.Create("abcd").Hash);
    }

    [Fact]
    public void Scanning_without_a_usable_data_source_is_refused_and_the_data_page_opens()
    {
        var vm = Editor(new AppSettings());
        vm.ScanEnabled = true;
        vm.ScanCodeColumn = "Code";
        vm.ScanTemplateFile = "box";

        Assert.False(vm.Validate());
        // Each fix uncovers the next error: first a source type, then a file path for CSV, then a
        // maximum copies above zero, each naming the field and section to open.
        Assert.Equal(("DataSource", SettingsViewModel.SectionData), (vm.InvalidField, vm.Section));

        vm.DataSourceTypeKey = "CSV";
        Assert.False(vm.Validate());
        Assert.Equal(Strings.Get("Settings_ScanErrorFile"), vm.ScanValidationError);

        vm.DataSourceFilePath = "data.csv";
        vm.ScanMaxCopies = "0";
        Assert.False(vm.Validate());
        Assert.Equal(("Copies", SettingsViewModel.SectionScan), (vm.InvalidField, vm.Section));
    }
}
