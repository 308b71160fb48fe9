/*
 * Declares an enum of remote-access and connectivity-check kinds, with no behavior attached.
 */
using System.Text.Json;

namespace Sdwan.Tray;

public enum QuickAccessKind
{
    RemoteDesktop,
    WebHttp,
    WebHttps,
    Ssh,
    Smb,
    WinRm,
    TcpCheck
}
