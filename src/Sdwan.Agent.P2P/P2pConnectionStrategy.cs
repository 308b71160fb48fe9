/*
 * Chooses a tunnel transport from the configured connection mode, whether server relay fallback is
 * allowed, and a P2P probe result, returning transport, tunnel state, peer id and a reason
 * message.
 */
using Sdwan.Shared.Protocol;

namespace Sdwan.Agent.P2P;

public sealed record P2pConnectionDecision(
    TunnelTransport Transport,
    P2pTunnelState State,
    Guid? PeerAgentId,
    string Reason);

public static class P2pConnectionStrategy
{
    public static P2pConnectionDecision Decide(
        TunnelConnectionMode mode,
        bool serverRelayFallbackEnabled,
        P2pProbeResult probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // RelayOnly is checked before the probe result, so even a successful probe yields Relay in
        // this mode.
        if (mode == TunnelConnectionMode.RelayOnly)
        {
            return new P2pConnectionDecision(
                TunnelTransport.Relay,
                P2pTunnelState.Disabled,
                probe.PeerAgentId,
                "已设置为只走服务器中转。");
        }

        if (probe.IsSuccess)
        {
            return new P2pConnectionDecision(
                TunnelTransport.P2P,
                P2pTunnelState.Connected,
                probe.PeerAgentId,
                string.Empty);
        }

        // Fallback to Relay needs both AutoPreferP2P and the fallback flag; any other failed probe
        // ends with no transport and Failed state.
        if (mode == TunnelConnectionMode.AutoPreferP2P && serverRelayFallbackEnabled)
        {
            return new P2pConnectionDecision(
                TunnelTransport.Relay,
                P2pTunnelState.Disabled,
                probe.PeerAgentId,
                $"P2P 直连失败，已切换服务器中转：{probe.Error}");
        }

        return new P2pConnectionDecision(
            TunnelTransport.None,
            P2pTunnelState.Failed,
            probe.PeerAgentId,
            $"P2P 直连失败：{probe.Error}");
    }
}
