namespace Shared.Client.DeviceClaims;

/// <summary>The operating system the client runs on.</summary>
public class Os
{
    public string Name { get; init; }
    public string Version { get; init; }
}
