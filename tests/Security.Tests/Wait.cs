namespace Security.Tests;

/// <summary>Waits until a condition holds, running the tick, when there is one, between looks.</summary>
public static class Wait
{
    public static async Task UntilAsync(Func<bool> condition, int seconds = 30, Func<Task> tick = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            if (tick != null)
            {
                await tick();
            }
            await Task.Delay(50);
        }
    }
}
