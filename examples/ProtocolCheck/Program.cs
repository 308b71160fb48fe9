/*
 * Reads a registration and a heartbeat from JSON files, prints whether the registration is valid,
 * prints a link-health summary from the heartbeat, and prints the transport decision for the given
 * connection mode and probe outcome.
 */
using System.Text.Json;
using Sdwan.Agent.P2P;
using Sdwan.Shared.Protocol;

// Usage: ProtocolCheck.exe <registration.json> <heartbeat.json> <AutoPreferP2P|P2POnly|RelayOnly> <ok|probe error text>
if (args.Length < 4)
{
    // Exit code 2 marks bad usage; a full run returns 0.
    Console.Error.WriteLine("usage: ProtocolCheck.exe <registration.json> <heartbeat.json> <connection mode> <ok|probe error>");
    return 2;
}

var registration = JsonSerializer.Deserialize<AgentRegistrationRequest>(File.ReadAllText(args[0]), SdwanJsonSerializerOptions.Default)!;
var validation = ProtocolGuard.Validate(registration);
Console.WriteLine(validation.IsValid
    ? $"registration {registration.NodeName}: valid"
    : $"registration {registration.NodeName}: invalid{Environment.NewLine}  " + string.Join(Environment.NewLine + "  ", validation.Errors));

var heartbeat = JsonSerializer.Deserialize<AgentHeartbeatRequest>(File.ReadAllText(args[1]), SdwanJsonSerializerOptions.Default)!;
var health = LinkHealthSummary.FromHeartbeat(heartbeat);
Console.WriteLine($"link health: {health.OverallState} (total {health.TotalLinks}, healthy {health.HealthyLinks}, degraded {health.DegradedLinks}, down {health.DownLinks})");

// Enum.Parse accepts any casing but throws on a name outside the enum.
var mode = (TunnelConnectionMode)Enum.Parse(typeof(TunnelConnectionMode), args[2], ignoreCase: true);
// Any fourth argument but "ok" counts as a failed probe and becomes its error text.
var succeeded = string.Equals(args[3], "ok", StringComparison.OrdinalIgnoreCase);
var probe = new P2pProbeResult(heartbeat.AgentId, succeeded, succeeded ? null : args[3]);
var decision = P2pConnectionStrategy.Decide(mode, serverRelayFallbackEnabled: true, probe);
// TrimEnd drops the trailing space left by an empty Reason.
Console.WriteLine($"p2p decision: {decision.Transport} / {decision.State} {decision.Reason}".TrimEnd());
return 0;
