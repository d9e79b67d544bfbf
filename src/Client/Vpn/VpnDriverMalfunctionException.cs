namespace Shared.Client.Vpn;

/// <summary>The VPN driver misbehaves; the session signs out, keeping the credentials.</summary>
public class VpnDriverMalfunctionException(string message) : Exception(message);
