/*
 * Decides whether the local virtual network is ready for an assigned virtual IP by searching the
 * IPv4 addresses of the network interfaces for that IP. Check reads a live interface snapshot and
 * hands it to FromObserved, which takes the snapshot as a parameter so the decision can also run
 * on supplied data. Only the interface named sdwan-wireguard holding the address counts as ready.
 * Finding the address on the fallback adapter instead produces a message about a leftover adapter.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sdwan.Tray;

public sealed record ClientNetworkInterfaceSnapshot(
    string Name,
    IReadOnlyList<string> IPv4Addresses);

public sealed record ClientVirtualNetworkHealth(
    bool IsReady,
    string StatusText);

public static class ClientVirtualNetworkHealthProbe
{
    private const string WireGuardInterfaceName = "sdwan-wireguard";
    private const string FallbackInterfaceName = "SD-WAN Virtual Adapter";

    public static ClientVirtualNetworkHealth Check(string virtualIp)
    {
        return FromObserved(virtualIp, ReadInterfaces());
    }

    public static ClientVirtualNetworkHealth FromObserved(
        string virtualIp,
        IReadOnlyList<ClientNetworkInterfaceSnapshot> interfaces)
    {
        // A blank IP, or the same placeholder text that ToDisplayRow shows for a missing IP, means
        // no address is assigned yet. In that case the network is not ready.
        if (string.IsNullOrWhiteSpace(virtualIp) || string.Equals(virtualIp, "未分配", StringComparison.OrdinalIgnoreCase))
        {
            return new ClientVirtualNetworkHealth(false, "待分配虚拟 IP");
        }

        // Trimmed so surrounding spaces do not break the match. The match itself is plain string
        // equality against IPAddress.ToString output.
        var address = virtualIp.Trim();
        var wireGuard = interfaces.FirstOrDefault(item => string.Equals(item.Name, WireGuardInterfaceName, StringComparison.OrdinalIgnoreCase));
        // Once the WireGuard interface exists, its addresses alone decide the result, and the
        // fallback adapter is never consulted.
        if (wireGuard is not null)
        {
            return wireGuard.IPv4Addresses.Contains(address, StringComparer.OrdinalIgnoreCase)
                ? new ClientVirtualNetworkHealth(true, "正常")
                : new ClientVirtualNetworkHealth(false, "异常：sdwan-wireguard 未绑定虚拟 IP");
        }

        var fallback = interfaces.FirstOrDefault(item => string.Equals(item.Name, FallbackInterfaceName, StringComparison.OrdinalIgnoreCase));
        // A fallback adapter that lacks the address falls through to the "adapter not detected"
        // result.
        if (fallback is not null && fallback.IPv4Addresses.Contains(address, StringComparer.OrdinalIgnoreCase))
        {
            return new ClientVirtualNetworkHealth(false, "异常：检测到旧备用虚拟网卡残留，请卸载清理后修复 WireGuard");
        }

        return new ClientVirtualNetworkHealth(false, "异常：未检测到 sdwan-wireguard 虚拟网卡");
    }

    /// <summary>
    /// Keeps only IPv4 unicast addresses. Any exception while reading yields an empty list, which
    /// FromObserved reports as a missing WireGuard adapter.
    /// </summary>
    private static IReadOnlyList<ClientNetworkInterfaceSnapshot> ReadInterfaces()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Select(networkInterface => new ClientNetworkInterfaceSnapshot(
                    networkInterface.Name,
                    networkInterface.GetIPProperties().UnicastAddresses
                        .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(address => address.Address.ToString())
                        .Where(value => IPAddress.TryParse(value, out _))
                        .ToArray()))
                .ToArray();
        }
        catch
        {
            return Array.Empty<ClientNetworkInterfaceSnapshot>();
        }
    }
}
