/*
 * Immutable records exchanged between an agent and the server: a registration reply, a heartbeat
 * request carrying link samples, telemetry and optional P2P data, and a heartbeat reply giving the
 * desired config version, pending actions and peer lists.
 */
namespace Sdwan.Shared.Protocol;

public sealed record AgentRegistrationResponse(
    Guid AgentId,
    string AssignedNodeName,
    string ProtocolVersion,
    string ConfigVersion,
    DateTimeOffset RegisteredAt,
    AgentApprovalStatus ApprovalStatus = AgentApprovalStatus.Pending,
    AgentNetworkPolicy? NetworkPolicy = null);

public sealed record SystemTelemetry(
    double CpuUsagePercent,
    double MemoryUsagePercent,
    int ActiveTunnels);

public sealed record AgentHeartbeatRequest(
    Guid AgentId,
    string ConfigVersion,
    DateTimeOffset ObservedAt,
    IReadOnlyList<UnderlayLinkSample> Links,
    SystemTelemetry Telemetry,
    P2pCandidateSet? P2P = null,
    P2pTunnelStatus? TunnelStatus = null);

public sealed record AgentHeartbeatResponse(
    Guid AgentId,
    string DesiredConfigVersion,
    DateTimeOffset ServerTime,
    LinkHealthSummary LinkHealth,
    IReadOnlyList<string> PendingActions,
    AgentApprovalStatus ApprovalStatus = AgentApprovalStatus.Pending,
    AgentNetworkPolicy? NetworkPolicy = null)
{
    /// <summary>
    /// Peer lists sit outside the positional parameters and default to empty arrays, so a reply
    /// built without setting them in an initializer yields empty lists rather than null.
    /// </summary>
    public IReadOnlyList<AgentPeerRoute> PeerRoutes { get; init; } = Array.Empty<AgentPeerRoute>();
    public IReadOnlyList<AgentWireGuardPeer> WireGuardPeers { get; init; } = Array.Empty<AgentWireGuardPeer>();
}
