namespace Shared.Client.App.Interfaces;

public class TimeoutSettings
{
    /// <summary>Seconds a signed-in session may show Connecting before its sites count as unreachable.</summary>
    public int ConnectingStatusTimeout { get; set; } = 30;
}
