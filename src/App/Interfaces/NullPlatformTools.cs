
/*
 * Platform tools that always run, ignore pausing and clear nothing.
 */
namespace Shared.Client.App.Interfaces;

public class NullPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;

    public bool Pause { set { } }
    
    public virtual void ClearCookies()
    {
    }
}
