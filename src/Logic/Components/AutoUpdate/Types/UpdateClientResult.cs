namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Idle,
    Downloading,
    Downloaded,
    Error
}

/// <summary>Where a client update stands; UpdateLink is the downloaded file.</summary>
public class UpdateClientResult
{
    public UpdateClientState State { get; init; }
    public string UpdateLink { get; init; }
    public bool IsUpgradableGnomeSoftware { get; init; }
}
