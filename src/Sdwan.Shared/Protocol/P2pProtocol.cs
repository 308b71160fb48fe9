/*
 * Enumerations for where a peer-to-peer candidate address comes from, the tunnel connection
 * policy, and the stages a tunnel goes through.
 */
namespace Sdwan.Shared.Protocol;

public enum P2pCandidateKind
{
    Local,
    ServerReflexive,
    ManuallyConfigured
}

public enum TunnelConnectionMode
{
    AutoPreferP2P,
    P2POnly,
    RelayOnly
}

public enum P2pTunnelState
{
    NotStarted,
    Connecting,
    Connected,
    Failed,
    RelayFallback,
    Disabled
}
