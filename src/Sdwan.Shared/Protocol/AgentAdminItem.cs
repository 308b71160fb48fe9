/*
 * Flat record describing one registered agent for admin views; RelayMaxMbps defaults to 0 when a
 * caller omits it.
 */
namespace Sdwan.Shared.Protocol;

public sealed record AgentAdminItem(
    Guid AgentId,
    string NodeName,
    AgentPlatform Platform,
    string ManagementAddress,
    DateTimeOffset RegisteredAt,
    DateTimeOffset? LastSeenAt,
    AgentApprovalStatus ApprovalStatus,
    AgentNetworkPolicy NetworkPolicy,
    int RelayMaxMbps = 0);
