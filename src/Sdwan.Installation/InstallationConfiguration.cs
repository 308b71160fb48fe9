using Sdwan.Shared.Configuration;
using Sdwan.Shared.Protocol;

namespace Sdwan.Installation;

public sealed record InstallationConfiguration(string ControllerAccessIp)
{
    /// <summary>
    /// ControllerBaseUrl always uses this port and plain http.
    /// </summary>
    public const int ControllerPort = 5088;

    /// <summary>
    /// Only the host part of the public base URL is kept. Its scheme and port are replaced by
    /// ControllerBaseUrl.
    /// </summary>
    public static InstallationConfiguration Default { get; } = new(new Uri(DefaultControllerEndpoint.PublicBaseUrl).Host);

    /// <summary>
    /// The installed agent is always configured RelayOnly. With that mode, P2pConnectionStrategy
    /// never chooses P2P.
    /// </summary>
    public TunnelConnectionMode ConnectionMode => TunnelConnectionMode.RelayOnly;

    public string ControllerBaseUrl => $"http://{ControllerAccessIp}:{ControllerPort}";

    /// <summary>
    /// Surrounding whitespace is trimmed so it does not end up inside the URL.
    /// </summary>
    public static InstallationConfiguration ForClientInstall(string controllerAccessIp) => new(controllerAccessIp.Trim());
}
