/*
 * Describes what an agent build can do: three feature flags, an OpenWrt-plugin flag and a list of
 * module names. The four static presets, one each for Windows, OpenWrt, Linux and macOS, all
 * enable tunnels, application routing and policy enforcement. They differ in the OpenWrt flag and
 * in the module names each reports.
 */
namespace Sdwan.Shared.Protocol;

/// <summary>
/// Modules is compared by reference under record equality, so two records from the same preset are
/// not equal, because each call builds a new list.
/// </summary>
public sealed record AgentCapabilities(
    bool SupportsTunnels,
    bool SupportsApplicationRouting,
    bool SupportsPolicyEnforcement,
    bool SupportsOpenWrtPlugin,
    IReadOnlyList<string> Modules)
{
    /// <summary>
    /// The Windows preset lists no remote-desktop module, unlike the Linux and macOS presets.
    /// </summary>
    public static AgentCapabilities ForWindowsService()
    {
        return new AgentCapabilities(
            SupportsTunnels: true,
            SupportsApplicationRouting: true,
            SupportsPolicyEnforcement: true,
            SupportsOpenWrtPlugin: false,
            Modules:
            [
                "windows-service",
                "wireguard",
                "wintun",
            ]);
    }

    /// <summary>
    /// This is the only preset that sets SupportsOpenWrtPlugin to true, and its modules name the
    /// router-side integration points.
    /// </summary>
    public static AgentCapabilities ForOpenWrtPlugin()
    {
        return new AgentCapabilities(
            SupportsTunnels: true,
            SupportsApplicationRouting: true,
            SupportsPolicyEnforcement: true,
            SupportsOpenWrtPlugin: true,
            Modules:
            [
                "openwrt-plugin",
                "netifd",
                "uci",
                "wireguard",
            ]);
    }

    /// <summary>
    /// The Linux and macOS presets both report "remote-desktop" plus the concrete servers behind
    /// it, here xrdp and vnc.
    /// </summary>
    public static AgentCapabilities ForLinuxService()
    {
        return new AgentCapabilities(
            SupportsTunnels: true,
            SupportsApplicationRouting: true,
            SupportsPolicyEnforcement: true,
            SupportsOpenWrtPlugin: false,
            Modules:
            [
                "linux-service",
                "systemd",
                "wireguard",
                "remote-desktop",
                "xrdp",
                "vnc",
            ]);
    }

    public static AgentCapabilities ForMacOsService()
    {
        return new AgentCapabilities(
            SupportsTunnels: true,
            SupportsApplicationRouting: true,
            SupportsPolicyEnforcement: true,
            SupportsOpenWrtPlugin: false,
            Modules:
            [
                "macos-service",
                "launchd",
                "wireguard",
                "remote-desktop",
                "screen-sharing",
                "vnc",
            ]);
    }
}
