
/*
 * Platform tools that run unless paused and have no cookies to clear.
 */
namespace Shared.Client.App.Interfaces;

public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => !Pause;

    public void ClearCookies()
    {
    }

    public bool Pause { get; set; } = false;
}
