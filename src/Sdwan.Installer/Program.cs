using System.Linq;

namespace Sdwan.Installer;

internal static class Program
{
    [System.STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (!Sdwan.Installation.InstallerElevation.IsAdministrator())
        {
            RestartAsAdministrator(args);
            return;
        }
        System.Windows.Forms.Form form = args.Any(argument => string.Equals(argument, "--uninstall", System.StringComparison.OrdinalIgnoreCase))
            ? new UninstallerForm()
            : new InstallerForm();
        System.Windows.Forms.Application.Run(form);
    }

    private static void RestartAsAdministrator(string[] args)
    {
        var executablePath = System.Windows.Forms.Application.ExecutablePath;
        var workingDirectory = System.IO.Path.GetDirectoryName(executablePath) ?? System.AppContext.BaseDirectory;

        var startInfo = Sdwan.Installation.InstallerElevation.BuildElevatedStartInfo(
            executablePath,
            args,
            workingDirectory);
        try
        {
            using var startedProcess = System.Diagnostics.Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            System.Windows.Forms.MessageBox.Show("安装需要管理员权限。刚才的 Windows 管理员授权未被允许，安装未执行；请重新运行安装器，看到管理员授权提示时点击“是”。", "SD-WAN 安装向导", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
        catch (System.Exception exception)
        {
            System.Windows.Forms.MessageBox.Show("无法以管理员权限启动安装器：" + exception.Message, "SD-WAN 安装向导", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
}
