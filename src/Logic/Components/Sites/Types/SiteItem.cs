namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>A site as the UI lists it.</summary>
public record SiteItem
{
    public string Name { get; init; }
    public string Status { get; init; }
    public string Description { get; set; }
    public int EntitlementCount { get; set; }
}
