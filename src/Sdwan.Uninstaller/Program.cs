/*
 * Entry point for the uninstaller: it applies the WinForms defaults, then, if the process lacks
 * administrator rights, tries to relaunch the same executable elevated with the same arguments and
 * exits; otherwise it shows UninstallerForm.
 */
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
            // The unelevated process always ends here, whether or not the elevated copy started.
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
            // The using only releases the Process handle; the new process is not waited on.
            using var process = Process.Start(InstallerElevation.BuildElevatedStartInfo(
                executablePath,
                args,
                workingDirectory));
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == InstallerElevation.UserCancelledElevationErrorCode)
        {
            // A declined elevation prompt gets a warning; any other launch failure reaches the
            // general catch below and is shown as an error.
            MessageBox.Show(
                InstallerElevation.ElevationCancelledMessage,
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
