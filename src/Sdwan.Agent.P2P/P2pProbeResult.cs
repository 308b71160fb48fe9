/*
 * Outcome of probing a peer: optional peer id, success flag, error text.
 */
namespace Sdwan.Agent.P2P;

public sealed record P2pProbeResult(
    Guid? PeerAgentId,
    bool IsSuccess,
    string? Error);
