using Sdwan.Installation;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace Sdwan.Uninstaller;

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

        Application.Run(new UninstallerForm());
    }

    private static void RestartAsAdministrator(string[] args)
    {
        var executablePath = Application.ExecutablePath;
        var workingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;
        try
        {
            using var process = Process.Start(InstallerElevation.BuildElevatedStartInfo(
                executablePath,
                args,
                workingDirectory));
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show(
                "安装需要管理员权限。刚才的 Windows 管理员授权未被允许，安装未执行；请重新运行安装器，看到管理员授权提示时点击“是”。",
                "SD-WAN 卸载清理",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "无法以管理员权限启动卸载器：" + exception.Message,
                "SD-WAN 卸载清理",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
