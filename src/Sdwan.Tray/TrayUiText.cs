/*
 * Holds the tray menu captions as shared constants, so every caller that refers to a menu entry
 * uses the same display text.
 */
namespace Sdwan.Tray;

public static class TrayUiText
{
    public const string OpenClientConsole = "打开客户端控制台";
    public const string AccountLogin = "账号登录";
    public const string Logout = "退出登录";
    public const string CheckHealth = "检查连接状态";
    public const string RepairWireGuard = "安装/修复 WireGuard";
    public const string SameSubnetClients = "同网段客户端";
    public const string Exit = "退出托盘程序";
}
