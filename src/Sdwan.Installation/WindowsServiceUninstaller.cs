/*
 * Uninstalls by taking one ordered command list from ServiceCommandBuilder and splitting it by
 * position into eight stages, each reported to the optional progress before its commands run
 * through the injected IProcessRunner. A non-ignored non-zero exit code aborts the remaining
 * stages with an exception, so the final step-9 report appears only when every stage has
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sdwan.Installation;

/// <summary>
/// 客户端服务彻底卸载器。
/// </summary>
public sealed class WindowsServiceUninstaller
{
    private IProcessRunner _runner;
    /// <summary>
    /// Sent as the total with every report, and matches the last step index used in UninstallAsync.
    /// </summary>
    private const int TotalSteps = 9;

    /// <summary>
    /// 初始化客户端服务卸载器。
    /// </summary>
    public WindowsServiceUninstaller(IProcessRunner runner)
    {
        _runner = runner;
    }

    /// <summary>
    /// 彻底卸载托盘程序、客户端服务、WireGuard 隧道、虚拟网卡、防火墙规则、快捷方式和安装文件。
    /// </summary>
    /// <param name="options">安装选项。</param>
    /// <param name="progress">进度报告。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    public async Task UninstallAsync(
        InstallationOptions options,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Materialized once so the stages can index into it. Positions 0 through 10 are read, so a
        // sequence shorter than eleven entries throws IndexOutOfRangeException when the missing
        // entry is reached. Entries after index 10 are never run.
        var commands = ServiceCommandBuilder.BuildUninstallCleanupCommands(options).ToArray();

        await RunStageAsync(progress, 1, "第 1 步：关闭托盘程序 Sdwan.Tray", new[] { commands[0] }, cancellationToken).ConfigureAwait(false);
        // Takes positions 1 to 4, which are four commands run in order as one stage.
        await RunStageAsync(progress, 2, "第 2 步：停止并删除 SD-WAN 服务", commands.Skip(1).Take(4), cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 3, "第 3 步：卸载 WireGuard 隧道服务 sdwan-wireguard", new[] { commands[5] }, cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 4, "第 4 步：删除 SD-WAN 虚拟网卡和残留设备", new[] { commands[6] }, cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 5, "第 5 步：删除 SD-WAN 防火墙放行规则", new[] { commands[7] }, cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 6, "第 6 步：清理注册表服务项和 SD-WAN 配置项", new[] { commands[8] }, cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 7, "第 7 步：删除桌面和启动项快捷方式", new[] { commands[9] }, cancellationToken).ConfigureAwait(false);
        await RunStageAsync(progress, 8, "第 8 步：删除安装目录和配置文件", new[] { commands[10] }, cancellationToken).ConfigureAwait(false);
        Report(progress, 9, "第 9 步：卸载清理已提交。若安装目录暂时未消失，请等待数秒后刷新。");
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
            var result = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
            if (result.ExitCode != 0 && !command.IgnoreFailure)
            {
                // Untrimmed stderr, or stdout when stderr is blank, is appended. Only the combined
                // message is trimmed. Unlike the installer, no error progress report is sent
                // before throwing.
                var detail = string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError;
                throw new InvalidOperationException((message + "失败：" + detail).Trim());
            }
        }
    }

    private static void Report(IProgress<InstallProgress>? progress, int stepIndex, string message)
    {
        // Every report is sent with isError false.
        progress?.Report(new InstallProgress(stepIndex, TotalSteps, message, false));
    }
}
