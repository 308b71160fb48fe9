/*
 * Creates or overwrites a Windows .lnk shortcut by late-binding to the WScript.Shell COM object,
 * copying each ShortcutSpec field onto the link and saving it. The work runs synchronously on the
 * caller's thread, so the returned task is already complete, and cancellation is checked only
 * once, before anything is touched.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sdwan.Installation;

/// <summary>
/// 使用 Windows Shell COM 创建桌面快捷方式。
/// </summary>
public sealed class WindowsDesktopShortcutCreator : IShortcutCreator
{
    /// <summary>
    /// 创建或覆盖快捷方式。
    /// </summary>
    /// <param name="shortcut">快捷方式配置。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    public Task CreateOrUpdateAsync(ShortcutSpec shortcut, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        cancellationToken.ThrowIfCancellationRequested();

        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("桌面快捷方式创建仅支持 Windows。");
        }

        // The shortcut's folder must exist before Save. When Path.GetDirectoryName yields null,
        // the working directory is created instead.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut.ShortcutPath) ?? shortcut.WorkingDirectory);

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("无法创建桌面快捷方式：系统缺少 WScript.Shell。");
        var shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("无法创建桌面快捷方式：WScript.Shell 启动失败。");
        dynamic dynamicShell = shell;
        // CreateShortcut opens or prepares the link at that path. Save then writes it, replacing
        // any existing shortcut there.
        dynamic link = dynamicShell.CreateShortcut(shortcut.ShortcutPath);
        link.TargetPath = shortcut.TargetPath;
        link.Arguments = shortcut.Arguments;
        link.WorkingDirectory = shortcut.WorkingDirectory;
        link.Description = shortcut.Description;
        link.IconLocation = shortcut.IconPath;
        link.Save();
        return Task.CompletedTask;
    }
}
