/*
 * Runs a CommandSpec as a child process and returns its exit code, stdout and stderr. Commands
 * that need elevation have both streams redirected as UTF-8 and read to the end. Cancelling the
 * token kills the process through the registration and makes the call throw
 * OperationCanceledException.
 */
using System.Diagnostics;
using System.Text;

namespace Sdwan.Installation;

/// <summary>
/// 以无窗口方式执行外部命令；无需提权等待的命令（托盘、延迟删除安装目录）只启动不等待。
/// </summary>
public sealed class DefaultProcessRunner : IProcessRunner
{
    /// <summary>
    /// 执行一条命令并返回进程结果。
    /// </summary>
    /// <param name="command">命令描述。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    public async Task<ProcessResult> RunAsync(CommandSpec command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        cancellationToken.ThrowIfCancellationRequested();

        var startInfo = new ProcessStartInfo(command.FileName, command.Arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (!command.RequiresElevation)
        {
            using var started = Process.Start(startInfo);
            // Nothing is awaited, so this 0 and the empty output are fixed values, not the
            // command's real result.
            return new ProcessResult(0, string.Empty, string.Empty);
        }

        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        using var process = Process.Start(startInfo)!;
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // 进程已退出。
            }
        });
        // Both streams are drained at the same time; reading one fully first could stall if the
        // child fills the other pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await Task.WhenAny(Task.WhenAll(output, error), Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The streams can reach their end before the process has exited, and WaitForExit makes
        // ExitCode available.
        process.WaitForExit();
        return new ProcessResult(process.ExitCode, output.Result, error.Result);
    }
}
