using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>The browser a web UI runs in.</summary>
public class BrowserInformation
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; }
}
