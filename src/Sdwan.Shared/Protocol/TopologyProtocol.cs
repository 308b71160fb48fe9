/*
 * Enumerations that classify a link's medium and health and a tunnel's transport.
 */
namespace Sdwan.Shared.Protocol;

public enum LinkType
{
    Unknown,
    Broadband,
    Mpls,
    Cellular4G,
    Cellular5G,
    Lan
}

public enum LinkState
{
    Healthy,
    Degraded,
    Down
}

public enum TunnelTransport
{
    None,
    P2P,
    Relay
}
