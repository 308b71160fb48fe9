/*
 * Tests for the agent protocol types. ProtocolGuard.Validate collects every error message for a
 * registration, LinkHealthSummary turns heartbeat link samples into counts and an overall state,
 * and P2pConnectionStrategy picks a transport from the mode, the permission and the probe result.
 * The shared JSON options are checked as well. By default the builders give a healthy link with 20
 * ms latency, 5 ms jitter, no loss and 100 Mbps, so each test changes only the values it checks.
 */
using System.Text.Json;
using Sdwan.Agent.P2P;
using Sdwan.Shared.Protocol;

namespace Sdwan.Tests;

public class SharedProtocolTests
{
    private static UnderlayLinkSample Link(LinkState state = LinkState.Healthy, double latency = 20, double jitter = 5, double loss = 0, string name = "wan1", double? bandwidth = 100)
        => new(name, LinkType.Broadband, state, latency, jitter, loss, bandwidth);

    private static AgentRegistrationRequest Registration(params UnderlayLinkSample[] links)
        => new("node-1", AgentPlatform.Windows, "1.0.0", "key", "192.0.2.1", AgentCapabilities.ForWindowsService(), links);

    private static AgentHeartbeatRequest Heartbeat(params UnderlayLinkSample[] links)
        => new(Guid.NewGuid(), "v1", DateTimeOffset.Now, links, new SystemTelemetry(1, 1, 0));

    [Fact]
    public void Validate_accepts_a_complete_request()
    {
        Assert.True(ProtocolGuard.Validate(Registration(Link())).IsValid);
    }

    [Fact]
    public void Validate_names_each_missing_text_and_missing_links()
    {
        // A blank node name, empty texts, null capabilities and an empty link list each add one
        // message. The messages come in field order and are all collected, not cut off at the
        // first failure.
        var request = new AgentRegistrationRequest(" ", AgentPlatform.Linux, "", "", "", null!, []);

        var result = ProtocolGuard.Validate(request);

        Assert.False(result.IsValid);
        Assert.Equal(
            ["NodeName is required.", "AgentVersion is required.", "PublicKey is required.", "ManagementAddress is required.", "Capabilities is required.", "Links must contain at least one underlay link sample."],
            result.Errors);
    }

    [Fact]
    public void Validate_reports_bad_link_values()
    {
        // The first link's errors come in field order. The second link adds only a loss message,
        // because a null bandwidth is not checked.
        var result = ProtocolGuard.Validate(Registration(Link(latency: -1, jitter: -1, loss: 101, name: "", bandwidth: -5), Link(loss: -0.1, bandwidth: null)));

        Assert.Equal(
            ["Link Name is required.", "LatencyMs must be greater than or equal to 0.", "JitterMs must be greater than or equal to 0.", "PacketLossPercent must be between 0 and 100.", "BandwidthMbps must be greater than or equal to 0 when provided.", "PacketLossPercent must be between 0 and 100."],
            result.Errors);
    }

    [Fact]
    public void Link_health_counts_healthy_links()
    {
        // The second link, at 100 ms latency, 30 ms jitter and 1% loss, still counts as healthy,
        // so these values are inclusive limits.
        Assert.Equal(new LinkHealthSummary(2, 2, 0, 0, LinkState.Healthy), LinkHealthSummary.FromHeartbeat(Heartbeat(Link(), Link(latency: 100, jitter: 30, loss: 1))));
    }

    [Theory]
    [InlineData(LinkState.Degraded, 20, 5, 0)]
    [InlineData(LinkState.Healthy, 20, 5, 1.5)]
    [InlineData(LinkState.Healthy, 101, 5, 0)]
    [InlineData(LinkState.Healthy, 20, 31, 0)]
    public void Link_health_degrades_by_state_loss_latency_or_jitter(LinkState state, double latency, double jitter, double loss)
    {
        // Each row moves one value past its limit: Degraded state, 1.5% loss, 101 ms latency or 31
        // ms jitter. Each one makes that link degraded while the other link stays healthy.
        Assert.Equal(new LinkHealthSummary(2, 1, 1, 0, LinkState.Degraded), LinkHealthSummary.FromHeartbeat(Heartbeat(Link(), Link(state, latency, jitter, loss))));
    }

    [Fact]
    public void Link_health_is_down_when_any_link_is_down()
    {
        // Two down links and one degraded link give 0 healthy, 1 degraded and 2 down. A single
        // down link makes the overall state Down, which ranks above Degraded.
        Assert.Equal(new LinkHealthSummary(3, 0, 1, 2, LinkState.Down), LinkHealthSummary.FromHeartbeat(Heartbeat(Link(LinkState.Down), Link(LinkState.Down, latency: 500), Link(LinkState.Degraded))));
    }

    [Fact]
    public void P2p_decision_follows_mode_probe_and_fallback()
    {
        var peer = Guid.NewGuid();
        var ok = new P2pProbeResult(peer, true, null);
        var failed = new P2pProbeResult(peer, false, "timeout");

        // RelayOnly uses the relay with P2P disabled, even when the probe succeeded, and the
        // decision still carries the peer id.
        var relayOnly = P2pConnectionStrategy.Decide(TunnelConnectionMode.RelayOnly, false, ok);
        Assert.Equal((TunnelTransport.Relay, P2pTunnelState.Disabled, peer), (relayOnly.Transport, relayOnly.State, relayOnly.PeerAgentId));

        var direct = P2pConnectionStrategy.Decide(TunnelConnectionMode.AutoPreferP2P, true, ok);
        Assert.Equal((TunnelTransport.P2P, P2pTunnelState.Connected, ""), (direct.Transport, direct.State, direct.Reason));

        // In auto mode with P2P allowed, a failed probe falls back to the relay, and the reason
        // ends with the probe's error text.
        var fallback = P2pConnectionStrategy.Decide(TunnelConnectionMode.AutoPreferP2P, true, failed);
        Assert.Equal((TunnelTransport.Relay, P2pTunnelState.Disabled), (fallback.Transport, fallback.State));
        Assert.EndsWith("timeout", fallback.Reason);

        // Auto mode with P2P not allowed, and P2P-only mode, both give no transport and a Failed
        // state after a failed probe. The reason is a fixed prefix followed by the probe error.
        foreach (var (mode, allowed) in new[] { (TunnelConnectionMode.AutoPreferP2P, false), (TunnelConnectionMode.P2POnly, true) })
        {
            var failure = P2pConnectionStrategy.Decide(mode, allowed, failed);
            Assert.Equal((TunnelTransport.None, P2pTunnelState.Failed, "P2P 直连失败：timeout"), (failure.Transport, failure.State, failure.Reason));
        }
    }

    [Fact]
    public void Json_options_write_and_read_enums_as_strings()
    {
        // The default options write property names in camelCase and enums as their names, and they
        // read the name back into the enum.
        var json = JsonSerializer.Serialize(Link(LinkState.Degraded), SdwanJsonSerializerOptions.Default);

        Assert.Contains("\"state\":\"Degraded\"", json);
        Assert.Equal(LinkState.Degraded, JsonSerializer.Deserialize<UnderlayLinkSample>(json, SdwanJsonSerializerOptions.Default)!.State);
    }
}
