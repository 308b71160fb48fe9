/*
 * Installs the client by running thirteen numbered steps in a fixed order, reporting each one to
 * an optional IProgress before its work starts. File checks and the client config write run
 * in-process. Most other steps hand CommandSpec batches from ServiceCommandBuilder to the injected
 * IProcessRunner through RunStageAsync, which ends the install by throwing on the first
 * non-ignored non-zero exit code. Shortcuts go through IShortcutCreator after the agent service
 * has started. Starting the tray is the only step whose failure is reported but not thrown, so the
 * install can still reach step 13.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sdwan.Installation;

/// <summary>
/// 通过逐步命令完成客户端服务安装，并将每一步向 UI 报告。
/// </summary>
public sealed class WindowsServiceInstaller
{
    /// <summary>
    /// Sent as the total with every progress report. The tray step uses 12 and the final report
    /// uses this value as its step index.
    /// </summary>
    private const int TotalSteps = 13;
    private readonly IProcessRunner _runner;
    private readonly IShortcutCreator _shortcutCreator;

    /// <summary>
    /// 初始化安装器。
    /// </summary>
    /// <param name="runner">进程执行器。</param>
    public WindowsServiceInstaller(IProcessRunner runner)
        : this(runner, new WindowsDesktopShortcutCreator())
    {
    }

    /// <summary>
    /// 初始化安装器。
    /// </summary>
    /// <param name="runner">进程执行器。</param>
    /// <param name="shortcutCreator">桌面快捷方式创建器。</param>
    public WindowsServiceInstaller(IProcessRunner runner, IShortcutCreator shortcutCreator)
    {
        _runner = runner;
        _shortcutCreator = shortcutCreator;
    }

    /// <summary>
    /// 安装并启动客户端与系统服务。
    /// </summary>
    /// <param name="options">安装选项。</param>
    /// <param name="progress">步骤进度回调。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    public async Task InstallAsync(
        InstallationOptions options,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Delegates using InstallationConfiguration.Default as the configuration.
        await InstallAsync(options, InstallationConfiguration.Default, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 使用外部取得的只读配置执行安装。
    /// </summary>
    /// <param name="options">安装选项。</param>
    /// <param name="configuration">安装配置。</param>
    /// <param name="progress">步骤进度回调。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    public async Task InstallAsync(
        InstallationOptions options,
        InstallationConfiguration configuration,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(configuration);

        Report(progress, 1, "第 1 步：检查安装文件（客户端、托盘程序、图标和 WireGuard MSI）");
        // Files are checked in this order, and the first missing one stops the install before any
        // configuration is written or command is run.
        EnsureFileExists(options.AgentExePath, progress);
        EnsureFileExists(options.TrayExePath, progress);
        EnsureFileExists(options.IconPath, progress);
        EnsureFileExists(options.WireGuardMsiPath, progress);

        Report(progress, 2, "第 2 步：写入客户端基础连接配置（内置连接参数，账号稍后登录或注册）");
        // Runs in-process rather than through the runner, so a failure here surfaces as whatever
        // exception the writer throws, with no error progress report.
        InstallationConfigurationWriter.WriteClient(options, configuration);

        await RunStageAsync(progress, 3, "第 3 步：设置安装目录写入权限（允许保存客户端登录配置）", ServiceCommandBuilder.BuildGrantInstallDirectoryAccessCommands(options), cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 4, "第 4 步：停止旧服务（如不存在会自动跳过）", ServiceCommandBuilder.BuildStopCommands(options), cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 5, "第 5 步：删除旧服务（清理旧版本服务注册）", ServiceCommandBuilder.BuildDeleteCommands(options), cancellationToken).ConfigureAwait(false);
        // This single command is wrapped in an array so that it can reuse the same stage loop and
        // failure handling as the multi-command stages.
        await RunStageAsync(progress, 6, "第 6 步：检查/安装 WireGuard for Windows，并准备 sdwan-wireguard 隧道服务能力", new[] { ServiceCommandBuilder.BuildEnsureWireGuardInstalledCommand(options) }, cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 7, "第 7 步：创建客户端服务 SdwanAgent", ServiceCommandBuilder.BuildCreateAgentCommands(options), cancellationToken).ConfigureAwait(false);

        await RunStageAsync(progress, 8, "第 8 步：清理旧版 SD-WAN 备用虚拟网卡（仅保留 WireGuard 隧道）", new[] { ServiceCommandBuilder.BuildLegacyVirtualAdapterCleanupCommand() }, cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 9, "第 9 步：放行 sdwan-wireguard 虚拟网卡全端口互访", new[] { ServiceCommandBuilder.BuildEnsureSdwanFirewallRulesCommand() }, cancellationToken).ConfigureAwait(false);

        // 服务启动成功后立即创建快捷方式和启动项，确保即使托盘程序启动失败，
        // 用户也能通过桌面快捷方式或自动启动项打开控制台。
        // 托盘启动尝试放在最后，使客户端服务（核心功能）和快捷方式（入口）
        // 不依赖于托盘程序是否成功启动。
        await RunStageAsync(progress, 10, "第 10 步：启动客户端服务 SdwanAgent", ServiceCommandBuilder.BuildStartAgentCommands(options), cancellationToken).ConfigureAwait(false);

        // Both shortcuts launch the tray executable. The desktop one passes --open-login, while
        // the startup one passes no arguments.
        Report(progress, 11, "第 11 步：创建桌面快捷方式和登录自动启动项");
        await _shortcutCreator.CreateOrUpdateAsync(BuildDesktopShortcut(options), cancellationToken).ConfigureAwait(false);
        await _shortcutCreator.CreateOrUpdateAsync(BuildStartupShortcut(options), cancellationToken).ConfigureAwait(false);

        // Never throws for a failed tray start. Only cancellation propagates from here.
        await StartTrayIfPossibleAsync(options, progress, cancellationToken).ConfigureAwait(false);

        Report(progress, TotalSteps, "第 13 步：安装完成。客户端服务已启动，WireGuard/Wintun 已准备，SD-WAN 虚拟网段全端口防火墙规则、桌面快捷方式和登录自动启动项已创建；如右下角图标未出现，请双击桌面“SD-WAN 控制台”启动。");
    }

    private async Task RunStageAsync(
        IProgress<InstallProgress>? progress,
        int stepIndex,
        string message,
        IEnumerable<CommandSpec> commands,
        CancellationToken cancellationToken)
    {
        Report(progress, stepIndex, message);
        foreach (var command in commands)
        {
            // Commands in a stage run one at a time in sequence order. A failure stops the
            // remaining commands in the stage and all later stages.
            var result = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
            if (result.ExitCode != 0 && !command.IgnoreFailure)
            {
                // Prefers trimmed stderr and falls back to trimmed stdout.
                var detail = string.IsNullOrWhiteSpace(result.StandardError)
                    ? result.StandardOutput.Trim()
                    : result.StandardError.Trim();
                var suffix = string.IsNullOrWhiteSpace(detail)
                    ? $"：返回代码 {result.ExitCode}。命令：{command.FileName} {TrimCommandArguments(command.Arguments)}"
                    : $"：返回代码 {result.ExitCode}。{detail}";
                var error = $"{message}失败{suffix}".Trim();
                // The error is reported with isError set before throwing, so a progress listener
                // sees the failure text even if the exception is caught elsewhere.
                Report(progress, stepIndex, error, isError: true);
                throw new InvalidOperationException(error);
            }
        }
    }

    private static string TrimCommandArguments(string arguments)
    {
        // Caps long argument strings for display. A 300-character string becomes its first 240
        // characters plus "...", which is 243 characters in total.
        return arguments.Length <= 240
            ? arguments
            : arguments[..240] + "...";
    }

    private async Task StartTrayIfPossibleAsync(
        InstallationOptions options,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        Report(progress, 12, "第 12 步：启动右下角托盘程序 Sdwan.Tray");
        try
        {
            // Runs outside RunStageAsync, so IgnoreFailure is not consulted here. Any non-zero
            // exit code counts as a failed start.
            var result = await _runner.RunAsync(ServiceCommandBuilder.BuildStartTrayCommand(options), cancellationToken).ConfigureAwait(false);
            if (result.ExitCode == 0)
            {
                return;
            }

            // Both the non-zero exit path and the exception path end here with a non-error report,
            // and the method returns normally.
            ReportOptionalTrayStartFailure(progress, result.StandardError, result.StandardOutput);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReportOptionalTrayStartFailure(progress, ex.Message, string.Empty);
        }
    }

    private static void ReportOptionalTrayStartFailure(IProgress<InstallProgress>? progress, string primaryDetail, string secondaryDetail)
    {
        // Uses stderr or the exception message when present, otherwise stdout. If both are blank,
        // the hint goes out without a reason.
        var detail = string.IsNullOrWhiteSpace(primaryDetail) ? secondaryDetail : primaryDetail;
        var message = "第 12 步提示：托盘程序未自动启动。安装会继续完成；如右下角图标未出现，请双击桌面“SD-WAN 控制台”启动。";
        if (!string.IsNullOrWhiteSpace(detail))
        {
            message += "原因：" + detail.Trim();
        }

        Report(progress, 12, message, isError: false);
    }

    private static void EnsureFileExists(string path, IProgress<InstallProgress>? progress)
    {
        if (File.Exists(path))
        {
            return;
        }

        var message = $"缺少安装文件：{Path.GetFileName(path)}（{path}）";
        // Reports under step 1 with isError set, then throws with the full path attached.
        Report(progress, 1, message, isError: true);
        throw new FileNotFoundException(message, path);
    }

    private static void Report(IProgress<InstallProgress>? progress, int stepIndex, string message, bool isError = false)
    {
        // Does nothing when no progress sink was supplied.
        progress?.Report(new InstallProgress(stepIndex, TotalSteps, message, isError));
    }

    private static ShortcutSpec BuildDesktopShortcut(InstallationOptions options)
        => new(
            ShortcutPath: options.DesktopShortcutPath,
            TargetPath: options.TrayExePath,
            WorkingDirectory: options.InstallDirectory,
            IconPath: options.IconPath,
            Description: "打开 SD-WAN 登录或注册窗口",
            Arguments: "--open-login");

    private static ShortcutSpec BuildStartupShortcut(InstallationOptions options)
        => new(
            ShortcutPath: options.StartupShortcutPath,
            TargetPath: options.TrayExePath,
            WorkingDirectory: options.InstallDirectory,
            IconPath: options.IconPath,
            Description: "登录 Windows 后自动启动 SD-WAN 托盘控制台",
            Arguments: string.Empty);
}
