/*
 * Payloads an agent sends when it registers: its identity, platform, key and capabilities, one
 * measurement sample per underlay link, and optional P2P candidates.
 */
namespace Sdwan.Shared.Protocol;

public sealed record UnderlayLinkSample(
    string Name,
    LinkType Type,
    LinkState State,
    double LatencyMs,
    double JitterMs,
    double PacketLossPercent,
    double? BandwidthMbps);

public sealed record AgentRegistrationRequest(
    string NodeName,
    AgentPlatform Platform,
    string AgentVersion,
    string PublicKey,
    string ManagementAddress,
    AgentCapabilities Capabilities,
    IReadOnlyList<UnderlayLinkSample> Links,
    P2pCandidateSet? P2P = null);
