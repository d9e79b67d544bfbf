namespace Shared.Client.Spa;

/// <summary>Single-packet authorisation settings for a site's gateways.</summary>
public class SpaConfigWithMode
{
    public string Mode { get; set; }
    public string Name { get; set; }
    public string Key { get; set; }
}

public class SpaConfig
{
    public string Name { get; set; }
    public string Key { get; set; }
}
