/*
 * Defines the immutable records exchanged with edge agents: WireGuard peers, peer routes, endpoint
 * candidates, a default plugin manifest, and a link health rollup. The rollup is computed from the
 * underlay link samples in a heartbeat. Being records, all of them compare by value.
 */
namespace Sdwan.Shared.Protocol;

public sealed record AgentWireGuardPeer(
    Guid AgentId,
    string NodeName,
    string PublicKey,
    string VirtualIp,
    string EndpointAddress,
    int EndpointPort)
{
    /// <summary>
    /// Peers built without an initializer for this property get P2P transport and an empty
    /// AllowedIps list.
    /// </summary>
    public TunnelTransport Transport { get; init; } = TunnelTransport.P2P;

    public IReadOnlyList<string> AllowedIps { get; init; } = [];
}

public sealed record AgentPeerRoute(
    Guid AgentId,
    string NodeName,
    string ManagementAddress,
    string VirtualIp);

public sealed record LinkHealthSummary(
    int TotalLinks,
    int HealthyLinks,
    int DegradedLinks,
    int DownLinks,
    LinkState OverallState)
{
    /// <summary>
    /// A Healthy link that exceeds a threshold counts as degraded and not as healthy, so the counts
    /// sum to the total only when every state is Healthy, Degraded or Down. A heartbeat with no
    /// links gives all zeros and an overall state of Healthy.
    /// </summary>
    public static LinkHealthSummary FromHeartbeat(AgentHeartbeatRequest heartbeat)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);
        var totalLinks = heartbeat.Links.Count;
        var downLinks = heartbeat.Links.Count(link => link.State == LinkState.Down);
        var degradedLinks = heartbeat.Links.Count(IsDegraded);
        var healthyLinks = heartbeat.Links.Count(link => link.State == LinkState.Healthy && !IsDegraded(link));

        // Down takes priority over Degraded: one Down link among five degraded ones makes the
        // whole summary Down.
        var overallState = downLinks > 0
            ? LinkState.Down
            : degradedLinks > 0
                ? LinkState.Degraded
                : LinkState.Healthy;

        return new LinkHealthSummary(totalLinks, healthyLinks, degradedLinks, downLinks, overallState);
    }

    private static bool IsDegraded(UnderlayLinkSample link)
    {
        // The thresholds are strict, so a Healthy link with exactly 1% loss stays healthy, while
        // one with 120 ms latency is degraded.
        return link.State == LinkState.Degraded
            || (link.State == LinkState.Healthy && (
                link.PacketLossPercent > 1 ||
                link.LatencyMs > 100 ||
                link.JitterMs > 30));
    }
}

public sealed record OpenWrtPluginManifest(
    string PackageName,
    string ProtocolVersion,
    IReadOnlyList<string> RequiredEndpoints,
    IReadOnlyList<string> RequiredModules,
    IReadOnlyList<string> SupportedCapabilities)
{
    public static OpenWrtPluginManifest CreateDefault() =>
        new(
            PackageName: "sdwan-edge-agent",
            ProtocolVersion: "v1",
            RequiredEndpoints:
            [
                "/api/v1/agents/register",
                "/api/v1/agents/{agentId}/heartbeat",
                "/api/v1/policies/{agentId}"
            ],
            RequiredModules:
            [
                "uci",
                "netifd",
                "wireguard"
            ],
            SupportedCapabilities:
            [
                "tunnel-management",
                "policy-enforcement",
                "link-telemetry",
                "application-routing"
            ]
        );
}

public sealed record P2pEndpointCandidate(
    string Address,
    int Port,
    string Protocol,
    P2pCandidateKind Kind,
    int Priority);
