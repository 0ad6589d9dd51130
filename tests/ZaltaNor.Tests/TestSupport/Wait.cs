namespace ZaltaNor.Tests.TestSupport;

/// <summary>Waits for work that runs on its own, without a task to await.</summary>
internal static class Wait
{
    /// <summary>Polls <paramref name="condition"/> once per pass until it holds; fails after 15 seconds.</summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
            await Task.Delay(25);
        }
    }
}
