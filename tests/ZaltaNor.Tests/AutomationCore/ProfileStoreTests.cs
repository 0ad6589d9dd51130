/*
 * Round-trips automation profiles through ProfileStore's folder of JSON files, one file per
 * profile id at PathFor. It checks that enums are stored as names and that a broken file is
 * reported through LoadAllAsync's callback while the others still load. It also checks that a
 * profile failing validation is never written.
 */
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Tests.TestSupport;
using static ZaltaNor.Tests.AutomationCore.AutomationTestKit;

namespace ZaltaNor.Tests.AutomationCore;

public class ProfileStoreTests
{
    [Fact]
    public async Task A_saved_profile_loads_back_from_its_id_file_with_enums_written_as_names()
    {
        var store = new ProfileStore(TestEnvironment.NewTempFolder("profiles"));
        var profile = Profile(new TriggerSettings { Kind = TriggerKind.Tcp, Port = 9100, Framing = MessageFraming.Terminator, FramingValue = "ETX" });
        profile.PrintConfirmation = PrintConfirmation.Spooled;
        profile.Mapping.Data = DataMode.Listed;
        profile.Mapping.DataColumns = new() { ["Name"] = "Customer" };
        profile.Mapping.Printer.Aliases = new() { ["Line 1"] = "Zebra" };

        await store.SaveAsync(profile);
        var json = File.ReadAllText(store.PathFor(profile.Id));
        var loaded = await store.LoadAsync(profile.Id);

        // The "Key": "Value" spacing is matched against the raw file, where enums must appear as
        // names, not numbers.
        Assert.Contains("\"Kind\": \"Tcp\"", json);
        Assert.Contains("\"PrintConfirmation\": \"Spooled\"", json);
        Assert.Contains("\"Data\": \"Listed\"", json);
        // Copies.Column is never set in this test, so "Copies" is what the kit's Profile gives,
        // and it shows that untouched bindings survive the round trip.
        Assert.Equal(
            (TriggerKind.Tcp, 9100, MessageFraming.Terminator, PrintConfirmation.Spooled, DataMode.Listed, "Customer", "Zebra", "Copies"),
            (loaded.Trigger.Kind, loaded.Trigger.Port, loaded.Trigger.Framing, loaded.PrintConfirmation, loaded.Mapping.Data,
             loaded.Mapping.DataColumns!["Name"], loaded.Mapping.Printer.Aliases!["Line 1"], loaded.Mapping.Copies.Column));
    }

    [Fact]
    public async Task A_broken_file_is_reported_and_the_others_still_load()
    {
        var store = new ProfileStore(TestEnvironment.NewTempFolder("profiles"));
        await store.SaveAsync(Profile(Folder("/tmp/in")));
        // Truncated JSON placed beside a valid profile file.
        File.WriteAllText(Path.Combine(store.Directory, "broken.json"), "{ \"Name\": ");
        var errors = new List<string>();

        // The callback receives the failing path, and its second argument is ignored here.
        var profiles = await store.LoadAllAsync((path, _) => errors.Add(Path.GetFileName(path)));

        Assert.Equal("Test Folder", Assert.Single(profiles).Name);
        Assert.Equal(["broken.json"], errors);
    }

    [Fact]
    public async Task An_invalid_profile_is_not_saved()
    {
        var store = new ProfileStore(TestEnvironment.NewTempFolder("profiles"));
        var profile = Profile(Folder("/tmp/in"));
        profile.Mapping.Template = new Binding();

        // Validation runs before anything is written, so the failed save leaves no file behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(profile));
        Assert.False(File.Exists(store.PathFor(profile.Id)));
    }
}
