namespace Shared.Client.DeviceClaims;

/// <summary>What drives this client: the desktop UI, a web UI, a connector, single sign-on, or a headless configurator.</summary>
public enum ClientType
{
    Desktop,
    Web,
    Connector,
    Sso,
    Headless
}
