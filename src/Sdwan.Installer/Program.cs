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
        catch (Win32Exception exception) when (exception.NativeErrorCode == InstallerElevation.UserCancelledElevationErrorCode)
        {
            MessageBox.Show(InstallerElevation.ElevationCancelledMessage, "SD-WAN 安装向导", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception exception)
        {
            MessageBox.Show("无法以管理员权限启动安装器：" + exception.Message, "SD-WAN 安装向导", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
