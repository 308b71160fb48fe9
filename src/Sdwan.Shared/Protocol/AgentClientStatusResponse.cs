/*
 * Status payload for an agent: server time, subnet CIDR, the calling agent's own entry and a list
 * of agents in that subnet, each flagged by IsCurrent.
 */
namespace Sdwan.Shared.Protocol;

public sealed record AgentClientStatusResponse(
    DateTimeOffset ServerTime,
    string SubnetCidr,
    AgentClientStatusItem CurrentAgent,
    IReadOnlyList<AgentClientStatusItem> SameSubnetAgents);

public sealed record AgentClientStatusItem(
    Guid AgentId,
    string NodeName,
    string ManagementAddress,
    string VirtualIp,
    DateTimeOffset RegisteredAt,
    DateTimeOffset? LastSeenAt,
    AgentApprovalStatus ApprovalStatus,
    bool IsCurrent);
