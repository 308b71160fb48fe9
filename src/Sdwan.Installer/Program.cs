using Sdwan.Installation;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Sdwan.Installer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (!InstallerElevation.IsAdministrator())
        {
            RestartAsAdministrator(args);
            return;
        }
        Form form = args.Any(argument => string.Equals(argument, "--uninstall", StringComparison.OrdinalIgnoreCase))
            ? new UninstallerForm()
            : new InstallerForm();
        Application.Run(form);
    }

    private static void RestartAsAdministrator(string[] args)
    {
        var executablePath = Application.ExecutablePath;
        var workingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;

        var startInfo = InstallerElevation.BuildElevatedStartInfo(
            executablePath,
            args,
            workingDirectory);
        try
        {
            using var startedProcess = Process.Start(startInfo);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("安装需要管理员权限。刚才的 Windows 管理员授权未被允许，安装未执行；请重新运行安装器，看到管理员授权提示时点击“是”。", "SD-WAN 安装向导", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception exception)
        {
            MessageBox.Show("无法以管理员权限启动安装器：" + exception.Message, "SD-WAN 安装向导", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
