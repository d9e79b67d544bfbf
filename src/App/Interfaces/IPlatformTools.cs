namespace Shared.Client.App.Interfaces;

/// <summary>What the platform decides: whether the logic runs now, and the browser's cookies.</summary>
public interface IPlatformTools
{
    bool ShouldIBeRunning { get; }
    bool Pause { set; }
    void ClearCookies();
}
