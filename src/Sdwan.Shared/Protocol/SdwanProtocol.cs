/*
 * Records hold an agent's optional virtual IP; approval and update requests also carry a relay
 * Mbps value, defaulting to zero.
 */
namespace Sdwan.Shared.Protocol;

public sealed record AgentNetworkPolicy(string? VirtualIp);

public sealed record AgentApprovalRequest(
    string? VirtualIp,
    int RelayMaxMbps = 0);

public sealed record AgentUpdateRequest(
    string? VirtualIp,
    int RelayMaxMbps = 0);
