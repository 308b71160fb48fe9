using System.Threading;
using System.Threading.Tasks;

namespace Sdwan.Installation;

/// <summary>
/// 执行安装、卸载所需的外部命令。
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// 执行一条命令并返回进程结果。
    /// </summary>
    /// <param name="command">命令描述。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    Task<ProcessResult> RunAsync(CommandSpec command, CancellationToken cancellationToken);
}

/// <summary>
/// Windows 快捷方式创建能力。
/// </summary>
public interface IShortcutCreator
{
    /// <summary>
    /// 创建或覆盖一个快捷方式。
    /// </summary>
    /// <param name="shortcut">快捷方式配置。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    Task CreateOrUpdateAsync(ShortcutSpec shortcut, CancellationToken cancellationToken);
}

/// <summary>
/// 安装器面向 UI 的用户提示字符串集合。
/// </summary>
public static class InstallerFieldText
{
    /// <summary>
    /// 客户端安装面板标题。
    /// </summary>
    public const string PanelTitle = "客户端安装";

    /// <summary>
    /// 安装前等待状态栏文本。
    /// </summary>
    public const string InitialStatus = "安装客户端服务和右下角托盘程序；安装完成后再登录或注册账号。";

    /// <summary>
    /// 安装屏幕启动日志第一行。
    /// </summary>
    public const string StartupLog = "客户端安装只写入内置连接参数；账号登录和新用户注册在托盘程序中完成。";

    /// <summary>
    /// 安装成功后弹窗消息。
    /// </summary>
    public const string SuccessMessage = "安装成功：请在右下角 SD-WAN 图标中选择“账号登录”，可使用已有账号登录或新用户注册。";

    /// <summary>
    /// 告知用户安装后登录/注册提示。
    /// </summary>
    public const string AccountSetupAfterInstall = "安装完成后，请在右下角托盘程序中登录或注册账号。";

    /// <summary>
    /// 路由策略指引文本。
    /// </summary>
    public const string RoutePolicyLaterHelp = "哪些 IP 走 SD-WAN、哪些本地直连，以后可在客户端控制台随时设置。";
}
