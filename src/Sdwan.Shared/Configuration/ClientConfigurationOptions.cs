/*
 * Defines the network repair commands a client can ask for and a fixed default base URL for the
 * controller.
 */
namespace Sdwan.Shared.Configuration;

public enum ClientNetworkRepairCommand
{
    InstallVirtualAdapter = 0,
    BindVirtualIp = 1,
    RepairWireGuard = 2,
    PublishLocalPort = 3
}

public static class DefaultControllerEndpoint
{
    public const string PublicBaseUrl = "http://203.0.113.10:5088";
}
