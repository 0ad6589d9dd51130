using ZaltaNor.Designer.Services;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.Designer;

/// <summary>What the Designer keeps across launches and hands between its instances.</summary>
public class DesignerServicesTests
{
    [Fact]
    public void View_toggles_are_saved_and_loaded_back_and_a_missing_file_gives_the_defaults()
    {
        var settings = new ViewSettingsService(Path.Combine(TestEnvironment.NewTempFolder("view"), "view.txt"));
        Assert.Equal(ViewSettingsService.Defaults, settings.Load());

        var changed = ViewSettingsService.Defaults with { ShowGrid = false, ShowRulers = false, SnapToGridLines = true, SnapToObjects = true };
        settings.Save(changed);

        Assert.Equal(changed with { SnapToGrid = true }, settings.Load());
    }

    [Fact]
    public void A_second_start_hands_its_file_to_the_first_ones_listener()
    {
        Assert.True(SingleInstance.TryBecomeFirst(out var first));
        using (first)
        {
            var received = new TaskCompletionSource<string>();
            first!.StartListening(path => received.TrySetResult(path));
            bool secondIsFirst = true, sent = false;
            var second = new Thread(() =>
            {
                secondIsFirst = SingleInstance.TryBecomeFirst(out _);
                sent = SingleInstance.Send("/labels/box.lpx");
            });
            second.Start();
            second.Join();

            Assert.False(secondIsFirst);
            Assert.True(sent);
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("/labels/box.lpx", received.Task.Result);
        }
    }
}
