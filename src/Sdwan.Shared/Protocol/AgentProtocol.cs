/*
 * Enumerations for an agent's operating platform and its approval state.
 */
namespace Sdwan.Shared.Protocol;

public enum AgentPlatform
{
    Windows,
    OpenWrt,
    Linux,
    MacOS
}

public enum AgentApprovalStatus
{
    Pending,
    Approved,
    Rejected
}
