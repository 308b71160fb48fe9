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

        if (mode == TunnelConnectionMode.ServerOnly)
        {
            return new P2pConnectionDecision(
                TunnelTransport.ServerRelay,
                P2pTunnelState.Disabled,
                probe.PeerAgentId,
                "已设置为只走服务器中转。");
        }

        if (probe.IsSuccess)
        {
            return new P2pConnectionDecision(
                TunnelTransport.P2p,
                P2pTunnelState.Connected,
                probe.PeerAgentId,
                string.Empty);
        }

        if (mode == TunnelConnectionMode.Auto && serverRelayFallbackEnabled)
        {
            return new P2pConnectionDecision(
                TunnelTransport.ServerRelay,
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
