/*
 * Immutable records carry peer-to-peer tunnel data: endpoint candidates with public key and listen
 * port, a peer descriptor embedding them with a last-seen time, tunnel status, and a UDP probe
 * request holding a credential.
 */
namespace Sdwan.Shared.Protocol;

public sealed record P2pCandidateSet(
    TunnelConnectionMode Mode,
    string PublicKey,
    int ListenPort,
    IReadOnlyList<P2pEndpointCandidate> Candidates);

public sealed record P2pTunnelStatus(
    TunnelConnectionMode Mode,
    P2pTunnelState State,
    TunnelTransport ActiveTransport,
    Guid? PeerAgentId,
    string? LastError);

public sealed record P2pPeerDescriptor(
    Guid AgentId,
    string NodeName,
    P2pCandidateSet Candidates,
    DateTimeOffset LastSeenAt);

public sealed record AgentP2pUdpProbeRequest(
    Guid AgentId,
    string Credential,
    DateTimeOffset SentAt);
